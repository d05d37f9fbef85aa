using System;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.Tar;
using SharpCompress.Archives.Zip;
using SharpCompress.Compressors;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Compressors.PPMd;
using SharpCompress.Readers;
using SimpleLog;

namespace Decompression
{
	public class Decompress 
	{
		/// <summary>
		/// Decompress an archive
		/// </summary>
		/// <param name="archivepath">Absolute path to the database installation file.</param>
		/// <param name="extractpath">Absolute path where to extract the database</param>
		/// <returns>true on success, otherwise false</returns>
		public static bool decompress(string archivepath, string extractpath)
		{
			IArchive archive = null;
			try
			{
				archive = ArchiveFactory.Open(archivepath);
				
				IReader rd = archive.ExtractAllEntries();
				while (rd.MoveToNextEntry())
				{
					String extractFile = GetExtractFilePath(extractpath, rd.Entry.Key);
					if (!rd.Entry.IsDirectory) {
						// Entries may arrive before their folder entry, or with none at all, so
						// parent folders are created on demand.
						if (!Directory.Exists(Path.GetDirectoryName(extractFile))) {
							Directory.CreateDirectory(Path.GetDirectoryName(extractFile));
						}
						// File.Create overwrites an existing file of the same name.
						using (var fileStream = File.Create(extractFile)) {
							rd.WriteEntryTo(fileStream);
						}
					}
					else {
						//no content to copy, but we need to create the correct directory structure if it doesn't exist
						if (!Directory.Exists(Path.GetDirectoryName(extractFile))) {
							Directory.CreateDirectory(Path.GetDirectoryName(extractFile));
						}
					}
				}
				
				archive.Dispose();
				
				return true;
			}
			catch (Exception e)
			{
				SimpleLog.Log.Error("Decompress: Exception: ", e);
				// Open can throw before assignment, leaving archive null.
				if (archive != null)
					archive.Dispose();
				return false;
			}
		}

		private static string GetExtractFilePath(string extractpath, string entryKey)
		{
			string root = Path.GetFullPath(string.IsNullOrEmpty(extractpath) ? "." : extractpath);
			// The trailing separator stops a sibling folder such as "out2" from passing a prefix
			// check against "out".
			string rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
			// Rooted entry keys replace root in Path.Combine, and ".." segments are collapsed by
			// GetFullPath, so the check below sees the real destination.
			string target = Path.GetFullPath(Path.Combine(root, entryKey));
			// Ordinal comparison means paths differing only in letter case are rejected even on
			// case-insensitive file systems.
			if (!target.StartsWith(rootWithSeparator, StringComparison.Ordinal) && target != root)
				throw new IOException("Archive entry is outside the target folder: " + entryKey);
			return target;
		}
	}
}
