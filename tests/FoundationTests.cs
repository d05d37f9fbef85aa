/*
 * Checks three shared building blocks on their own: PixStreamCrypt encryption and decryption round
 * trips for each writer/reader pairing of PixEncryptionType, Decompress.decompress on a normal zip
 * and on one whose entry points outside the target folder, and SimpleLog's size-based roll-over.
 * The assembly-wide attribute turns off parallel runs between test classes, so tests that touch
 * process-wide state such as the static SimpleLog.Log never overlap.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Decompression;
using PixDefault;
using PixStreamCrypt;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class FoundationTests
    {
        [Theory]
        // How the callers write a file and read it back: WebSrv writes jobs and scans as Stream,
        // Spool reads jobs as Unknown, ScanManager reads scans as Aes (one value)
        [InlineData(PixEncryptionType.Stream, PixEncryptionType.Unknown)]
        // Fast key jobs (Simple) and the Brother password (From2024_03)
        [InlineData(PixEncryptionType.From2024_03, PixEncryptionType.Simple)]
        // Encryption of scans disabled
        [InlineData(PixEncryptionType.None, PixEncryptionType.None)]
        [InlineData(PixEncryptionType.OLD, PixEncryptionType.OLD)]
        public void EncryptedStreamIsReadBack(PixEncryptionType written, PixEncryptionType read)
        {
            // Repeating a 24-character text 3000 times gives 72,000 bytes.
            byte[] data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("%!PS-Adobe-3.0 job data ", 3000)));
            MemoryStream file = new MemoryStream();
            using (PixEncryptorStream encryptor = new PixEncryptorStream(file, "tenant-1234", written))
            {
                encryptor.EncryptStream(new MemoryStream(data));
            }
            // The bytes are taken only after the encryptor is disposed, so any output written when
            // it closes is included.
            byte[] stored = file.ToArray();
            // The stored bytes must equal the plain text exactly when the type is None, and must
            // differ for every other type.
            Assert.Equal(written == PixEncryptionType.None, stored.SequenceEqual(data));

            MemoryStream output = new MemoryStream();
            using (PixDecryptorStream decryptor = new PixDecryptorStream(new MemoryStream(stored), "tenant-1234", read))
            {
                // DecryptStream returns the count of plain bytes it wrote, which must be the
                // original 72,000.
                Assert.Equal(data.Length, decryptor.DecryptStream(output));
            }
            Assert.Equal(data, output.ToArray());
        }

        [Fact]
        public void ZipIsExtractedAndEntriesOutsideTheFolderAreRefused()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string zip = Path.Combine(dir, "driver.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (StreamWriter w = new StreamWriter(archive.CreateEntry("x64/driver.inf").Open()))
                {
                    w.Write("[Version]");
                }
            }
            // The entry path x64/driver.inf is recreated under out, including its sub-folder.
            Assert.True(Decompress.decompress(zip, Path.Combine(dir, "out")));
            Assert.Equal("[Version]", File.ReadAllText(Path.Combine(dir, "out", "x64", "driver.inf")));

            string evil = Path.Combine(dir, "evil.zip");
            using (ZipArchive archive = ZipFile.Open(evil, ZipArchiveMode.Create))
            {
                // An entry named ../escaped.txt resolves to the parent of out2.
                archive.CreateEntry("../escaped.txt");
            }
            // The whole call reports false, and the file must not appear in the parent folder.
            Assert.False(Decompress.decompress(evil, Path.Combine(dir, "out2")));
            Assert.False(File.Exists(Path.Combine(dir, "escaped.txt")));
        }

        [Fact]
        public void LogFileIsRolledOverAtItsSizeLimit()
        {
            string log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Service.log");
            // Sets a 4096-byte size limit and a file count of 3 for Service.log.
            SimpleLog.Log.SetFileListener(log, 4096, 3);
            try
            {
                for (int i = 0; i < 200; i++)
                {
                    // 200 lines of about 30 characters each come to roughly 6,000 bytes, enough to
                    // cross the 4096-byte limit at least once.
                    SimpleLog.Log.Info("line {0} of the roll-over test", i);
                }
            }
            finally
            {
                // Closing in finally releases the log file even if a write throws.
                SimpleLog.Log.closeLogFile();
            }
            // Rolled copies are numbered before the extension. After the roll, the live file holds
            // less than the limit, and no fourth copy exists.
            string rolled = Path.Combine(Path.GetDirectoryName(log), "Service.1.log");
            Assert.True(File.Exists(rolled));
            Assert.True(new FileInfo(log).Length < 4096);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(log), "Service.4.log")));
        }
    }
}
