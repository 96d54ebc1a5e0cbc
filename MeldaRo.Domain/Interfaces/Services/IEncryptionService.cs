/*
 * Pairs string encryption with decryption, taking text in and giving text out.
 */
namespace MeldaRo.Domain.Interfaces.Services;

public interface IEncryptionService
{
    string Encrypt(string plaintext);
    string Decrypt(string ciphertext);
}
