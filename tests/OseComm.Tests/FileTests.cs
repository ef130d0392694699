using System;
using System.IO;
using System.Linq;
using Xunit;
using static Mivanix.OseComm;

namespace Mivanix.Tests
{
	// Receive, transmit, list and delete terminal files through OseComm against the stand-in terminal.
	[Collection("Terminal")]
	public class FileTests
	{
		/// <summary>
		/// The generator is seeded with the length, so a given size gives the same bytes on every
		/// run.
		/// </summary>
		static byte[] Content(int length)
		{
			byte[] data = new byte[length];
			new Random(length).NextBytes(data);
			return data;
		}

		static string PcFolder(TerminalSession session)
		{
			return Directory.CreateDirectory(Path.Combine(session.Folder, "pc")).FullName;
		}

		[Fact]
		public void ReceiveFileLargerThanAFrame()
		{
			using var session = new TerminalSession();
			// Each 0x11 answer carries at most MaxFrameSize - 11 bytes. With 1024 that is 1013, so
			// 3072 bytes take four blocks.
			byte[] content = Content(3 * session.Terminal.MaxFrameSize);
			File.WriteAllBytes(Path.Combine(session.Folder, "0", "BIG.DAT"), content);
			string pcFile = Path.Combine(PcFolder(session), "big.dat");
			Assert.True(session.Comm.AddReceiveFileFromTerminal(pcFile, DownType.DownOverwrite, "BIG.DAT", 0, false));
			session.Run();
			Assert.Equal(content, File.ReadAllBytes(pcFile));
			Assert.Equal(pcFile, session.First(1090).Param2);
			// Progress returns to 0 at the end and reaches 100. Before that last report it never
			// falls.
			Assert.Equal(0, session.Progress.Last());
			Assert.Equal(100, session.Progress.Max());
			Assert.Equal(session.Progress.SkipLast(1).OrderBy(p => p), session.Progress.SkipLast(1));
		}

		[Fact]
		public void DownloadTypesWhenThePcFileExists()
		{
			using var session = new TerminalSession();
			File.WriteAllText(Path.Combine(session.Folder, "0", "NEW.TXT"), "new");
			string pc = PcFolder(session);
			string pcFile = Path.Combine(pc, "OUT.TXT");
			File.WriteAllText(pcFile, "old");
			// Order matters. Overwrite replaces "old", Append makes "newnew", the two NewExtension
			// jobs give OUT.000 and OUT.001, and NewFile gives OUT0000.TXT.
			foreach(DownType downType in new[] { DownType.DownOverwrite, DownType.DownAppend, DownType.DownNewExtension, DownType.DownNewExtension, DownType.DownNewFile })
				session.Comm.AddReceiveFileFromTerminal(pcFile, downType, "NEW.TXT", 0, false);
			session.Run();
			Assert.Equal("newnew", File.ReadAllText(pcFile));
			Assert.Equal("new", File.ReadAllText(Path.Combine(pc, "OUT.000")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(pc, "OUT.001")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(pc, "OUT0000.TXT")));
			Assert.Equal(4, Directory.GetFiles(pc).Length);
			Assert.Equal(new[] { pcFile, pcFile, Path.Combine(pc, "OUT.000"), Path.Combine(pc, "OUT.001"), Path.Combine(pc, "OUT0000.TXT") },
				session.Statuses.Where(s => s.Status == 1090).Select(s => s.Param2));
		}

		[Fact]
		public void ReceiveErrorPaths()
		{
			using(var session = new TerminalSession())
			{
				File.WriteAllText(Path.Combine(session.Folder, "0", "A.TXT"), "a");
				// With true, the missing terminal file (120) is followed by 1100 and the next job
				// still runs. The second session shows that false stops at 120.
				session.Comm.AddReceiveFileFromTerminal(Path.Combine(PcFolder(session), "x.txt"), DownType.DownOverwrite, "NONE.TXT", 0, true);
				// The PC folder "missing" does not exist, which gives 150. That ends the session
				// before 1210.
				session.Comm.AddReceiveFileFromTerminal(Path.Combine(session.Folder, "missing", "a.txt"), DownType.DownOverwrite, "A.TXT", 0, false);
				session.Run(until: 150);
				Assert.Equal(new short[] { 1080, 120, 1100, 1080, 150 }, session.Codes.Where(c => c >= 100 && c < 1200).Take(5));
				Assert.DoesNotContain((short)1210, session.Codes);
			}
			using(var session = new TerminalSession())
			{
				session.Comm.AddReceiveFileFromTerminal(Path.Combine(PcFolder(session), "x.txt"), DownType.DownOverwrite, "NONE.TXT", 0, false);
				session.Run(until: 120);
				Assert.Contains((short)120, session.Codes);
				Assert.DoesNotContain((short)1100, session.Codes);
				Assert.DoesNotContain((short)1210, session.Codes);
			}
		}

		[Fact]
		public void TransmitFileAndMissingPcFile()
		{
			using(var session = new TerminalSession())
			{
				byte[] content = Content(2 * session.Terminal.MaxFrameSize + 5);
				string pcFile = Path.Combine(PcFolder(session), "up.dat");
				File.WriteAllBytes(pcFile, content);
				// A missing PC file with true gives 170 then 1100, and the next transmit still
				// runs.
				session.Comm.AddTransmitFileToTerminal(pcFile + ".none", "NONE.DAT", 0, true);
				Assert.True(session.Comm.AddTransmitFileToTerminal(pcFile, "UP.DAT", 0, false));
				session.Run();
				Assert.Equal(content, File.ReadAllBytes(Path.Combine(session.Folder, "0", "UP.DAT")));
				// Keeping codes below 1220 leaves out the protocol version status that comes with
				// each connect.
				Assert.Equal(new short[] { 1110, 170, 1100, 1110, 1120, 1210, 1000 }, session.Codes.Where(c => c >= 100 && c < 1220));
			}
			using(var session = new TerminalSession())
			{
				session.Comm.AddTransmitFileToTerminal(Path.Combine(session.Folder, "none.dat"), "NONE.DAT", 0, false);
				session.Run(until: 170);
				Assert.Contains((short)170, session.Codes);
				Assert.DoesNotContain((short)1210, session.Codes);
			}
		}

		[Fact]
		public void ListFilesWithAWildcard()
		{
			using var session = new TerminalSession();
			File.WriteAllText(Path.Combine(session.Folder, "0", "A1.DAT"), "1");
			File.WriteAllText(Path.Combine(session.Folder, "0", "A2.DAT"), "22");
			File.WriteAllText(Path.Combine(session.Folder, "0", "B.DAT"), "333");
			// '?' stands for exactly one character, so B.DAT is left out.
			Assert.True(session.Comm.AddGetTerminalFileList("A?.DAT", 0));
			session.Run();
			Assert.Equal("2", session.First(1180).Param1);
			Assert.Equal(new[] { "A1.DAT, 1 bytes.", "A2.DAT, 2 bytes." }, session.Statuses.Where(s => s.Status == 1190).Select(s => s.Information));
			Assert.Contains((short)1200, session.Codes);
		}

		[Fact]
		public void DeleteFilesWithAWildcard()
		{
			using(var session = new TerminalSession())
			{
				File.WriteAllText(Path.Combine(session.Folder, "0", "A1.DAT"), "1");
				File.WriteAllText(Path.Combine(session.Folder, "0", "A2.DAT"), "2");
				File.WriteAllText(Path.Combine(session.Folder, "0", "B.TXT"), "3");
				Assert.True(session.Comm.AddDeleteTerminalFiles("*.DAT", 0));
				session.Run();
				Assert.Equal(new[] { "B.TXT" }, Directory.GetFiles(Path.Combine(session.Folder, "0")).Select(Path.GetFileName));
				Assert.Equal("2", session.First(1310).Param1);
				Assert.Equal(new[] { "A1.DAT", "A2.DAT" }, session.Statuses.Where(s => s.Status == 1320).Select(s => s.Param1));
				Assert.Contains((short)1330, session.Codes);
			}
			using(var session = new TerminalSession())
			{
				// Minor version 0 makes protocol 1.00. Deleting needs 1.01, so 230 reports "1.01"
				// and the file stays.
				session.Terminal.VersionMinor = 0;
				File.WriteAllText(Path.Combine(session.Folder, "0", "A1.DAT"), "1");
				session.Comm.AddDeleteTerminalFiles("*.DAT", 0);
				session.Run();
				Assert.Equal("1.01", session.First(230).Param1);
				Assert.True(File.Exists(Path.Combine(session.Folder, "0", "A1.DAT")));
			}
		}

		[Fact]
		public void FileJobsUseTheirDrive()
		{
			using var session = new TerminalSession();
			// Every job names drive 1, so drive 0's D.TXT must survive.
			string drive0 = session.Folder + "/0/";
			string drive1 = Directory.CreateDirectory(Path.Combine(session.Folder, "1")).FullName + "/";
			File.WriteAllText(drive0 + "D.TXT", "zero");
			File.WriteAllText(drive1 + "D.TXT", "one");
			string pc = PcFolder(session) + "/";
			File.WriteAllText(pc + "up.txt", "up");
			session.Comm.AddReceiveFileFromTerminal(pc + "d.txt", DownType.DownOverwrite, "D.TXT", 1, false);
			session.Comm.AddTransmitFileToTerminal(pc + "up.txt", "UP.TXT", 1, false);
			session.Comm.AddGetTerminalFileList("", 1);
			session.Comm.AddDeleteTerminalFiles("D.TXT", 1);
			session.Run();
			Assert.Equal("one", File.ReadAllText(pc + "d.txt"));
			Assert.Equal("up", File.ReadAllText(drive1 + "UP.TXT"));
			// The list holds UP.TXT but not yet the deleted D.TXT. This holds only if jobs run in
			// the order they were added.
			Assert.Equal(new[] { "D.TXT", "UP.TXT" }, session.Statuses.Where(s => s.Status == 1190).Select(s => s.Param1));
			Assert.False(File.Exists(drive1 + "D.TXT"));
			Assert.Equal(new[] { "D.TXT" }, Directory.GetFiles(drive0).Select(Path.GetFileName));
		}
	}
}
