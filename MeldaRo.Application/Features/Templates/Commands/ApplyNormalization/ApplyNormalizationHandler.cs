/*
 * Normalizes one stored DOCX file of a user's template by swapping marked text for field tokens,
 * then records those fields against the template and the file. The handler loads the template with
 * its files and fields, checks ownership, and resolves the file's path under the web root. It then
 * gives the open stream and the mappings to the normalizer service, which returns new bytes and a
 * result for each mapping. The bytes are written back through a temp file only when something was
 * replaced. Fields and file-field links are upserted and all database changes are committed by the
 * one SaveChangesAsync call near the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Commands.ApplyNormalization
{
    public class ApplyNormalizationHandler : IRequestHandler<ApplyNormalizationCommand, ApplyNormalizationResult>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IDocxNormalizerService _normalizerService;
        private readonly IWebRootPathProvider _webRootProvider;
        private readonly ILogger<ApplyNormalizationHandler> _logger;

        public ApplyNormalizationHandler(
            IUnitOfWork unitOfWork,
            IDocxNormalizerService normalizerService,
            IWebRootPathProvider webRootProvider,
            ILogger<ApplyNormalizationHandler> logger)
        {
            _unitOfWork = unitOfWork;
            _normalizerService = normalizerService;
            _webRootProvider = webRootProvider;
            _logger = logger;
        }

        public async Task<ApplyNormalizationResult> Handle(ApplyNormalizationCommand command, CancellationToken cancellationToken)
        {
            // 1. Verify template exists and belongs to user
            var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(command.TemplateId, cancellationToken)
                ?? throw new NotFoundException("TemplatePackage", command.TemplateId);

            // A template owned by another user throws the same NotFoundException as a missing one,
            // so the caller cannot tell the two apart.
            if (template.UserId != command.UserId)
                throw new NotFoundException("TemplatePackage", command.TemplateId);

            // 2. Verify file exists and belongs to template
            var templateFile = template.TemplateFiles
                .FirstOrDefault(f => f.Id == command.FileId && f.IsActive)
                ?? throw new NotFoundException("TemplateFile", command.FileId);

            if (string.IsNullOrEmpty(templateFile.ServerFileRef))
                throw new NotFoundException("TemplateFile", command.FileId); // file is metadata-only

            var webRoot = _webRootProvider.WebRootPath;
            // Leading slashes are trimmed so that Path.Combine does not treat the reference as
            // rooted and drop webRoot; GetFullPath then resolves any "." or ".." segments, e.g.
            // "/uploads/a.docx" becomes "<webRoot>/uploads/a.docx".
            var fullPath = Path.GetFullPath(Path.Combine(webRoot, templateFile.ServerFileRef.TrimStart('/', '\\')));
            var normalizedWebRoot = Path.GetFullPath(webRoot);

            // The resolved path must lie strictly inside the web root; appending the separator
            // stops a sibling folder such as "wwwroot2" passing a plain prefix test, and the web
            // root itself fails.
            if (!fullPath.StartsWith(normalizedWebRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new NotFoundException("TemplateFile", command.FileId);
            if (!File.Exists(fullPath))
                throw new NotFoundException("TemplateFile", command.FileId);

            // 3. Build mappings from command. Each marker carries the key of the field that step 6
            // links: an existing field matched loosely, else the first mapping with that code.
            var existingFieldsByNorm = template.TemplateFields
                .ToDictionary(f => NormalizeForComparison(f.FieldKey), StringComparer.Ordinal);
            // Example: mapping code "ClientName" and existing key "client_name" both normalize to
            // "clientname", so the marker uses "client_name".
            var keysByNorm = command.Mappings.GroupBy(m => NormalizeForComparison(m.FieldCode)).ToDictionary(
                g => g.Key, g => existingFieldsByNorm.TryGetValue(g.Key, out var f) ? f.FieldKey : g.First().FieldCode);
            // Keeps the order of command.Mappings, pairing each OriginalText with its resolved
            // key.
            var mappings = command.Mappings
                .Select(m => (m.OriginalText, keysByNorm[NormalizeForComparison(m.FieldCode)]))
                .ToList()
                .AsReadOnly();

            // 4. Apply normalization: coalesce runs and replace text with tokens
            byte[] modifiedBytes;
            List<(string OriginalText, string FieldCode, bool Replaced)> replacementResults;

            // The file is opened read-only and closed before step 5 replaces the same path.
            await using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                (modifiedBytes, replacementResults) = await _normalizerService
                    .CoalesceAndReplaceAsync(stream, mappings);
            }

            // 5. Write modified DOCX back to disk (only if something was replaced)
            var anyReplaced = replacementResults.Any(r => r.Replaced);
            // When nothing matched, the file is left untouched, but fields and links are still
            // upserted below.
            if (anyReplaced)
            {
                // The temp file sits beside the target with a 32-hex-digit GUID suffix, so the
                // move stays within one directory.
                var tempPath = $"{fullPath}.{Guid.NewGuid():N}.tmp";
                try
                {
                    await File.WriteAllBytesAsync(tempPath, modifiedBytes, cancellationToken);
                    // The original is replaced only after the full content has been written to the
                    // temp file.
                    File.Move(tempPath, fullPath, overwrite: true);
                }
                catch
                {
                    // On failure the temp file is removed and the exception rethrown; nothing has
                    // been saved to the database yet.
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                    throw;
                }

                _logger.LogInformation(
                    "Applied normalization to file {FileId} of template {TemplateId}: {Count} replacements",
                    command.FileId, command.TemplateId, replacementResults.Count(r => r.Replaced));
            }

            // 6. Upsert TemplateFields and TemplateFileFields
            var existingFileFields = await _unitOfWork.Templates.GetFileFieldsAsync(command.FileId, cancellationToken);
            // Tracks the fields already linked to this file, so no link is added twice.
            var existingFieldIds = existingFileFields.Select(ff => ff.TemplateFieldId).ToHashSet();

            int fieldsCreated = 0;
            int fieldsExisting = 0;
            // Compute sort order offset from existing template fields
            int sortOrder = template.TemplateFields.Count;

            foreach (var mapping in command.Mappings)
            {
                var normalizedCode = NormalizeForComparison(mapping.FieldCode);

                TemplateField field;
                if (existingFieldsByNorm.TryGetValue(normalizedCode, out var existing))
                {
                    // A matched field is unarchived and reused as is; the mapping's Label and
                    // FieldType are not applied to it.
                    existing.IsArchived = false;
                    field = existing;
                    fieldsExisting++;
                }
                else
                {
                    field = new TemplateField
                    {
                        TemplatePackageId = command.TemplateId,
                        FieldKey = mapping.FieldCode,
                        DefaultLabel = mapping.Label,
                        FieldType = ParseFieldType(mapping.FieldType),
                        SortOrder = sortOrder++
                    };
                    await _unitOfWork.Templates.AddFieldAsync(field, cancellationToken);
                    // Registering the new field makes any later mapping with the same normalized
                    // code reuse it and count as existing.
                    existingFieldsByNorm[normalizedCode] = field;
                    fieldsCreated++;
                }

                if (!existingFieldIds.Contains(field.Id))
                {
                    await _unitOfWork.Templates.AddFileFieldAsync(new TemplateFileField
                    {
                        TemplateFileId = command.FileId,
                        TemplateFieldId = field.Id
                    }, cancellationToken);
                    // Updated here so that a later mapping resolving to the same field adds no
                    // second link.
                    existingFieldIds.Add(field.Id);
                }
            }

            // This one save persists the unarchived fields, the new fields and the new links
            // together.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // FieldsCreated plus FieldsExisting equals the number of mappings; Results take their
            // FieldCode from the normalizer, so it holds the resolved key.
            return new ApplyNormalizationResult
            {
                FieldsCreated = fieldsCreated,
                FieldsExisting = fieldsExisting,
                Results = replacementResults.Select(r => new MappingApplicationResult
                {
                    FieldCode = r.FieldCode,
                    Replaced = r.Replaced,
                    OriginalText = r.OriginalText
                }).ToList(),
                FileModified = anyReplaced
            };
        }

        /// <summary>
        /// Matching ignores case; "email" and "phone" become Text, "checkbox" becomes Boolean, and
        /// null or any other value falls back to Text.
        /// </summary>
        private static FieldType ParseFieldType(string typeName)
        {
            return typeName?.ToLowerInvariant() switch
            {
                "textarea" => FieldType.Textarea,
                "number" => FieldType.Number,
                "date" => FieldType.Date,
                "select" => FieldType.Select,
                "checkbox" => FieldType.Boolean,
                "email" => FieldType.Text,
                "phone" => FieldType.Text,
                _ => FieldType.Text
            };
        }

        /// <summary>
        /// Drops underscores and spaces and lowercases, so "Client_Name" and "client name" both
        /// give "clientname".
        /// </summary>
        private static string NormalizeForComparison(string key)
        {
            return key
                .Replace("_", "")
                .Replace(" ", "")
                .ToLowerInvariant();
        }
    }
}
