// The library's one short example: one session with a few tasks against the terminal on COM<n>.
using System;
using System.Threading;
using Mivanix;

class Program {
	static int Main(string[] args) {
		OseComm comm = new OseComm();
		// The port number comes from the first argument, so running without one throws here.
		comm.COMport = int.Parse(args[0]);
		comm.Baudrate = OseComm.Baud.CBR_115200;
		comm.IrdaAdapter = OseComm.IrdaDevice.IRDA_NONE;
		comm.Connected += (sender, e) => Console.WriteLine("Connected to terminal {0}.", e.TerminalID);
		comm.Progress += (sender, e) => Console.WriteLine("Progress {0}%.", e.Progress);
		comm.StatusInformation += (sender, e) => Console.WriteLine("Status {0}: {1}", e.Status, e.Information);

		comm.AddGetTerminalOSVersion();
		comm.AddGetTerminalApplicationVersion();
		comm.AddGetTerminalTimeDate(OseComm.TimeDateFmt.FmthhmmssDDMMYYYYY);
		comm.AddSetLocalTimeDate();
		comm.AddGetTerminalFileList("*", 0);

		// With CommSuccess and 1, the protocol ends after one successful session. False means it
		// did not start, as with a port that has no link.
		if(!comm.StartProtocol(OseComm.CommType.CommSuccess, 1))
			return 1;
		while(comm.IsProtocolRunning)
			Thread.Sleep(100);
		comm.StopProtocol();
		return 0;
	}
}
