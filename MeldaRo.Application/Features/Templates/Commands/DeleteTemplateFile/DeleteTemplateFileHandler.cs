/*
 * Removes one file from a user's template package. The handler checks ownership and looks the file
 * up among the template's loaded files, so an id from another template is not found. If the file
 * has a storage reference, its physical copy under the web root is deleted; then the record is
 * removed and the change saved. The disk delete is best-effort: if it throws, the record is still
 * removed.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Commands.DeleteTemplateFile;

public class DeleteTemplateFileHandler : IRequestHandler<DeleteTemplateFileCommand>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IWebRootPathProvider _webRootProvider;

    public DeleteTemplateFileHandler(
        IUnitOfWork unitOfWork,
        IWebRootPathProvider webRootProvider)
    {
        _unitOfWork = unitOfWork;
        _webRootProvider = webRootProvider;
    }

    public async Task Handle(DeleteTemplateFileCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        var file = template.TemplateFiles.FirstOrDefault(f => f.Id == request.FileId)
            ?? throw new NotFoundException(nameof(TemplateFile), request.FileId);

        if (!string.IsNullOrWhiteSpace(file.ServerFileRef))
        {
            try
            {
                // Leading slashes and backslashes are trimmed so Path.Combine does not treat the
                // reference as rooted and drop the web root. For example, "/uploads/a.docx"
                // becomes the web root plus uploads/a.docx.
                var physicalPath = Path.GetFullPath(Path.Combine(
                    _webRootProvider.WebRootPath,
                    file.ServerFileRef.TrimStart('/', '\\')));
                if (File.Exists(physicalPath)) File.Delete(physicalPath);
            }
            catch { /* Best-effort — prevent stale file accumulation */ }
        }

        await _unitOfWork.Templates.RemoveFileAsync(file, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
