// Stand-in for the Ionic.Zip library: only the members LogTidy calls, handing the work to
// System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace Ionic.Zip
{
	public class ZipFile : IDisposable
	{
		private ZipArchive Archive { get; }

		/// <summary>
		/// Opens the zip, or makes a new one if there is none.
		/// </summary>
		public ZipFile(string FileName) { Archive = System.IO.Compression.ZipFile.Open(FileName, ZipArchiveMode.Update); }

		/// <summary>
		/// Adds the file under its own name, in the given folder of the archive; "\" is the root.
		/// </summary>
		public void AddFile(string SourceFile, string DirectoryPathInArchive)
		{
			string Folder = DirectoryPathInArchive.Trim('\\', '/').Replace('\\', '/');
			Archive.CreateEntryFromFile(SourceFile, (Folder.Length > 0 ? Folder + "/" : "") + Path.GetFileName(SourceFile));
		}

		/// <summary>
		/// Writes the zip to disk and closes it.
		/// </summary>
		public void Save() { Archive.Dispose(); }

		public void Dispose() { Archive.Dispose(); }
	}
}
