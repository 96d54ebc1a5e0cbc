/*
 * Reads and saves the backup settings, and offers a fixed list of named folders to choose as the
 * backup location.
 */
namespace MeldaRo.Application.Common.Interfaces;

public interface IBackupSettingsService
{
    BackupSettings GetSettings();
    void SaveSettings(BackupSettings settings);
    IReadOnlyList<BackupFolderPreset> GetFolderPresets();
}

public class BackupSettings
{
    /// <summary>
    /// These defaults hold for any BackupSettings built without values: auto backup every 24 hours,
    /// keep 7, compressed, default folder.
    /// </summary>
    public bool AutoBackupEnabled { get; set; } = true;
    public int IntervalHours { get; set; } = 24;
    /// <summary>How many backup files are kept.</summary>
    public int RetentionDays { get; set; } = 7;
    public bool CompressionEnabled { get; set; } = true;
    public string? BackupDirectoryOverride { get; set; }
}

public sealed record BackupFolderPreset(string Id, string Label, string Path, bool IsDefault);
