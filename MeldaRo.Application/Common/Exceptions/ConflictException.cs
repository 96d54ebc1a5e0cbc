namespace MeldaRo.Application.Common.Exceptions;

/// <summary>
/// The request clashes with the current state (409).
/// </summary>
public class ConflictException : Exception
{
    public ConflictException(string message) : base(message)
    {
    }
}
