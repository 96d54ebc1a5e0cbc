/*
 * Replaces the stored document of one template file with a new upload. It first checks the
 * extension, ownership, that the file exists and that its stored path resolves inside the web
 * root. It then buffers the upload, writes it as docx over the old path and renames the file.
 * TemplateFileIngest reconciles the template against the written file, and the resulting DTO gets
 * its candidate counts from that file.
 */
using AutoMapper;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;
using FluentValidation.Results;
using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.ReplaceTemplateFile;

public class ReplaceTemplateFileHandler : IRequestHandler<ReplaceTemplateFileCommand, TemplateFileDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IDocxParserService _docxParser;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly ITemplatePreviewRenderer _previewRenderer;
    private readonly IDocFormatNormalizer _docNormalizer;

    public ReplaceTemplateFileHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IDocxParserService docxParser,
        IWebRootPathProvider webRootProvider,
        ITemplatePreviewRenderer previewRenderer,
        IDocFormatNormalizer docNormalizer)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _docxParser = docxParser;
        _webRootProvider = webRootProvider;
        _previewRenderer = previewRenderer;
        _docNormalizer = docNormalizer;
    }

    public async Task<TemplateFileDto> Handle(ReplaceTemplateFileCommand request, CancellationToken cancellationToken)
    {
        // The name check runs before any database read.
        if (!TemplateFileIngest.HasAllowedExtension(request.FileName))
        {
            throw new Common.Exceptions.ValidationException(new[]
            {
                new ValidationFailure("FileName", "Only .docx, .doc or .rtf files are allowed.")
            });
        }

        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken);
        if (template is null)
            throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        // Another user's template gives the same not-found error as a missing one.
        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        var file = template.TemplateFiles.FirstOrDefault(f => f.Id == request.FileId)
            ?? throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);

        // A file row with no stored path is raised as an invalid operation rather than as not
        // found.
        if (string.IsNullOrEmpty(file.ServerFileRef))
        {
            throw new InvalidOperationException("File on disk reference is missing.");
        }

        var webRoot = _webRootProvider.WebRootPath;
        // Leading slashes are trimmed so that Path.Combine keeps the web root, turning "/t/a.docx"
        // into <webRoot>/t/a.docx. GetFullPath then resolves any ".." segments before the check
        // below.
        var fullPath = Path.GetFullPath(Path.Combine(webRoot, file.ServerFileRef.TrimStart('/', '\\')));
        // A path that resolves outside the web root is reported as a missing file.
        if (!fullPath.StartsWith(Path.GetFullPath(webRoot), StringComparison.OrdinalIgnoreCase))
            throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);

        // The upload is checked before the stored file is touched, so a refused file leaves the old
        // one as it was. A converted .doc or .rtf is written as docx to the same path, so the stored
        // reference stays the same and later reads always see docx bytes.
        using var buffer = new MemoryStream();
        // The whole upload is held in memory, and the caller's stream is disposed here once it has
        // been copied.
        await using (var stream = request.FileStream)
            await stream.CopyToAsync(buffer, cancellationToken);
        await File.WriteAllBytesAsync(fullPath, _docNormalizer.EnsureDocx(buffer.ToArray()).DocxBytes, cancellationToken);

        // The stored name keeps the upload's own extension, even when the bytes written are docx.
        file.OriginalName = request.FileName;

        await TemplateFileIngest.ReconcileAsync(fullPath, template, file, _unitOfWork, _docxParser, cancellationToken);

        // The file is mapped only after reconciling, so the DTO is built from its reconciled
        // state.
        var dto = _mapper.Map<TemplateFileDto>(file);

        TemplateFileIngest.CountCandidates(dto, fullPath, _docxParser, _previewRenderer);
        return dto;
    }
}
