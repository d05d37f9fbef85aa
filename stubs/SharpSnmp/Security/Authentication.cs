// Small replacement of the Lextm.SharpSnmpLib library, written from its callers in this repository
// (DeviceManager, DeviceQuery); only what they call is here.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security
{
    /// <summary>
    /// A USM authentication protocol (RFC 3414, RFC 7860) with the user's pass phrase.
    /// </summary>
    public interface IAuthenticationProvider
    {
        /// <summary>Length of msgAuthenticationParameters; 0 when messages are not authenticated.</summary>
        int DigestLength { get; }

        /// <summary>The key localised to the engine (RFC 3414 A.2), from a pass phrase or a key.</summary>
        byte[] PasswordToKey(byte[] secret, byte[] engineId);

        /// <summary>The truncated HMAC of the whole message, keyed with the user's localised key.</summary>
        byte[] ComputeHash(byte[] message, byte[] engineId);
    }

    /// <summary>No authentication (noAuthNoPriv).</summary>
    public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
    {
        public static readonly DefaultAuthenticationProvider Instance = new DefaultAuthenticationProvider();

        private DefaultAuthenticationProvider()
        {
        }

        public int DigestLength
        {
            get { return 0; }
        }

        public byte[] PasswordToKey(byte[] secret, byte[] engineId)
        {
            return new byte[0];
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            return new byte[0];
        }
    }

    /// <summary>
    /// The shared part of the HMAC protocols; they differ only in the hash and the digest length.
    /// </summary>
    public abstract class UsmAuthentication : IAuthenticationProvider
    {
        private const int expansion = 1048576;
        private readonly HashAlgorithmName hash;
        private readonly byte[] phrase;
        private readonly Dictionary<string, byte[]> keys = new Dictionary<string, byte[]>();

        protected UsmAuthentication(HashAlgorithmName _hash, int _digestLength, OctetString _phrase)
        {
            hash = _hash;
            DigestLength = _digestLength;
            phrase = _phrase.GetRaw();
        }

        public int DigestLength { get; private set; }

        /// <summary>
        /// Ku is the hash of the secret repeated over 1 MiB; the localised key is
        /// hash(Ku | engineID | Ku).
        /// </summary>
        public byte[] PasswordToKey(byte[] secret, byte[] engineId)
        {
            if (secret == null || secret.Length == 0)
            {
                throw new ArgumentException("the pass phrase is empty", "secret");
            }

            using (IncrementalHash h = IncrementalHash.CreateHash(hash))
            {
                byte[] chunk = new byte[64];
                int index = 0;
                for (int count = 0; count < expansion; count += chunk.Length)
                {
                    for (int i = 0; i < chunk.Length; i++)
                    {
                        chunk[i] = secret[index++ % secret.Length];
                    }
                    h.AppendData(chunk);
                }
                byte[] ku = h.GetHashAndReset();

                h.AppendData(ku);
                h.AppendData(engineId);
                h.AppendData(ku);
                return h.GetHashAndReset();
            }
        }

        public byte[] ComputeHash(byte[] message, byte[] engineId)
        {
            byte[] key = localizedKey(engineId);
            using (IncrementalHash hmac = IncrementalHash.CreateHMAC(hash, key))
            {
                hmac.AppendData(message);
                byte[] digest = hmac.GetHashAndReset();
                return digest.AsSpan(0, DigestLength).ToArray();
            }
        }

        private byte[] localizedKey(byte[] engineId)
        {
            string engine = Convert.ToHexString(engineId);
            lock (keys)
            {
                if (!keys.TryGetValue(engine, out byte[] key))
                {
                    key = PasswordToKey(phrase, engineId);
                    keys[engine] = key;
                }
                return key;
            }
        }
    }

    /// <summary>HMAC-MD5-96.</summary>
    public sealed class MD5AuthenticationProvider : UsmAuthentication
    {
        public MD5AuthenticationProvider(OctetString phrase) : base(HashAlgorithmName.MD5, 12, phrase)
        {
        }
    }

    /// <summary>HMAC-SHA-96.</summary>
    public sealed class SHA1AuthenticationProvider : UsmAuthentication
    {
        public SHA1AuthenticationProvider(OctetString phrase) : base(HashAlgorithmName.SHA1, 12, phrase)
        {
        }
    }

    /// <summary>HMAC-SHA-256-192 (RFC 7860).</summary>
    public sealed class SHA256AuthenticationProvider : UsmAuthentication
    {
        public SHA256AuthenticationProvider(OctetString phrase) : base(HashAlgorithmName.SHA256, 24, phrase)
        {
        }
    }

    /// <summary>HMAC-SHA-384-256 (RFC 7860).</summary>
    public sealed class SHA384AuthenticationProvider : UsmAuthentication
    {
        public SHA384AuthenticationProvider(OctetString phrase) : base(HashAlgorithmName.SHA384, 32, phrase)
        {
        }
    }

    /// <summary>HMAC-SHA-512-384 (RFC 7860).</summary>
    public sealed class SHA512AuthenticationProvider : UsmAuthentication
    {
        public SHA512AuthenticationProvider(OctetString phrase) : base(HashAlgorithmName.SHA512, 48, phrase)
        {
        }
    }
}
