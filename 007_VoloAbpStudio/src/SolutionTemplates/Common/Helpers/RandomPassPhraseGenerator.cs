/*
 * Builds a pass phrase by drawing each character on its own from 62 ASCII letters and digits with
 * the cryptographic RandomNumberGenerator; a length of zero or less gives an empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Volo.Abp.Studio.SolutionTemplates.Common.Helpers;

public static class RandomPassPhraseGenerator
{
    public static string Generate(int length = 16)
    {
        const string passPhraseKeyChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        var passPhrase = new StringBuilder();
        for (var i = 0; i < length; i++)
        {
            passPhrase.Append(passPhraseKeyChars[RandomNumberGenerator.GetInt32(0, passPhraseKeyChars.Length)]);
        }

        return passPhrase.ToString();
    }
}
