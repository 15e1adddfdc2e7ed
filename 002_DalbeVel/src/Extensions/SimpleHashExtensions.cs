using System;
using System.Security.Cryptography;
using System.Text;

namespace DalbeVel.Extensions
{
    /// <summary>
    /// Produces and checks a Base64 string laid out as hash bytes followed by salt bytes, so the
    /// salt travels with the stored value.
    /// </summary>
    public class SimpleHashExtensions
    {

        /// <summary>
        /// A null saltBytes means a fresh salt is generated; a supplied salt is reused as given,
        /// which is how VerifyHash rebuilds the same value.
        /// </summary>
        public static string ComputeHash(string plainText, string hashAlgorithm, byte[] saltBytes)
        {
            // Si no se estableció ningún valor de compensación (salt), se generará uno en forma aleatoria.
            // Solamente se creará un valor de compensación (salt) si se calcula un Hash.
            if (saltBytes == null)
            {
                // Definir valor mínimo y máximo del salt.
                Random oRandom = new Random();
                // Min and max are equal, so Random.Next(32, 32) returns 32 and every generated
                // salt is exactly 32 bytes.
                int minSaltSize = 32;
                int maxSaltSize = 32;

                // Generar valor random con el tamaño del salt.
                int SaltSize = oRandom.Next(minSaltSize, maxSaltSize);

                // Creación del array de bytes.
                saltBytes = new byte[SaltSize];

                // Crea generador de valores aleatorios.
                RNGCryptoServiceProvider oRNGCryptoService = new RNGCryptoServiceProvider();

                // Llenar arreglo de bytes con valores aleatorios.
                oRNGCryptoService.GetNonZeroBytes(saltBytes);
                // GetNonZeroBytes fills the salt, so a generated salt never contains a zero byte.
                oRNGCryptoService.Dispose();
            }

            // Conversión del texto en arreglo de bits.
            byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

            // Se reserva el tamaño del arreglo.
            byte[] plainTextWithSaltBytes = new byte[plainTextBytes.Length + saltBytes.Length];

            // The hash input is the UTF-8 text followed by the salt. For example, "abc" with a
            // 32-byte salt gives a 35-byte input.
            int i;
            for (i = 0; i <= plainTextBytes.Length - 1; i++)
                plainTextWithSaltBytes[i] = plainTextBytes[i];

            for (i = 0; i <= saltBytes.Length - 1; i++)
                plainTextWithSaltBytes[plainTextBytes.Length + i] = saltBytes[i];

            // A null algorithm becomes empty and falls through to the default case, so it is
            // hashed the same way as an unknown name.
            if (hashAlgorithm == null)
            {
                hashAlgorithm = "";
            }
            // The name is matched case-insensitively through ToUpper; any name other than the four
            // SHA variants selects MD5.
            HashAlgorithm hash;

            // Tipo de algoritmo Hash.
            switch ((hashAlgorithm.ToUpper()) ?? "")
            {
                case "SHA1":
                    hash = new SHA1Managed();
                    break;

                case "SHA256":
                    hash = new SHA256Managed();
                    break;

                case "SHA384":
                    hash = new SHA384Managed();
                    break;

                case "SHA512":
                    hash = new SHA512Managed();
                    break;

                // This default must stay in step with the 128-bit default in VerifyHash, or stored
                // values will no longer verify.
                default:
                    hash = new MD5CryptoServiceProvider();
                    break;

            }

            // Calcular el valor del Hash.
            byte[] hashBytes = hash.ComputeHash(plainTextWithSaltBytes);

            // Asignarle el tamaño al arreglo del hash.
            byte[] hashWithSaltBytes = new byte[hashBytes.Length + saltBytes.Length];

            // Copiar los resultados del Hash en los primeros bytes del arreglo.
            for (i = 0; i <= hashBytes.Length - 1; i++)
                hashWithSaltBytes[i] = hashBytes[i];

            // Añadir los bytes que representan el salt al arreglo.
            for (i = 0; i <= saltBytes.Length - 1; i++)
                hashWithSaltBytes[hashBytes.Length + i] = saltBytes[i];

            // Convertir el arreglo a Base64 string.
            // Return a base64-encoded string.
            return Convert.ToBase64String(hashWithSaltBytes);
        }

        // Recibe el texto a comparar con el hash almacenado, el tipo de algoritmo hash utilizado y el valor del hash.
        public static bool VerifyHash(string plainText, string hashAlgorithm, string hashValue)
        {
            // Every failure path returns false, including malformed Base64, a too-short value and
            // exceptions thrown while hashing.
            bool result = false;

            try
            {
                // Convertir base64-encoded hash value en arreglo de bits.
                byte[] hashWithSaltBytes = Convert.FromBase64String(hashValue);

                // Se define el tamaño del Hash en Bits
                if (hashAlgorithm == null)
                {
                    hashAlgorithm = "";
                }
                // These bit sizes must match the digest sizes chosen in ComputeHash, because they
                // decide where the hash ends and the salt begins.
                int minHashSize;
                switch ((hashAlgorithm.ToUpper()) ?? "")
                {
                    case "SHA1":
                        minHashSize = 160;
                        break;

                    case "SHA256":
                        minHashSize = 256;
                        break;

                    case "SHA384":
                        minHashSize = 384;
                        break;

                    case "SHA512":
                        minHashSize = 512;
                        break;

                    default:
                        minHashSize = 128;
                        break;

                }
                // Converts bits to bytes: SHA1 160 gives 20, SHA256 gives 32, SHA384 gives 48,
                // SHA512 gives 64, and the default 128 gives 16.
                int hashSizeInBytes = (int)Math.Round(minHashSize / 8d);

                // Verificar que el arreglo tenga el tamaño correcto.
                if (hashWithSaltBytes.Length < hashSizeInBytes)
                    return false;

                // Asignar el tamaño de la cadena de bytes del salt.
                byte[] saltBytes = new byte[hashWithSaltBytes.Length - hashSizeInBytes];

                // Extraer el salt del arreglo del hash.
                for (int i = 0, loopTo = saltBytes.Length - 1; i <= loopTo; i++)
                    saltBytes[i] = hashWithSaltBytes[hashSizeInBytes + i];


                // Se calcula el hash usando el salt. 
                string expectedHash = ComputeHash(plainText, hashAlgorithm, saltBytes);

                // Si el hash resultado es igual al que se recibe, retorna un valor verdadero.
                result = (hashValue ?? "") == (expectedHash ?? "");

            }
            catch (Exception)
            {
                // Cuando ocurre un error en el código se retorna un falso.
                result = false;
            }

            // Verification re-hashes the text with the extracted salt and compares whole Base64
            // strings, so the algorithm name must be the same one used to create the value.
            return result;
        }
    }
}
