/*
 * Builds an in-memory zip of a user's template for download. Files are taken in SortOrder; a file
 * is skipped if it is inactive, has no stored path, resolves outside the web root or is missing on
 * disk. Each entry is named from RelativePath or OriginalName, with a number added on a clash. The
 * rewound stream is returned under the template name, stripped of invalid file-name characters.
 */
using System.IO.Compression;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Models;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Queries.DownloadTemplateZip;

/// <summary>
/// Zips the template's active files that exist on disk, in their order; entries are named by the
/// file's RelativePath or OriginalName, made unique.
/// </summary>
public class DownloadTemplateZipHandler : IRequestHandler<DownloadTemplateZipQuery, FileDownloadResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IWebRootPathProvider _webRootProvider;

    public DownloadTemplateZipHandler(IUnitOfWork unitOfWork, IWebRootPathProvider webRootProvider)
    {
        _unitOfWork = unitOfWork;
        _webRootProvider = webRootProvider;
    }

    public async Task<FileDownloadResult> Handle(DownloadTemplateZipQuery request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken);
        if (template is null || template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        var webRoot = Path.GetFullPath(_webRootProvider.WebRootPath);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ms = new MemoryStream();
        // leaveOpen lets ms outlive the archive. Disposing the archive at the end of this block
        // writes the zip's central directory, so ms is complete only after the block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in template.TemplateFiles.Where(f => f.IsActive).OrderBy(f => f.SortOrder))
            {
                if (string.IsNullOrWhiteSpace(file.ServerFileRef)) continue;
                // Same guard as a single download: the path must stay under the web root.
                var path = Path.GetFullPath(Path.Combine(webRoot, file.ServerFileRef.TrimStart('/', '\\')));
                if (!path.StartsWith(webRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) continue;

                var name = file.RelativePath ?? file.OriginalName;
                var ext = Path.GetExtension(name);
                var unique = name;
                // Names compare case-insensitively: a second "Report.docx" becomes "Report
                // (2).docx" and a third becomes "Report (3).docx".
                for (var i = 2; !names.Add(unique); i++)
                    unique = $"{name[..^ext.Length]} ({i}){ext}";
                zip.CreateEntryFromFile(path, unique);
            }
        }
        ms.Position = 0;

        // A name made only of invalid characters leaves safeName empty, and the download is then
        // named ".zip".
        var safeName = new string(template.Name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        return new FileDownloadResult(ms, "application/zip", $"{safeName}.zip");
    }
}
