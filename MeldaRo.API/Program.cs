/*
 * Builds the web host. It registers the application and infrastructure services, and controllers
 * that answer binding failures with the same 422 shape as ValidationException. It adds the
 * exception handler, JWT bearer authentication and three per-IP rate limit policies. After the
 * build it creates wwwroot, makes sure the database schema exists, and lays out the middleware in
 * a fixed order.
 */
using System.Threading.RateLimiting;
using MeldaRo.API;
using MeldaRo.Application;
using MeldaRo.Infrastructure;
using MeldaRo.Infrastructure.Identity;
using MeldaRo.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

builder.Services.AddApplication();
builder.Services.AddInfrastructure(configuration);

// A body or form value that does not bind answers 422 with the same body as a ValidationException.
builder.Services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
    .ConfigureApiBehaviorOptions(o => o.InvalidModelStateResponseFactory = context =>
        new UnprocessableEntityObjectResult(new
        {
            error = "One or more validation failures have occurred.",
            errors = context.ModelState.Where(e => e.Value!.Errors.Count > 0)
                .ToDictionary(e => e.Key, e => e.Value!.Errors.Select(x => x.ErrorMessage).ToArray()),
        }));
builder.Services.AddExceptionHandler<ApiExceptionHandler>();
// UseExceptionHandler() without options needs a problem-details service registered, or the app
// fails at startup.
builder.Services.AddProblemDetails();
// The package import routes take up to 500 MB.
builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 500_000_000);

// Only the issuer, audience and signing key are set, so the other token checks, such as lifetime,
// keep their defaults.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o => o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = configuration["Jwt:Issuer"],
        ValidAudience = configuration["Jwt:Audience"],
        IssuerSigningKey = JwtService.SigningKey(configuration),
    });
builder.Services.AddAuthorization();

builder.Services.Configure<ForwardedHeadersOptions>(o =>
    o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto);
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Each policy keys a one-minute fixed window on the client IP. For example, auth-login lets an
    // address make 10 requests a minute and answers the 11th with 429. Requests without a remote
    // address all share the "unknown" bucket.
    void PerClientIp(string policy, int permitsPerMinute) =>
        o.AddPolicy(policy, http => RateLimitPartition.GetFixedWindowLimiter(
            http.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            _ => new FixedWindowRateLimiterOptions { PermitLimit = permitsPerMinute, Window = TimeSpan.FromMinutes(1) }));
    PerClientIp("auth-login", 10);
    PerClientIp("license-pickup", 5);
    PerClientIp("payment-webhook", 60);
});

var app = builder.Build();

// wwwroot holds the templates, the outputs and the storage settings; it is served by no static
// file middleware.
Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "wwwroot"));
// EnsureCreated creates the database and schema only when the database is absent and applies no
// migrations.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();

// Forwarded headers come first so that RemoteIpAddress, which partitions the rate limits, is the
// forwarded client address.
app.UseForwardedHeaders();
// The exception handler goes before the rest of the pipeline so it catches what later middleware
// and controllers throw.
app.UseExceptionHandler();
app.UseRateLimiter();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program;
