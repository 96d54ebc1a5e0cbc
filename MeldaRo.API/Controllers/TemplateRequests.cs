/*
 * Plain bodies bound from and written to JSON. Non-nullable strings and lists start as empty
 * values, so an omitted member binds to "" or an empty list rather than null. Nullable members
 * mean "not sent".
 */
using MeldaRo.Domain.Enums;

namespace MeldaRo.API.Controllers;

// Request and response bodies of TemplatesController.

public class MoveTemplateToFolderRequest
{
    /// <summary>Null moves the template to the root.</summary>
    public Guid? FolderId { get; set; }
}

/// <summary>
/// Ids is nullable, unlike the other id lists here, so a body without it binds to null rather than
/// an empty list.
/// </summary>
public class BulkDeleteTemplatesRequest
{
    public List<string>? Ids { get; set; }
}

public class BulkDeleteTemplatesResponse
{
    public int Deleted { get; set; }
}

/// <summary>
/// Program.cs turns off the implicit required rule for non-nullable reference types, so an omitted
/// FieldKey or DefaultLabel binds as "" and is not a binding error.
/// </summary>
public class AddTemplateFieldRequest
{
    public string FieldKey { get; set; } = string.Empty;
    public string DefaultLabel { get; set; } = string.Empty;
    /// <summary>
    /// An omitted FieldType binds to the enum's zero value. The flags bind to false and SortOrder
    /// to 0.
    /// </summary>
    public FieldType FieldType { get; set; }
    public bool IsRequired { get; set; }
    public bool IsRepeatable { get; set; }
    public int SortOrder { get; set; }
    public string? GroupName { get; set; }
}

public class ReorderFieldsRequest
{
    /// <summary>
    /// The ids are strings, not Guids, so a malformed id is not refused at binding.
    /// </summary>
    public List<string> FieldIds { get; set; } = new();
}

public class ArchiveOrphansRequest
{
    public List<string> FieldIds { get; set; } = new();
}

public class ReorderFilesRequest
{
    public List<string> FileIds { get; set; } = new();
}

/// <summary>
/// Each null member leaves that value unchanged.
/// </summary>
public class UpsertFieldOverrideRequest
{
    public string? CustomLabel { get; set; }
    public FieldType? CustomType { get; set; }
    public bool? IsRequired { get; set; }
    public string? HelpText { get; set; }
    public int? SortOrder { get; set; }
    public bool? IsRepeatable { get; set; }
    public string? NewFieldKey { get; set; }
    public string? GroupName { get; set; }
    /// <summary>
    /// The members ending in Json are plain strings, so the body carries that JSON as an escaped
    /// string value, not as a nested object.
    /// </summary>
    public string? SelectOptions { get; set; }
    public string? DefaultValueJson { get; set; }
    public string? ValidationRulesJson { get; set; }
    public string? RepeaterColumnsJson { get; set; }
    /// <summary>
    /// Like the other members, a null here leaves the flag alone, while false clears it.
    /// </summary>
    public bool? RepeaterValuesPerLine { get; set; }
}

public class ImportPackageResponse
{
    public int FoldersCreated { get; set; }
    public int TemplatesCreated { get; set; }
    public int FilesImported { get; set; }
    /// <summary>
    /// Warnings starts as an empty list, so a clean import serialises as [] rather than null.
    /// </summary>
    public List<string> Warnings { get; set; } = new();
}

public class ImportPreviewResponse
{
    public int TotalTemplates { get; set; }
    public int TotalFolders { get; set; }
    /// <summary>
    /// Template name clashes and folder name clashes come back in separate lists. Each pairs the
    /// incoming name with a suggested replacement.
    /// </summary>
    public List<ImportConflictResponse> Conflicts { get; set; } = new();
    public List<ImportFolderConflictResponse> FolderConflicts { get; set; } = new();
}

public class ImportConflictResponse
{
    public string OriginalName { get; set; } = string.Empty;
    public string SuggestedName { get; set; } = string.Empty;
}

/// <summary>
/// It has the same shape as ImportConflictResponse but is kept as a separate type for folder
/// clashes.
/// </summary>
public class ImportFolderConflictResponse
{
    public string OriginalName { get; set; } = string.Empty;
    public string SuggestedName { get; set; } = string.Empty;
}

public class RelinkMarkerRequest
{
    public string OldKey { get; set; } = string.Empty;
    public string NewKey { get; set; } = string.Empty;
    /// <summary>Null relinks the marker in every active file.</summary>
    public Guid? FileId { get; set; }
}

/// <summary>
/// The positional record serialises as OldFieldArchived and OldFieldKey. OldFieldKey may be null.
/// </summary>
public record RelinkMarkerResponseBody(bool OldFieldArchived, string? OldFieldKey);

public class PromoteHighlightRequest
{
    /// <summary>
    /// ParagraphIndex, CharOffset and Length locate the span inside the document text, and all
    /// default to 0 when omitted.
    /// </summary>
    public int ParagraphIndex { get; set; }
    public int CharOffset { get; set; }
    public int Length { get; set; }
    public string FieldKey { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public FieldType FieldType { get; set; }
    public string? GroupName { get; set; }
    /// <summary>
    /// Here SelectedText and ExistingFieldId are nullable, whereas EditTextRequest and
    /// FormatTextRequest require SelectedText as a non-null string.
    /// </summary>
    public Guid? ExistingFieldId { get; set; }
    public string? SelectedText { get; set; }
}

public class EditTextRequest
{
    public int ParagraphIndex { get; set; }
    public int CharOffset { get; set; }
    public int Length { get; set; }
    public string SelectedText { get; set; } = string.Empty;
    public string NewText { get; set; } = string.Empty;
}

/// <summary>
/// Toggles are tri-state (null leaves the property alone); colours are "#RRGGBB", "" to clear, or
/// null.
/// </summary>
public class FormatTextRequest
{
    public int ParagraphIndex { get; set; }
    public int CharOffset { get; set; }
    public int Length { get; set; }
    public string SelectedText { get; set; } = string.Empty;
    public bool? ToggleBold { get; set; }
    public bool? ToggleItalic { get; set; }
    public bool? ToggleUnderline { get; set; }
    public string? TextColor { get; set; }
    public string? HighlightColor { get; set; }
}

public class CreateRepeaterFromTableRequest
{
    /// <summary>
    /// TableIndex and DataRowIndex bind to 0 when omitted, which points at the first table and row.
    /// </summary>
    public int TableIndex { get; set; }
    public int DataRowIndex { get; set; }
    public string RootKey { get; set; } = string.Empty;
    public string? GroupName { get; set; }
    public List<RepeaterColumnRequest> Columns { get; set; } = new();
}

public class RepeaterColumnRequest
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Type is a free string defaulting to "Text", not the FieldType enum, so an omitted Type
    /// arrives as "Text" and an unknown name is not refused at binding.
    /// </summary>
    public string Type { get; set; } = "Text";
    public bool Required { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// CellIndex is the position of this column's cell in the table row.
    /// </summary>
    public int CellIndex { get; set; }
}
