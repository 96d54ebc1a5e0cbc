/*
 * Builds one page of a user's template packages, optionally filtered by folder, and fills in
 * figures on each mapped item that the mapping does not supply. File count and total size come
 * from each package's active files on disk. Document counts come from one batched repository query
 * over the page's ids. The page and the total count are fetched separately and combined into the
 * paginated result.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Models;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Queries.GetTemplatesList;

public class GetTemplatesListHandler : IRequestHandler<GetTemplatesListQuery, PaginatedList<TemplateDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IWebRootPathProvider _webRootProvider;

    public GetTemplatesListHandler(IUnitOfWork unitOfWork, IMapper mapper, IWebRootPathProvider webRootProvider)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _webRootProvider = webRootProvider;
    }

    public async Task<PaginatedList<TemplateDto>> Handle(GetTemplatesListQuery request, CancellationToken cancellationToken)
    {
        var templates = await _unitOfWork.Templates.GetByUserIdAsync(
            request.UserId, request.Page, request.Limit, request.FolderId, request.NoFolder, cancellationToken);
        var totalCount = await _unitOfWork.Templates.CountByUserIdAsync(request.UserId, request.FolderId, request.NoFolder, cancellationToken);

        var dtos = _mapper.Map<List<TemplateDto>>(templates);

        // Calculate TotalSizeBytes, FileCount from files
        var webRootPath = _webRootProvider.WebRootPath;
        // Index i pairs templates[i] with dtos[i], which relies on the mapped list keeping the
        // order and length of the entity list.
        for (int i = 0; i < templates.Count; i++)
        {
            long totalSize = 0;
            int fileCount = 0;
            foreach (var file in templates[i].TemplateFiles)
            {
                // An active file with a stored reference is counted even if it is missing on disk
                // or resolving its path throws; such a file just adds zero bytes.
                if (!file.IsActive || string.IsNullOrEmpty(file.ServerFileRef)) continue;
                fileCount++;
                try
                {
                    var fullPath = Path.GetFullPath(Path.Combine(webRootPath, file.ServerFileRef.TrimStart('/', '\\')));
                    if (File.Exists(fullPath))
                        totalSize += new FileInfo(fullPath).Length;
                }
                catch { }
            }
            dtos[i].TotalSizeBytes = totalSize;
            dtos[i].FileCount = fileCount;
        }

        // Populate DocumentCount
        var templateIds = dtos.Select(d => d.Id).ToList();
        var docCounts = await _unitOfWork.Templates.CountDocumentsByTemplateIdsAsync(templateIds, cancellationToken);
        foreach (var dto in dtos)
            dto.DocumentCount = docCounts.TryGetValue(dto.Id, out var cnt) ? cnt : 0;

        return PaginatedList<TemplateDto>.Create(dtos, totalCount, request.Page, request.Limit);
    }
}
