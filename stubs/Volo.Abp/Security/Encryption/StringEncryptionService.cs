// Stands in for the framework's namespace Volo.Abp.Security.Encryption: IStringEncryptionService with
// AES-256 (CBC) under a key derived from the passphrase (PBKDF2, SHA-256); the output is base64 of
// salt + IV + cipher text.
using System.Security.Cryptography;
using System.Text;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Security.Encryption;

public interface IStringEncryptionService
{
    string Encrypt(string plainText, string passPhrase = null, byte[] salt = null);

    string Decrypt(string cipherText, string passPhrase = null, byte[] salt = null);
}

public class StringEncryptionService : IStringEncryptionService, ITransientDependency
{
    private const int SaltSize = 16;
    private const int Iterations = 10000;

    public string Encrypt(string plainText, string passPhrase = null, byte[] salt = null)
    {
        if (plainText == null)
        {
            return null;
        }

        // A missing salt is made random here and stored in the output, whereas the framework's
        // service falls back to its configured default salt.
        salt ??= RandomNumberGenerator.GetBytes(SaltSize);
        using var aes = CreateAes(passPhrase, salt);
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String([.. salt, .. aes.IV, .. cipher]);
    }

    /// <summary>Throws CryptographicException for a wrong passphrase or a damaged text.</summary>
    public string Decrypt(string cipherText, string passPhrase = null, byte[] salt = null)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return null;
        }

        var bytes = Convert.FromBase64String(cipherText);
        var storedSalt = bytes.AsSpan(0, SaltSize).ToArray();
        using var aes = CreateAes(passPhrase, salt ?? storedSalt);
        var iv = bytes.AsSpan(SaltSize, 16).ToArray();
        var plain = aes.DecryptCbc(bytes.AsSpan(SaltSize + 16).ToArray(), iv);
        return Encoding.UTF8.GetString(plain);
    }

    private static Aes CreateAes(string passPhrase, byte[] salt)
    {
        var aes = Aes.Create();
        // A null or empty passphrase throws here, whereas the framework's service falls back to
        // its configured default passphrase.
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(
            Check.NotNullOrEmpty(passPhrase, nameof(passPhrase)), salt, Iterations, HashAlgorithmName.SHA256, 32);
        return aes;
    }
}
