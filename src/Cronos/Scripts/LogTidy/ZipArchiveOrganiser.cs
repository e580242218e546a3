using System.Collections.Generic;
using System.IO;

namespace Cronos.Scripts.LogTidy
{
	class ZipArchiveOrganiser
	{
		/// <summary>
		/// Static, and each new organiser replaces it, so only the newest instance's cache
		/// survives.
		/// </summary>
		private static Dictionary<string, PersistentZipArchive> ZipArchives { get; set; }

		public ZipArchiveOrganiser() { ZipArchives = new Dictionary<string, PersistentZipArchive>(); }

		public PersistentZipArchive GetArchive(FileInfo ZipFile)
		{
			// Windows paths ignore case, so differently cased paths share one archive object.
			string Key = ZipFile.FullName.ToUpper(); // Make sure the key is always upper case, to avoid case issues
			if (!ZipArchives.ContainsKey(Key)) { ZipArchives[Key] = new PersistentZipArchive(ZipFile); }
			return ZipArchives[Key];
		}
	}
}
