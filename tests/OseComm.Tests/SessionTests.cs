using System;
using System.Linq;
using System.Threading;
using Xunit;
using static Mivanix.OseComm;

namespace Mivanix.Tests
{
	// Sessions, versions and the clock, through OseComm against the stand-in terminal.
	[Collection("Terminal")]
	public class SessionTests
	{
		[Fact]
		public void SessionWithoutTasksConnectsAndCompletes()
		{
			using var session = new TerminalSession();
			session.Run();
			Assert.Equal(session.Terminal.Id, session.ConnectedId);
			Assert.Equal("1.02", session.First(1220).Param1);
			Assert.Contains((short)1210, session.Codes);
		}

		[Fact]
		public void CommSuccessEndsAfterTheAskedSessions()
		{
			using var session = new TerminalSession();
			// With 2, the protocol stops on its own after two sessions, each ending in 1210, and
			// then reports 1000.
			session.Run(CommType.CommSuccess, 2);
			Assert.False(session.Comm.IsProtocolRunning);
			Assert.Equal(2, session.Codes.Count(c => c == 1210));
			Assert.Equal("Aborted after 2 times successful communication.", session.First(1000).Information);
		}

		[Fact]
		public void CommNoAnswerEndsWhenNothingAnswersThePoll()
		{
			using var session = new TerminalSession();
			// A silent terminal never fires Connected, so the id stays -1, and 1010 ends
			// CommNoAnswer.
			session.Terminal.Answering = false;
			session.Run(CommType.CommNoAnswer, 1);
			Assert.Equal(-1, session.ConnectedId);
			Assert.Contains((short)1010, session.Codes);
		}

		[Fact]
		public void CommContinuousRepeatsUntilStopped()
		{
			using var session = new TerminalSession();
			// The count is 0 here. The loop waits up to ten seconds for two sessions, and only
			// StopProtocol ends the run.
			Assert.True(session.Comm.StartProtocol(CommType.CommContinuous, 0));
			for(int i = 0; i < 100 && session.Codes.Count(c => c == 1210) < 2; i++)
				Thread.Sleep(100);
			Assert.True(session.Comm.IsProtocolRunning);
			session.Comm.StopProtocol();
			Assert.False(session.Comm.IsProtocolRunning);
			Assert.True(session.Codes.Count(c => c == 1210) >= 2);
		}

		[Fact]
		public void ClearedTasksAreNotRun()
		{
			using var session = new TerminalSession();
			session.Comm.AddGetTerminalOSVersion();
			session.Comm.ClearProtocolTaskList();
			session.Run();
			Assert.DoesNotContain((short)1130, session.Codes);
			Assert.Contains((short)1210, session.Codes);
		}

		[Fact]
		public void VersionsCarryTheTerminalsTexts()
		{
			using var session = new TerminalSession();
			session.Comm.AddGetTerminalOSVersion();
			session.Comm.AddGetTerminalApplicationVersion();
			session.Run();
			Assert.Equal(session.Terminal.OsVersion, session.First(1140).Param1);
			Assert.Equal(session.Terminal.ApplicationVersion, session.First(1160).Param1);
		}

		[Fact]
		public void GetTimeDateGivesTheTerminalsClock()
		{
			using var session = new TerminalSession();
			Assert.True(session.Comm.AddGetTerminalTimeDate(TimeDateFmt.FmtYYYYMMDD));
			session.Run();
			// Only the date is compared, in the yyyy-MM-dd form that FmtYYYYMMDD gives.
			Assert.Equal(session.Terminal.Clock.ToString("yyyy-MM-dd"), session.First(1030).Param1);
		}

		[Fact]
		public void SetTimeDateIsReadBackInTheSameSession()
		{
			using var session = new TerminalSession();
			Assert.True(session.Comm.AddSetTerminalTimeDate(new DateTime(2030, 5, 6, 7, 8, 9)));
			Assert.True(session.Comm.AddGetTerminalTimeDate(TimeDateFmt.FmthhmmDDMMYYYYY));
			session.Run();
			Assert.Contains((short)1050, session.Codes);
			// The set comes before the get in the same session. This format drops the seconds.
			Assert.Equal("07:08 06-05-2030", session.First(1030).Param1);
		}

		[Fact]
		public void SetLocalTimeGivesTheTerminalThisMachinesTime()
		{
			using var session = new TerminalSession();
			session.Comm.AddSetTerminalTimeDate(new DateTime(2030, 5, 6, 7, 8, 9));
			// The later local-time set overrides the fixed date, so the clock ends within two
			// seconds of this machine.
			session.Comm.AddSetLocalTimeDate();
			session.Run();
			Assert.Contains((short)1070, session.Codes);
			Assert.True(Math.Abs((session.Terminal.Clock - DateTime.Now).TotalSeconds) < 2);
		}

		[Fact]
		public void StartOnAPortWithoutLinkFails()
		{
			// No COM99 link exists, so start fails with status 240.
			var comm = new OseComm { COMport = 99 };
			short status = 0;
			comm.StatusInformation += (sender, e) => status = e.Status;
			Assert.False(comm.StartProtocol(CommType.CommSuccess, 1));
			Assert.Equal(240, status);
		}
	}
}
