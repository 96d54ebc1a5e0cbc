/*
 * Records that report a template import: counts of created folders, templates and imported files
 * plus warnings, and a preview with totals and name conflicts paired with suggested names.
 */
using System.Collections.Generic;

namespace MeldaRo.Application.Templates;

public sealed record ImportResult(
    int FoldersCreated,
    int TemplatesCreated,
    int FilesImported,
    List<string> Warnings);

public sealed record ImportPreviewResult(
    int TotalTemplates,
    int TotalFolders,
    List<NameConflict> Conflicts,
    List<FolderConflict> FolderConflicts);

public sealed record NameConflict(string OriginalName, string SuggestedName);

public sealed record FolderConflict(string OriginalName, string SuggestedName);
