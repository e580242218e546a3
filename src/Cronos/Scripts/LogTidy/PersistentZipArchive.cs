/*
 * Wraps one zip path: the constructor ensures its folder exists, and each AddFile opens or creates
 * the zip, adds one file and saves it.
 */
using System.IO;
using Ionic.Zip;

namespace Cronos.Scripts.LogTidy
{
	class PersistentZipArchive
	{
		protected FileInfo _FileInfo { get; set; }

		public PersistentZipArchive(FileInfo ZipFile)
		{
			_FileInfo = ZipFile;

			if (_FileInfo.Directory == null) { throw new LogTidyException("Zipfile Directory cannot be null"); }

			if (!_FileInfo.Directory.Exists) { Directory.CreateDirectory(_FileInfo.Directory.FullName); }
		}

		public void AddFile(string SourceFile, string FileName)
		{
			using (ZipFile Zipfile = new ZipFile(_FileInfo.FullName))
			{
				// The "\" path places entries at the archive root.
				Zipfile.AddFile(SourceFile, @"\");
				Zipfile.Save();
			}
		}
	}
}
