/*
 * A MediatR pipeline step, added open-generically in AddApplication so it wraps every request. The
 * container supplies each validator registered for the request type.
 */
using FluentValidation;
using MediatR;
using ValidationException = MeldaRo.Application.Common.Exceptions.ValidationException;

namespace MeldaRo.Application.Common.Behaviours;

/// <summary>
/// Runs every validator of the request before its handler; any failure stops the request with a
/// ValidationException (422).
/// </summary>
public class ValidationBehaviour<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly IEnumerable<IValidator<TRequest>> _validators;

    public ValidationBehaviour(IEnumerable<IValidator<TRequest>> validators)
    {
        _validators = validators;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        // With no validators, no context is built and the request goes straight to its handler.
        if (_validators.Any())
        {
            var context = new ValidationContext<TRequest>(request);
            // All validators run together on one shared context, and every failure is gathered
            // rather than stopping at the first one.
            var results = await Task.WhenAll(_validators.Select(v => v.ValidateAsync(context, cancellationToken)));
            var failures = results.SelectMany(r => r.Errors).Where(f => f is not null).ToList();
            if (failures.Count > 0)
                throw new ValidationException(failures);
        }

        // The handler runs only after all validators pass.
        return await next(cancellationToken);
    }
}
