/*
 * Exception carrying a message, with a second constructor that also wraps an inner exception.
 */
namespace MeldaRo.Domain.Exceptions;

public class DomainException : Exception
{
    public DomainException(string message) : base(message) { }

    public DomainException(string message, Exception innerException)
        : base(message, innerException) { }
}
