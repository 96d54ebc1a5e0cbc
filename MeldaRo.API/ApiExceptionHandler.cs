/*
 * Maps an exception to an HTTP status and a JSON body, logs only the unexpected ones, and writes
 * the response. Program.cs registers it with AddExceptionHandler and runs it through
 * UseExceptionHandler. The switch arms are tried top to bottom, so a type that derives from a type
 * listed higher up takes that earlier status.
 */
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Domain.Exceptions;
using Microsoft.AspNetCore.Diagnostics;

namespace MeldaRo.API;

/// <summary>
/// Turns the exceptions that handlers throw into statuses with a { error } body.
/// </summary>
public sealed class ApiExceptionHandler : IExceptionHandler
{
    private readonly ILogger<ApiExceptionHandler> _logger;

    public ApiExceptionHandler(ILogger<ApiExceptionHandler> logger)
    {
        _logger = logger;
    }

    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        var status = exception switch
        {
            NotFoundException => StatusCodes.Status404NotFound,
            ValidationException => StatusCodes.Status422UnprocessableEntity,
            ConflictException => StatusCodes.Status409Conflict,
            DomainException => StatusCodes.Status400BadRequest,
            UnauthorizedAccessException => StatusCodes.Status401Unauthorized,
            QuotaExceededException => StatusCodes.Status402PaymentRequired,
            BalanceTamperedException => StatusCodes.Status403Forbidden,
            InvalidLicenseTokenException => StatusCodes.Status422UnprocessableEntity,
            MachineKeyUnavailableException => StatusCodes.Status404NotFound,
            CongAnFingerprintUnavailableException => StatusCodes.Status409Conflict,
            _ => StatusCodes.Status500InternalServerError,
        };
        // Only the 500 case is logged, so expected failures such as 404 or 422 add no error
        // entries.
        if (status == StatusCodes.Status500InternalServerError)
            _logger.LogError(exception, "Unhandled exception");

        // ValidationException adds the per-property errors and QuotaExceededException adds its
        // Code. Any other exception answering 500 sends fixed text instead of its message, so
        // internal details stay out of the response.
        object body = exception switch
        {
            ValidationException v => new { error = v.Message, errors = v.Errors },
            QuotaExceededException q => new { error = q.Message, code = q.Code },
            _ => new { error = status == StatusCodes.Status500InternalServerError ? "An unexpected error occurred." : exception.Message },
        };
        httpContext.Response.StatusCode = status;
        await httpContext.Response.WriteAsJsonAsync(body, cancellationToken);
        // Returning true tells the exception middleware that the response is written and no
        // further handler runs.
        return true;
    }
}
