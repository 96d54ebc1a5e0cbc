/*
 * Returns one page of a user's documents, optionally filtered by template, and adds to each row
 * the total size and count of files in its output folder on disk. The repository supplies one page
 * of entities plus a total count for the same filter. After mapping, each DTO's folder under the
 * web root is scanned. Filesystem errors are caught per file and per document, so the listing is
 * still returned when disk access fails.
 */
using AutoMapper;
using MediatR;
using Microsoft.Extensions.Options;
using MeldaRo.Application.Common.Models;
using MeldaRo.Application.Common.Settings;
using MeldaRo.Application.DTOs.Documents;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Documents.Queries.GetDocumentsList;

public class GetDocumentsListHandler : IRequestHandler<GetDocumentsListQuery, PaginatedList<DocumentDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly FileStorageSettings _storage;

    public GetDocumentsListHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IWebRootPathProvider webRootProvider,
        IOptions<FileStorageSettings> storage)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _webRootProvider = webRootProvider;
        _storage = storage.Value;
    }

    public async Task<PaginatedList<DocumentDto>> Handle(GetDocumentsListQuery request, CancellationToken cancellationToken)
    {
        // Items and count come from two separate queries that take the same UserId and TemplateId,
        // so totalCount covers the whole filtered set rather than one page.
        var items = await _unitOfWork.Documents.GetByUserIdAsync(
            request.UserId, request.Page, request.Limit, request.TemplateId, cancellationToken);
        var totalCount = await _unitOfWork.Documents.CountByUserIdAsync(
            request.UserId, request.TemplateId, cancellationToken);

        var dtos = _mapper.Map<List<DocumentDto>>(items);

        // Hydrate per-row total output disk usage and file count from the document's
        // output directory on disk.
        var webRoot = _webRootProvider.WebRootPath;
        // A null or empty OutputDirectory setting falls back to "outputs".
        var outputSubdir = string.IsNullOrEmpty(_storage.OutputDirectory) ? "outputs" : _storage.OutputDirectory;
        foreach (var dto in dtos)
        {
            try
            {
                // Leading slashes are trimmed because Path.Combine discards earlier parts when a
                // later part is rooted, so "/files" would otherwise replace the web root instead
                // of becoming webRoot/files/{id}.
                var outputDir = Path.Combine(webRoot, outputSubdir.TrimStart('/', '\\'), dto.Id.ToString());
                // Documents without a folder are skipped, and their DTO fields are left as the
                // mapper set them.
                if (!Directory.Exists(outputDir)) continue;
                long total = 0;
                int count = 0;
                // Only files directly inside the folder are counted; subfolders are not searched.
                foreach (var filePath in Directory.EnumerateFiles(outputDir, "*", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        total += new FileInfo(filePath).Length;
                        count++;
                    }
                    catch
                    {
                        // Ignore unreadable entries (race with a concurrent delete, etc.)
                    }
                }
                // The fields are assigned only after the whole scan, so an exception during
                // enumeration leaves them unchanged rather than partly summed.
                dto.TotalOutputSizeBytes = total;
                dto.OutputCount = count;
            }
            catch
            {
                // No outputs or filesystem unavailable — leave TotalOutputSizeBytes = 0.
            }
        }

        // Page and Limit are passed through unchanged, together with the count from the separate
        // query.
        return PaginatedList<DocumentDto>.Create(dtos, totalCount, request.Page, request.Limit);
    }
}
