/*
 * Describes the shape of an exported template package. A manifest header gives the format, the
 * version, the export time and the scope. It is followed by flat lists of folders and templates,
 * where folders point to parents through ParentId and templates point to folders through FolderId.
 * Each template carries its field definitions and its files, and each file refers to fields by
 * key. All members are settable properties with defaults, so a new instance already describes a
 * current-format package.
 */
using MeldaRo.Domain.Enums;

namespace MeldaRo.Application.Templates;

// Portable template package.
public sealed class TemplatePackageManifest
{
    /// <summary>
    /// Two format ids exist: new manifests get the current one by default, and the legacy one is
    /// kept as a separate constant.
    /// </summary>
    public const string CurrentFormat = "meldaro.template-package";
    public const string LegacyFormat = "meldaro2.template-package";
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;
    public string Format { get; set; } = CurrentFormat;
    /// <summary>
    /// Set to the UTC time at which the object is constructed.
    /// </summary>
    public DateTime ExportedAt { get; set; } = DateTime.UtcNow;
    public string Scope { get; set; } = "template";
    /// <summary>
    /// Folders are listed flat, not nested, and are linked only through their ids.
    /// </summary>
    public List<PackagedFolder> Folders { get; set; } = new();
    public List<PackagedTemplate> Templates { get; set; } = new();
    public Guid? RootFolderId { get; set; }
}

public sealed class PackagedFolder
{
    public Guid Id { get; set; }
    public Guid? ParentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public sealed class PackagedTemplate
{
    public Guid Id { get; set; }
    public Guid? FolderId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public TemplateStatus Status { get; set; }
    public List<PackagedField> Fields { get; set; } = new();
    public List<PackagedFile> Files { get; set; } = new();
}

public sealed class PackagedField
{
    public string Key { get; set; } = string.Empty;
    public string DefaultLabel { get; set; } = string.Empty;
    public FieldType FieldType { get; set; }
    public bool IsRequired { get; set; }
    public bool IsRepeatable { get; set; }
    public string? RepeaterColumnsJson { get; set; }
    /// <summary>
    /// Starts as true, unlike the other boolean flags here.
    /// </summary>
    public bool RepeaterValuesPerLine { get; set; } = true;
    public int SortOrder { get; set; }
    /// <summary>
    /// Each override member is nullable, so an override can carry only the values that differ.
    /// </summary>
    public PackagedFieldOverride? Override { get; set; }
}

public sealed class PackagedFieldOverride
{
    public string? CustomLabel { get; set; }
    public FieldType? CustomType { get; set; }
    public bool? IsRequired { get; set; }
    public string? HelpText { get; set; }
    public int? SortOrder { get; set; }
}

public sealed class PackagedFile
{
    public Guid Id { get; set; }
    public string OriginalName { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    /// <summary>
    /// PackagedField has no id, so files link to fields through their Key strings.
    /// </summary>
    public List<string> FieldKeys { get; set; } = new();
}
