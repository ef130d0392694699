using System;
using System.IO;
using System.Linq;
using Xunit;
using static Mivanix.OseComm;

namespace Mivanix.Tests
{
	// Each IrDA adapter's speed sequence, read back from the stand-ins, and a session through it.
	[Collection("Terminal")]
	public class IrdaTests
	{
		// The last DTR/RTS changes, each written as its DTR and RTS levels ("10" is DTR high, RTS low).
		[Theory]
		[InlineData(IrdaDevice.IRDA_LITELINK, Baud.CBR_9600, "00 01 11 10 11 01 11 01 11 01 11 01 11")]
		[InlineData(IrdaDevice.IRDA_IRU1300, Baud.CBR_115200, "00 01 11 10 11 01 11")]
		[InlineData(IrdaDevice.IRDA_ACTISYS, Baud.CBR_38400, "01 11 10 11 10 11 10 11 10 11")]
		public void AdapterSpeedSequenceReachesTheLines(IrdaDevice adapter, Baud baud, string lastChanges)
		{
			string log = Environment.GetEnvironmentVariable("MODEMLINES_LOG");
			using var session = new TerminalSession(adapter, baud);
			File.WriteAllText(log, "");
			session.Run();
			Assert.Contains((short)1210, session.Codes);
			Assert.EndsWith(" " + lastChanges, " " + string.Join(" ", File.ReadAllLines(log).Select(l => l.Replace("DTR=", "").Replace(" RTS=", ""))));
		}

		[Fact]
		public void TekramSpeedByteReachesTheLine()
		{
			using var session = new TerminalSession(IrdaDevice.IRDA_TEKRAM, Baud.CBR_9600);
			session.Run();
			Assert.Contains((short)1210, session.Codes);
			Assert.Equal(new byte[] { 0x14 }, session.Terminal.OutsideFrames);
		}
	}
}
