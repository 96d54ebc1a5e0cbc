namespace MeldaRo.Application.Common.Exceptions;

/// <summary>
/// The stored balance no longer matches its signature, or the licensed hardware changed (403).
/// </summary>
public class BalanceTamperedException : Exception
{
    public BalanceTamperedException(string message) : base(message)
    {
    }
}
