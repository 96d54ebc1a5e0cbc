/*
 * Registers the infrastructure services and decides where their data lives on disk.
 * ResolveDataDirectory picks the folder, and AddInfrastructure creates it before building the
 * SQLite connection and the Data Protection key store on top of it. Registrations are grouped by
 * area: persistence, crypto and sign-in, file storage, backups, Word processing, AI providers and
 * licensing.
 */
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.Common.Settings;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;
using MeldaRo.Infrastructure.Crypto;
using MeldaRo.Infrastructure.Identity;
using MeldaRo.Infrastructure.Persistence;
using MeldaRo.Infrastructure.Services;
using MeldaRo.Infrastructure.Services.AI;
using MeldaRo.Infrastructure.Services.Docx;
using MeldaRo.Infrastructure.Services.Merge;
using MeldaRo.Infrastructure.Services.Pdf;
using MeldaRo.Infrastructure.Templates;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRo.Infrastructure;

public static class DependencyInjection
{
    /// <summary>
    /// MELDARO_DATA_DIR, else {ApplicationData}/MeldaRo/data: the database, the Data Protection
    /// keys and the backup settings live there.
    /// </summary>
    public static string ResolveDataDirectory(IConfiguration configuration)
    {
        // A blank or whitespace-only setting counts as unset and falls back to the per-user
        // application-data folder.
        var dir = configuration["MELDARO_DATA_DIR"];
        return string.IsNullOrWhiteSpace(dir)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldaRo", "data")
            : dir;
    }

    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        var dataDir = ResolveDataDirectory(configuration);
        // Created before the database or key store needs it; CreateDirectory does nothing when the
        // folder already exists.
        Directory.CreateDirectory(dataDir);

        // Persistence: one scoped context serves the unit of work and the payment tables.
        var connectionString = configuration.GetConnectionString("Default");
        // Without a Default connection string, the database is the file data.db directly inside
        // the data folder.
        if (string.IsNullOrWhiteSpace(connectionString))
            connectionString = $"Data Source={Path.Combine(dataDir, "data.db")}";
        services.AddDbContext<ApplicationDbContext>(o => o.UseSqlite(connectionString));
        // IPaymentDbContext resolves to the same scoped ApplicationDbContext instance, so within
        // one scope payment code and the unit of work share one change tracker and one save.
        services.AddScoped<IPaymentDbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());
        services.AddScoped<IUnitOfWork, UnitOfWork>();

        // The fixed application name and a key folder under the data directory let values
        // protected in one run be unprotected in the next. If the keys folder is deleted, earlier
        // protected values can no longer be read.
        services.AddDataProtection()
            .SetApplicationName("MeldaRo")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDir, "keys")));
        services.AddSingleton<IEncryptionService, EncryptionService>();

        services.AddScoped<JwtService>();
        // A typed client: ZaloAuthService receives its HttpClient from the client factory and is
        // resolved transient.
        services.AddHttpClient<ZaloAuthService>();

        // Files and storage settings.
        services.Configure<FileStorageSettings>(configuration.GetSection("FileStorage"));
        services.AddSingleton<IWebRootPathProvider, WebRootPathProvider>();
        services.AddSingleton<IStorageSettingsService, StorageSettingsService>();

        // Backups (offline mode only) and the auto-backup that their settings describe.
        services.AddSingleton<IBackupSettingsService, BackupSettingsService>();
        services.AddSingleton<IBackupManager, BackupManager>();
        // As a hosted service, it is started and stopped together with the host.
        services.AddHostedService<AutoBackupService>();

        // Word processing.
        services.AddScoped<IDocxParserService, DocxParserService>();
        services.AddScoped<IDocxNormalizerService, DocxNormalizerService>();
        // Singletons in this group live for the whole process, so they must not take scoped
        // services such as the DbContext; the scoped ones are created once per request scope.
        services.AddSingleton<IMarkerRewriter, OpenXmlMarkerRewriter>();
        services.AddScoped<ITemplateSnapshotService, TemplateSnapshotService>();
        services.AddSingleton<IPreviewHistoryStore, InMemoryPreviewHistoryStore>();
        services.AddScoped<ITemplatePackager, TemplatePackager>();
        services.AddSingleton<ITemplatePreviewRenderer, ClippitTemplatePreviewRenderer>();
        services.AddSingleton<IDocFormatNormalizer, DevExpressDocConverter>();
        services.AddSingleton<IPdfConverter, DevExpressPdfConverter>();
        services.AddSingleton<IDocumentCombiner, OpenXmlPowerToolsDocumentCombiner>();
        services.AddScoped<IDocxMergeService, DocxMergeService>();
        services.AddSingleton<IExcelService, ExcelService>();

        // AI providers, as typed clients on the Ai:*:BaseUrl addresses; the factory picks one by provider.
        services.AddHttpClient<GeminiAiAnalyzer>(c => c.BaseAddress = new Uri(configuration["Ai:Gemini:BaseUrl"]!));
        // The `!` only quiets the null warning. A missing Ai:*:BaseUrl makes new Uri throw when
        // the typed client is first created, not at startup.
        services.AddHttpClient<OpenAiAnalyzer>(c => c.BaseAddress = new Uri(configuration["Ai:OpenAI:BaseUrl"]!));
        services.AddHttpClient<ClaudeAnalyzer>(c => c.BaseAddress = new Uri(configuration["Ai:Claude:BaseUrl"]!));
        // Three registrations of one interface: resolving IEnumerable<IAiAnalyzerService> yields
        // all three in this order, while a single IAiAnalyzerService resolves to the last,
        // ClaudeAnalyzer.
        services.AddTransient<IAiAnalyzerService>(sp => sp.GetRequiredService<GeminiAiAnalyzer>());
        services.AddTransient<IAiAnalyzerService>(sp => sp.GetRequiredService<OpenAiAnalyzer>());
        services.AddTransient<IAiAnalyzerService>(sp => sp.GetRequiredService<ClaudeAnalyzer>());

        // Licensing.
        services.AddSingleton<ICongAnFingerprintProvider, CongAnFingerprintProvider>();
        services.AddSingleton<IMachineKeyService, MachineKeyService>();
        services.AddSingleton<ILicenseKeyVerifier, LicenseKeyVerifier>();
        services.AddScoped<IPerpetualLicenseService, PerpetualLicenseService>();
        services.AddSingleton<IBalanceIntegrityService, BalanceIntegrityService>();

        return services;
    }
}
