/*
 * Encrypts and decrypts data under a password and hashes text. The string overloads only convert:
 * UTF-8 plus Base64 around the byte overloads. Encryption draws fresh salts and an IV for each
 * call, derives separate AES and HMAC keys, and tags every byte before the tag. Decryption checks
 * the tag before it decrypts anything. The caller must pass the same nonSecretPayloadLength used
 * when encrypting, because that length is not stored in the output.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PixSimpleCrypt
{
    /// <summary>
    /// Password based authenticated encryption: AES-256-CBC with an HMAC-SHA256 tag, keys derived
    /// by PBKDF2 from the password with their own random salts.
    /// Layout: nonSecretPayload | cryptSalt | authSalt | IV | cipher text | tag.
    /// </summary>
    public static class SimpleCrypt
    {
        private const int SaltBytes = 16;
        private const int KeyBytes = 32;
        private const int IvBytes = 16;
        private const int TagBytes = 32;
        private const int Iterations = 10000;

        public static string SimpleEncryptWithPassword(string secretMessage, string password, byte[] nonSecretPayload = null)
        {
            return Convert.ToBase64String(SimpleEncryptWithPassword(Encoding.UTF8.GetBytes(secretMessage), password, nonSecretPayload));
        }

        public static string SimpleDecryptWithPassword(string encryptedMessage, string password, int nonSecretPayloadLength = 0)
        {
            // Convert.FromBase64String throws on text that is not valid Base64, so only a bad tag
            // or a too-short message gives null here.
            byte[] plain = SimpleDecryptWithPassword(Convert.FromBase64String(encryptedMessage), password, nonSecretPayloadLength);
            return plain == null ? null : Encoding.UTF8.GetString(plain);
        }

        public static byte[] SimpleEncryptWithPassword(byte[] secretMessage, string password, byte[] nonSecretPayload = null)
        {
            // A null payload becomes an empty one, which matches the default length of 0 on
            // decryption.
            nonSecretPayload = nonSecretPayload ?? new byte[0];

            byte[] cryptSalt = RandomNumberGenerator.GetBytes(SaltBytes);
            byte[] authSalt = RandomNumberGenerator.GetBytes(SaltBytes);
            byte[] iv = RandomNumberGenerator.GetBytes(IvBytes);
            byte[] cipherText;
            using (Aes aes = Aes.Create())
            {
                aes.Key = deriveKey(password, cryptSalt);
                cipherText = aes.EncryptCbc(secretMessage, iv, PaddingMode.PKCS7);
            }
            // The non-secret payload comes before the salts and is covered by the tag, so changing
            // it also makes decryption return null.
            byte[] message = nonSecretPayload.Concat(cryptSalt).Concat(authSalt).Concat(iv).Concat(cipherText).ToArray();
            byte[] tag = HMACSHA256.HashData(deriveKey(password, authSalt), message);
            return message.Concat(tag).ToArray();
        }

        /// <summary>
        /// Returns null when the message is too short or its tag does not match (wrong password or
        /// changed data).
        /// </summary>
        public static byte[] SimpleDecryptWithPassword(byte[] encryptedMessage, string password, int nonSecretPayloadLength = 0)
        {
            // The minimum is payload plus 16 + 16 + 16 + 32 bytes, so 80 bytes when the payload
            // length is 0.
            if (encryptedMessage == null || encryptedMessage.Length < nonSecretPayloadLength + 2 * SaltBytes + IvBytes + TagBytes)
            {
                return null;
            }
            int saltIndex = nonSecretPayloadLength;
            byte[] cryptSalt = encryptedMessage.Skip(saltIndex).Take(SaltBytes).ToArray();
            byte[] authSalt = encryptedMessage.Skip(saltIndex + SaltBytes).Take(SaltBytes).ToArray();
            byte[] iv = encryptedMessage.Skip(saltIndex + 2 * SaltBytes).Take(IvBytes).ToArray();
            // Everything before the trailing 32-byte tag is what the tag was computed over.
            int messageLength = encryptedMessage.Length - TagBytes;

            byte[] tag = HMACSHA256.HashData(deriveKey(password, authSalt), encryptedMessage.Take(messageLength).ToArray());
            // FixedTimeEquals compares the tags in time that does not depend on where they first
            // differ.
            if (!CryptographicOperations.FixedTimeEquals(tag, encryptedMessage.Skip(messageLength).ToArray()))
            {
                return null;
            }
            // With no payload, the cipher text starts at 0 + 32 + 16 = 48 and runs up to Length -
            // 32.
            int cipherIndex = saltIndex + 2 * SaltBytes + IvBytes;
            using (Aes aes = Aes.Create())
            {
                aes.Key = deriveKey(password, cryptSalt);
                return aes.DecryptCbc(encryptedMessage.Skip(cipherIndex).Take(messageLength - cipherIndex).ToArray(), iv, PaddingMode.PKCS7);
            }
        }

        private static byte[] deriveKey(string password, byte[] salt)
        {
            // The same 32-byte derivation gives the AES-256 key and the HMAC key, which differ
            // only by salt.
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeyBytes);
        }
    }

    public static class SimpleHash
    {
        /// <summary>
        /// SHA-256 of the UTF-8 text as upper case hex.
        /// </summary>
        public static string GetStringSha256Hash(string text)
        {
            // Null counts as empty text, and the result is always 64 hex digits.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }
    }
}
