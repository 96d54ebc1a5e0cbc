namespace MeldaRo.Application.Common.Models;

/// <summary>
/// A template's active files (bytes by server file ref), fields and file-field links at one moment.
/// </summary>
public sealed record TemplateSnapshot(
    IReadOnlyList<FileSnapshot> Files,
    IReadOnlyList<FieldSnapshot> Fields,
    IReadOnlyList<FileFieldSnapshot> FileFields);

public sealed record FileSnapshot(string ServerFileRef, byte[] Bytes);
