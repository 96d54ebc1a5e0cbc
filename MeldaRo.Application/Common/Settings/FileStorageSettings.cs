namespace MeldaRo.Application.Common.Settings;

/// <summary>
/// The "FileStorage" section. OutputDirectory is relative to the web root.
/// </summary>
public class FileStorageSettings
{
    public string OutputDirectory { get; set; } = "outputs";
    public long MaxUploadSizeBytes { get; set; }
    public long MaxZipSizeBytes { get; set; }
    public int MaxZipEntries { get; set; }
}
