using System.Text.Json;
using AutoMapper;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.Common.Settings;
using MeldaRo.Application.DTOs.Jobs;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Documents.Commands.ExportDocument;

/// <summary>
/// Exports a document's template files with its field values merged in. Users without an
/// active subscription get <see cref="FreeTierMonthlyQuota"/> exports per 30-day window;
/// subscribers use their package's monthly quota, and packages flagged as monthly-unlimited
/// skip the quota check. One-off export credits cover exports once the quota is used up.
/// </summary>
public class ExportDocumentHandler(
    IUnitOfWork unitOfWork,
    IMapper mapper,
    IDocxMergeService mergeService,
    IWebRootPathProvider webRootProvider,
    IOptions<FileStorageSettings> storageSettings,
    IPaymentDbContext db,
    IBalanceIntegrityService balanceIntegrity,
    IPerpetualLicenseService perpetualLicense,
    ILogger<ExportDocumentHandler> logger
) : IRequestHandler<ExportDocumentCommand, JobDto>
{
    /// <summary>
    /// Exports allowed per 30-day window for users without an active subscription.
    /// </summary>
    private const int FreeTierMonthlyQuota = 5;

    public async Task<JobDto> Handle(ExportDocumentCommand request, CancellationToken cancellationToken)
    {
        var document = await unitOfWork.Documents.GetWithFieldValuesAsync(request.DocumentId, cancellationToken);
        // Another user's document raises the same NotFound as a missing one, so callers cannot
        // tell the two apart.
        if (document is null || document.UserId != request.UserId)
        {
            throw new NotFoundException(nameof(DocumentPackage), request.DocumentId);
        }

        var template = await unitOfWork.Templates.GetWithFilesAndFieldsAsync(document.TemplatePackageId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), document.TemplatePackageId);

        // ---- Quota + charge — runs BEFORE we touch the merge engine.
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken)
            ?? throw new NotFoundException(nameof(User), request.UserId);

        // The charge is saved here, before the job exists or any file is read. An exception later
        // in this handler does not give the unit back.
        await EnsureQuotaAndChargeAsync(user, cancellationToken);

        // Files to render: all active, or just the user's selection.
        var files = template.TemplateFiles.Where(f => f.IsActive).OrderBy(f => f.SortOrder).ThenBy(f => f.OriginalName).ToList();
        // Every other case renders all active files, including Selected with a null or empty list.
        if (request.Scope == ExportScope.Selected && request.FileIds is { Count: > 0 })
        {
            var fileIdSet = new HashSet<Guid>(request.FileIds);
            files = files.Where(f => fileIdSet.Contains(f.Id)).ToList();
        }

        // Field values keyed by FieldKey. Template fields keyed by id, so each saved
        // value can be looked up by its DocumentFieldValue.TemplateFieldId.
        var templateFieldById = template.TemplateFields
            .Where(f => !f.IsArchived)
            .ToDictionary(f => f.Id);
        // Keys are case-insensitive. If two fields' keys differ only by case, the value handled
        // last replaces the earlier one.
        var fieldValues = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var fv in document.FieldValues)
        {
            // Values whose template field is archived or no longer exists are left out of the
            // merge.
            if (!templateFieldById.TryGetValue(fv.TemplateFieldId, out var templateField)) continue;
            object? value;
            try
            {
                value = JsonSerializer.Deserialize<JsonElement>(fv.ValueJson);
            }
            catch (JsonException ex)
            {
                // A stored value should always be valid JSON; if it isn't, fall back to
                // the raw string so the export still completes — but log it, since it
                // points at bad data rather than a user error.
                logger.LogWarning(ex, "Field value for key '{FieldKey}' (DocumentFieldValue {FvId}) is not valid JSON; using raw string.",
                    templateField.FieldKey, fv.Id);
                // The raw string passes through unchanged, not as a JsonElement.
                value = fv.ValueJson;
            }
            // A columnless repeater that is not rendered one value per line holds its values
            // as a raw array; join those into one string so the merge produces a single line.
            if (!templateField.RepeaterValuesPerLine
                && IsColumnlessRepeater(templateField)
                && value is JsonElement je
                && je.ValueKind == JsonValueKind.Array)
            {
                // For example, ["a", {"x":"1"}, {"x":"1","y":"2"}] becomes "a, 1, x: 1, y: 2".
                value = JoinColumnlessInline(je);
            }
            fieldValues[templateField.FieldKey] = value;
        }

        var job = new Job
        {
            UserId = request.UserId,
            JobType = JobType.Export,
            Status = JobStatus.Processing,
            ReferenceId = request.DocumentId,
        };
        // The job is saved as Processing before any file is written. This handler sets Completed only
        // after all outputs are recorded.
        await unitOfWork.Jobs.CreateAsync(job, cancellationToken);
        await unitOfWork.SaveChangesAsync(cancellationToken);

        // A failure from here on is recorded on the job before it is rethrown.
        try
        {
            var webRoot = webRootProvider.WebRootPath;
            var outputSubDir = storageSettings.Value.OutputDirectory;
            var outputDir = Path.Combine(webRoot, outputSubDir, request.DocumentId.ToString());
            // This is a no-op when the directory already exists.
            Directory.CreateDirectory(outputDir);

            // Version the export filenames from the document's output history, so a re-export
            // writes a NEW file instead of overwriting the previous one. Outputs without a
            // prior history start from 1.
            var priorOutputs = await unitOfWork.Documents.GetOutputsAsync(request.DocumentId, cancellationToken);
            // Version is one more than the highest version among outputs for the files being exported
            // and merged outputs (which have no TemplateFileId). For example, prior versions 1 and 3
            // give 4.
            var exportVersion = priorOutputs
                .Where(o => !o.TemplateFileId.HasValue || files.Any(f => f.Id == o.TemplateFileId))
                .Select(o => o.ExportVersion)
                .DefaultIfEmpty(0)
                .Max() + 1;

            // A merge request with zero or one file takes the per-file path.
            if (request.MergeIntoOne && files.Count > 1)
            {
                // ---- MERGED: concatenate all selected template files into one .docx (and
                // optionally convert the combined result to PDF). ----
                var mergedParts = new List<byte[]>();
                foreach (var f in files)
                {
                    if (string.IsNullOrEmpty(f.ServerFileRef)) continue;
                    // The leading '/' is trimmed because Path.Combine drops webRoot when the second
                    // part is rooted.
                    var templatePath = Path.Combine(webRoot, f.ServerFileRef.TrimStart('/'));
                    // Files that are missing on disk or have no reference are skipped silently. The
                    // job still ends as Success, even with no output.
                    if (!File.Exists(templatePath)) continue;
                    await using var templateStream = new FileStream(templatePath, FileMode.Open, FileAccess.Read);
                    mergedParts.Add(mergeService.Merge(templateStream, fieldValues));
                }

                // If no part could be rendered, no output is recorded.
                if (mergedParts.Count > 0)
                {
                    var combined = mergeService.CombineDocuments(mergedParts);
                    var shouldPdf = request.Format == ExportFormat.Pdf;
                    // Conversion runs once, on the combined document.
                    if (shouldPdf) combined = mergeService.ConvertToPdf(combined);
                    var ext = shouldPdf ? "pdf" : "docx";

                    var outFileName = $"merged_{exportVersion}.{ext}";
                    var outPath = Path.Combine(outputDir, outFileName);
                    // The stored reference always uses '/', whatever the platform's separator is.
                    var relativeOutputPath = Path.Combine(outputSubDir, request.DocumentId.ToString(), outFileName).Replace('\\', '/');
                    await File.WriteAllBytesAsync(outPath, combined, cancellationToken);

                    var output = new DocumentOutput
                    {
                        DocumentPackageId = request.DocumentId,
                        TemplateFileId = null, // merged output isn't tied to a single file
                        OutputName = $"{document.Name}_merged.{ext}",
                        OutputFileRef = relativeOutputPath,
                        ExportVersion = exportVersion,
                    };
                    // This is persisted by the SaveChangesAsync after the loop, together with the job
                    // status.
                    await unitOfWork.Documents.AddOutputAsync(output, cancellationToken);
                }
            }
            else
            {
                // ---- PER-FILE (default): render each selected template separately. ----
                foreach (var file in files)
                {
                    if (string.IsNullOrEmpty(file.ServerFileRef)) continue;
                    var templatePath = Path.Combine(webRoot, file.ServerFileRef.TrimStart('/'));
                    if (!File.Exists(templatePath)) continue;

                    await using var templateStream = new FileStream(templatePath, FileMode.Open, FileAccess.Read);
                    var merged = mergeService.Merge(templateStream, fieldValues);

                    var shouldPdf = request.Format == ExportFormat.Pdf;
                    if (shouldPdf)
                        merged = mergeService.ConvertToPdf(merged);
                    var ext = shouldPdf ? "pdf" : "docx";

                    // The file id and version together keep re-exports of the same template from
                    // overwriting earlier files.
                    var outFileName = $"{file.Id}_{exportVersion}.{ext}";
                    var outPath = Path.Combine(outputDir, outFileName);
                    var relativeOutputPath = Path.Combine(outputSubDir, request.DocumentId.ToString(), outFileName).Replace('\\', '/');
                    await File.WriteAllBytesAsync(outPath, merged, cancellationToken);

                    // The template's own extension is dropped, and ext reflects the output format.
                    var baseName = Path.GetFileNameWithoutExtension(file.OriginalName);
                    var output = new DocumentOutput
                    {
                        DocumentPackageId = request.DocumentId,
                        TemplateFileId = file.Id,
                        OutputName = $"{document.Name}_{baseName}.{ext}",
                        OutputFileRef = relativeOutputPath,
                        ExportVersion = exportVersion,
                    };
                    await unitOfWork.Documents.AddOutputAsync(output, cancellationToken);
                }
            }
        }
        catch (Exception ex)
        {
            job.Status = JobStatus.Failed;
            job.ErrorMessage = ex.Message;
            await unitOfWork.Jobs.UpdateAsync(job, CancellationToken.None);
            await unitOfWork.SaveChangesAsync(CancellationToken.None);
            throw;
        }

        // Outputs and the Completed status are committed in the same save.
        job.Status = JobStatus.Completed;
        await unitOfWork.Jobs.UpdateAsync(job, cancellationToken);
        await unitOfWork.SaveChangesAsync(cancellationToken);

        return mapper.Map<JobDto>(job);
    }

    /// <summary>
    /// A repeater (or array field) with no active columns: a column counts only if it
    /// wasn't explicitly removed, and a missing, empty, non-array or unparsable columns
    /// value means no columns at all.
    /// </summary>
    private static bool IsColumnlessRepeater(TemplateField field)
    {
        // Only repeatable or Repeater fields can be columnless.
        if (!field.IsRepeatable && field.FieldType != FieldType.Repeater) return false;
        if (string.IsNullOrWhiteSpace(field.RepeaterColumnsJson)) return true;
        try
        {
            using var doc = JsonDocument.Parse(field.RepeaterColumnsJson);
            // A root that isn't an array, like a parse failure, is treated as having no columns.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return true;
            var active = 0;
            foreach (var c in doc.RootElement.EnumerateArray())
            {
                // Entries that are not objects never count as columns.
                if (c.ValueKind != JsonValueKind.Object) continue;
                // Only a JSON true removes a column. A string "true" still counts as active.
                if (c.TryGetProperty("removed", out var r) && r.ValueKind == JsonValueKind.True) continue;
                active++;
            }
            return active == 0;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Flattens a stored array of scalars or {column: value} row maps into a single string
    /// for the merge engine: a single-key row object contributes just its one value, a
    /// multi-key row object contributes "key: value" pairs, and all per-row strings are
    /// joined with ", ".
    /// </summary>
    private static string JoinColumnlessInline(JsonElement arr)
    {
        var parts = new List<string>();
        foreach (var entry in arr.EnumerateArray())
        {
            string part;
            if (entry.ValueKind == JsonValueKind.Object)
            {
                var kept = entry.EnumerateObject()
                    .Where(p => !string.IsNullOrWhiteSpace(JsonElementToString(p.Value)))
                    .ToList();
                // A row whose values are all blank contributes nothing.
                if (kept.Count == 0) continue;
                part = kept.Count == 1
                    ? JsonElementToString(kept[0].Value)
                    : string.Join(", ", kept.Select(p => p.Name + ": " + JsonElementToString(p.Value)));
            }
            else
            {
                part = JsonElementToString(entry);
            }
            // Blank scalars and blank rows are dropped, so no empty ", ," segments appear.
            if (!string.IsNullOrWhiteSpace(part)) parts.Add(part);
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Numbers keep their stored text, so 1.50 stays "1.50". Nested objects and arrays come out as
    /// raw JSON.
    /// </summary>
    private static string JsonElementToString(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString() ?? string.Empty,
        JsonValueKind.Number => el.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => string.Empty,
        _ => el.GetRawText(),
    };

    /// <summary>
    /// Decides whether this export is allowed and, if so, debits it:
    ///  1. An active perpetual licence charges nothing.
    ///  2. Otherwise an active subscription whose package is monthly-unlimited waives the quota.
    ///  3. Otherwise the user is charged against <c>MonthlyExportsUsed</c> vs
    ///     the monthly quota, falling back to the one-off credit balance.
    ///
    /// Every charging branch re-signs the balance and saves it.
    /// </summary>
    private async Task EnsureQuotaAndChargeAsync(User user, CancellationToken cancellationToken)
    {
        // A single instant is used for the clock guard, the window reset and the subscription
        // expiry check.
        var now = DateTime.UtcNow;

        // Verify the stored balance BEFORE acting on it.
        await balanceIntegrity.VerifyAsync(user, cancellationToken);

        // ---- 1. Perpetual licence. ----
        if (user.PackageCode == "perpetual")
        {
            // Inactive and Forgotten fall through to the normal quota and charge steps.
            switch (await perpetualLicense.ResolveStateAsync(user, cancellationToken))
            {
                case PerpetualLicenseState.Inactive:
                case PerpetualLicenseState.Forgotten:
                    break;
                case PerpetualLicenseState.ActiveHardware:
                    return; // licence valid — exports charge nothing
                case PerpetualLicenseState.ActiveHardwareMismatch:
                    throw new BalanceTamperedException(
                        "Máy đã thay đổi phần cứng — xin key mới từ quản trị để tiếp tục sử dụng bản quyền vĩnh viễn.");
            }
        }

        // ---- 2. Clock guard: a clock more than an hour behind the last observed
        // time is rejected. ----
        if (user.LastSeenAt.HasValue && now < user.LastSeenAt.Value.AddHours(-1))
            throw new MeldaRo.Application.Common.Exceptions.ValidationException("Đồng hồ hệ thống có vấn đề. Vui lòng kiểm tra giờ máy và thử lại.");

        // The new time, like any reset, is persisted only by the saves below. A quota rejection
        // leaves both unsaved.
        user.LastSeenAt = now;

        // ---- 3. Reset MonthlyExportsUsed only when MonthlyResetAt is outdated by >= 30 days ----
        if (user.MonthlyResetAt == null || (now - user.MonthlyResetAt.Value).TotalDays >= 30)
        {
            // The window starts at the moment of the reset, not at a calendar month. The counter
            // restarts 30 × 24 hours after the last reset.
            var lastReset = user.MonthlyResetAt;
            user.MonthlyExportsUsed = 0;
            user.MonthlyResetAt = now;
            logger.LogInformation(
                "Auto-reset monthly export counter for user {UserId} (last reset: {LastReset})",
                user.Id, lastReset
            );
        }

        // ---- 4. Check access level ----
        var hasActiveSub = !string.IsNullOrEmpty(user.PackageCode) && user.PackageExpiresAt > now;

        // Active subscribers whose package is "unlimited" bypass the remaining-quota check
        // entirely; everyone else is charged against their monthly quota, falling back to
        // one-off credits.
        int quota;
        // A null PackageExpiresAt compares false, so it counts as no active subscription.
        if (hasActiveSub)
        {
            var pkg = await db.Packages.FirstOrDefaultAsync(p => p.Code == user.PackageCode, cancellationToken);
            if (pkg?.IsMonthlyUnlimited == true)
            {
                // No quota check — just (re)bind the signature over the unchanged balance.
                balanceIntegrity.Sign(user);
                // This still saves, so the LastSeenAt and reset changes are kept under a fresh
                // signature.
                await db.SaveChangesAsync(cancellationToken);
                return;
            }
            // An unknown package, or one with no quota, gives 0, so only credits can pay.
            quota = pkg?.MonthlyExportQuota ?? 0;
        }
        else
        {
            quota = FreeTierMonthlyQuota;
        }

        // If the counter is above the quota, this gives 0, not a negative. For example, quota 5
        // with 7 used leaves 0.
        var monthlyRemaining = Math.Max(0, quota - user.MonthlyExportsUsed);
        // A negative credit balance counts as none.
        var credits = Math.Max(0, user.ExportCreditsBalance);

        if (monthlyRemaining + credits <= 0)
            throw new QuotaExceededException(
                "Bạn đã hết số lần xuất file cho tháng này. Vui lòng nâng cấp gói hoặc nạp thêm credit để tiếp tục.",
                hasActiveSub ? "monthly_quota" : "export_credits",
                0, 0);

        // Charge the monthly quota first, falling back to credits only when it's exhausted.
        if (monthlyRemaining > 0)
            user.MonthlyExportsUsed += 1;
        else
            user.ExportCreditsBalance -= 1;

        // Rebind the signature over the new balance.
        balanceIntegrity.Sign(user);
        // LastSeenAt, any reset, the charge and the new signature are committed together.
        await db.SaveChangesAsync(cancellationToken);
    }
}
