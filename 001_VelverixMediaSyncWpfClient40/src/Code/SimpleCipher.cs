using System;
using System.Security.Cryptography;
using System.Text;

namespace Velverix.MediaSync.WpfClient40.Code
{
    /// <summary>
    /// AES encryption with a key and IV fixed in the application. It keeps settings such as the
    /// password and device id unreadable at rest, and the downloaded songs and messages playable
    /// only by this player. Every failure to decrypt surfaces as CryptographicException.
    /// </summary>
    public class SimpleCipher
    {
        private const string Passphrase = "Velverix.MediaSync.WpfClient40/SimpleCipher";

        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("MediaSync.Salt.v1");

        private const int Iterations = 10000;

        /// <summary>
        /// Derived once per process: the first 32 bytes are the AES-256 key, the next 16 the IV.
        /// </summary>
        private static readonly Lazy<byte[]> KeyMaterial = new Lazy<byte[]>(() =>
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(Passphrase), Salt, Iterations, HashAlgorithmName.SHA256, 48));

        /// <summary>
        /// Strict decoding, so bytes that are not valid UTF-8 fail instead of turning into
        /// replacement characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// UTF-8 text to Base64 ciphertext. Null and empty text give an empty string.
        /// </summary>
        public string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }

            return Convert.ToBase64String(Encrypt(Utf8.GetBytes(plainText)));
        }

        /// <summary>
        /// Null and empty input give an empty string, so settings that were never set read as
        /// empty. Text that is not Base64 or not made by Encrypt throws CryptographicException.
        /// </summary>
        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }

            byte[] data;
            try
            {
                data = Convert.FromBase64String(cipherText);
            }
            catch (FormatException e)
            {
                throw new CryptographicException("The encrypted text is not valid Base64.", e);
            }

            byte[] plain = Decrypt(data);
            try
            {
                return Utf8.GetString(plain);
            }
            catch (ArgumentException e)
            {
                throw new CryptographicException("The decrypted data is not valid UTF-8 text.", e);
            }
        }

        public byte[] Encrypt(byte[] plainData)
        {
            using (Aes aes = CreateAes())
            {
                return aes.EncryptCbc(plainData, aes.IV, PaddingMode.PKCS7);
            }
        }

        /// <summary>
        /// Throws CryptographicException for data of a wrong length or with bad padding, which is
        /// what a wrong key or damaged data almost always gives.
        /// </summary>
        public byte[] Decrypt(byte[] cipherData)
        {
            using (Aes aes = CreateAes())
            {
                return aes.DecryptCbc(cipherData, aes.IV, PaddingMode.PKCS7);
            }
        }

        private static Aes CreateAes()
        {
            byte[] material = KeyMaterial.Value;
            Aes aes = Aes.Create();
            aes.Key = material.AsSpan(0, 32).ToArray();
            aes.IV = material.AsSpan(32, 16).ToArray();
            return aes;
        }
    }
}
