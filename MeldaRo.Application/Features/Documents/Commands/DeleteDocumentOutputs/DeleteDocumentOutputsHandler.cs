/*
 * Removes a document's stored outputs for one version and then deletes their files from disk. The
 * ownership check comes first. The rows are then removed and saved before any file is touched.
 * Only after that does the loop delete files whose references resolve inside the outputs folder.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Documents.Commands.DeleteDocumentOutputs;

public class DeleteDocumentOutputsHandler : IRequestHandler<DeleteDocumentOutputsCommand, int>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IWebRootPathProvider _webRootProvider;

    public DeleteDocumentOutputsHandler(IUnitOfWork unitOfWork, IWebRootPathProvider webRootProvider)
    {
        _unitOfWork = unitOfWork;
        _webRootProvider = webRootProvider;
    }

    public async Task<int> Handle(DeleteDocumentOutputsCommand request, CancellationToken cancellationToken)
    {
        var document = await _unitOfWork.Documents.GetByIdAsync(request.DocumentId, cancellationToken);
        if (document is null || document.UserId != request.UserId)
            throw new NotFoundException(nameof(DocumentPackage), request.DocumentId);

        var outputs = await _unitOfWork.Documents.GetOutputsByVersionAsync(request.DocumentId, request.Version, cancellationToken);
        await _unitOfWork.Documents.RemoveOutputsAsync(outputs, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The same guard as DocumentsController's zip action: only files under the web root's
        // outputs folder are touched, whatever a stored reference says.
        var webRoot = _webRootProvider.WebRootPath;
        var outputsRoot = Path.GetFullPath(Path.Combine(webRoot, "outputs"));
        foreach (var output in outputs.Where(o => o.OutputFileRef is not null))
        {
            var relPath = output.OutputFileRef!.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            var fullPath = Path.GetFullPath(Path.Combine(webRoot, relPath));
            // Matching is by resolved full path. On Windows, "/outputs/a/r.docx" becomes
            // outputs\a\r.docx under the web root and is deleted. A reference whose ".." segments
            // lead outside the folder fails the prefix test and stays on disk, and so does a
            // sibling folder such as "outputs2".
            if (fullPath.StartsWith(outputsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && File.Exists(fullPath))
                File.Delete(fullPath);
        }
        // The count is of removed rows. It includes outputs with no file reference and those whose
        // file was skipped or already gone.
        return outputs.Count;
    }
}
