// Small replacement of the Lextm.SharpSnmpLib library, written from its callers in this repository
// (DeviceManager, DeviceQuery); only what they call is here.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;

namespace Lextm.SharpSnmpLib.Security
{
    /// <summary>
    /// A USM privacy protocol with the user's privacy pass phrase; it carries the user's
    /// authentication protocol, whose hash also derives the privacy key.
    /// </summary>
    public interface IPrivacyProvider
    {
        IAuthenticationProvider AuthenticationProvider { get; }

        /// <summary>Encrypts the scoped PDU; privacyParameters receives the salt to send along.</summary>
        byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters);

        byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters);
    }

    /// <summary>No privacy: the scoped PDU goes in clear.</summary>
    public sealed class DefaultPrivacyProvider : IPrivacyProvider
    {
        public DefaultPrivacyProvider(IAuthenticationProvider auth)
        {
            AuthenticationProvider = auth;
        }

        public IAuthenticationProvider AuthenticationProvider { get; private set; }

        public byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
        {
            privacyParameters = new byte[0];
            return scopedPdu;
        }

        public byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters)
        {
            return encrypted;
        }
    }

    /// <summary>
    /// The shared part of the ciphers: CBC-DES (RFC 3414 8.1), CBC-3DES-EDE
    /// (draft-reeder-snmpv3-usm-3desede) and CFB128-AES (RFC 3826; 192 and 256 bit keys extended
    /// the Reeder way).
    /// </summary>
    public abstract class UsmPrivacy : IPrivacyProvider
    {
        protected enum Cipher
        {
            DES,
            TripleDES,
            AES128,
            AES192,
            AES256,
        }

        private static long saltCounter = Random.Shared.NextInt64();

        private readonly Cipher cipher;
        private readonly byte[] phrase;
        private readonly Dictionary<string, byte[]> keys = new Dictionary<string, byte[]>();

        protected UsmPrivacy(Cipher _cipher, OctetString _phrase, IAuthenticationProvider auth)
        {
            if (auth == null || auth is DefaultAuthenticationProvider)
            {
                throw new ArgumentException("privacy needs an authentication protocol", "auth");
            }
            cipher = _cipher;
            phrase = _phrase.GetRaw();
            Auth = auth;
        }

        public IAuthenticationProvider Auth { get; private set; }

        public IAuthenticationProvider AuthenticationProvider
        {
            get { return Auth; }
        }

        private int keyLength
        {
            get
            {
                switch (cipher)
                {
                    case Cipher.TripleDES:
                    case Cipher.AES256:
                        return 32;
                    case Cipher.AES192:
                        return 24;
                    default:
                        return 16;
                }
            }
        }

        /// <summary>
        /// The localised privacy key; when the hash is shorter than the cipher needs, it is
        /// extended by localising the last piece again, used as the pass phrase.
        /// </summary>
        private byte[] key(byte[] engineId)
        {
            string engine = Convert.ToHexString(engineId);
            lock (keys)
            {
                if (keys.TryGetValue(engine, out byte[] found))
                {
                    return found;
                }

                byte[] piece = Auth.PasswordToKey(phrase, engineId);
                List<byte> extended = new List<byte>(piece);
                while (extended.Count < keyLength)
                {
                    piece = Auth.PasswordToKey(piece, engineId);
                    extended.AddRange(piece);
                }
                byte[] k = extended.GetRange(0, keyLength).ToArray();
                keys[engine] = k;
                return k;
            }
        }

        private static byte[] bigEndian(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public byte[] Encrypt(byte[] data, byte[] engineId, int boots, int time, out byte[] salt)
        {
            byte[] k = key(engineId);
            long counter = Interlocked.Increment(ref saltCounter);

            if (cipher == Cipher.DES || cipher == Cipher.TripleDES)
            {
                salt = new byte[8];
                bigEndian(boots).CopyTo(salt, 0);
                bigEndian((int)counter).CopyTo(salt, 4);

                byte[] padded = new byte[(data.Length + 7) / 8 * 8];
                data.CopyTo(padded, 0);
                using (SymmetricAlgorithm alg = cbcAlgorithm(k))
                {
                    return alg.EncryptCbc(padded, cbcIv(k, salt), PaddingMode.None);
                }
            }

            salt = BitConverter.GetBytes(counter);
            return aesCfb(k, aesIv(boots, time, salt), data, true);
        }

        public byte[] Decrypt(byte[] data, byte[] engineId, int boots, int time, byte[] salt)
        {
            if (salt == null || salt.Length != 8)
            {
                throw new SnmpException("invalid privacy parameters");
            }
            byte[] k = key(engineId);

            if (cipher == Cipher.DES || cipher == Cipher.TripleDES)
            {
                if (data.Length % 8 != 0)
                {
                    throw new SnmpException("encrypted data is not a multiple of 8 bytes");
                }
                using (SymmetricAlgorithm alg = cbcAlgorithm(k))
                {
                    return alg.DecryptCbc(data, cbcIv(k, salt), PaddingMode.None);
                }
            }

            return aesCfb(k, aesIv(boots, time, salt), data, false);
        }

        /// <summary>DES: key bytes 0-7, pre-IV 8-15. 3DES: key bytes 0-23, pre-IV 24-31.</summary>
        private SymmetricAlgorithm cbcAlgorithm(byte[] k)
        {
            SymmetricAlgorithm alg;
            if (cipher == Cipher.DES)
            {
                alg = DES.Create();
                alg.Key = k.AsSpan(0, 8).ToArray();
            }
            else
            {
                alg = TripleDES.Create();
                alg.Key = k.AsSpan(0, 24).ToArray();
            }
            return alg;
        }

        private byte[] cbcIv(byte[] k, byte[] salt)
        {
            int preIv = cipher == Cipher.DES ? 8 : 24;
            byte[] iv = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                iv[i] = (byte)(k[preIv + i] ^ salt[i]);
            }
            return iv;
        }

        private static byte[] aesIv(int boots, int time, byte[] salt)
        {
            byte[] iv = new byte[16];
            bigEndian(boots).CopyTo(iv, 0);
            bigEndian(time).CopyTo(iv, 4);
            salt.CopyTo(iv, 8);
            return iv;
        }

        /// <summary>CFB with 128-bit feedback; the last block may be partial.</summary>
        private static byte[] aesCfb(byte[] k, byte[] iv, byte[] data, bool encrypt)
        {
            byte[] output = new byte[data.Length];
            using (Aes aes = Aes.Create())
            {
                aes.Key = k;
                byte[] feedback = iv;
                for (int offset = 0; offset < data.Length; offset += 16)
                {
                    byte[] stream = aes.EncryptEcb(feedback, PaddingMode.None);
                    int n = Math.Min(16, data.Length - offset);
                    for (int i = 0; i < n; i++)
                    {
                        output[offset + i] = (byte)(data[offset + i] ^ stream[i]);
                    }
                    if (n == 16)
                    {
                        feedback = (encrypt ? output : data).AsSpan(offset, 16).ToArray();
                    }
                }
            }
            return output;
        }
    }

    public sealed class DESPrivacyProvider : UsmPrivacy
    {
        public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(Cipher.DES, phrase, auth)
        {
        }
    }

    public sealed class TripleDESPrivacyProvider : UsmPrivacy
    {
        public TripleDESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(Cipher.TripleDES, phrase, auth)
        {
        }
    }

    public sealed class AESPrivacyProvider : UsmPrivacy
    {
        public AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(Cipher.AES128, phrase, auth)
        {
        }
    }

    public sealed class AES192PrivacyProvider : UsmPrivacy
    {
        public AES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(Cipher.AES192, phrase, auth)
        {
        }
    }

    public sealed class AES256PrivacyProvider : UsmPrivacy
    {
        public AES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(Cipher.AES256, phrase, auth)
        {
        }
    }
}
