/*
 * Bundles upload and zip size limits in bytes plus a zip entry cap.
 */
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Interfaces.Services;

public record StorageSettingsSnapshot(
    long   MaxUploadSizeBytes,
    long   MaxZipSizeBytes,
    int    MaxZipEntries);
