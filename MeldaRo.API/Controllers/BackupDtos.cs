using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace MeldaRo.API.Controllers;

/// <summary>One backup folder preset. Field names are serialized in camelCase.</summary>
public sealed record BackupFolderPresetDto(
    string Id,
    string Label,
    string Path,
    bool   IsDefault
);

/// <summary>Summary of the legacy backup files found at a source path.</summary>
public sealed record LegacyBackupsDto(
    string? SourcePath,
    int    FileCount,
    long   TotalSizeBytes
);
