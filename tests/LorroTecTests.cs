/*
 * Runs LogTidy.exe under mono as a separate process on a fresh temporary tree of made-up logs,
 * then checks its printed output and what it leaves on disk. Each test instance gets its own
 * unique root with a logs folder beneath it, and Dispose deletes the whole tree. Run copies the
 * exe into that root and starts it with the locale held in Locale, so a test sets Locale before
 * calling Run. MakeFile builds the input files under logs, creating any subfolders they need.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Cronos.Scripts.LogTidy.Tests
{
	/// <summary>
	/// Runs LogTidy.exe, copied alone into a temporary folder, as a user does, on made-up logs.
	/// </summary>
	public class LorroTecTests : IDisposable
	{
		private string Root { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private string Logs => Path.Combine(Root, "logs");
		private string Locale { get; set; } = "C";

		public LorroTecTests() { Directory.CreateDirectory(Logs); }

		public void Dispose() { Directory.Delete(Root, true); }

		private string Run(params string[] Args)
		{
			string Exe = Path.Combine(Root, "LogTidy.exe");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogTidy.exe"), Exe, true);
			// The exe path is mono's first argument, and every argument is wrapped in double
			// quotes so that a path containing spaces reaches the tool as one argument.
			ProcessStartInfo Info = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(Args).Select(e => $"\"{e}\"")))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				WorkingDirectory = Root,
			};
			// Asks mono to map Windows-style path separators and letter case onto the local file
			// system.
			Info.EnvironmentVariables["MONO_IOMAP"] = "all";
			Info.EnvironmentVariables["LC_ALL"] = Locale;
			using (Process Tool = Process.Start(Info))
			{
				// Reads standard output to the end before waiting, because a child process blocks
				// if it fills the pipe while nobody is reading.
				string Output = Tool.StandardOutput.ReadToEnd();
				Tool.WaitForExit();
				return Output;
			}
		}

		private string MakeFile(string Folder, string Name, string Content = "log")
		{
			string FullName = Path.Combine(Logs, Folder, Name);
			Directory.CreateDirectory(Path.GetDirectoryName(FullName));
			File.WriteAllText(FullName, Content);
			return FullName;
		}

		[Theory]
		[InlineData("C")]
		[InlineData("th_TH.UTF-8")] // Thai Buddhist calendar; log names still use Gregorian dates
		public void ArchivesOldLogsIntoMonthlyZipsBesideThem(string Locale)
		{
			this.Locale = Locale;
			DateTime Now = DateTime.Now;
			// Each row holds a subfolder, a log name and the zip expected to receive it. The zip
			// is named by the log's own year and month, so the 40-day-old log goes into an earlier
			// month's zip. Daily names use yyMMdd and hourly names use yyMMddHH.
			string[][] Archived = {
				new[] { "a", $"ex{Now.AddDays(-3):yyMMdd}.log", $"{Now.AddDays(-3):yyyy-MM}.zip" },
				new[] { "a", $"u_ex{Now.AddDays(-4):yyMMdd}.log", $"{Now.AddDays(-4):yyyy-MM}.zip" },
				new[] { "a", $"u_ex{Now.AddDays(-40):yyMMdd}.log", $"{Now.AddDays(-40):yyyy-MM}.zip" },
				new[] { "b", $"u_ex{Now.AddHours(-3):yyMMddHH}.log", $"{Now.AddHours(-3):yyyy-MM}.zip" },
			};
			// Today's and yesterday's daily logs, the current and previous hour's logs, and a name
			// with extra text after the date must all survive.
			string[] Kept = {
				MakeFile("a", $"u_ex{Now:yyMMdd}.log"),
				MakeFile("a", $"ex{Now.AddDays(-1):yyMMdd}.log"),
				MakeFile("b", $"u_ex{Now:yyMMddHH}.log"),
				MakeFile("b", $"ex{Now.AddHours(-1):yyMMddHH}.log"),
				MakeFile("b", "ex230415-old.log"),
			};
			foreach (string[] e in Archived) { MakeFile(e[0], e[1], e[1] + " content"); }

			string Output = Run(Logs, "12");

			Assert.Contains("Log tidy complete", Output);
			foreach (string[] e in Archived)
			{
				Assert.False(File.Exists(Path.Combine(Logs, e[0], e[1])), e[1]);
				// The zip sits beside the log in the same subfolder, and the log's entry is its
				// bare name at the archive root.
				using (ZipArchive Zip = ZipFile.OpenRead(Path.Combine(Logs, e[0], e[2])))
				using (StreamReader Reader = new StreamReader(Zip.GetEntry(e[1]).Open()))
				{ Assert.Equal(e[1] + " content", Reader.ReadToEnd()); }
			}
			Assert.All(Kept, e => Assert.True(File.Exists(e), e));
		}

		[Theory]
		[InlineData("C")]
		[InlineData("th_TH.UTF-8")]
		public void DeletesArchivesOlderThanMonthsToKeepInEverySubfolder(string Locale)
		{
			this.Locale = Locale;
			DateTime Now = DateTime.Now;
			// With 2 months to keep, the current month's zip and the one from two months back
			// stay. The zip from three months back and 2001-01 go, and spreading them over two
			// subfolders checks that each subfolder is handled.
			string[] Kept = {
				MakeFile("a", $"{Now:yyyy-MM}.zip"),
				MakeFile("b", $"{Now.AddMonths(-2):yyyy-MM}.zip"),
			};
			string[] Deleted = {
				MakeFile("a", $"{Now.AddMonths(-3):yyyy-MM}.zip"),
				MakeFile("b", "2001-01.zip"),
			};

			Run(Logs, "2");

			Assert.All(Kept, e => Assert.True(File.Exists(e), e));
			Assert.All(Deleted, e => Assert.False(File.Exists(e), e));
		}

		[Fact]
		public void LogToDiskWritesTimestampedLinesToLorroTecLog()
		{
			Run(Logs, "2", "logtodisk");

			string[] Lines = File.ReadAllLines(Path.Combine(Logs, "LorroTec.log"));
			Assert.All(Lines, e => Assert.Matches(@"^\d\d-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} - ", e));
			Assert.EndsWith(" - Log tidy complete", Lines.Last());
		}

		/// <summary>
		/// The first row passes no arguments at all. {logs} and {missing} are replaced by real
		/// paths before the run.
		/// </summary>
		[Theory]
		[InlineData("LogTidyArgumentException")]
		[InlineData("not in a correct format", "{logs}", "x")]
		[InlineData("must be between 1", "{logs}", "0")]
		[InlineData("does not exist", "{missing}", "2")]
		[InlineData("The only valid option for argument 3", "{logs}", "2", "other")]
		public void BadArgumentsPrintTheReasonAndUsageAndTouchNoFile(string Reason, params string[] Args)
		{
			// The file sits directly in logs with a long-past date, so a successful run would
			// archive it. Finding it untouched proves that nothing ran.
			string OldLog = MakeFile("", "ex010101.log");
			string Missing = Path.Combine(Root, "missing");

			string Output = Run(Args.Select(e => e.Replace("{logs}", Logs).Replace("{missing}", Missing)).ToArray());

			Assert.Contains(Reason, Output);
			Assert.Contains("Usage: ", Output);
			// Only that file may remain: no zip, no LorroTec.log and no other entry.
			Assert.Equal(new[] { OldLog }, Directory.GetFileSystemEntries(Logs));
			Assert.False(Directory.Exists(Missing));
		}
	}
}
