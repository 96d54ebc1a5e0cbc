namespace MeldaRo.Application.Common.Exceptions;

/// <summary>
/// The entity is missing or belongs to another user; both answer 404.
/// </summary>
public class NotFoundException : Exception
{
    public NotFoundException(string name, object key)
        : base($"{name} ({key}) was not found.")
    {
    }
}
