/*
 * Decrypts a stream that was written by PixEncryptorStream. The constructor reads the 32-byte salt
 * header from the input and sets up a decrypting stream that every Stream member of this class
 * then forwards to. The stream is either an AES CryptoStream in read mode or, for plain text, the
 * caller's input stream itself. DecryptStream copies all remaining plaintext into an output
 * stream. It then closes and releases an owned stream, so later calls throw
 * InvalidOperationException. The caller must pass the same encryption type and password that were
 * used to write the data, because only the salt is stored in the stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using SimpleLog;

namespace PixStreamCrypt
{

    public class PixDecryptorStream : Stream
    {
        /// <summary>
        /// Target of every forwarded Stream member. It is null after DecryptStream or Dispose has
        /// released an owned stream, and most members then throw InvalidOperationException.
        /// </summary>
        private Stream _cryptoStream;
        /// <summary>
        /// False only for plain text, where _cryptoStream is the caller's own input stream;
        /// DecryptStream and Dispose then leave that stream open.
        /// </summary>
        private bool _isCryptoStreamOwned = true;

        /// <summary>
        /// Construction already consumes the salt from inputStream for the encrypted types, so
        /// inputStream must be positioned at the start of the encrypted data.
        /// </summary>
        public PixDecryptorStream(Stream inputStream, string password, PixEncryptionType encryptionType)
        {
            if (inputStream == null)
            {
                throw new ArgumentNullException("inputStream");
            }

            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            // The enum's alias names share values with these four members, so they reach the same
            // cases; any other numeric value throws.
            switch (encryptionType)
            {
                case PixEncryptionType.PlainText:
                    this.CreateCryptoStream_PlainText(inputStream, password);
                    break;
                case PixEncryptionType.OLD:
                    this.CreateCryptoStream_OLD(inputStream, password);
                    break;
                case PixEncryptionType.AES:
                    this.CreateCryptoStream_AES(inputStream, password);
                    break;
                case PixEncryptionType.AES_CFB_8:
                    this.CreateCryptoStream_AES_CFB_8(inputStream, password);
                    break;
                default:
                    throw new ArgumentException("Uknown or unsupported encryption type", "encryptionType");
            }
        }

        /// <summary>
        /// Reads through this.Read, which fills the buffer completely except at the end of the
        /// data. A default of 1048576 bytes gives 1 MiB chunks, so 2.5 MiB of plaintext takes three
        /// writes. Returns the number of plaintext bytes written to outputStream.
        /// </summary>
        public long DecryptStream(Stream outputStream, ulong bufferSize = 1048576)
        {
            if (_cryptoStream == null)
            {
                throw new InvalidOperationException();
            }

            if (outputStream == null)
            {
                throw new ArgumentNullException("outputStream");
            }

            // bufferSize is unsigned, so only zero fails here.
            if (bufferSize <= 0)
            {
                throw new ArgumentException("Buffer size too small", "bufferSize");
            }

            long bytesWritten = 0;
            int bytesRead;

            byte[] buffer = new byte[bufferSize];

            try
            {
                // The loop ends at the first read that returns 0, which this.Read only returns
                // once the underlying stream is exhausted.
                while ((bytesRead = this.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outputStream.Write(buffer, 0, bytesRead);
                    bytesWritten += bytesRead;
                }
            }
            catch (CryptographicException ce)
            {
                // The exception is logged and rethrown with "throw;" so the caller still sees the
                // original exception. A wrong password or corrupted data typically surfaces here
                // when padding is removed at the end.
                Log.Error("DecryptStream: CryptographicException error: " + ce.Message);
                throw;
            }
            catch (Exception e)
            {
                Log.Error("DecryptStream: Error: " + e.Message);
                throw;
            }
            finally
            {
                // Runs on both success and failure, so an owned stream can be used for one
                // DecryptStream call only. Disposing a CryptoStream also disposes the input stream
                // it wraps.
                if (_isCryptoStreamOwned)
                {
                    _cryptoStream.Close();
                    _cryptoStream.Dispose();
                    _cryptoStream = null;
                }
            }

            return bytesWritten;
        }

        /// <summary>
        /// The password is ignored; reads pass straight through to the caller's stream.
        /// </summary>
        private void CreateCryptoStream_PlainText(Stream inputStream, string password)
        {
            this._isCryptoStreamOwned = false;
            this._cryptoStream = inputStream;
        }

        private void CreateCryptoStream_OLD(Stream inputStream, string password)
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            // The first 32 bytes of the input are the random salt that the encryptor wrote in the
            // clear.
            byte[] saltBytes = new byte[32];
            inputStream.Read(saltBytes, 0, saltBytes.Length);

            Aes cryptor = Aes.Create();
            cryptor.KeySize = 256;
            cryptor.BlockSize = 128;
            // PBKDF2 with SHA-1 and 50000 iterations. This count must match the encryptor's OLD
            // setup, or the key and IV will differ.
            Rfc2898DeriveBytes secretKey = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 50000, HashAlgorithmName.SHA1);

            // Key and IV come from one PBKDF2 output in sequence. KeySize 256 / 8 takes the first
            // 32 bytes as the key, and BlockSize 128 / 8 takes the next 16 bytes as the IV, so the
            // order of these two calls matters.
            cryptor.Key = secretKey.GetBytes(cryptor.KeySize / 8);
            cryptor.IV = secretKey.GetBytes(cryptor.BlockSize / 8);
            cryptor.Padding = PaddingMode.PKCS7;
            // CFB with 128-bit feedback and PKCS7 padding must match the encryptor's setting for
            // this type.
            cryptor.Mode = CipherMode.CFB;
            cryptor.FeedbackSize = 128;

            // Read mode: each Read pulls ciphertext from inputStream and returns decrypted bytes.
            this._cryptoStream = new CryptoStream(inputStream, cryptor.CreateDecryptor(), CryptoStreamMode.Read);
        }

        /// <summary>
        /// Same as OLD except for 2000 PBKDF2 iterations.
        /// </summary>
        private void CreateCryptoStream_AES(Stream inputStream, string password)
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            byte[] saltBytes = new byte[32];
            inputStream.Read(saltBytes, 0, saltBytes.Length);

            Aes cryptor = Aes.Create();
            cryptor.KeySize = 256;
            cryptor.BlockSize = 128;
            Rfc2898DeriveBytes secretKey = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 2000, HashAlgorithmName.SHA1);

            cryptor.Key = secretKey.GetBytes(cryptor.KeySize / 8);
            cryptor.IV = secretKey.GetBytes(cryptor.BlockSize / 8);
            cryptor.Padding = PaddingMode.PKCS7;
            cryptor.Mode = CipherMode.CFB;
            cryptor.FeedbackSize = 128;

            this._cryptoStream = new CryptoStream(inputStream, cryptor.CreateDecryptor(), CryptoStreamMode.Read);
        }

        private void CreateCryptoStream_AES_CFB_8(Stream inputStream, string password)
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            byte[] saltBytes = new byte[32];
            inputStream.Read(saltBytes, 0, saltBytes.Length);

            Aes cryptor = Aes.Create();
            cryptor.KeySize = 256;
            cryptor.BlockSize = 128;
            // Same derivation as AES. Only the 8-bit CFB feedback below differs, so data from the
            // AES type cannot be read with this one.
            Rfc2898DeriveBytes secretKey = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 2000, HashAlgorithmName.SHA1);

            cryptor.Key = secretKey.GetBytes(cryptor.KeySize / 8);
            cryptor.IV = secretKey.GetBytes(cryptor.BlockSize / 8);
            cryptor.Padding = PaddingMode.PKCS7;
            cryptor.Mode = CipherMode.CFB;
            cryptor.FeedbackSize = 8;

            this._cryptoStream = new CryptoStream(inputStream, cryptor.CreateDecryptor(), CryptoStreamMode.Read);
        }

        #region implementing Stream

        /// <summary>
        /// The three capability properties report false once the inner stream is released, instead
        /// of throwing.
        /// </summary>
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
        /// Unlike a single Stream.Read, this keeps reading until count bytes are filled or the
        /// inner stream returns 0. For example, a request of 100 bytes answered with 64 then 36
        /// returns 100. A return value below count therefore means the end of the data.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_cryptoStream == null)
            {
                throw new InvalidOperationException();
            }

            int total = 0;

            while (count > 0)
            {
                int bytesRead = _cryptoStream.Read(buffer, offset, count);
                if (bytesRead <= 0)
                {
                    break;
                }

                total += bytesRead;
                count -= bytesRead;
                offset += bytesRead;
            }

            return total;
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

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_cryptoStream == null)
            {
                throw new InvalidOperationException();
            }

            _cryptoStream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Disposes the inner stream only when it is owned. A plain-text input stream is dropped
        /// but stays open for the caller.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_cryptoStream != null)
            {
                if (_isCryptoStreamOwned)
                {
                    _cryptoStream.Dispose();
                }
                _cryptoStream = null;
            }
        }

        #endregion
    }

}
