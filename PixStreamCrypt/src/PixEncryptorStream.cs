/*
 * Encrypts data into an output stream in a format that PixDecryptorStream reads back. The
 * constructor first writes a fresh random 32-byte salt to the output. It then wraps the output in
 * an AES CryptoStream in write mode, or uses the output directly for plain text. Data can be
 * pushed with EncryptStream, which copies a whole input stream, finishes the padding and releases
 * an owned stream. Data can also be pushed with Write, followed by Dispose, which finishes the
 * padding. The final block must be flushed exactly once before the output is complete.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using SimpleLog;

namespace PixStreamCrypt
{

    public class PixEncryptorStream : Stream
    {
        /// <summary>
        /// Target of all forwarded Stream members. It is set to null once EncryptStream or Dispose
        /// has released an owned stream.
        /// </summary>
        private Stream _cryptoStream;
        /// <summary>
        /// False only for plain text, where _cryptoStream is the caller's output stream; that
        /// stream is never closed here.
        /// </summary>
        private bool _isCryptoStreamOwned = true;

        /// <summary>
        /// Construction already writes the salt to outputStream for the encrypted types, even if
        /// nothing else is ever written.
        /// </summary>
        public PixEncryptorStream(Stream outputStream, string password, PixEncryptionType encryptionType)
        {
            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            switch (encryptionType)
            {
                case PixEncryptionType.PlainText:
                    this.CreateCryptoStream_PlainText(outputStream, password);
                    break;
                case PixEncryptionType.OLD:
                    this.CreateCryptoStream_OLD(outputStream, password);
                    break;
                case PixEncryptionType.AES:
                    this.CreateCryptoStream_AES(outputStream, password);
                    break;
                case PixEncryptionType.AES_CFB_8:
                    this.CreateCryptoStream_AES_CFB_8(outputStream, password);
                    break;
                default:
                    throw new ArgumentException("Uknown or unsupported encryption type", "encryptionType");
            }
        }

        /// <summary>
        /// Copies inputStream in chunks through this.Write. The default chunk is 1048576 bytes (1
        /// MiB). Returns the number of plaintext bytes read, which does not count the salt or the
        /// padding written to outputStream.
        /// </summary>
        public long EncryptStream(Stream inputStream, ulong bufferSize = 1048576)
        {
            if (_cryptoStream == null)
            {
                throw new InvalidOperationException();
            }

            if (inputStream == null)
            {
                throw new ArgumentNullException("inputStream");
            }

            // bufferSize is unsigned, so only zero fails here.
            if (bufferSize <= 0)
            {
                throw new ArgumentException("Buffer size too small", "bufferSize");
            }

            long bytes_written = 0;
            int bytesread;

            byte[] buffer = new byte[bufferSize];

            try
            {
                while ((bytesread = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The count is taken before Write, so it includes a chunk whose Write then
                    // throws.
                    bytes_written += bytesread;
                    this.Write(buffer, 0, bytesread);
                }

                // Writes the last padded block. Without this call the output would be missing its
                // final block, and decryption would fail. Plain text skips this step.
                if (_cryptoStream is CryptoStream)
                {
                    (_cryptoStream as CryptoStream).FlushFinalBlock();
                }
            }
            catch (CryptographicException ce)
            {
                // Logged and rethrown unchanged; the finally block below still runs.
                Log.Error("EncryptStream: CryptographicException error: " + ce.Message);
                throw;
            }
            catch (Exception e)
            {
                Log.Error("EncryptStream: Error: " + e.Message);
                throw;
            }
            finally
            {
                // Releases an owned CryptoStream even after a failure. Closing it also closes
                // outputStream, so EncryptStream works once per instance in the encrypted modes.
                // Plain text keeps the stream and can be called again.
                if (_isCryptoStreamOwned)
                {
                    _cryptoStream.Close();
                    _cryptoStream.Dispose();
                    _cryptoStream = null;
                }
            }

            return bytes_written;
        }

        /// <summary>
        /// The password is ignored, and data is written unchanged with no salt header.
        /// </summary>
        private void CreateCryptoStream_PlainText(Stream outputStream, string password)
        {
            _isCryptoStreamOwned = false;
            _cryptoStream = outputStream;
        }

        private void CreateCryptoStream_OLD(Stream outputStream, string password)
        {
            // A new salt per instance gives a different key and IV each time, even for the same
            // password.
            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            byte[] saltBytes = new byte[32];
            rng.GetBytes(saltBytes);

            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            Aes cryptor = Aes.Create();
            cryptor.KeySize = 256;
            cryptor.BlockSize = 128;
            cryptor.Padding = PaddingMode.PKCS7;

            // 50000 PBKDF2 iterations with SHA-1. The decryptor's OLD setup must use the same
            // count.
            Rfc2898DeriveBytes secretKey = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 50000, HashAlgorithmName.SHA1);

            // The first 32 derived bytes become the key and the next 16 the IV, matching the
            // decryptor's order of calls.
            cryptor.Key = secretKey.GetBytes(cryptor.KeySize / 8);
            cryptor.IV = secretKey.GetBytes(cryptor.BlockSize / 8);
            cryptor.Mode = CipherMode.CFB;
            cryptor.FeedbackSize = 128;

            // The salt goes out in the clear before any ciphertext, because the decryptor reads it
            // as the first 32 bytes.
            outputStream.Write(saltBytes, 0, saltBytes.Length);
            _cryptoStream = new CryptoStream(outputStream, cryptor.CreateEncryptor(), CryptoStreamMode.Write);
        }

        /// <summary>
        /// Same as OLD except for 2000 PBKDF2 iterations.
        /// </summary>
        private void CreateCryptoStream_AES(Stream outputStream, string password)
        {
            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            byte[] saltBytes = new byte[32];
            rng.GetBytes(saltBytes);

            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            Aes cryptor = Aes.Create();
            cryptor.KeySize = 256;
            cryptor.BlockSize = 128;
            cryptor.Padding = PaddingMode.PKCS7;

            Rfc2898DeriveBytes secretKey = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 2000, HashAlgorithmName.SHA1);

            cryptor.Key = secretKey.GetBytes(cryptor.KeySize / 8);
            cryptor.IV = secretKey.GetBytes(cryptor.BlockSize / 8);
            cryptor.Mode = CipherMode.CFB;
            cryptor.FeedbackSize = 128;

            outputStream.Write(saltBytes, 0, saltBytes.Length);
            _cryptoStream = new CryptoStream(outputStream, cryptor.CreateEncryptor(), CryptoStreamMode.Write);
        }

        /// <summary>
        /// Same as AES except for the 8-bit CFB feedback, which the decryptor must repeat.
        /// </summary>
        private void CreateCryptoStream_AES_CFB_8(Stream outputStream, string password)
        {
            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            byte[] saltBytes = new byte[32];
            rng.GetBytes(saltBytes);

            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            Aes cryptor = Aes.Create();
            cryptor.KeySize = 256;
            cryptor.BlockSize = 128;
            cryptor.Padding = PaddingMode.PKCS7;

            Rfc2898DeriveBytes secretKey = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 2000, HashAlgorithmName.SHA1);

            cryptor.Key = secretKey.GetBytes(cryptor.KeySize / 8);
            cryptor.IV = secretKey.GetBytes(cryptor.BlockSize / 8);
            cryptor.Mode = CipherMode.CFB;
            cryptor.FeedbackSize = 8;

            outputStream.Write(saltBytes, 0, saltBytes.Length);
            _cryptoStream = new CryptoStream(outputStream, cryptor.CreateEncryptor(), CryptoStreamMode.Write);
        }

        #region implementing Stream

        public override bool CanRead
        {
            get { return _cryptoStream != null && _cryptoStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _cryptoStream != null && _cryptoStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return _cryptoStream != null && _cryptoStream.CanWrite; }
        }

        public override long Length
        {
            get
            {
                if (_cryptoStream == null)
                {
                    throw new InvalidOperationException();
                }

                return _cryptoStream.Length;
            }
        }

        public override long Position
        {
            get
            {
                if (_cryptoStream == null)
                {
                    throw new InvalidOperationException();
                }

                return _cryptoStream.Position;
            }
            set
            {
                if (_cryptoStream == null)
                {
                    throw new InvalidOperationException();
                }

                _cryptoStream.Position = value;
            }
        }

        public override void Flush()
        {
            if (_cryptoStream == null)
            {
                throw new InvalidOperationException();
            }

            _cryptoStream.Flush();
        }

        /// <summary>
        /// This is a plain pass-through, with no loop to fill the buffer as in the decryptor. A
        /// write-mode CryptoStream is not readable.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_cryptoStream == null)
            {
                throw new InvalidOperationException();
            }

            return _cryptoStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (_cryptoStream == null)
            {
                throw new InvalidOperationException();
            }

            return _cryptoStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            if (_cryptoStream == null)
            {
                throw new InvalidOperationException();
            }

            _cryptoStream.SetLength(value);
        }

        /// <summary>
        /// Bytes written here are encrypted as they arrive, but the final block is only written by
        /// FlushFinalBlock, either in EncryptStream or in Dispose.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_cryptoStream == null)
            {
                throw new InvalidOperationException();
            }

            _cryptoStream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Covers use through Write alone: the final block is flushed here before release. After
        /// EncryptStream has run on an encrypted stream, _cryptoStream is already null and nothing
        /// happens.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_cryptoStream != null)
            {
                try
                {
                    if (_cryptoStream is CryptoStream)
                    {
                        (_cryptoStream as CryptoStream).FlushFinalBlock();
                    }
                }
                catch (Exception e)
                {
                    // The flush error is logged and rethrown. The finally block below still
                    // disposes an owned stream and clears the field, so Dispose leaves no open
                    // inner stream even when it throws.
                    Log.Error("Dispose: Error: " + e.Message);
                    throw;
                }
                finally
                {
                    // A plain-text output stream is dropped without being disposed, so the caller
                    // keeps ownership.
                    if (_isCryptoStreamOwned)
                    {
                        _cryptoStream.Dispose();
                    }
                    _cryptoStream = null;
                }
            }
        }

        #endregion
    }

}
