using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Mivanix.Stubs;
using Xunit;

namespace Mivanix.Tests
{
	// One OseComm, set up as a caller does, against a stand-in terminal with a folder of its own;
	// keeps every event that OseComm raises.
	sealed class TerminalSession : IDisposable
	{
		public const int Port = 42;
		public readonly string Folder = Directory.CreateTempSubdirectory("terminal").FullName;
		public readonly Terminal Terminal;
		public readonly OseComm Comm = new OseComm();
		public readonly List<short> Progress = new List<short>();
		public int ConnectedId = -1;
		readonly List<StatusInformationEventArgs> statuses = new List<StatusInformationEventArgs>();

		public TerminalSession(OseComm.IrdaDevice irda = OseComm.IrdaDevice.IRDA_NONE, OseComm.Baud baud = OseComm.Baud.CBR_115200)
		{
			Directory.CreateDirectory(Path.Combine(Folder, "0"));
			Terminal = new Terminal(Port, Folder);
			Comm.COMport = Port;
			Comm.Baudrate = baud;
			Comm.IrdaAdapter = irda;
			Comm.Connected += (sender, e) => ConnectedId = e.TerminalID;
			Comm.Progress += (sender, e) => { lock(Progress) Progress.Add(e.Progress); };
			Comm.StatusInformation += (sender, e) => { lock(statuses) statuses.Add(e); };
		}

		// Starts the protocol and waits, at most 30 seconds, while it runs and, where a status is
		// given, until that status is raised.
		public void Run(OseComm.CommType commType = OseComm.CommType.CommSuccess, int times = 1, short until = 0)
		{
			Assert.True(Comm.StartProtocol(commType, times));
			for(int i = 0; i < 300 && Comm.IsProtocolRunning && !Codes.Contains(until); i++)
				Thread.Sleep(100);
		}

		public List<StatusInformationEventArgs> Statuses
		{
			get { lock(statuses) return statuses.ToList(); }
		}

		public List<short> Codes
		{
			get { return Statuses.Select(s => s.Status).ToList(); }
		}

		public StatusInformationEventArgs First(short status)
		{
			return Statuses.First(s => s.Status == status);
		}

		public void Dispose()
		{
			Comm.StopProtocol();
			Terminal.Dispose();
			Directory.Delete(Folder, true);
		}
	}
}
