/*
 * Encrypts a string to Base64 text with AES in CBC mode. The key comes from a passphrase and salt
 * through Rfc2898DeriveBytes (PBKDF2), and a null passphrase or salt falls back to the class
 * defaults. The same static initialization vector is used on every call.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Volo.Abp.Studio.Client;

public class EncryptionService
{
    protected const string DefaultPassPhrase = "<default-pass-phrase>";

    protected static byte[] DefaultSalt = System.Text.Encoding.ASCII.GetBytes("<salt-placeholder>");

    /// <summary>
    /// The size is in bits and is divided by 8 when the key is derived, so 256 gives a 32-byte key
    /// and selects AES-256.
    /// </summary>
    protected static int KeySize = 256;

    /// <summary>
    /// This is passed as the IV to CreateEncryptor, and AES in CBC mode requires its length to
    /// equal the 16-byte block size.
    /// </summary>
    protected static byte[] InitVectorBytes = System.Text.Encoding.ASCII.GetBytes("<init-vector-16>");

    public static string Encrypt(string plainText, string passPhrase = null, byte[] salt = null)
    {
        // A null input returns null instead of throwing.
        if (plainText == null)
        {
            return null;
        }

        if (passPhrase == null)
        {
            passPhrase = DefaultPassPhrase;
        }

        if (salt == null)
        {
            salt = DefaultSalt;
        }

        var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

        using (var passwordBytes = new Rfc2898DeriveBytes(passPhrase, salt))
        {
            var keyBytes = passwordBytes.GetBytes(KeySize / 8);
            using (var symmetricKey = Aes.Create())
            {
                // If no AES implementation is available, the method also returns null.
                if (symmetricKey == null)
                {
                    return null;
                }

                symmetricKey.Mode = CipherMode.CBC;
                using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, InitVectorBytes))
                {
                    using var memoryStream = new MemoryStream();
                    using var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    // This writes the final padded block, and it must run before ToArray reads the
                    // stream or the last block would be missing.
                    cryptoStream.FlushFinalBlock();
                    return Convert.ToBase64String(memoryStream.ToArray());
                }
            }
        }
    }
}
