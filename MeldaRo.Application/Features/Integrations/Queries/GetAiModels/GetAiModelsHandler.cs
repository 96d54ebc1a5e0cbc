/*
 * Lists every model in AiModelCatalog as an AiModelDto, turning the provider enum into its name
 * and copying the tier and the per-million input and output prices. The work is synchronous, so
 * the list is wrapped with Task.FromResult. The query carries no filters, and the cancellation
 * token is not used.
 */
using MediatR;
using MeldaRo.Application.DTOs.Integrations;
using MeldaRo.Application.Services.AI;

namespace MeldaRo.Application.Features.Integrations.Queries.GetAiModels;

public class GetAiModelsHandler : IRequestHandler<GetAiModelsQuery, List<AiModelDto>>
{
    public Task<List<AiModelDto>> Handle(
        GetAiModelsQuery request,
        CancellationToken cancellationToken)
    {
        var models = AiModelCatalog.GetAll()
            .Select(m => new AiModelDto
            {
                ModelId = m.ModelId,
                DisplayName = m.DisplayName,
                Provider = m.Provider.ToString(),
                Tier = m.Tier,
                InputPricePer1M = m.InputPricePer1M,
                OutputPricePer1M = m.OutputPricePer1M
            })
            .ToList();

        return Task.FromResult(models);
    }
}
