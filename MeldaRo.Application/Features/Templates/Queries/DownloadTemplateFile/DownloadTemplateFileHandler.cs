/*
 * Resolves a download of one stored template document through a chain of checks. The template must
 * exist and belong to the user, and the file must exist, belong to that template, be active and
 * have a server reference. The resolved path must also stay under the web root and exist on disk.
 * Every failed check raises the same NotFoundException. On success the handler opens a read stream
 * and returns it with the Word document content type and the file's original name.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Models;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Queries.DownloadTemplateFile;

public class DownloadTemplateFileHandler : IRequestHandler<DownloadTemplateFileQuery, FileDownloadResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IWebRootPathProvider _webRootProvider;

    public DownloadTemplateFileHandler(IUnitOfWork unitOfWork, IWebRootPathProvider webRootProvider)
    {
        _unitOfWork = unitOfWork;
        _webRootProvider = webRootProvider;
    }

    public async Task<FileDownloadResult> Handle(DownloadTemplateFileQuery request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetByIdAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        var templateFile = await _unitOfWork.Templates.GetFileAsync(request.FileId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);

        // A file id from a different template is refused even when the user owns both templates.
        if (templateFile.TemplatePackageId != request.TemplateId)
            throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);

        if (!templateFile.IsActive)
            throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);

        if (string.IsNullOrWhiteSpace(templateFile.ServerFileRef))
            throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);

        var webRoot = _webRootProvider.WebRootPath;
        var filePath = Path.GetFullPath(
            Path.Combine(webRoot, templateFile.ServerFileRef.TrimStart('/')));

        // Rejects references such as "../x.docx" whose full path resolves outside the normalised
        // web root, comparing case-insensitively.
        if (!filePath.StartsWith(Path.GetFullPath(webRoot), StringComparison.OrdinalIgnoreCase))
            throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);

        if (!File.Exists(filePath))
            throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);

        const string docxContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

        // FileShare.Read lets other readers open the file at the same time; the stream is not
        // disposed here, so its consumer must close it.
        var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new FileDownloadResult(stream, docxContentType, templateFile.OriginalName);
    }
}
