/*
 * Reports which AI keys and preferences a user has saved by loading their integration record. A
 * user with no record gets a DTO with every key flag false and both preferences null. Otherwise
 * the record is converted to IntegrationStatusDto through the configured AutoMapper map.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.DTOs.Integrations;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Integrations.Queries.GetIntegrationStatus;

public class GetIntegrationStatusHandler
    : IRequestHandler<GetIntegrationStatusQuery, IntegrationStatusDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public GetIntegrationStatusHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<IntegrationStatusDto> Handle(
        GetIntegrationStatusQuery request,
        CancellationToken cancellationToken)
    {
        var integration = await _unitOfWork.Integrations
            .GetByUserIdAsync(request.UserId, cancellationToken);

        if (integration is null)
        {
            return new IntegrationStatusDto
            {
                HasGeminiKey = false,
                HasOpenAiKey = false,
                HasClaudeKey = false,
                PreferredAiProvider = null,
                PreferredAiModel = null
            };
        }

        // The AutoMapper profile, not this handler, decides how the stored fields become the
        // status flags.
        return _mapper.Map<IntegrationStatusDto>(integration);
    }
}
