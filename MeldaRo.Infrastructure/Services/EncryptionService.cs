using MeldaRo.Domain.Interfaces.Services;
using Microsoft.AspNetCore.DataProtection;

namespace MeldaRo.Infrastructure.Services;

/// <summary>
/// Encrypts the users' AI keys with ASP.NET Core Data Protection (keys in the data dir).
/// </summary>
public class EncryptionService : IEncryptionService
{
    private readonly IDataProtector _protector;

    public EncryptionService(IDataProtectionProvider provider)
    {
        _protector = provider.CreateProtector("MeldaRo.ApiKeys");
    }

    public string Encrypt(string plaintext) => _protector.Protect(plaintext);

    public string Decrypt(string ciphertext) => _protector.Unprotect(ciphertext);
}
