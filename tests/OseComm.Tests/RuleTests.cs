using System;
using Mivanix;
using Xunit;
using static Mivanix.OseComm;

namespace Mivanix.Tests
{
	// The checks and helpers that the jobs rest on, without a terminal.
	public class RuleTests
	{
		[Fact]
		public void TerminalFilenameRules()
		{
			var comm = new OseComm();
			// Terminal names allow at most eight characters plus an optional extension of up to
			// three after one dot. An empty pattern is allowed for a listing.
			Assert.True(comm.AddReceiveFileFromTerminal("/tmp/pc.dat", DownType.DownOverwrite, "DATA.ABC", 0, false));
			Assert.True(comm.AddGetTerminalFileList("", 0));
			Assert.False(comm.AddReceiveFileFromTerminal("/tmp/pc.dat", DownType.DownOverwrite, "DATA.ABCD", 0, false));
			Assert.False(comm.AddTransmitFileToTerminal("/tmp/pc.dat", "LONGNAME9.TXT", 0, false));
			Assert.False(comm.AddGetTerminalFileList("NINECHARS", 0));
			Assert.False(comm.AddGetTerminalFileList("ABCDEFGHI.T", 0));
			Assert.False(comm.AddDeleteTerminalFiles("A.B.C", 0));
			// Spaces and '|' are refused in terminal names.
			Assert.False(comm.AddDeleteTerminalFiles("A B.TXT", 0));
			Assert.False(comm.AddDeleteTerminalFiles("A|B.TXT", 0));
		}

		[Fact]
		public void OptionValuesOutOfRangeAreRefused()
		{
			var comm = new OseComm();
			Assert.False(comm.AddGetTerminalTimeDate((TimeDateFmt)20));
			Assert.False(comm.AddReceiveFileFromTerminal("/tmp/pc.dat", (DownType)4, "DATA.TXT", 0, false));
			Assert.False(comm.AddGetVariables("*", false, (VariableDataFormat)2));
			Assert.False(comm.AddTransmitFileToTerminal("ab", "DATA.TXT", 0, false));
			// An hour of 24 and 31 April throw rather than return false.
			Assert.Throws<CommOptionsException>(() => new CommOptionsObj(24, 0, 0, 1, 1, 2026));
			Assert.Throws<CommOptionsException>(() => new CommOptionsObj(12, 0, 0, 31, 4, 2026));
		}

		[Fact]
		public void Crc16CheckValue()
		{
			byte[] data = System.Text.Encoding.ASCII.GetBytes("123456789");
			// 0x29B1 is the CRC-16/CCITT-FALSE check value for "123456789" (polynomial 0x1021,
			// start 0xFFFF).
			Assert.Equal(0x29B1, new CRC16().CalcCrc16(data, data.Length));
		}

		[Fact]
		public void TimeDateFormats()
		{
			Assert.Equal("07:05:09 03-12-2026", new TimeDateFmtString(7, 5, 9, 3, 12, 2026, TimeDateFmt.FmthhmmssDDMMYYYYY).TimeDateFormatString);
			Assert.Equal("07:05", new TimeDateFmtString(7, 5, 9, 3, 12, 2026, TimeDateFmt.Fmthhmm).TimeDateFormatString);
			// FmtYYMMDD puts the two-digit year first, so 2026 gives "26".
			Assert.Equal("26-12-03", new TimeDateFmtString(7, 5, 9, 3, 12, 2026, TimeDateFmt.FmtYYMMDD).TimeDateFormatString);
		}

		[Fact]
		public void StatusInformationFillsParametersAndKnowsUnlistedCodes()
		{
			var status = new StatusInformationEventArgs(StatusErrorCodes.STAT_RECEIVE_FILE_OK, "A.DAT", "B.DAT");
			Assert.Equal(1090, status.Status);
			Assert.Equal("Received file A.DAT stored as B.DAT.", status.Information);
			Assert.Equal(2, status.UsedParams);

			// A code without text gives status -1 and "Unknown".
			var unknown = new StatusInformationEventArgs(StatusErrorCodes.ERR_KEY_NOT_FOUND, "", "");
			Assert.Equal(-1, unknown.Status);
			Assert.Equal("Unknown", unknown.Information);
		}

		[Fact]
		public void ProgressScalesAndReportsEachChangeOnce()
		{
			var progress = new CommunicationProgress();
			progress.SetMaxValue(200);
			progress.SetCurrentValue(50);
			Assert.True(progress.IsUpdated);
			// 50 of 200 is 25%. Reading Percentage clears IsUpdated, so each change is reported
			// once.
			Assert.Equal(25, progress.Percentage);
			Assert.False(progress.IsUpdated);
		}
	}
}
