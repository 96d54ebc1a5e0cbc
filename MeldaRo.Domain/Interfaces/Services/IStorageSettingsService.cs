/*
 * Returns the current storage limits as a snapshot and updates the upload size, zip size and zip
 * entry limits.
 */
namespace MeldaRo.Domain.Interfaces.Services;

public interface IStorageSettingsService
{
    StorageSettingsSnapshot GetCurrent();
    Task UpdateAsync(long maxUploadSizeBytes, long maxZipSizeBytes, int maxZipEntries);
}
