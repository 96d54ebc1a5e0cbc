using System.Text.Json;
using MediatR;
using MeldaRo.Application.DTOs.Documents;

namespace MeldaRo.Application.Features.Documents.Commands.SaveFieldValues;

/// <summary>
/// Stores each value under the template field of its key.
/// </summary>
public record SaveFieldValuesCommand(Guid DocumentId, Guid UserId, Dictionary<string, JsonElement> FieldValues) : IRequest<DocumentDto>;
