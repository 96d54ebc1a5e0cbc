/*
 * Tests the backup endpoints on the default offline host, and checks through a nested factory with
 * OfflineMode false that the same routes return 404. The main test follows one backup through its
 * life: it creates the backup and checks that its decompressed bytes contain the signed-up email.
 * It then lists it, changes the backup folder so the file counts as legacy, migrates it and
 * deletes it. Finally it checks how out-of-range settings are clamped and that a blank folder is
 * stored as none.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using Microsoft.Data.Sqlite;

namespace MeldaRo.Tests;

public class BackupsTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public BackupsTests(ApiFactory factory) => _factory = factory;

    private class OnlineFactory : ApiFactory
    {
        protected override IDictionary<string, string?> Settings => new Dictionary<string, string?> { ["OfflineMode"] = "false" };
    }

    [Fact]
    public async Task Backups_are_created_listed_deleted_and_their_settings_kept()
    {
        // A reader holding the database open keeps the sign-up in the write-ahead log.
        using var reader = new SqliteConnection($"Data Source={Path.Combine(_factory.DataDir, "data.db")};Pooling=False");
        var client = await _factory.NewUserAsync("backup-owner@test.local");
        reader.Open();
        // The count query holds an open read on the database before any backup is taken. The
        // backup must therefore include data still in the log, which the later search for the
        // email in the backup bytes checks.
        new SqliteCommand("SELECT count(*) FROM Users", reader).ExecuteScalar();
        var backupDir = Path.Combine(_factory.DataDir, "backups");
        Assert.Equal(backupDir, (await client.GetJson("/api/backups")).GetProperty("directory").GetString());

        var created = await client.PostJson("/api/backups/create-now", new { });
        var name = created.GetProperty("filename").GetString()!;
        Assert.EndsWith(".db.gz", name);
        // The gzip backup is decompressed to memory and searched as UTF-8 text for the email, a
        // raw byte search rather than a query.
        using (var gz = new GZipStream(File.OpenRead(Path.Combine(backupDir, name)), CompressionMode.Decompress))
        using (var db = new MemoryStream())
        {
            gz.CopyTo(db);
            Assert.Contains("backup-owner@test.local", Encoding.UTF8.GetString(db.ToArray()));
        }
        // Only one backup exists, so the first listed item must be the file just created.
        Assert.Equal(name, (await client.GetJson("/api/backups")).GetProperty("items")[0].GetProperty("filename").GetString());
        // An unknown filename gives 404.
        Assert.Equal(404, (int)(await client.DeleteAsync("/api/backups/not-a-backup.txt")).StatusCode);

        // Defaults: automatic backups on, a 24-hour interval, and the default backups folder
        // listed first among presets.
        var settings = await client.GetJson("/api/backups/settings");
        Assert.True(settings.GetProperty("autoBackupEnabled").GetBoolean());
        Assert.Equal(24, settings.GetProperty("intervalHours").GetInt32());
        var presets = await client.GetJson("/api/backups/folder-presets");
        Assert.Equal(backupDir, presets[0].GetProperty("path").GetString());
        Assert.True(presets[0].GetProperty("isDefault").GetBoolean());
        var legacy = await client.GetJson("/api/backups/legacy");
        Assert.Equal(0, legacy.GetProperty("fileCount").GetInt32());

        // Another folder: the backup in the default one becomes legacy and moves over.
        var elsewhere = Path.Combine(_factory.Root, "elsewhere");
        // Pointing to another folder turns the file in the default folder into one legacy file.
        // migrate-legacy reports moving it, and the file then exists in the new folder.
        var put = await client.PutAsJsonAsync("/api/backups/settings", new
        {
            autoBackupEnabled = false, intervalHours = 6, retentionDays = 3, compressionEnabled = true, backupDirectoryOverride = elsewhere,
        });
        Assert.Equal(200, (int)put.StatusCode);
        settings = await client.GetJson("/api/backups/settings");
        Assert.Equal(6, settings.GetProperty("intervalHours").GetInt32());
        Assert.Equal(elsewhere, settings.GetProperty("backupDirectoryOverride").GetString());
        Assert.Equal(1, (await client.GetJson("/api/backups/legacy")).GetProperty("fileCount").GetInt32());
        Assert.Equal(1, (await client.PostJson("/api/backups/migrate-legacy", new { })).GetProperty("moved").GetInt32());
        Assert.True(File.Exists(Path.Combine(elsewhere, name)));

        // Deletion by name finds the moved file, and the list is then empty, so listing and
        // deleting use the override folder.
        Assert.Equal(204, (int)(await client.DeleteAsync($"/api/backups/{name}")).StatusCode);
        Assert.Equal(0, (await client.GetJson("/api/backups")).GetProperty("items").GetArrayLength());

        // Retention and interval stay at least 1, so a new backup is kept; a blank folder is none.
        put = await client.PutAsJsonAsync("/api/backups/settings", new
        {
            autoBackupEnabled = false, intervalHours = 0, retentionDays = 0, compressionEnabled = true, backupDirectoryOverride = " ",
        });
        // The PUT reply returns the stored settings, so the clamped values can be read from it
        // directly.
        settings = await put.Json();
        Assert.Equal((1, 1), (settings.GetProperty("intervalHours").GetInt32(), settings.GetProperty("retentionDays").GetInt32()));
        // A whitespace-only folder is saved as null, which returns backups to the default folder.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, settings.GetProperty("backupDirectoryOverride").ValueKind);
        await client.PostJson("/api/backups/create-now", new { });
        // The default folder was emptied by the migration, so the single item is the backup just
        // created. It is kept despite the one-day retention.
        Assert.Equal(1, (await client.GetJson("/api/backups")).GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task Backups_are_absent_when_not_offline()
    {
        // A separate host with its own temp root, built and disposed within this test.
        using var online = new OnlineFactory();
        var client = await online.NewUserAsync();
        Assert.Equal(404, (int)(await client.GetAsync("/api/backups")).StatusCode);
        // The POST route is absent as well, even with no body sent.
        Assert.Equal(404, (int)(await client.PostAsync("/api/backups/create-now", null)).StatusCode);
    }
}
