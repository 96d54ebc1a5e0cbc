/*
 * Expands a zip upload into template files. After the template's ownership and the zip's size and
 * entry-count limits are checked, each Word entry is copied into memory and sent as an
 * UploadTemplateFileCommand. Each file therefore goes through that handler's own checks,
 * conversion and field reconciliation. The returned list holds one DTO per accepted entry, in zip
 * order.
 */
using System.IO.Compression;
using FluentValidation.Results;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Application.Features.Templates.Commands.UploadTemplateFile;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Commands.UploadZip;

/// <summary>
/// Uploads each Word file of the zip as UploadTemplateFile does one. An entry's path is kept as the
/// file's RelativePath and never used as a disk path.
/// </summary>
public class UploadZipHandler : IRequestHandler<UploadZipCommand, List<TemplateFileDto>>
{
    private readonly ISender _sender;
    private readonly IStorageSettingsService _storageSettings;
    private readonly IUnitOfWork _unitOfWork;

    public UploadZipHandler(ISender sender, IStorageSettingsService storageSettings, IUnitOfWork unitOfWork)
    {
        _sender = sender;
        _storageSettings = storageSettings;
        _unitOfWork = unitOfWork;
    }

    public async Task<List<TemplateFileDto>> Handle(UploadZipCommand request, CancellationToken cancellationToken)
    {
        // Checked first, so an unknown or foreign template is 404 whatever the zip holds.
        var template = await _unitOfWork.Templates.GetByIdAsync(request.TemplateId, cancellationToken);
        if (template is null || template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        var limits = _storageSettings.GetCurrent();
        using var buffer = new MemoryStream();
        // The upload is disposed as soon as it has been copied; only the buffer is read after
        // this.
        await using (var upload = request.FileStream)
            await upload.CopyToAsync(buffer, cancellationToken);
        if (buffer.Length > limits.MaxZipSizeBytes)
            throw Invalid($"The zip is larger than {limits.MaxZipSizeBytes} bytes.");

        ZipArchive zip;
        try
        {
            buffer.Position = 0;
            // leaveOpen keeps buffer under the using declaration that owns it, while the archive
            // is disposed by the using block below.
            zip = new ZipArchive(buffer, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException)
        {
            throw Invalid("The file is not a zip archive.");
        }

        using (zip)
        {
            // Every entry counts, including folders and skipped ones, so a zip of 3 documents and
            // 2 folder entries counts 5 against MaxZipEntries.
            if (zip.Entries.Count > limits.MaxZipEntries)
                throw Invalid($"The zip holds more than {limits.MaxZipEntries} entries.");

            var results = new List<TemplateFileDto>();
            foreach (var entry in zip.Entries)
            {
                // Skipped entries are folders (names ending in '/'), anything under __MACOSX/,
                // names starting with ~$, and any name that HasAllowedExtension rejects.
                if (entry.FullName.EndsWith('/') || entry.FullName.StartsWith("__MACOSX/", StringComparison.Ordinal)
                    || entry.Name.StartsWith("~$", StringComparison.Ordinal)
                    || !TemplateFileIngest.HasAllowedExtension(entry.Name))
                    continue;

                var content = new MemoryStream();
                await using (var entryStream = entry.Open())
                    await entryStream.CopyToAsync(content, cancellationToken);
                content.Position = 0;
                // Entries are sent one at a time, and the child handler disposes content. An
                // exception from any entry ends the loop, and nothing is returned for the entries
                // after it.
                results.Add(await _sender.Send(
                    new UploadTemplateFileCommand(request.TemplateId, request.UserId, entry.Name, content, entry.FullName),
                    cancellationToken));
            }
            return results;
        }
    }

    private static ValidationException Invalid(string message)
        => new(new[] { new ValidationFailure("FileStream", message) });
}
