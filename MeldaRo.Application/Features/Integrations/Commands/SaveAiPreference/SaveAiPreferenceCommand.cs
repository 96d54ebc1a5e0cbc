/*
 * Request, with no response value, naming a user's preferred AI provider and model.
 */
using MediatR;

namespace MeldaRo.Application.Features.Integrations.Commands.SaveAiPreference;

public record SaveAiPreferenceCommand(Guid UserId, string Provider, string ModelId) : IRequest;
