/*
 * Runs the MediatR handlers directly through the program's ISender and checks plan and quota data,
 * including changes made straight in the database. It also tests the storage settings route, which
 * only an admin may change. Each handler call gets its own DI scope, so a call sees whatever the
 * previous call or a direct database edit has saved.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Features.Admin.Commands.UpdateUserFull;
using MeldaRo.Application.Features.Admin.Commands.UpdateUserRole;
using MeldaRo.Application.Features.Users.Queries.GetCurrentUser;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRo.Tests;

/// <summary>The handlers no route sends, run through the program's ISender, and the Admin-only storage settings.</summary>
public class UsersTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public UsersTests(ApiFactory factory) => _factory = factory;

    /// <summary>
    /// Registers through the API with a fixed password, which the login step below reuses, and
    /// returns the new userId.
    /// </summary>
    private async Task<Guid> Register(HttpClient client, string email)
        => (await client.PostJson("/api/auth/register", new { email, password = "password123" }, 201)).GetProperty("userId").GetGuid();

    /// <summary>
    /// The scope is disposed once the handler finishes, so no scoped service is shared between
    /// calls.
    /// </summary>
    private async Task<T> Send<T>(IRequest<T> request)
    {
        using var scope = _factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ISender>().Send(request);
    }

    [Fact]
    public async Task Current_user_shows_plan_and_quota_and_the_admin_commands_change_them()
    {
        var id = await Register(_factory.CreateClient(), "plain@test.local");
        var me = await Send(new GetCurrentUserQuery(id));
        // A newly registered user is on the "free" plan with a monthly quota of 5, and is neither
        // unlimited nor perpetual.
        Assert.Equal(("free", 5, false, false), (me.Plan, me.MonthlyQuota, me.IsUnlimitedSubscription, me.IsPerpetual));

        Assert.Equal("Admin", (await Send(new UpdateUserRoleCommand(id, UserRole.Admin))).RoleName);
        // The two null arguments do not clear anything: QuotaDocumentsMax reads 50, and the role
        // stays Admin from the previous command.
        var full = await Send(new UpdateUserFullCommand(id, "pro-2", 20, null, null));
        Assert.Equal(("pro-2", 20, 50, UserRole.Admin), (full.Plan, full.QuotaTemplatesMax, full.QuotaDocumentsMax, full.Role));
        // A plan code containing a space throws ValidationException, and the next query shows the
        // plan is still "pro-2".
        await Assert.ThrowsAsync<ValidationException>(() => Send(new UpdateUserFullCommand(id, "pro plan", null, null, null)));
        Assert.Equal("pro-2", (await Send(new GetCurrentUserQuery(id))).Plan);

        // A package with MonthlyExportQuota -1 is written straight to the database and assigned to
        // the user for 30 days. The query then reports MonthlyQuota 0 with IsUnlimitedSubscription
        // true.
        using (var scope = _factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            db.Packages.Add(new Package { Code = "unlimited", Name = "Unlimited", MonthlyExportQuota = -1 });
            var user = await db.Users.FindAsync(id);
            user!.PackageCode = "unlimited";
            user.PackageExpiresAt = DateTime.UtcNow.AddDays(30);
            await db.SaveChangesAsync();
        }
        me = await Send(new GetCurrentUserQuery(id));
        Assert.Equal((0, true), (me.MonthlyQuota, me.IsUnlimitedSubscription));
        await Assert.ThrowsAsync<NotFoundException>(() => Send(new GetCurrentUserQuery(Guid.NewGuid())));
    }

    [Fact]
    public async Task Only_an_admin_changes_the_storage_settings_and_only_within_range()
    {
        var client = _factory.CreateClient();
        var id = await Register(client, "storage-admin@test.local");
        var user = await _factory.NewUserAsync();
        // The upload limit is 2 MiB (2 × 1024 × 1024 bytes) and the zip limit is 4 MiB.
        var settings = new { maxUploadSizeBytes = 2_097_152, maxZipSizeBytes = 4_194_304, maxZipEntries = 50 };
        Assert.Equal(403, (int)(await user.PutAsJsonAsync("/api/settings/storage", settings)).StatusCode);

        // The role travels in the token: sign in again after the change.
        await Send(new UpdateUserRoleCommand(id, UserRole.Admin));
        var login = await client.PostJson("/api/auth/login", new { email = "storage-admin@test.local", password = "password123" });
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("accessToken").GetString());

        Assert.Equal(200, (int)(await client.PutAsJsonAsync("/api/settings/storage", settings)).StatusCode);
        // A non-admin may still read the settings and sees the saved value of 50.
        Assert.Equal(50, (await user.GetJson("/api/settings/storage")).GetProperty("maxZipEntries").GetInt32());
        // A value out of range answers 400, unlike the 422 given for bodies that do not bind.
        Assert.Equal(400, (int)(await client.PutAsJsonAsync("/api/settings/storage", settings with { maxZipEntries = 0 })).StatusCode);
    }
}
