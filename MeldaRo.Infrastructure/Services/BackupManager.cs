/*
 * Keeps dated copies of the SQLite data.db as restore points, either raw or gzip-compressed, in a
 * folder under the data directory or in a folder named in the backup settings. Backups work only
 * in offline mode; otherwise every method returns an empty or null result, and the paths stay
 * empty. CreateBackupNow writes at most one file per local calendar day and then calls
 * RotateOldBackups, which keeps the newest files by name. Backup settings are read again on each
 * call, so a changed folder, compression flag or retention count applies on the next call.
 * GetLegacyBackups and MigrateLegacyBackups move backups out of the default folder once a
 * different folder is set.
 */
using System.IO.Compression;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MeldaRo.Application.Common.Interfaces;

namespace MeldaRo.Infrastructure.Services;

/// <summary>
/// Implementation of <see cref="IBackupManager"/> — the file-level managed
/// restore-point set under <c>%APPDATA%\MeldaRo\data\backups\</c> or a
/// custom UNC path.
/// </summary>
public sealed class BackupManager : IBackupManager
{
    private const string BackupFilePrefix = "data-";
    private const string DbSuffix = ".db";
    private const string GzipSuffix = ".db.gz";

    private readonly ILogger<BackupManager> _logger;
    private readonly IBackupSettingsService _settings;
    /// <summary>
    /// Default backup folder. It stays empty when backups are disabled, and BackupDirectory falls
    /// back to it when the settings name no folder.
    /// </summary>
    private readonly string _defaultBackupDir;

    public bool IsEnabled { get; }
    public string DataDbPath { get; }
    
    /// <summary>
    /// Read from the settings on each access, so changing the folder override takes effect without
    /// rebuilding this object.
    /// </summary>
    public string BackupDirectory
    {
        get
        {
            if (!IsEnabled) return string.Empty;
            var current = _settings.GetSettings();
            return string.IsNullOrWhiteSpace(current.BackupDirectoryOverride)
                ? _defaultBackupDir
                : current.BackupDirectoryOverride!;
        }
    }

    public BackupManager(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        IBackupSettingsService settings,
        ILogger<BackupManager> logger)
    {
        _logger = logger;
        _settings = settings;

        // Any value other than a case-insensitive "true" leaves backups disabled, including a
        // missing key.
        var offline = string.Equals(configuration["OfflineMode"], "true", StringComparison.OrdinalIgnoreCase);
        IsEnabled = offline;
        
        _defaultBackupDir = string.Empty;
        DataDbPath = string.Empty;

        if (!offline)
        {
            return;
        }

        // MELDARO_DATA_DIR overrides the default per-user application data folder for both the
        // database and the default backup folder.
        var baseDataDir = configuration["MELDARO_DATA_DIR"];
        if (string.IsNullOrWhiteSpace(baseDataDir))
        {
            baseDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MeldaRo", "data");
        }
        // With no MELDARO_DATA_DIR on Windows this gives %APPDATA%\MeldaRo\data\data.db, and
        // backups go to %APPDATA%\MeldaRo\data\backups.
        DataDbPath = Path.Combine(baseDataDir, "data.db");
        _defaultBackupDir = Path.Combine(baseDataDir, "backups");
    }

    public IReadOnlyList<BackupFileInfo> ListBackups()
    {
        if (!IsEnabled) return Array.Empty<BackupFileInfo>();
        var dir = BackupDirectory;
        if (!Directory.Exists(dir)) return Array.Empty<BackupFileInfo>();

        // Only main backup files are listed, not -wal or -shm sidecars. The yyyy-MM-dd date in
        // each name makes a descending name sort put the newest day first.
        return Directory.EnumerateFiles(dir)
            .Where(p => IsBackupFile(Path.GetFileName(p)))
            .Select(path =>
            {
                var fi = new FileInfo(path);
                return new BackupFileInfo(fi.Name, fi.Length, fi.LastWriteTime);
            })
            .OrderByDescending(b => b.Filename)
            .ToList();
    }

    /// <summary>
    /// Returns null rather than throwing when backups are disabled or the database file does not
    /// exist yet. Errors from copying or compressing do reach the caller.
    /// </summary>
    public BackupFileInfo? CreateBackupNow()
    {
        if (!IsEnabled) return null;
        if (!File.Exists(DataDbPath))
        {
            _logger.LogDebug("Backup skipped — data.db not present yet at {Path}", DataDbPath);
            return null;
        }

        Directory.CreateDirectory(BackupDirectory);
        var settings = _settings.GetSettings();
        // The database runs in WAL mode: closing the pooled idle connections lets the last close
        // checkpoint the WAL into data.db, so the copy below holds the data.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        // The local date, not UTC, names the file, so a second backup on the same day overwrites
        // the first one.
        var createdAt = DateTime.Now;
        var dateStamp = createdAt.ToString("yyyy-MM-dd");

        // With compression on, this gives names such as data-2024-03-05.db.gz, and the other name
        // is data-2024-03-05.db. The reverse holds with compression off.
        var desiredFilename = BackupFilePrefix + dateStamp + (settings.CompressionEnabled ? GzipSuffix : DbSuffix);
        var otherFilename = BackupFilePrefix + dateStamp + (settings.CompressionEnabled ? DbSuffix : GzipSuffix);
        var dest = Path.Combine(BackupDirectory, desiredFilename);
        var otherDest = Path.Combine(BackupDirectory, otherFilename);
        if (File.Exists(otherDest))
        {
            // Operator toggled compression today; remove the now-stale variant.
            TryDelete(otherDest);
            foreach (var ext in new[] { "-wal", "-shm" })
            {
                TryDelete(otherDest + ext);
            }
        }

        if (settings.CompressionEnabled)
        {
            // gzip a snapshot copy of data.db.
            var tempSnapshot = dest + ".snap";
            var tempGz = dest + ".tmp";
            try
            {
                // The live database is copied first, with SQLite's online backup so the copy also
                // holds what is still in the write-ahead log, and compressed from the copy, so the
                // gzip reads a fixed file rather than one still being written.
                using (var live = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DataDbPath};Pooling=False"))
                using (var snapshot = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={tempSnapshot};Pooling=False"))
                {
                    live.Open();
                    snapshot.Open();
                    live.BackupDatabase(snapshot);
                }
                using (var src = File.OpenRead(tempSnapshot))
                using (var outStream = File.Create(tempGz))
                using (var gz = new GZipStream(outStream, CompressionLevel.Optimal, leaveOpen: false))
                {
                    src.CopyTo(gz);
                }
                // The finished .gz replaces dest in a single move, so dest is never a partly
                // written archive.
                File.Move(tempGz, dest, overwrite: true);
            }
            catch
            {
                TryDelete(tempGz);
                throw;
            }
            finally
            {
                TryDelete(tempSnapshot);
            }
        }
        else
        {
            // A raw backup copies the file bytes, plus any -wal and -shm files that exist, so a
            // restore can open the copy together with its log.
            File.Copy(DataDbPath, dest, overwrite: true);
            foreach (var ext in new[] { "-wal", "-shm" })
            {
                var src = DataDbPath + ext;
                if (File.Exists(src))
                {
                    File.Copy(src, dest + ext, overwrite: true);
                }
            }
        }

        _logger.LogInformation("Created backup: {File} ({Gzip})", dest, settings.CompressionEnabled ? "gzip" : "raw");

        // Rotation runs after each backup, so the new file counts toward the retention limit.
        RotateOldBackups();

        var fileInfo = new FileInfo(dest);
        return new BackupFileInfo(fileInfo.Name, fileInfo.Length, fileInfo.LastWriteTime);
    }

    /// <summary>
    /// Returns false rather than throwing for a disabled manager, a name that fails IsSafeFilename,
    /// or a missing file. The file's sidecars are deleted with it.
    /// </summary>
    public bool DeleteBackup(string filename)
    {
        if (!IsEnabled) return false;
        if (!IsSafeFilename(filename)) return false;
        var dest = Path.Combine(BackupDirectory, filename);
        if (!File.Exists(dest)) return false;
        File.Delete(dest);
        foreach (var ext in new[] { "-wal", "-shm" })
        {
            var sidecar = dest + ext;
            if (File.Exists(sidecar)) File.Delete(sidecar);
        }
        _logger.LogInformation("Deleted backup: {File}", dest);
        return true;
    }

    /// <summary>
    /// RetentionDays is used as a count of files, not as an age. With RetentionDays 7 and 10
    /// backups, the three oldest by name are deleted. Failures are logged at debug level and never
    /// reach the caller.
    /// </summary>
    public void RotateOldBackups()
    {
        if (!IsEnabled || !Directory.Exists(BackupDirectory)) return;
        var s = _settings.GetSettings();
        try
        {
            var backups = Directory.EnumerateFiles(BackupDirectory)
                .Where(p => IsBackupFile(Path.GetFileName(p)))
                .OrderByDescending(f => f)
                .ToList();

            if (backups.Count <= s.RetentionDays) return;

            var toDelete = backups.Skip(s.RetentionDays);
            foreach (var oldest in toDelete)
            {
                try
                {
                    File.Delete(oldest);
                    foreach (var ext in new[] { "-wal", "-shm" })
                    {
                        var sidecar = oldest + ext;
                        if (File.Exists(sidecar)) File.Delete(sidecar);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not delete stale backup {File}", oldest);
                }
            }
            _logger.LogInformation("Rotated {Count} stale backups (retention={Keep})",
                backups.Count - s.RetentionDays, s.RetentionDays);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Rotation pass failed (non-fatal)");
        }
    }

    /// <summary>
    /// Returns null unless a different backup folder is set and the default folder still holds at
    /// least one main backup file. Sidecars are neither counted nor included in the byte total.
    /// </summary>
    public LegacyBackupsInfo? GetLegacyBackups()
    {
        if (!IsEnabled) return null;
        var s = _settings.GetSettings();
        if (string.IsNullOrWhiteSpace(s.BackupDirectoryOverride)) return null;
        // Without this check, a folder override that points at the default folder would report its
        // own files as legacy and migrate them onto themselves.
        if (PathsEqual(s.BackupDirectoryOverride, _defaultBackupDir)) return null;

        var oldDir = _defaultBackupDir;
        if (!Directory.Exists(oldDir)) return null;

        var legacyFiles = Directory.EnumerateFiles(oldDir)
            .Where(p => IsBackupFile(Path.GetFileName(p)))
            .Select(p => new FileInfo(p))
            .ToList();

        if (legacyFiles.Count == 0) return null;

        var legacyBytes = legacyFiles.Sum(f => f.Length);
        return new LegacyBackupsInfo(oldDir, legacyFiles.Count, legacyBytes);
    }

    /// <summary>
    /// Returns the number of files moved, sidecars included. A file that fails to move is logged
    /// and skipped, and the loop goes on.
    /// </summary>
    public int MigrateLegacyBackups()
    {
        if (!IsEnabled) return 0;
        var info = GetLegacyBackups();
        if (info is null) return 0;

        var newDir = BackupDirectory;
        Directory.CreateDirectory(newDir);

        var moved = 0;
        // Move data-*.db / data-*.db.gz and their sidecars from old directory
        // to new; rename any file that would overwrite an existing one with the
        // same name in the new directory.
        foreach (var src in Directory.EnumerateFiles(info.SourcePath).ToList())
        {
            var name = Path.GetFileName(src);
            if (IsBackupFile(name) || IsBackupSidecarFile(name))
            {
                var dst = Path.Combine(newDir, name);
                if (File.Exists(dst))
                {
                    // On a name clash "-migrated" is added before the ".db" ending, so
                    // data-2024-03-05.db.gz becomes data-2024-03-05-migrated.db.gz and is still
                    // listed, deletable and rotated as a backup.
                    var stem = name[..name.IndexOf(DbSuffix, StringComparison.Ordinal)];
                    var ext = name[stem.Length..];
                    dst = Path.Combine(newDir, $"{stem}-migrated{ext}");
                    // If the -migrated name is also taken, eight hex characters from a new GUID
                    // are added to the stem.
                    if (File.Exists(dst)) dst = Path.Combine(newDir, $"{stem}-migrated-{Guid.NewGuid().ToString("N")[..8]}" + ext);
                }
                try
                {
                    File.Move(src, dst);
                    moved++;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not migrate {File}", src);
                }
            }
        }

        _logger.LogInformation("Migrated {Moved} files from {Src} to {Dst}", moved, info.SourcePath, newDir);
        return moved;
    }

    // --- path helpers ----------------------------------------------------

    private static bool PathsEqual(string a, string b)
    {
        var na = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var nb = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(na, nb, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches names such as data-2024-03-05.db-wal or data-2024-03-05.db-shm. IsBackupFile rejects
    /// these because they do not end in .db or .db.gz.
    /// </summary>
    private static bool IsBackupSidecarFile(string name) =>
        name.StartsWith(BackupFilePrefix, StringComparison.Ordinal)
        && (name.EndsWith(".db-wal", StringComparison.Ordinal) || name.EndsWith(".db-shm", StringComparison.Ordinal));

    private static bool IsBackupFile(string name) =>
        name.StartsWith(BackupFilePrefix, StringComparison.Ordinal)
        && (name.EndsWith(DbSuffix, StringComparison.Ordinal) || name.EndsWith(GzipSuffix, StringComparison.Ordinal));

    /// <summary>
    /// Only accept plain filenames — no path separators or relative traversal,
    /// and must match the backup naming pattern. Guards against directory
    /// escape.
    /// </summary>
    private static bool IsSafeFilename(string filename)
    {
        if (string.IsNullOrWhiteSpace(filename)) return false;
        // Both separator kinds are rejected on every OS, because Path.GetFileName treats a
        // backslash as a separator only on Windows.
        if (filename.Contains('/') || filename.Contains('\\')) return false;
        if (filename.Contains("..")) return false;
        if (Path.GetFileName(filename) != filename) return false;
        return IsBackupFile(filename);
    }

    /// <summary>
    /// Existence and delete errors are ignored, so cleanup inside a catch or finally block cannot
    /// replace the original exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }
}
