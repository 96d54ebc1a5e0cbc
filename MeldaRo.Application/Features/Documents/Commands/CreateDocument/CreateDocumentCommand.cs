using MediatR;
using MeldaRo.Application.DTOs.Documents;

namespace MeldaRo.Application.Features.Documents.Commands.CreateDocument;

/// <summary>
/// Creates a document from a template that UserId owns.
/// </summary>
public record CreateDocumentCommand(Guid UserId, Guid TemplatePackageId, string Name) : IRequest<DocumentDto>;
