/*
 * Holds the current upload and ZIP size limits. They start from the configured defaults and are
 * replaced by a JSON override file under the web root when that file can be read. UpdateAsync
 * swaps the in-memory snapshot and then rewrites the file, so service instances created later load
 * the new values in their constructor. WebRootPathProvider supplies the web root as the content
 * root joined with wwwroot.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRo.Application.Common.Settings;
using MeldaRo.Domain.Interfaces.Services;
using System.Text.Json;

namespace MeldaRo.Infrastructure.Services;

public class StorageSettingsService : IStorageSettingsService
{
    private readonly string _overridePath;
    private readonly ILogger<StorageSettingsService> _logger;
    private StorageSettingsSnapshot _current;
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    // Async-safe process-local lock serializing writes of the override file.
    private static readonly SemaphoreSlim Lock = new(1, 1);

    public StorageSettingsService(
        IOptions<FileStorageSettings> defaults,
        IWebRootPathProvider rootProvider,
        ILogger<StorageSettingsService> logger)
    {
        _logger = logger;
        _overridePath = Path.Combine(rootProvider.WebRootPath, "storage-settings.json");

        var d = defaults.Value;
        _current = new StorageSettingsSnapshot(d.MaxUploadSizeBytes, d.MaxZipSizeBytes, d.MaxZipEntries);

        // This runs after the defaults are set, so a missing file, an unreadable file or one that
        // deserializes to null leaves the defaults in place.
        LoadOverride();
    }

    public StorageSettingsSnapshot GetCurrent() => _current;

    public async Task UpdateAsync(long maxUploadSizeBytes, long maxZipSizeBytes, int maxZipEntries)
    {
        // GetCurrent sees the new snapshot before the file write happens, and if the write throws,
        // memory keeps the new values.
        _current = new StorageSettingsSnapshot(maxUploadSizeBytes, maxZipSizeBytes, maxZipEntries);

        // The lock is static, so it serializes file writes across every instance in the process,
        // not just this one.
        await Lock.WaitAsync();
        try
        {
            var json = JsonSerializer.Serialize(_current, JsonOpts);
            await File.WriteAllTextAsync(_overridePath, json);
        }
        finally
        {
            Lock.Release();
        }
    }

    private void LoadOverride()
    {
        if (!File.Exists(_overridePath)) return;

        try
        {
            var json = File.ReadAllText(_overridePath);
            var loaded = JsonSerializer.Deserialize<StorageSettingsSnapshot>(json);
            if (loaded is not null)
                _current = loaded;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load storage settings override — using defaults");
        }
    }
}

public class WebRootPathProvider : IWebRootPathProvider
{
    public WebRootPathProvider(Microsoft.Extensions.Hosting.IHostEnvironment env)
    {
        _webRootPath = Path.Combine(env.ContentRootPath, "wwwroot");
    }
    private readonly string _webRootPath;
    public string WebRootPath => _webRootPath;
}
