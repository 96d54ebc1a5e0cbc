/*
 * Renders one file of a user's template package as an HTML fragment. The handler loads the package
 * and checks ownership. It then loads the file and requires it to belong to that package, be
 * active and have a stored reference. Finally it resolves that reference under the web root and
 * hands an in-memory copy of the file's bytes to the preview renderer.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Queries.PreviewTemplateFile;

public class PreviewTemplateFileHandler : IRequestHandler<PreviewTemplateFileQuery, string>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly ITemplatePreviewRenderer _renderer;

    public PreviewTemplateFileHandler(
        IUnitOfWork unitOfWork,
        IWebRootPathProvider webRootProvider,
        ITemplatePreviewRenderer renderer)
    {
        _unitOfWork = unitOfWork;
        _webRootProvider = webRootProvider;
        _renderer = renderer;
    }

    public async Task<string> Handle(PreviewTemplateFileQuery request, CancellationToken cancellationToken)
    {
        // 1. Load template, verify ownership
        var template = await _unitOfWork.Templates.GetByIdAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        // 2. Load file metadata
        var file = await _unitOfWork.Templates.GetFileAsync(request.FileId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplateFile), request.FileId);

        // GetFileAsync looks up by file id alone, so this check keeps a file of another package
        // from being previewed through this one.
        if (file.TemplatePackageId != request.TemplateId)
            throw new NotFoundException(nameof(TemplateFile), request.FileId);

        if (!file.IsActive)
            throw new NotFoundException(nameof(TemplateFile), request.FileId);

        if (string.IsNullOrWhiteSpace(file.ServerFileRef))
            throw new NotFoundException(nameof(TemplateFile), request.FileId);

        // 3. Build DOCX path safely (CWE-22 guard)
        var webRootPath = _webRootProvider.WebRootPath;
        var docxPath = Path.GetFullPath(
            Path.Combine(webRootPath, file.ServerFileRef.TrimStart('/')));

        // The resolved path must start with the full web root path; otherwise the file is reported
        // as not found.
        if (!docxPath.StartsWith(Path.GetFullPath(webRootPath), StringComparison.OrdinalIgnoreCase))
            throw new NotFoundException(nameof(TemplateFile), request.FileId);

        if (!File.Exists(docxPath))
            throw new NotFoundException(nameof(TemplateFile), request.FileId);

        // 4. Convert DOCX → HTML fragment
        await using var fs = new FileStream(docxPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Copy into a seekable MemoryStream first
        using var ms = new MemoryStream();
        await fs.CopyToAsync(ms, cancellationToken);
        // The copy leaves the position at the end; rewinding lets the renderer read from the first
        // byte. The whole file is held in memory.
        ms.Position = 0;

        return _renderer.RenderHtml(ms);
    }
}
