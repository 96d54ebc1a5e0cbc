/*
 * Deletes one owned document and then removes its output folder from disk. DocumentOutputFolder
 * builds that folder's path from the web root, the OutputDirectory setting and the document id.
 */
using MediatR;
using Microsoft.Extensions.Options;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Settings;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Documents.Commands.DeleteDocument;

public class DeleteDocumentHandler : IRequestHandler<DeleteDocumentCommand>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly FileStorageSettings _storage;

    public DeleteDocumentHandler(IUnitOfWork unitOfWork, IWebRootPathProvider webRootProvider, IOptions<FileStorageSettings> storage)
    {
        _unitOfWork = unitOfWork;
        _webRootProvider = webRootProvider;
        _storage = storage.Value;
    }

    public async Task Handle(DeleteDocumentCommand request, CancellationToken cancellationToken)
    {
        var document = await _unitOfWork.Documents.GetByIdAsync(request.Id, cancellationToken);
        // A document owned by another user answers the same 404 as a missing one.
        if (document is null || document.UserId != request.UserId)
            throw new NotFoundException(nameof(DocumentPackage), request.Id);

        // Values and outputs go with the document by cascade.
        await _unitOfWork.Documents.DeleteAsync(document, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // The folder is removed only after the save succeeds, so a failed delete leaves the files.
        DocumentOutputFolder.Delete(_webRootProvider.WebRootPath, _storage, request.Id);
    }
}

internal static class DocumentOutputFolder
{
    /// <summary>Removes {web root}/{OutputDirectory}/{documentId}, where export writes the document's files.</summary>
    public static void Delete(string webRoot, FileStorageSettings storage, Guid documentId)
    {
        // For example, web root /srv/wwwroot with OutputDirectory "outputs" gives
        // /srv/wwwroot/outputs/{documentId}.
        var dir = Path.Combine(webRoot, storage.OutputDirectory, documentId.ToString());
        // A document that was never exported has no folder, and that is not an error.
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
    }
}
