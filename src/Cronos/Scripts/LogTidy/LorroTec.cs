/*
 * Moves log files named ex or u_ex followed by six to eight digits into per-month zip archives
 * beside them, then deletes monthly archives older than the retention window. Main attaches the
 * assembly resolver and calls ValidateArgs, which sets shared static properties. It then walks
 * each log directory in name order and adds every log to a yyyy-MM.zip derived from its name
 * through one ZipArchiveOrganiser, deleting the original afterwards. Log writes to the console
 * and, once ValidateArgs opens it, to LorroTec.log.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cronos.Scripts.LogTidy
{
	/// <summary>
	/// Thrown by PersistentZipArchive when a zip path has no directory.
	/// </summary>
	class LogTidyException : Exception
	{
		public LogTidyException() : base() { }
		public LogTidyException(string Message) : base(Message) { }
		public LogTidyException(string Message, Exception InnerException) : base(Message, InnerException) { }
	}
	/// <summary>
	/// Main catches this type on its own to print usage instead of a stack trace.
	/// </summary>
	class LogTidyArgumentException : LogTidyException
	{
		public LogTidyArgumentException() : base() { }
		public LogTidyArgumentException(string Message) : base(Message) { }
		public LogTidyArgumentException(string Message, Exception InnerException) : base(Message, InnerException) { }
	}

	class LorroTec
	{
		private static List<FileInfo> GetLogFiles()
		{
			// Ignore these files
			List<string> ExcludedFiles = new List<string>{
				$"u_ex{DateTime.Now.ToString("yyMMdd", CultureInfo.InvariantCulture)}.log",
				$"ex{DateTime.Now.ToString("yyMMdd", CultureInfo.InvariantCulture)}.log",
				$"u_ex{DateTime.Now.AddDays(-1).ToString("yyMMdd", CultureInfo.InvariantCulture)}.log",
				$"ex{DateTime.Now.AddDays(-1).ToString("yyMMdd", CultureInfo.InvariantCulture)}.log",
				$"u_ex{DateTime.Now.ToString("yyMMddHH", CultureInfo.InvariantCulture)}.log",
				$"ex{DateTime.Now.ToString("yyMMddHH", CultureInfo.InvariantCulture)}.log",
				$"u_ex{DateTime.Now.AddHours(-1).ToString("yyMMddHH", CultureInfo.InvariantCulture)}.log",
				$"ex{DateTime.Now.AddHours(-1).ToString("yyMMddHH", CultureInfo.InvariantCulture)}.log",
			};
			// The exclusions cover today and yesterday for daily names and the current and
			// previous hour for hourly names, in both prefixes.
			ExcludedFiles.ForEach(e => Log($"Ignoring all files named {e}"));

			// Names are compared exactly, so an exclusion only matches a file with that date.
			// LorroTec.log, which this tool writes, never matches the pattern.
			return SourceDir
				.GetFiles("*.log", SearchOption.AllDirectories)
				.Where(e => Regex.IsMatch(e.Name, @"^ex\d{6,8}\.log$") || Regex.IsMatch(e.Name, @"^u_ex\d{6,8}\.log$"))
				.Where(e => !ExcludedFiles.Contains(e.Name))
				.ToList();
		}

		/// <summary>
		/// Searched recursively, so an archive in any subdirectory named like "NNNN-NN.zip" is
		/// subject to deletion.
		/// </summary>
		private static List<FileInfo> GetArchives() => SourceDir.GetFiles("*.zip", SearchOption.AllDirectories).Where(e => Regex.IsMatch(e.Name, @"^[0-9]{4}\-[0-9]{2}\.zip$")).ToList();

		private static DirectoryInfo SourceDir { get; set; }
		private static short KeepMonths { get; set; }
		private static bool LogToDisk { get; set; }
		/// <summary>
		/// Stays null unless "logtodisk" was given, which is why every use goes through ?.
		/// </summary>
		private static StreamWriter LogFile { get; set; }

		static void Main(string[] Args)
		{
			// Attached first so Ionic.Zip, embedded as a resource, resolves when the zip classes
			// first need it.
			Costura.AssemblyLoader.Attach();
			try
			{
				ValidateArgs(Args);
				Log($"Tidying {SourceDir}, keeping for {KeepMonths} month{(KeepMonths > 1 ? "s" : "")}");

				ZipArchiveOrganiser Zips = new ZipArchiveOrganiser();
				List<FileInfo> AllLogFiles = GetLogFiles();

				AllLogFiles
					.Select(e => e.DirectoryName)
					.Distinct()
					.OrderBy(e => e)
					.ToList()
					.ForEach(Dir =>
					{
						// Null becomes empty, so paths and messages still build.
						string ThisDirectoryName = Dir ?? "";
						Log($"Tidying directory \"{ThisDirectoryName}\"...");

						AllLogFiles
						.Where(e => e.DirectoryName == Dir)
						.OrderBy(e => e.Name)
						.ToList()
						.ForEach(e =>
						{
							// Only the first four digits are used, so daily and hourly files share
							// an archive. Example: "u_ex230715.log" gives "23" and "07", so the
							// archive is "<dir>\2023-07.zip". Path.Combine returns Dir unchanged
							// because Dir is already rooted.
							FileInfo ZipFile = e.Name.StartsWith("u_") ? new FileInfo(Path.Combine(SourceDir.FullName, ThisDirectoryName) + @"\20" + e.Name.Substring(4, 2) + "-" + e.Name.Substring(6, 2) + ".zip") : new FileInfo(Path.Combine(SourceDir.FullName, ThisDirectoryName) + @"\20" + e.Name.Substring(2, 2) + "-" + e.Name.Substring(4, 2) + ".zip");

							Log($"  Adding file {e.Name} to {ZipFile}...");
							Zips.GetArchive(ZipFile).AddFile(e.FullName, e.Name);
							// Deleted only after AddFile returns; any exception aborts the whole
							// run through the outer catch.
							e.Delete();
						});
					});


				// Delete archives older than KeepMonths
				Log("Looking for old archives...");
				List<string> ArchivesToKeep = new List<string>();
				// Inclusive bound keeps KeepMonths+1 names: KeepMonths=2 keeps this month and the
				// two before it.
				for (int i = 0; i <= KeepMonths; i++)
				{ ArchivesToKeep.Add($"{DateTime.Now.AddMonths(-i).ToString("yyyy-MM", CultureInfo.InvariantCulture)}.zip"); }
				GetArchives().ForEach(e =>
				{
					// Any archive name outside the list is deleted, including one dated in the
					// future.
					if (!ArchivesToKeep.Contains(e.Name))
					{
						Log($"Deleting archive {e.Name}");
						e.Delete();
					}
				});

				Log("Log tidy complete");
			}
			catch (LogTidyArgumentException E)
			{
				Log(E.Message);
				Log($"Usage: {Process.GetCurrentProcess().MainModule.FileName} <SourceDir> <MonthsToKeep>");
			}
			catch (Exception E) { Log(E.ToString()); }
			finally
			{
				// Runs on success and on error, so the disk log is always flushed and closed.
				LogFile?.Dispose();
				Console.WriteLine("Script complete");
			}
		}

		private static void ValidateArgs(IList<string> Args)
		{

			// Two or three arguments pass here; zero or one throw at once.
			if (Args.Count != 2 && Args.Count != 3 && (Args.Count < 3 || Args[2] != "logtodisk")) { throw (new LogTidyArgumentException()); }

			try
			{
				// Compulsory Arguments
				SourceDir = new DirectoryInfo(Args[0].TrimEnd('\\'));

				// Non-numeric text or values above 32767 throw and are rewrapped as argument
				// errors.
				KeepMonths = short.Parse(Args[1]);

				// Optional Arguments
				LogToDisk = false;
				if (Args.Count == 3)
				{
					if (Args[2].ToLower() == "logtodisk")
					{
						LogToDisk = true;
						string LogFileFullName = $@"{SourceDir}\LorroTec.log";
						// CreateText overwrites an existing LorroTec.log.
						LogFile = File.CreateText(LogFileFullName);
						Log($"Logging to disk enabled. File \"{LogFileFullName}\" will be created.");
					}
					else { throw (new ArgumentException("The only valid option for argument 3 is \"logtodisk\"")); }
				}
			}
			catch (Exception E)
			{
				// Only the message survives, and Main prints it with usage.
				throw (new LogTidyArgumentException(E.Message));
			}

			// Checking Arguments
			if (!SourceDir.Exists) { throw (new LogTidyArgumentException($"Source directory \"{SourceDir.FullName}\" does not exist")); }
			// The upper bound is already enforced by short.Parse.
			if (KeepMonths < 1) { throw (new LogTidyArgumentException($@"Months to keep ""{KeepMonths}"" must be between 1 and {short.MaxValue}")); }
		}

		private static void Log(string Input)
		{
			Console.WriteLine(Input);
			LogFile?.WriteLine($"{DateTime.Now:dd-MM-yy HH:mm:ss.fff} - {Input}");
		}
	}
}
