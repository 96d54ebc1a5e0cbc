/*
 * Adds one Word file to a template. The upload is checked for its extension, the template's
 * ownership and its size, then buffered in memory, converted to .docx by the normalizer and
 * written under the web root at a path built from the new file's Id. The file row is then added,
 * TemplateFileIngest reconciles the document's markers with the template's fields, and
 * CountCandidates fills in the mapped DTO from the written file.
 */
using AutoMapper;
using FluentValidation.Results;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Commands.UploadTemplateFile;

/// <summary>
/// Stores the file as templates/{fileId:N}.docx under the web root (.doc and .rtf converted first),
/// adds it after the template's other files and turns its markers into fields.
/// </summary>
public class UploadTemplateFileHandler : IRequestHandler<UploadTemplateFileCommand, TemplateFileDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IDocxParserService _docxParser;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly ITemplatePreviewRenderer _previewRenderer;
    private readonly IDocFormatNormalizer _docNormalizer;
    private readonly IStorageSettingsService _storageSettings;

    public UploadTemplateFileHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IDocxParserService docxParser,
        IWebRootPathProvider webRootProvider,
        ITemplatePreviewRenderer previewRenderer,
        IDocFormatNormalizer docNormalizer,
        IStorageSettingsService storageSettings)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _docxParser = docxParser;
        _webRootProvider = webRootProvider;
        _previewRenderer = previewRenderer;
        _docNormalizer = docNormalizer;
        _storageSettings = storageSettings;
    }

    public async Task<TemplateFileDto> Handle(UploadTemplateFileCommand request, CancellationToken cancellationToken)
    {
        // With await using, the stream is disposed on every path, including the early throws
        // below, as the command promises.
        await using var upload = request.FileStream;
        if (!TemplateFileIngest.HasAllowedExtension(request.FileName))
            throw Invalid("FileName", "Only .docx, .doc or .rtf files are allowed.");

        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken);
        if (template is null || template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        var maxBytes = _storageSettings.GetCurrent().MaxUploadSizeBytes;
        using var buffer = new MemoryStream();
        // The whole upload is copied before the size check, so the limit is compared with the real
        // byte count rather than a declared length.
        await upload.CopyToAsync(buffer, cancellationToken);
        if (buffer.Length > maxBytes)
            throw Invalid("FileStream", $"The file is larger than {maxBytes} bytes.");

        var file = new TemplateFile
        {
            TemplatePackageId = template.Id,
            OriginalName = Path.GetFileName(request.FileName),
            StorageProvider = StorageProvider.Local,
            SortOrder = template.TemplateFiles.Select(f => f.SortOrder).DefaultIfEmpty(-1).Max() + 1,
            IsActive = true,
            RelativePath = request.RelativePath,
        };
        // The disk name comes from file.Id, not from the user's file name, so the upload's name
        // never reaches the path. The content is .docx even for a .doc or .rtf upload.
        file.ServerFileRef = $"templates/{file.Id:N}.docx";
        var fullPath = Path.Combine(_webRootProvider.WebRootPath, file.ServerFileRef);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The converted bytes are on disk before the row is added, so ReconcileAsync below can
        // open them at fullPath.
        await File.WriteAllBytesAsync(fullPath, _docNormalizer.EnsureDocx(buffer.ToArray()).DocxBytes, cancellationToken);

        await _unitOfWork.Templates.AddFileAsync(file, cancellationToken);
        await TemplateFileIngest.ReconcileAsync(fullPath, template, file, _unitOfWork, _docxParser, cancellationToken);

        var dto = _mapper.Map<TemplateFileDto>(file);
        TemplateFileIngest.CountCandidates(dto, fullPath, _docxParser, _previewRenderer);
        return dto;
    }

    private static ValidationException Invalid(string property, string message)
        => new(new[] { new ValidationFailure(property, message) });
}
