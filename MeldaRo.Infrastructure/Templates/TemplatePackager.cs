/*
 * Packs a user's templates into a zip archive (.sfpkg) and rebuilds them from one. Export loads
 * folders and templates with their fields, overrides and files, turns them into a manifest, and
 * writes manifest.json first, followed by each stored Word file under files/{file id}/{original
 * name}. Preview and import both read the same manifest and accept only two format strings.
 * Preview reports name clashes without writing anything. Import first creates folders in
 * parent-before-child passes, renaming duplicates, and saves them once. It then creates each
 * template with its fields and overrides, copies its files into the web root and links each file
 * to fields by key.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Exceptions;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces.Services;
using MeldaRo.Infrastructure.Persistence;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// Đóng gói/khôi phục gói mẫu (.sfpkg): zip chứa manifest.json (thư mục, tên/mô tả/cấu hình trường) +
/// files/{id}/{tên file gốc} (nội dung file Word mẫu).
/// </summary>
public sealed class TemplatePackager : ITemplatePackager
{
    /// <summary>
    /// Shared by export and import. When writing, null members such as a missing Override or
    /// RootFolderId are left out of manifest.json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Queries, and direct adds of templates, fields and overrides, go through here; folder and
    /// file creation and the bulk saves go through _unitOfWork.
    /// </summary>
    private readonly ApplicationDbContext _db;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Supplies the web root that stored ServerFileRef paths are relative to, both when reading
    /// files for export and when writing them on import.
    /// </summary>
    private readonly IWebRootPathProvider _webRoot;

    public TemplatePackager(ApplicationDbContext db, IUnitOfWork unitOfWork, IWebRootPathProvider webRoot)
    {
        _db = db;
        _unitOfWork = unitOfWork;
        _webRoot = webRoot;
    }

    // ===================== Xuất (Package) =====================

    /// <summary>Gói một mẫu: tên, mô tả, trạng thái, các trường và file Word mẫu.</summary>
    public async Task<PackagedExport> ExportTemplateAsync(Guid templateId, Guid userId, CancellationToken ct = default)
    {
        // The lookup also filters by userId, so a template owned by someone else gives NotFound
        // just like a missing one.
        var template = await LoadFullTemplateAsync(templateId, userId, ct)
            ?? throw new NotFoundException(nameof(TemplatePackage), templateId);
        var manifest = new TemplatePackageManifest { Scope = "template", RootFolderId = null };
        if (template.FolderId is not null)
        {
            // The chain runs from the template's own folder up to its top ancestor, for example
            // [C, B, A]; import rebuilds the nesting from ParentId whatever the order.
            var chain = await BuildFolderChainAsync(template.FolderId.Value, userId, ct);
            manifest.Folders.AddRange(chain.Select(ToPackagedFolder));
        }
        manifest.Templates.Add(ToPackagedTemplate(template));
        var ms = new MemoryStream();
        // Only active files that still exist on disk are copied into the archive, even though the
        // manifest lists every active file.
        WriteArchive(ms, manifest, new[] { template });
        // WriteArchive leaves the stream at its end; it is rewound so the caller reads from the
        // start, and the caller takes ownership of the stream.
        ms.Position = 0;
        // For example, a template named "A/B" gives "AB.sfpkg".
        var filename = SanitizeFilename(template.Name) + ".sfpkg";
        return new PackagedExport(ms, filename);
    }

    /// <summary>Gói cả một thư mục (kèm thư mục con) cùng các mẫu bên trong.</summary>
    public async Task<PackagedExport> ExportFolderAsync(Guid folderId, Guid userId, CancellationToken ct = default)
    {
        // All of the user's folders are loaded once, so the subtree walk below runs in memory with
        // no further queries.
        var allFolders = await _db.TemplateFolders.AsNoTracking()
            .Where(f => f.UserId == userId).ToListAsync(ct);
        // Because the search only covers this user's folders, an existing folder that belongs to
        // another user also ends as NotFound.
        var root = allFolders.FirstOrDefault(f => f.Id == folderId)
            ?? throw new NotFoundException(nameof(TemplateFolder), folderId);

        // Tập các thư mục thuộc nhánh (gồm cả root và con cháu).
        var includedFolders = new List<TemplateFolder> { root };
        // Breadth-first walk: each dequeued id adds its direct children, so the list holds the
        // root, then each deeper level in turn.
        var queue = new Queue<Guid>();
        queue.Enqueue(root.Id);
        while (queue.Count > 0)
        {
            var pid = queue.Dequeue();
            foreach (var child in allFolders.Where(f => f.ParentId == pid))
            {
                includedFolders.Add(child);
                queue.Enqueue(child.Id);
            }
        }
        // Kept as a set so the template query below can test membership of every folder in the
        // subtree.
        var includedFolderIds = includedFolders.Select(f => f.Id).ToHashSet();

        // Toàn bộ mẫu nằm trong các thư mục ấy (mọi trạng thái).
        var templateIds = await _db.TemplatePackages.AsNoTracking()
            .Where(t => t.UserId == userId && t.FolderId != null && includedFolderIds.Contains(t.FolderId.Value))
            .Select(t => t.Id).ToListAsync(ct);
        // Each template is loaded separately with its full graph; any id that no longer loads is
        // skipped instead of failing the export.
        var templates = new List<TemplatePackage>(templateIds.Count);
        foreach (var id in templateIds)
        {
            var full = await LoadFullTemplateAsync(id, userId, ct);
            if (full is not null) templates.Add(full);
        }

        // The root keeps its real ParentId in the manifest. That parent is outside the package, so
        // import places this root under the chosen target.
        var manifest = new TemplatePackageManifest { Scope = "folder", RootFolderId = root.Id };
        manifest.Folders.AddRange(includedFolders.Select(ToPackagedFolder));
        manifest.Templates.AddRange(templates.Select(ToPackagedTemplate));

        var ms = new MemoryStream();
        WriteArchive(ms, manifest, templates);
        ms.Position = 0;
        var filename = SanitizeFilename(root.Name) + ".sfpkg";
        return new PackagedExport(ms, filename);
    }

    /// <summary>Gói toàn bộ workspace — mọi thư mục lẫn mẫu (kể cả lưu trữ/bụi).</summary>
    public async Task<PackagedExport> ExportAllAsync(Guid userId, CancellationToken ct = default)
    {
        // No status or archive filter is applied: every folder and template owned by the user goes
        // into the package.
        var folders = await _db.TemplateFolders.AsNoTracking()
            .Where(f => f.UserId == userId).ToListAsync(ct);
        var templateIds = await _db.TemplatePackages.AsNoTracking()
            .Where(t => t.UserId == userId).Select(t => t.Id).ToListAsync(ct);
        var templates = new List<TemplatePackage>(templateIds.Count);
        foreach (var id in templateIds)
        {
            var full = await LoadFullTemplateAsync(id, userId, ct);
            if (full is not null) templates.Add(full);
        }

        var manifest = new TemplatePackageManifest { Scope = "workspace", RootFolderId = null };
        manifest.Folders.AddRange(folders.Select(ToPackagedFolder));
        manifest.Templates.AddRange(templates.Select(ToPackagedTemplate));

        var ms = new MemoryStream();
        WriteArchive(ms, manifest, templates);
        ms.Position = 0;
        // The timestamp is in UTC, second resolution, for example
        // meldaro-workspace-20240101-093000.sfpkg.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        // The prefix is fixed, so only the UTC stamp tells two workspace exports apart.
        var filename = $"meldaro-workspace-{stamp}.sfpkg";
        return new PackagedExport(ms, filename);
    }

    // ===================== Nhập (Import) =====================

    /// <summary>Đọc gói để preview xung đột — chỉ kiểm tra, không ghi DB.</summary>
    public async Task<ImportPreviewResult> PreviewImportAsync(
        Stream archive, Guid userId, Guid? targetFolderId, CancellationToken ct = default)
    {
        // leaveOpen keeps the caller's stream open after the archive is disposed.
        using var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
        // The manifest must be an entry named exactly manifest.json at the archive root.
        var manifestEntry = zip.GetEntry("manifest.json")
            ?? throw new DomainException("Gói không hợp lệ — thiếu manifest.json.");
        TemplatePackageManifest manifest;
        await using (var ms = manifestEntry.Open())
        {
            manifest = JsonSerializer.Deserialize<TemplatePackageManifest>(ms, JsonOpts)
                ?? throw new DomainException("Gói không hợp lệ — manifest.json không đọc được.");
        }
        // Any other Format value, including a missing one, is rejected before any database lookup.
        if (manifest.Format != "meldaro.template-package" && manifest.Format != "meldaro2.template-package")
            throw new DomainException($"Định dạng không hỗ trợ: {manifest.Format}.");

        // A given target must be a folder of this user; null means the top level.
        if (targetFolderId is not null)
        {
            var exists = await _db.TemplateFolders.AnyAsync(f => f.Id == targetFolderId.Value && f.UserId == userId, ct);
            if (!exists) throw new NotFoundException(nameof(TemplateFolder), targetFolderId.Value);
        }

        var packageFolderIds = new HashSet<Guid>(manifest.Folders.Select(f => f.Id));
        // Names are compared case-insensitively. With a null target, the query matches templates
        // that have no folder.
        var existingTemplateNames = new HashSet<string>(
            await _db.TemplatePackages
                .Where(t => t.UserId == userId && t.FolderId == targetFolderId)
                .Select(t => t.Name).ToListAsync(ct),
            StringComparer.OrdinalIgnoreCase);

        var conflicts = new List<NameConflict>();
        foreach (var pkgTpl in manifest.Templates)
        {
            // A template whose folder is in the package is skipped, because import creates that
            // folder anew and the folder starts empty.
            if (pkgTpl.FolderId is not null && packageFolderIds.Contains(pkgTpl.FolderId.Value)) continue;
            if (existingTemplateNames.Contains(pkgTpl.Name))
            {
                // Example: if "Report" and "Report (1)" are taken, the suggestion is "Report (2)".
                // If all 999 numbers are taken, the suggestion stays the original name.
                var suggested = pkgTpl.Name;
                for (var i = 1; i < 1000; i++)
                {
                    var cand = $"{pkgTpl.Name} ({i})";
                    if (!existingTemplateNames.Contains(cand)) { suggested = cand; break; }
                }
                conflicts.Add(new NameConflict(pkgTpl.Name, suggested));
                // Only the suggested name is reserved, so a later package template with the same
                // clashing name receives the next number.
                existingTemplateNames.Add(suggested);
            }
        }

        // Existing folder names directly under the target, compared case-insensitively, are what
        // the package's top folders can clash with.
        var existingFolderNames = new HashSet<string>(
            await _db.TemplateFolders
                .Where(f => f.UserId == userId && f.ParentId == targetFolderId)
                .Select(f => f.Name).ToListAsync(ct),
            StringComparer.OrdinalIgnoreCase);
        var folderConflicts = new List<FolderConflict>();
        // Only manifest folders with a null ParentId are checked here.
        foreach (var pkgRoot in manifest.Folders.Where(f => f.ParentId is null))
        {
            if (existingFolderNames.Contains(pkgRoot.Name))
            {
                var suggested = pkgRoot.Name;
                for (var i = 1; i < 1000; i++)
                {
                    var cand = $"{pkgRoot.Name} ({i})";
                    if (!existingFolderNames.Contains(cand)) { suggested = cand; break; }
                }
                folderConflicts.Add(new FolderConflict(pkgRoot.Name, suggested));
                existingFolderNames.Add(suggested);
            }
        }

        // The counts come straight from the manifest; they are not the number of records that
        // import would create.
        return new ImportPreviewResult(
            manifest.Templates.Count, manifest.Folders.Count, conflicts, folderConflicts);
    }

    /// <summary>Tạo lại folder + template từ gói. File Word mẫu trong gói sẽ được ghi lại vào kho hiện tại.</summary>
    public async Task<ImportResult> ImportAsync(
        Stream archive, Guid userId, Guid? targetFolderId, CancellationToken ct = default)
    {
        using var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
        var manifestEntry = zip.GetEntry("manifest.json")
            ?? throw new DomainException("Gói không hợp lệ — thiếu manifest.json.");
        TemplatePackageManifest manifest;
        await using (var ms = manifestEntry.Open())
        {
            // Parsing happens the same way as in PreviewImportAsync, but asynchronously and with
            // cancellation.
            manifest = await JsonSerializer.DeserializeAsync<TemplatePackageManifest>(ms, JsonOpts, ct)
                ?? throw new DomainException("Gói không hợp lệ — manifest.json không đọc được.");
        }
        if (manifest.Format != "meldaro.template-package" && manifest.Format != "meldaro2.template-package")
            throw new DomainException($"Định dạng không hỗ trợ: {manifest.Format}.");

        // Every rename, relocation and missing file adds a warning instead of failing the import,
        // and all of them are returned in the result.
        var warnings = new List<string>();

        if (targetFolderId is not null)
        {
            var targetExists = await _db.TemplateFolders.AnyAsync(f => f.Id == targetFolderId.Value && f.UserId == userId, ct);
            if (!targetExists) throw new NotFoundException(nameof(TemplateFolder), targetFolderId.Value);
        }

        // Map folder id cũ → id mới, tạo theo thứ tự duyệt cây.
        var folderIdMap = new Dictionary<Guid, Guid>();
        // Used as the base for SortOrder, so new folders sort after existing ones; with 5 existing
        // folders, the third folder created gets 7.
        var existingFolderCount = await _db.TemplateFolders.CountAsync(f => f.UserId == userId, ct);
        // Cache tập tên thư mục khả dụng theo cha (tên hiện có + tên vừa tạo trong lần này) để
        // đổi tên ngay tại chỗ khi trùng — tuyệt đối không gộp vào thư mục cũ.
        var siblingNamesByParent = new Dictionary<Guid, HashSet<string>>();

        // Root-level siblings are cached under Guid.Empty. The same set object is returned each
        // time, so names added during this import are seen by later lookups.
        async Task<HashSet<string>> GetSiblingNamesAsync(Guid? parentId)
        {
            var key = parentId ?? Guid.Empty;
            if (siblingNamesByParent.TryGetValue(key, out var set)) return set;
            set = new HashSet<string>(
                await _db.TemplateFolders.Where(f => f.UserId == userId && f.ParentId == parentId)
                    .Select(f => f.Name).ToListAsync(ct),
                StringComparer.OrdinalIgnoreCase);
            siblingNamesByParent[key] = set;
            return set;
        }

        // This is a working copy; placed folders are removed from it, and the manifest's own list
        // stays untouched.
        var orderedFolders = new List<PackagedFolder>(manifest.Folders);
        while (orderedFolders.Count > 0)
        {
            var progressed = false;
            // The loop walks backwards so RemoveAt(i) never shifts entries still to be visited. A
            // child seen before its parent waits for a later pass.
            for (var i = orderedFolders.Count - 1; i >= 0; i--)
            {
                var pkgFolder = orderedFolders[i];
                // A manifest root goes under the target, a folder whose parent is already created
                // goes under that parent's new id, and any other folder waits.
                Guid? newParent = null;
                if (pkgFolder.ParentId is null)
                    newParent = targetFolderId;
                else if (folderIdMap.TryGetValue(pkgFolder.ParentId.Value, out var mapped))
                    newParent = mapped;
                else
                    continue;

                var names = await GetSiblingNamesAsync(newParent);
                // For example, if "Contracts" already exists under that parent, the new folder
                // becomes "Contracts (1)".
                var uniqueName = MakeUniqueName(names, pkgFolder.Name);
                if (uniqueName != pkgFolder.Name)
                {
                    warnings.Add($"Thư mục '{pkgFolder.Name}': nơi nhập đã có thư mục cùng cấp trùng tên — đã đổi thành '{uniqueName}' (không gộp vào thư mục cũ).");
                }
                // The chosen name is reserved at once, so two folders in the package with the same
                // name under one parent do not end up as duplicates.
                names.Add(uniqueName);

                // SortOrder grows by one for each folder created, because folderIdMap gains one
                // entry per folder.
                var folder = new TemplateFolder
                {
                    UserId = userId,
                    Name = uniqueName,
                    ParentId = newParent,
                    SortOrder = existingFolderCount + folderIdMap.Count
                };
                // The new id is read right after CreateAsync, and all folders are saved together
                // only after the loop.
                await _unitOfWork.Folders.CreateAsync(folder, ct);
                folderIdMap[pkgFolder.Id] = folder.Id;
                orderedFolders.RemoveAt(i);
                progressed = true;
            }
            // A pass that creates nothing means every remaining folder points to a parent that is
            // neither in the package nor already mapped, or sits in a cycle. Those whose parent is
            // not in the package (such as the chosen root of a folder export) are placed under the
            // target, and the next pass places their subfolders under them; when none is left
            // outside a cycle, the whole cycle goes under the target instead of looping forever.
            if (progressed) continue;
            // Phần còn lại không có cha trong gói hoặc bị treo — xếp về gốc để không mất dữ liệu.
            var remainingIds = orderedFolders.Select(f => f.Id).ToHashSet();
            // The ParentId! is sound here: a folder with a null ParentId is always placed when it
            // is visited, so a pass without progress leaves only folders that have a parent.
            var orphans = orderedFolders.Where(f => !remainingIds.Contains(f.ParentId!.Value)).ToList();
            // The loop runs over a copy because each folder is removed from orderedFolders inside
            // it. Each folder is placed under the target with a unique name.
            foreach (var pkgFolder in orphans.Count > 0 ? orphans : orderedFolders.ToList())
            {
                var names = await GetSiblingNamesAsync(targetFolderId);
                var folder = new TemplateFolder { UserId = userId, Name = MakeUniqueName(names, pkgFolder.Name), ParentId = targetFolderId };
                names.Add(folder.Name);
                // The order value is computed before this folder's map entry is added, which keeps
                // the numbering continuous with the pass above.
                folder.SortOrder = existingFolderCount + folderIdMap.Count;
                await _unitOfWork.Folders.CreateAsync(folder, ct);
                folderIdMap[pkgFolder.Id] = folder.Id;
                warnings.Add($"Thư mục '{pkgFolder.Name}': thiếu thư mục cha trong gói — đã đưa ra ngoài cùng với tên '{folder.Name}'.");
                orderedFolders.Remove(pkgFolder);
            }
        }
        // This single save writes every folder created above.
        await _unitOfWork.SaveChangesAsync(ct);

        var tplsBaseDir = Path.Combine(_webRoot.WebRootPath, "templates");
        // CreateDirectory does nothing if the templates directory already exists.
        Directory.CreateDirectory(tplsBaseDir);
        var restoredFilesCount = 0;
        var createdTemplateCount = 0;

        foreach (var pkgTpl in manifest.Templates)
        {
            // A template whose folder was mapped goes into the new copy of that folder; a template
            // with no folder, or with a folder missing from the package, goes to the target.
            var targetForTpl = pkgTpl.FolderId is not null && folderIdMap.TryGetValue(pkgTpl.FolderId.Value, out var mappedFolderId)
                ? mappedFolderId
                : targetFolderId;
            // The name check queries the database, so it only sees templates already saved.
            var uniqueName = await EnsureUniqueTemplateNameAsync(userId, targetForTpl, pkgTpl.Name, ct);
            if (uniqueName != pkgTpl.Name)
            {
                warnings.Add($"Mẫu '{pkgTpl.Name}': thư mục đích đã có mẫu trùng tên — đã đổi thành '{uniqueName}' (giữ nguyên mẫu cũ, không ghi đè).");
            }

            var template = new TemplatePackage
            {
                UserId = userId,
                Name = uniqueName,
                Description = pkgTpl.Description,
                Status = pkgTpl.Status,
                FolderId = targetForTpl
            };
            _db.TemplatePackages.Add(template);
            // The template is saved right away, so the next template's name check sees this
            // template's name.
            await _db.SaveChangesAsync(ct);
            createdTemplateCount++;

            // Keys are matched case-insensitively. If a template has two fields with the same key,
            // the later field wins when files are linked.
            var fieldIdMap = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            foreach (var pkgField in pkgTpl.Fields)
            {
                // An empty DefaultLabel falls back to the field key.
                var field = new TemplateField
                {
                    TemplatePackageId = template.Id,
                    FieldKey = pkgField.Key,
                    DefaultLabel = string.IsNullOrEmpty(pkgField.DefaultLabel) ? pkgField.Key : pkgField.DefaultLabel,
                    FieldType = pkgField.FieldType,
                    IsRequired = pkgField.IsRequired,
                    IsRepeatable = pkgField.IsRepeatable,
                    RepeaterColumnsJson = pkgField.RepeaterColumnsJson,
                    RepeaterValuesPerLine = pkgField.RepeaterValuesPerLine,
                    SortOrder = pkgField.SortOrder
                };
                _db.TemplateFields.Add(field);
                await _db.SaveChangesAsync(ct);
                fieldIdMap[pkgField.Key] = field.Id;
                // Overrides are only added here; they are written by the save at the end of this
                // template.
                if (pkgField.Override is not null)
                {
                    _db.TemplateFieldOverrides.Add(new TemplateFieldOverride
                    {
                        TemplateFieldId = field.Id,
                        CustomLabel = pkgField.Override.CustomLabel,
                        CustomType = pkgField.Override.CustomType,
                        IsRequired = pkgField.Override.IsRequired,
                        HelpText = pkgField.Override.HelpText,
                        SortOrder = pkgField.Override.SortOrder
                    });
                }
            }

            foreach (var pkgFile in pkgTpl.Files)
            {
                // Built the same way as the path WriteArchive used, so the entry is found by an
                // exact match on the file id and the original name.
                var entryPath = $"files/{pkgFile.Id}/{pkgFile.OriginalName}";
                var entry = zip.GetEntry(entryPath);
                // The template is still created without this file, and a warning names both the
                // file and the template.
                if (entry is null)
                {
                    warnings.Add($"Thiếu file '{pkgFile.OriginalName}' trong gói (template '{template.Name}').");
                    continue;
                }

                var newFile = new TemplateFile
                {
                    TemplatePackageId = template.Id,
                    OriginalName = pkgFile.OriginalName,
                    StorageProvider = StorageProvider.Local,
                    SortOrder = pkgFile.SortOrder,
                    IsActive = true
                };
                var ext = Path.GetExtension(pkgFile.OriginalName);
                // The stored name is newFile.Id in N format plus the original extension, for
                // example 32 hex digits followed by ".docx". The original name survives only in
                // OriginalName.
                var storedName = $"{newFile.Id:N}{ext}";
                var relPath = $"templates/{storedName}";
                var absPath = Path.Combine(tplsBaseDir, storedName);
                // The entry's content is copied to a new file; File.Create overwrites an existing
                // file with the same name.
                await using (var src = entry.Open())
                await using (var dst = File.Create(absPath))
                {
                    await src.CopyToAsync(dst, ct);
                }
                // The path is stored relative to the web root, the form WriteArchive resolves on a
                // later export.
                newFile.ServerFileRef = relPath;
                await _unitOfWork.Templates.AddFileAsync(newFile, ct);
                restoredFilesCount++;

                // Keys with no matching field in this template are skipped without a warning.
                foreach (var fkey in pkgFile.FieldKeys)
                {
                    if (fieldIdMap.TryGetValue(fkey, out var newFieldId))
                    {
                        await _unitOfWork.Templates.AddFileFieldAsync(new TemplateFileField
                        {
                            TemplateFileId = newFile.Id,
                            TemplateFieldId = newFieldId
                        }, ct);
                    }
                }
            }
            // One save per template writes its overrides, file records and file–field links.
            await _unitOfWork.SaveChangesAsync(ct);
        }

        // Counts folders created by both the normal passes and the orphan placement.
        var foldersCreatedCount = folderIdMap.Count;
        return new ImportResult(foldersCreatedCount, createdTemplateCount, restoredFilesCount, warnings);
    }

    // ===================== Helpers =====================

    private async Task<TemplatePackage?> LoadFullTemplateAsync(Guid id, Guid userId, CancellationToken ct)
    {
        // The query is not tracked and includes each file's field links with their fields, plus
        // each field's override. It returns null for a missing id or another user's template.
        return await _db.TemplatePackages
            .AsNoTracking()
            .Include(t => t.TemplateFiles)
                .ThenInclude(f => f.FileFields)
                    .ThenInclude(ff => ff.TemplateField)
            .Include(t => t.TemplateFields)
                .ThenInclude(f => f.Override)
            .FirstOrDefaultAsync(t => t.Id == id && t.UserId == userId, ct);
    }

    /// <summary>
    /// Walks up from the leaf through ParentId. It stops at a folder with no parent, at a parent
    /// that cannot be found, or when a folder repeats, so a cycle cannot loop forever.
    /// </summary>
    private async Task<List<TemplateFolder>> BuildFolderChainAsync(Guid leafId, Guid userId, CancellationToken ct)
    {
        var all = await _db.TemplateFolders.AsNoTracking().Where(f => f.UserId == userId).ToListAsync(ct);
        var chain = new List<TemplateFolder>();
        var cur = all.FirstOrDefault(f => f.Id == leafId);
        var visited = new HashSet<Guid>();
        while (cur is not null && visited.Add(cur.Id))
        {
            chain.Add(cur);
            cur = cur.ParentId is null ? null : all.FirstOrDefault(f => f.Id == cur.ParentId.Value);
        }
        return chain;
    }

    /// <summary>
    /// Tries the desired name, then "(1)" to "(999)", against names in one folder compared
    /// case-insensitively. If all are taken, it adds six random hex characters.
    /// </summary>
    private async Task<string> EnsureUniqueTemplateNameAsync(Guid userId, Guid? folderId, string desired, CancellationToken ct)
    {
        var taken = new HashSet<string>(
            await _db.TemplatePackages
                .Where(t => t.UserId == userId && t.FolderId == folderId)
                .Select(t => t.Name).ToListAsync(ct),
            StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(desired)) return desired;
        for (var i = 1; i < 1000; i++)
        {
            var cand = $"{desired} ({i})";
            if (!taken.Contains(cand)) return cand;
        }
        return desired + " (" + Guid.NewGuid().ToString("N").Substring(0, 6) + ")";
    }

    /// <summary>
    /// Works like EnsureUniqueTemplateNameAsync but on an in-memory set. It does not reserve the
    /// result, so callers add it to the set themselves.
    /// </summary>
    internal static string MakeUniqueName(HashSet<string> taken, string desired)
    {
        if (!taken.Contains(desired)) return desired;
        for (var i = 1; i < 1000; i++)
        {
            var cand = $"{desired} ({i})";
            if (!taken.Contains(cand)) return cand;
        }
        return desired + " (" + Guid.NewGuid().ToString("N").Substring(0, 6) + ")";
    }

    /// <summary>
    /// Disposing the archive at the end of this method writes the zip's central directory, and
    /// leaveOpen keeps the output stream usable afterwards.
    /// </summary>
    private void WriteArchive(Stream output, TemplatePackageManifest manifest, IEnumerable<TemplatePackage> templates)
    {
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        var manifestEntry = zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
        // Disposing the writer closes the entry stream; in Create mode only one entry can be open
        // at a time, so it must close before file entries are added.
        using (var writer = new StreamWriter(manifestEntry.Open()))
        {
            writer.Write(JsonSerializer.Serialize(manifest, JsonOpts));
        }

        foreach (var tpl in templates)
        {
            // Inactive files and files without a stored path are left out.
            foreach (var file in tpl.TemplateFiles.Where(f => f.IsActive && !string.IsNullOrEmpty(f.ServerFileRef)))
            {
                // Leading slashes are trimmed so Path.Combine does not treat the stored path as
                // rooted and drop the web root; "/templates/x.docx" becomes "templates/x.docx".
                var sourcePath = Path.GetFullPath(
                    Path.Combine(_webRoot.WebRootPath, file.ServerFileRef!.TrimStart('/', '\\')));
                // A file missing on disk is skipped without notice; import later warns that its
                // entry is missing.
                if (!File.Exists(sourcePath)) continue;
                // The file id folder keeps two files with the same original name from colliding in
                // the archive.
                var entryPath = $"files/{file.Id}/{file.OriginalName}";
                var entry = zip.CreateEntry(entryPath, CompressionLevel.Optimal);
                // Both streams are disposed at the end of each iteration, so the entry is closed
                // before the next one is created.
                using var dst = entry.Open();
                using var src = File.OpenRead(sourcePath);
                src.CopyTo(dst);
            }
        }
    }

    /// <summary>
    /// The original Id and ParentId are kept; import uses them only to rebuild nesting and assigns
    /// new ids.
    /// </summary>
    private static PackagedFolder ToPackagedFolder(TemplateFolder f) => new()
    {
        Id = f.Id,
        Name = f.Name,
        ParentId = f.ParentId,
        SortOrder = f.SortOrder
    };

    /// <summary>
    /// Archived fields are dropped and the rest are ordered by SortOrder. Files keep only active
    /// ones, each with the distinct keys of its non-archived linked fields.
    /// </summary>
    private static PackagedTemplate ToPackagedTemplate(TemplatePackage t) => new()
    {
        Id = t.Id,
        Name = t.Name,
        Description = t.Description,
        Status = t.Status,
        FolderId = t.FolderId,
        Fields = t.TemplateFields
            .Where(f => !f.IsArchived)
            .OrderBy(f => f.SortOrder)
            .Select(f => new PackagedField
            {
                Key = f.FieldKey,
                DefaultLabel = f.DefaultLabel,
                FieldType = f.FieldType,
                IsRequired = f.IsRequired,
                IsRepeatable = f.IsRepeatable,
                RepeaterColumnsJson = f.RepeaterColumnsJson,
                RepeaterValuesPerLine = f.RepeaterValuesPerLine,
                SortOrder = f.SortOrder,
                Override = f.Override is null ? null : new PackagedFieldOverride
                {
                    CustomLabel = f.Override.CustomLabel,
                    CustomType = f.Override.CustomType,
                    IsRequired = f.Override.IsRequired,
                    HelpText = f.Override.HelpText,
                    SortOrder = f.Override.SortOrder
                }
            })
            .ToList(),
        Files = t.TemplateFiles
            .Where(f => f.IsActive)
            .OrderBy(f => f.SortOrder)
            .Select(f => new PackagedFile
            {
                Id = f.Id,
                OriginalName = f.OriginalName,
                SortOrder = f.SortOrder,
                FieldKeys = f.FileFields
                    .Where(ff => !ff.TemplateField.IsArchived)
                    .Select(ff => ff.TemplateField.FieldKey)
                    .Distinct()
                    .ToList()
            })
            .ToList()
    };

    /// <summary>
    /// Removes characters the platform forbids in file names and trims the result; "  /  " becomes
    /// empty, so the fallback "meldaro-package" is used.
    /// </summary>
    private static string SanitizeFilename(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string(name.Where(c => !invalid.Contains(c)).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(clean) ? "meldaro-package" : clean;
    }
}
