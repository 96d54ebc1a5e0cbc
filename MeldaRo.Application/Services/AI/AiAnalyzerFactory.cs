/*
 * Chooses one of the injected analyzers by the provider it declares.
 */
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Services.AI;

public class AiAnalyzerFactory
{
    private readonly IEnumerable<IAiAnalyzerService> _analyzers;

    public AiAnalyzerFactory(IEnumerable<IAiAnalyzerService> analyzers)
    {
        _analyzers = analyzers;
    }

    public IAiAnalyzerService Resolve(AiProvider provider)
    {
        // The first analyzer with a matching provider wins; if none matches, an
        // InvalidOperationException names the provider.
        return _analyzers.FirstOrDefault(a => a.Provider == provider)
            ?? throw new InvalidOperationException($"No AI analyzer registered for provider '{provider}'.");
    }
}
