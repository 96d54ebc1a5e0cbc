namespace MeldaRo.Application.Common.Interfaces;

/// <summary>
/// Source of the licence public key when none is configured.
/// </summary>
public interface IHubClient
{
    Task<string?> GetPublicKeyAsync();
}
