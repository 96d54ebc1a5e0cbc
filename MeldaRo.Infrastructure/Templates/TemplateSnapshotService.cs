/*
 * Captures a template package's state, namely the bytes of its active files under the web root,
 * its field rows and its file-to-field link rows, and restores that state later. RestoreAsync
 * writes the files back first and then reconciles the database rows in a single transaction. A
 * failure in the database step therefore leaves the restored files on disk. Both directions share
 * the scoped ApplicationDbContext and the web-root provider.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.Common.Models;
using MeldaRo.Domain.Entities;
using MeldaRo.Infrastructure.Persistence;

using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Infrastructure.Templates;

internal sealed class TemplateSnapshotService : ITemplateSnapshotService
{
    private readonly ApplicationDbContext _db;
    private readonly IWebRootPathProvider _webRoot;

    public TemplateSnapshotService(ApplicationDbContext db, IWebRootPathProvider webRoot)
    {
        _db = db;
        _webRoot = webRoot;
    }

    public async Task<TemplateSnapshot> CaptureAsync(TemplatePackage template, CancellationToken ct)
    {
        var files = await CaptureFilesAsync(template, ct);
        var fields = CaptureFields(template);
        var fileFields = CaptureFileFields(template);

        return new TemplateSnapshot(files, fields, fileFields);
    }

    /// <summary>
    /// Skips inactive files, files with no server reference, and files missing on disk, so the
    /// snapshot may hold fewer files than the template.
    /// </summary>
    private async Task<IReadOnlyList<FileSnapshot>> CaptureFilesAsync(TemplatePackage template, CancellationToken ct)
    {
        var webRoot = _webRoot.WebRootPath;
        var result = new List<FileSnapshot>();
        foreach (var file in template.TemplateFiles)
        {
            if (!file.IsActive || string.IsNullOrWhiteSpace(file.ServerFileRef)) continue;
            var physicalPath = GetPhysicalPath(webRoot, file.ServerFileRef!);
            if (!File.Exists(physicalPath)) continue;

            var bytes = await File.ReadAllBytesAsync(physicalPath, ct);
            result.Add(new FileSnapshot(file.ServerFileRef!, bytes));
        }
        return result;
    }

    private static IReadOnlyList<FieldSnapshot> CaptureFields(TemplatePackage template)
    {
        return template.TemplateFields.Select(f => new FieldSnapshot(
            f.Id, f.TemplatePackageId, f.FieldKey, f.DefaultLabel, f.FieldType,
            f.IsRequired, f.IsRepeatable, f.SortOrder, f.GroupName,
            f.IsCandidate, f.MarkerKind, f.CandidateRawText,
            f.SelectOptions, f.DefaultValueJson, f.ValidationRulesJson,
            f.RepeaterColumnsJson, f.RepeaterValuesPerLine, f.IsArchived)).ToList();
    }

    /// <summary>
    /// Links are taken from every file, active or not, unlike CaptureFilesAsync, which reads only
    /// active files.
    /// </summary>
    private static IReadOnlyList<FileFieldSnapshot> CaptureFileFields(TemplatePackage template)
    {
        return template.TemplateFiles
            .SelectMany(f => f.FileFields)
            .Select(ff => new FileFieldSnapshot(ff.Id, ff.TemplateFileId, ff.TemplateFieldId))
            .ToList();
    }

    public async Task RestoreAsync(TemplatePackage template, TemplateSnapshot snap, CancellationToken ct)
    {
        await RestoreFilesAsync(snap, ct);
        await RestoreDbGraphAsync(template, snap, ct);
    }

    /// <summary>
    /// Only files in the snapshot are written. Files on disk that the snapshot lacks are left
    /// untouched.
    /// </summary>
    private async Task RestoreFilesAsync(TemplateSnapshot snap, CancellationToken ct)
    {
        var webRoot = _webRoot.WebRootPath;
        foreach (var fileSnap in snap.Files)
        {
            var physicalPath = GetPhysicalPath(webRoot, fileSnap.ServerFileRef);
            var directory = Path.GetDirectoryName(physicalPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The GUID keeps concurrent restores from sharing a temp name. The later move swaps
            // the whole file in at once.
            var tempPath = $"{physicalPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                await File.WriteAllBytesAsync(tempPath, fileSnap.Bytes, ct);
                File.Move(tempPath, physicalPath, overwrite: true);
            }
            catch
            {
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { /* best effort */ }
                }
                throw;
            }
        }
    }

    /// <summary>
    /// The reconcile goes by Id. With current fields {1,2,3} and snapshot fields {2,3,4}, field 1
    /// is removed, fields 2 and 3 are overwritten, and field 4 is inserted with Id 4. Links are
    /// only removed or added, never updated.
    /// </summary>
    private async Task RestoreDbGraphAsync(TemplatePackage template, TemplateSnapshot snap, CancellationToken ct)
    {
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            var currentFields = await _db.Set<TemplateField>()
                .Where(f => f.TemplatePackageId == template.Id)
                .ToListAsync(ct);

            var fileIds = template.TemplateFiles.Select(f => f.Id).ToHashSet();
            // Current links are limited to the files on the in-memory template, so links for files
            // that are not loaded are never removed.
            var currentLinks = await _db.Set<TemplateFileField>()
                .Where(ff => fileIds.Contains(ff.TemplateFileId))
                .ToListAsync(ct);

            var snapFieldIds = snap.Fields.Select(f => f.Id).ToHashSet();
            var snapLinkIds = snap.FileFields.Select(ff => ff.Id).ToHashSet();

            var linksToRemove = currentLinks.Where(ff => !snapLinkIds.Contains(ff.Id)).ToList();
            // Links are marked for removal before their fields, so no remaining link points at a
            // deleted field.
            _db.Set<TemplateFileField>().RemoveRange(linksToRemove);

            var fieldsToRemove = currentFields.Where(f => !snapFieldIds.Contains(f.Id)).ToList();
            _db.Set<TemplateField>().RemoveRange(fieldsToRemove);

            var fieldsById = currentFields
                .Where(f => snapFieldIds.Contains(f.Id))
                .ToDictionary(f => f.Id);

            foreach (var snapField in snap.Fields)
            {
                if (fieldsById.TryGetValue(snapField.Id, out var entity))
                {
                    ApplyFieldSnapshot(entity, snapField);
                }
            }

            var currentFieldIds = currentFields.Select(f => f.Id).ToHashSet();
            foreach (var snapField in snap.Fields.Where(f => !currentFieldIds.Contains(f.Id)))
            {
                var entity = new TemplateField();
                _db.Set<TemplateField>().Add(entity);
                // The Id is set through the change tracker after Add, so the new row keeps the
                // snapshot's key and the links saved below can still point at it.
                _db.Entry(entity).Property("Id").CurrentValue = snapField.Id;
                ApplyFieldSnapshot(entity, snapField);
            }

            // Fields are saved before any link is added, so inserted fields exist before rows that
            // reference them.
            await _db.SaveChangesAsync(ct);

            var currentLinkIds = currentLinks.Select(ff => ff.Id).ToHashSet();
            foreach (var snapLink in snap.FileFields.Where(ff => !currentLinkIds.Contains(ff.Id)))
            {
                var entity = new TemplateFileField
                {
                    TemplateFileId = snapLink.TemplateFileId,
                    TemplateFieldId = snapLink.TemplateFieldId,
                };
                _db.Set<TemplateFileField>().Add(entity);
                _db.Entry(entity).Property("Id").CurrentValue = snapLink.Id;
            }

            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Leading slashes are trimmed because Path.Combine would otherwise treat "/uploads/a.docx" as
    /// rooted and drop webRoot. With the trim, the result is webRoot/uploads/a.docx, made absolute.
    /// </summary>
    private static string GetPhysicalPath(string webRoot, string serverFileRef)
    {
        return Path.GetFullPath(Path.Combine(webRoot, serverFileRef.TrimStart('/', '\\')));
    }

    /// <summary>
    /// Copies every captured column except Id, which identifies the row and is set by the caller
    /// for new rows.
    /// </summary>
    private static void ApplyFieldSnapshot(TemplateField entity, FieldSnapshot snap)
    {
        entity.TemplatePackageId = snap.TemplatePackageId;
        entity.FieldKey = snap.FieldKey;
        entity.DefaultLabel = snap.DefaultLabel;
        entity.FieldType = snap.FieldType;
        entity.IsRequired = snap.IsRequired;
        entity.IsRepeatable = snap.IsRepeatable;
        entity.SortOrder = snap.SortOrder;
        entity.GroupName = snap.GroupName;
        entity.IsCandidate = snap.IsCandidate;
        entity.MarkerKind = snap.MarkerKind;
        entity.CandidateRawText = snap.CandidateRawText;
        entity.SelectOptions = snap.SelectOptions;
        entity.DefaultValueJson = snap.DefaultValueJson;
        entity.ValidationRulesJson = snap.ValidationRulesJson;
        entity.RepeaterColumnsJson = snap.RepeaterColumnsJson;
        entity.RepeaterValuesPerLine = snap.RepeaterValuesPerLine;
        entity.IsArchived = snap.IsArchived;
    }
}
