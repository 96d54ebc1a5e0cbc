/*
 * Deletes several documents in one save. It skips ids that are missing or owned by another user,
 * then removes the output folder of each deleted document. It shares DocumentOutputFolder with the
 * single delete, so both remove the same folder path.
 */
using MediatR;
using Microsoft.Extensions.Options;
using MeldaRo.Application.Common.Settings;
using MeldaRo.Application.Features.Documents.Commands.DeleteDocument;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Documents.Commands.BulkDeleteDocuments;

/// <summary>
/// Deletes each listed document the caller owns as DeleteDocumentHandler deletes one, in one save;
/// missing and foreign ids are skipped.
/// </summary>
public class BulkDeleteDocumentsHandler : IRequestHandler<BulkDeleteDocumentsCommand, int>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly FileStorageSettings _storage;

    public BulkDeleteDocumentsHandler(IUnitOfWork unitOfWork, IWebRootPathProvider webRootProvider, IOptions<FileStorageSettings> storage)
    {
        _unitOfWork = unitOfWork;
        _webRootProvider = webRootProvider;
        _storage = storage.Value;
    }

    public async Task<int> Handle(BulkDeleteDocumentsCommand request, CancellationToken cancellationToken)
    {
        var deleted = new List<Guid>();
        // Distinct stops a repeated id from being deleted and counted twice. For example, [a, a,
        // b] with b foreign deletes a once and returns 1.
        foreach (var id in request.Ids.Distinct())
        {
            var document = await _unitOfWork.Documents.GetByIdAsync(id, cancellationToken);
            if (document is null || document.UserId != request.UserId)
                continue;
            await _unitOfWork.Documents.DeleteAsync(document, cancellationToken);
            deleted.Add(id);
        }

        // One save covers every deletion. Folders are removed only after it succeeds, so a failed
        // save leaves the files in place.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        foreach (var id in deleted)
            DocumentOutputFolder.Delete(_webRootProvider.WebRootPath, _storage, id);
        // The count includes only owned documents, not every id sent.
        return deleted.Count;
    }
}
