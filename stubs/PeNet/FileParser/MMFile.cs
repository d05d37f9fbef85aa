// Small replacement of the PeNet library, written from its callers in this repository
// (ExternalJobMonitorManager); only what they call is here.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace PeNet.FileParser
{
    /// <summary>
    /// A read-only memory-mapped view of a file on disk. Disposing it closes the mapping and the
    /// file, so the file is no longer held open.
    /// </summary>
    public class MMFile : IDisposable
    {
        private readonly MemoryMappedFile _mappedFile;
        private readonly MemoryMappedViewAccessor _accessor;

        public MMFile(string fileName)
        {
            FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                Length = stream.Length;
                _mappedFile = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, false);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            _accessor = _mappedFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        }

        public long Length { get; }

        /// <summary>
        /// Copies count bytes starting at offset into buffer; the range must lie inside the file.
        /// </summary>
        internal void Read(long offset, byte[] buffer, int count)
        {
            if (offset < 0 || count < 0 || offset + count > Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            _accessor.ReadArray(offset, buffer, 0, count);
        }

        internal ushort ReadUShort(long offset)
        {
            byte[] buffer = new byte[2];
            Read(offset, buffer, 2);
            return BinaryPrimitives.ReadUInt16LittleEndian(buffer);
        }

        internal uint ReadUInt(long offset)
        {
            byte[] buffer = new byte[4];
            Read(offset, buffer, 4);
            return BinaryPrimitives.ReadUInt32LittleEndian(buffer);
        }

        public void Dispose()
        {
            _accessor.Dispose();
            _mappedFile.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
