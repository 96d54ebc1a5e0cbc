/*
 * Backs up the data database file: it lists, creates, deletes and rotates backup files, and finds
 * and moves backups from an earlier location.
 */
namespace MeldaRo.Application.Common.Interfaces;

public interface IBackupManager
{
    bool IsEnabled { get; }
    string DataDbPath { get; }
    string BackupDirectory { get; }

    IReadOnlyList<BackupFileInfo> ListBackups();
    /// <summary>
    /// The result is nullable, so a caller must handle no backup being made.
    /// </summary>
    BackupFileInfo? CreateBackupNow();
    bool DeleteBackup(string filename);
    void RotateOldBackups();
    LegacyBackupsInfo? GetLegacyBackups();
    int MigrateLegacyBackups();
}

/// <summary>
/// CreatedAt comes as a DateTime with no stated kind.
/// </summary>
public sealed record BackupFileInfo(string Filename, long SizeBytes, DateTime CreatedAt);

public sealed record LegacyBackupsInfo(string SourcePath, int FileCount, long TotalSizeBytes);
