/*
 * Runs a request/answer protocol with a terminal over a serial port that has an IrDA adapter
 * setting. The caller configures the port, queues actions with the Add methods and calls
 * StartProtocol, which opens the port and starts one background thread. That thread polls until a
 * terminal answers, takes the session ID, frame size limit and protocol version from the answer,
 * then works through the shared action list in order, one framed exchange with retries at a time.
 * Results, progress and connection go out through the StatusInformation, Progress and Connected
 * events, which are posted to a UI thread when the handler's target asks for it. StopProtocol sets
 * a shared reset event that the thread checks between reads and during retry pauses, then closes
 * the port.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Linq;

namespace Mivanix
{
	/// <summary>
	/// Component around one port and one protocol thread. The caller's threads touch the action
	/// list only under its lock, while the byte buffers below are used only by the private protocol
	/// methods, which run on the protocol thread.
	/// </summary>
	public class OseComm : System.ComponentModel.Component, IDisposable
	{
		#region Member Variables
		/// <summary>
		/// Port number, turned into the name "COM" + number when the port is opened; the COMport
		/// setter keeps it in 1..999.
		/// </summary>
		private int comPort = 1;
		/// <summary>
		/// Created once in the constructor and reconfigured and reopened by each StartProtocol; it
		/// is never replaced, so IsProtocolRunning and StopProtocol can rely on it.
		/// </summary>
		private SerialPortIrDA port;
		private Baud baudrate = Baud.CBR_115200;
		private IrdaDevice irda = IrdaDevice.IRDA_LITELINK;
		/// <summary>
		/// Outgoing frame assembly area, written by PollForTerminal and TransmitSessionFrame and
		/// sent up to the length they built.
		/// </summary>
		private byte[] _txBuffer = new byte[MAX_FRAME_SIZE];
		/// <summary>
		/// Holds the last frame read by ReceiveSessionFrame; callers parse its data area right
		/// after a successful receive, before the next exchange overwrites it.
		/// </summary>
		private byte[] _rxBuffer = new byte[MAX_FRAME_SIZE];
		/// <summary>
		/// Scratch payload area: request data is built here before a send, and received file blocks
		/// and list or delete entries are copied here, so its contents belong to whichever step
		/// wrote it last.
		/// </summary>
		private byte[] _dataBuffer = new byte[MAX_FRAME_SIZE];
		private Thread OseCommProtocolThread;
		/// <summary>
		/// Action list shared with the caller; every access in this class is under
		/// lock(_optionsList), so Add and Clear calls can come from other threads while a session
		/// runs.
		/// </summary>
		private List<CommOptionsObj> _optionsList;
		/// <summary>
		/// Stop rule and its count, both written by StartProtocol before the thread starts and read
		/// only by the worker.
		/// </summary>
		private CommType _commType;
		private int _commTimes;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Largest frame the terminal accepts, taken from its answer to the poll;
		/// TransmitSendFileBlock sizes outgoing file blocks from it.
		/// </summary>
		private int _maxFrameSize;
		/// <summary>
		/// Major and minor protocol version from the terminal's answer to the poll; used to allow
		/// or refuse the delete and variable actions and shown in the version status.
		/// </summary>
		private byte[] _terminalProtocolVersion = new byte[2];
		/// <summary>
		/// Abort signal: StartProtocol resets it, StopProtocol sets it, and the worker tests it
		/// with zero-time waits or uses it as a retry pause that ends early.
		/// </summary>
		private ManualResetEvent _manualResetEvt = new ManualResetEvent(false);
		/// <summary>
		/// Checksum helper applied to the first n bytes of a frame; the 16-bit result travels high
		/// byte first in the frame's last two bytes.
		/// </summary>
		private CRC16 crc16 = new CRC16();
		#endregion

		#region Constants
		/// <summary>
		/// Upper bound on any frame length and the size of all three buffers; a length field or
		/// announced frame size above it is rejected.
		/// </summary>
		const int MAX_FRAME_SIZE = 16384;

		/// <summary>
		/// Frames sent by the PC begin with FRAME_START_PC and answers with FRAME_START_TERMINAL;
		/// the receiver discards bytes until it sees the latter.
		/// </summary>
		const int FRAME_START_PC = 0x50;
		const int FRAME_START_TERMINAL = 0x54;
		/// <summary>
		/// Frame layout: start byte, two-byte big-endian total length that includes the CRC, then a
		/// three-byte session ID at positions 3 to 5.
		/// </summary>
		const int POS_FRAME_LENGTH_1 = 1;
		const int POS_FRAME_LENGTH_2 = 2;
		const int POS_FRAME_START_SSID = 3;

		/// <summary>
		/// Then command at 6, error/success byte at 7, block number at 8 and data from 9, followed
		/// by a two-byte CRC.
		/// </summary>
		const int POS_FRAME_COMMAND = 6;
		const int POS_FRAME_ERR_SUC = 7;
		const int POS_FRAME_BLOCK_NR = 8;
		const int POS_FRAME_START_DATA = 9;

		/// <summary>
		/// Command codes. Multi-step operations use a start command, a per-item command, then END
		/// and FINISH; every answer must carry the same command code as its request.
		/// </summary>
		const int CMD_END_OF_SESSION = 0x00;
		const int CMD_GET_TIME_DATE = 0x01;
		const int CMD_SET_TIME_DATE = 0x02;
		const int CMD_GET_OS_VERSION = 0x03;
		const int CMD_GET_APP_VERSION = 0x04;
		const int CMD_RECEIVE_FILE = 0x10;
		const int CMD_RECEIVE_FILE_BLOCK = 0x11;
		const int CMD_RECEIVE_FILE_END = 0x12;
		const int CMD_RECEIVE_FILE_FINISH = 0x13;
		const int CMD_SEND_FILE = 0x20;
		const int CMD_SEND_FILE_BLOCK = 0x21;
		const int CMD_SEND_FILE_END = 0x22;
		const int CMD_SEND_FILE_FINISH = 0x23;
		const int CMD_LIST_FILES = 0x30;
		const int CMD_LIST_FILES_X = 0x31;
		const int CMD_LIST_FILES_END = 0x32;
		const int CMD_LIST_FILES_FINISH = 0x33;
		const int CMD_DELETE_FILES = 0x40;
		const int CMD_DELETE_FILES_X = 0x41;
		const int CMD_DELETE_FILES_END = 0x42;
		const int CMD_DELETE_FILES_FINISH = 0x43;
		const int CMD_SET_VARIABLE = 0x50;
		const int CMD_GET_VARIABLES = 0x51;
		const int CMD_GET_VARIABLES_X = 0x52;
		const int CMD_GET_VARIABLE_END = 0x53;
		const int CMD_GET_VARIABLE_FINISH = 0x54;

		/// <summary>
		/// Command carried by the terminal's answer to a poll, whose data holds the frame size
		/// limit and protocol version.
		/// </summary>
		const int CMD_RCV_SESSION_ID = 0xFE;

		const int PROTOCOL_VERSION_MAJOR = 0;
		const int PROTOCOL_VERSION_MINOR = 1;

		/// <summary>
		/// Each exchange is tried up to PROTOCOL_RETRIES times with PROTOCOL_RETRY_TIMEOUT ms
		/// between tries, and PROTOCOL_TIMEOUT ms is allowed for the first byte of each answer.
		/// </summary>
		const int PROTOCOL_RETRIES = 3;
		const int PROTOCOL_RETRY_TIMEOUT = 1000;
		const int PROTOCOL_TIMEOUT = 3000;

		/// <summary>
		/// READ_TIMEOUT in ms applies to every byte of an answer after its first; the first byte of
		/// a poll answer gets POLL_READ_TIMEOUT.
		/// </summary>
		const int READ_TIMEOUT = 1000;
		const int POLL_READ_TIMEOUT = 5000;
		/// <summary>
		/// Bytes in a frame besides its data, 9 header bytes plus 2 CRC bytes, so data length is
		/// frame length minus 11.
		/// </summary>
		const int FRAME_OVERHEAD = 11;
		#endregion

		#region Constructors
		/// <summary>
		/// Creates the port object and an empty action list; the port stays closed until
		/// StartProtocol.
		/// </summary>
		public OseComm() : base() {
			InitializeComponent();
			port = new SerialPortIrDA();
			_optionsList = new List<CommOptionsObj>();
		}
		/// <summary>
		/// Registers with the container first, so disposing the container also disposes this
		/// component.
		/// </summary>
		public OseComm(IContainer container) {
			container.Add(this);
			InitializeComponent();
			port = new SerialPortIrDA();
			_optionsList = new List<CommOptionsObj>();
		}
		/// <summary>
		/// Explicit interface implementation: stops the thread and closes the port before the
		/// component's own disposal; it runs only when Dispose is called through IDisposable.
		/// </summary>
		void IDisposable.Dispose() {
			StopProtocol();
			base.Dispose();
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Configures the serial port where the terminal (compare or IDCheck) is connected to.
		/// </summary>
		[DefaultValue(1)]
		[System.ComponentModel.Description("Serial port where the Mivanix terminal is connected to.")]
		public int COMport {
			// Values outside 1..999 throw ArgumentOutOfRangeException; a new value takes effect at
			// the next StartProtocol.
			set {
				if ((value < 1) || (value > 999))
				throw new
					ArgumentOutOfRangeException("COMport");
				comPort= value;
			}
			get {
				return comPort;
			}
		}

		/// <summary>
		/// Supported baudrates of the serial port.
		/// </summary>
		public enum Baud {
			CBR_115200 = 115200,
			CBR_57600 = 57600,
			CBR_38400 = 38400,
			CBR_19200 = 19200,
			CBR_9600 = 9600,
			CBR_4800 = 4800,
			CBR_2400 = 2400
		};

		/// <summary>
		/// Configures the baudrate of the serial port.
		/// </summary>
		[DefaultValue(Baud.CBR_115200)]
		[System.ComponentModel.Description("Supported baudrates for the OseComm protocol.")]
		public Baud Baudrate {
			// The member's numeric value is cast to int and used as the port's bit rate at the
			// next StartProtocol, so each member's value must be the rate itself.
			set {
				baudrate = value;
			}

			get {
				return baudrate;
			}
		}

		/// <summary>
		/// IrDA adapter type.
		/// </summary>
		public enum IrdaDevice {
			IRDA_NONE = 0,
			IRDA_LITELINK = 1,
			IRDA_TEKRAM = 2,
			IRDA_ACTISYS = 3,
			IRDA_IRU1300 = 4
		};

		/// <summary>
		/// Configures the IrDA adapter connected to the serial port.
		/// </summary>
		[DefaultValue(IrdaDevice.IRDA_LITELINK)]
		[System.ComponentModel.Description("Supported IrDA devices by the OseComm protocol.")]
		public IrdaDevice IrdaAdapter {
			// Passed unchanged to the port's IrDADevice property at the next StartProtocol.
			set {
				irda = value;
			}
			get {
				return irda;
			}
		}

		/// <summary>
		/// True only while a protocol thread exists and is alive and the port is open. A thread
		/// that has returned on its own, after a reached stop count or a fatal port error, makes
		/// this false even though the port may still be open.
		/// </summary>
		public bool IsProtocolRunning {
			get {
				if(OseCommProtocolThread == null)
					return false;

				if(port == null)
					return false;

				if(OseCommProtocolThread.IsAlive == false)
					return false;

				return port.IsOpen;
			}
		}
		#endregion

		#region Events
		// Raised after a connection to a terminal is established
		/// <preliminary/>
		/// <summary>
		/// Event is raised when a connection to a Terminal is established.
		/// </summary> 
		public event ConnectedEventHandler Connected;
		// Raised to announce the file transfer progress
		/// <preliminary/>
		/// <summary>
		/// Event is raised to announce the file transfer progress.
		/// </summary> 
		public event ProgressEventHandler Progress;
		// Raised to announce the status information
		/// <preliminary/>
		/// <summary>
		/// Event is raised to announce the status information.
		/// </summary> 
		public event StatusInformationEventHandler StatusInformation;
		#endregion

		#region Event Handling
		/// <summary>
		/// The three raisers share one pattern: copy the delegate so a concurrent unsubscribe can't
		/// null it between test and call, and when its target is an ISynchronizeInvoke that needs
		/// marshalling, post the call with BeginInvoke so the protocol thread does not wait for the
		/// handler.
		/// </summary>
		private void OnConnected(int terminalID) {
			ConnectedEventHandler handler = Connected;
			if(handler != null) {
				ISynchronizeInvoke syncer = handler.Target as
				ISynchronizeInvoke;
				if(syncer != null && syncer.InvokeRequired) {
					syncer.BeginInvoke(handler, new object[]{this, new ConnectedEventArgs(terminalID)});
					return;
				}
				handler(this, new ConnectedEventArgs(terminalID));
			}
		}

		/// <summary>
		/// progress is the percentage from CommunicationProgress during a transfer, and 0 after
		/// each transfer ends or fails.
		/// </summary>
		private void OnProgress(short progress) {
			ProgressEventHandler handler = Progress;
			if(handler != null) {
				ISynchronizeInvoke syncer = handler.Target as
				ISynchronizeInvoke;
				if(syncer != null && syncer.InvokeRequired) {
					syncer.BeginInvoke(handler, new object[]{this, new ProgressEventArgs(progress)});
					return;
				}
				handler(this, new ProgressEventArgs(progress));
			}
		}

		/// <summary>
		/// param1 and param2 carry the values that belong to the code, for example the terminal
		/// file and the PC path for STAT_RECEIVE_FILE_OK, or a file name for an error; unused ones
		/// are empty strings.
		/// </summary>
		private void OnStatusInformation(StatusErrorCodes errorStatus, String param1, String param2) {
			StatusInformationEventHandler handler = StatusInformation;
			if(handler != null) {
				ISynchronizeInvoke syncer = handler.Target as
				ISynchronizeInvoke;
				if(syncer != null && syncer.InvokeRequired) {
					syncer.BeginInvoke(handler, new object[]{this, new StatusInformationEventArgs(errorStatus, param1, param2)});
					return;
				}
				handler(this, new StatusInformationEventArgs(errorStatus, param1, param2));
			}
		}		
		#endregion

		#region Public Methods
		/// <summary>
		/// Starts the OseComm protocol.
		/// </summary>
		/// /// <param name="commType">Communication type (continuous, max ... attempts).</param>
		/// /// <param name="times">Number of successful sessions or unanswered polls after which the protocol stops.</param>
		/// <returns>Returns true if OseComm protocal was starting. False otherwise.  </returns>
		public bool StartProtocol(OseComm.CommType commType, int times) {
			// something wrong here?
			if(port == null) {
				// No port object means nothing can be started; a thread that is still running is
				// left alone and also gives false.
				return false;
			}
			// Are we already connected?
			if(IsProtocolRunning) {
				return false;
			}
			// Welp, time to open the port and start up the protocol thread...
			try {
				// The protocol may have ended on its own and left the port open
				if(port.IsOpen)
					port.Close();
				// Port settings are applied while the port is closed: COMport 3 with
				// Baud.CBR_57600 opens "COM3" at 57600 bits per second, no parity, one stop bit,
				// with DTR and RTS raised.
				port.PortName = "COM" + COMport;
				port.BaudRate = (int)baudrate;
				port.Parity = Parity.None;
				port.StopBits = StopBits.One;
				port.DiscardNull = false;
				port.ReadTimeout = READ_TIMEOUT;
				port.DtrEnable = true;
				port.RtsEnable = true;
				port.IrDADevice = irda;

				System.Diagnostics.Trace.WriteLine(string.Format("ReadBuffer size = {0}", port.ReadBufferSize));
				System.Diagnostics.Trace.WriteLine(string.Format("WriteBuffer size = {0}", port.WriteBufferSize));
				port.Open();

				// The worker gets this instance as its argument but works on the fields directly.
				OseCommProtocolThread = new Thread(new ParameterizedThreadStart(OseCommProtocolThreadWorker));
				OseCommProtocolThread.Priority = ThreadPriority.Normal;
				OseCommProtocolThread.Name = "OseCommProtocol Thread";
				// The event must be cleared before the thread starts, or a signal left by an
				// earlier StopProtocol would end the new thread at its first abort test; the stop
				// rule fields are also set before Start so the thread never reads old values.
				_manualResetEvt.Reset();
				_commType = commType;
				_commTimes = times;
				OseCommProtocolThread.Start(this);
				// Waits in 100 ms steps until the thread has started, so a true result means the
				// thread was running at least once.
				while (OseCommProtocolThread.IsAlive == false) {
					Thread.Sleep(100);
				}
			}
			catch(Exception e) {
				// Any failure while configuring, opening or starting is reported as
				// ERR_COMPORT_ERROR and gives false.
				OnStatusInformation(StatusErrorCodes.ERR_COMPORT_ERROR, "", "");
				System.Diagnostics.Trace.WriteLine("StartProtocol: " + e.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Stops the OseComm protocol.
		/// </summary>
		public void StopProtocol() {
			// Signalling and waiting happen only when a thread was ever created; closing the port
			// happens in every case.
			if(OseCommProtocolThread !=	null) {
				// Terminate the thread
				_manualResetEvt.Set();
				// And be sure that no transmit is active by Discarding port buffers...
				if(port != null && port.IsOpen) {
					try {
						port.DiscardInBuffer();
						port.DiscardOutBuffer();
					}
					catch(Exception e) {
						OnStatusInformation(StatusErrorCodes.ERR_COMPORT_ERROR, "", "");
						System.Diagnostics.Trace.WriteLine("StopProtocol: " + e.Message);
					}
				}
				// Waits at most 30 × 100 ms, about 3 seconds, for the worker to see the signal and
				// return; after that the port is closed whether or not the thread has ended.
				int cnt = 0;
				while (cnt < 30) {
					if (OseCommProtocolThread.IsAlive != true)
						break;
					Thread.Sleep(100);
					cnt++;
				}
			}
			try {
				if(port != null)
					port.Close();
			}
			catch(Exception e) {
				OnStatusInformation(StatusErrorCodes.ERR_COMPORT_ERROR, "", "");
				System.Diagnostics.Trace.WriteLine("StopProtocol: " + e.Message);
			}
		}

		/// <summary>
		/// Clears the OseComm tasklist, so all actions are removed.
		/// </summary>
		public void ClearProtocolTaskList() {
			// Clearing while a session runs makes the worker see a count of 0 at its next fetch,
			// reset its index and end that session.
			lock(_optionsList) {
				_optionsList.Clear();
			}
		}

		/// <summary>
		/// Adds an get terminal time+date action to the tasklist.
		/// </summary>
		/// <param name="timeDateFmt">Time and date reception format.</param>
		/// <returns>Returns true if the action was successfully added, false otherwise.</returns>
		public bool AddGetTerminalTimeDate(OseComm.TimeDateFmt timeDateFmt) {
			// The Add methods share one shape: append under the list lock and return false if the
			// CommOptionsObj constructor throws CommOptionsException. Actions run in the order
			// added, once per session, and stay in the list for later sessions until cleared.
			bool result = true;
			lock(_optionsList) {
				try {
					_optionsList.Add(new CommOptionsObj(timeDateFmt));
				}
				catch(CommOptionsException) {
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Adds an set terminal time+date action to the tasklist.
		/// </summary>
		/// <param name="dateTime">Sets new time and date in the terminal.</param>
		/// <returns>Returns true if the action was successfully added, false otherwise.</returns>
		public bool AddSetTerminalTimeDate(System.DateTime dateTime) {
			bool result = true;
			lock(_optionsList) {
				try {
					// Each part is narrowed to short for the options object; TransmitSetTimeDate
					// later sends hour to month as one byte each and the year as two bytes.
					_optionsList.Add(new CommOptionsObj(
						(short) dateTime.Hour,
						(short) dateTime.Minute,
						(short) dateTime.Second,
						(short) dateTime.Day,
						(short) dateTime.Month,
						(short) dateTime.Year
						)
					);
				}
				catch(CommOptionsException) {
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Adds an set local time+date to terminal action to the tasklist.
		/// </summary>
		public void AddSetLocalTimeDate() {
			lock(_optionsList) {
				try {
					// The local clock is read when the action runs, not when it is queued, so
					// every session sends the time of that session; a constructor failure is
					// ignored here without any result.
					_optionsList.Add(new CommOptionsObj(CommOptionsObj.enumCommOptions.coSetLocalTimeDate));
				}
				catch(CommOptionsException) {
				}
			}
		}
		
		/// <summary>
		/// This function adds the action which will transfer a file from a terminal to the PC.
		/// </summary>
		/// /// <param name="pcFile">Destination path and filename on the PC.</param>
		/// /// <param name="downType">Name conflict resolution: Append, Overwrite, Extension or Name change.</param>
		/// /// <param name="terminalFile">Source path and filename of the terminal.</param>
		/// /// <param name="terminalDrive">Source drive on the terminal (ignored if not supported).</param>
		/// /// <param name="continueOnNotAvailable">If set to true, transfer continues if source file is not available on the terminal.</param>
		/// <returns>Returns true if the action was successfully added, false otherwise.</returns>
		public bool AddReceiveFileFromTerminal(string pcFile, DownType downType, string terminalFile, short terminalDrive, bool continueOnNotAvailable) {
			bool result = true;
			lock(_optionsList) {
				try {
					// pcFile and downType later decide where and how the received bytes are
					// written, see StoreDataInFile; continueOnNotAvailable lets a file missing on
					// the terminal be skipped instead of ending the session.
					_optionsList.Add(new CommOptionsObj(pcFile, downType, terminalFile, terminalDrive, continueOnNotAvailable));
				}
				catch(CommOptionsException) {
					result = false;
				}
			}
			return result;
		}
		
		/// <summary>
		/// Transfers a file from the PC to the terminal.
		/// </summary>
		/// /// <param name="pcFile">Source path and filename on the PC.</param>
		/// /// <param name="terminalFile">Destination path and filename of the terminal.</param>
		/// /// <param name="terminalDrive">Destination drive on the terminal (ignored if not supported).</param>
		/// /// <param name="contOnNotAvail">If set to true, transfer continues if source file is not available on the PC.</param>
		/// <returns>Returns true if the action was successfully added, false otherwise.</returns>
		public bool AddTransmitFileToTerminal(string pcFile, string terminalFile, short terminalDrive, bool contOnNotAvail) {
			bool result = true;
			lock(_optionsList) {
				try {
					// contOnNotAvail lets a missing PC file be skipped instead of ending the
					// session.
					_optionsList.Add(new CommOptionsObj(pcFile, terminalFile, terminalDrive, contOnNotAvail));
				}
				catch(CommOptionsException) {
					result = false;
				}
			}
			return result;
		}
		
		/// <summary>
		/// This function adds the get terminal os version string action to the tasklist. Will be reported with StatusInformation.
		/// </summary>
		public void AddGetTerminalOSVersion() {
			lock(_optionsList) {
				try {
					_optionsList.Add(new CommOptionsObj(CommOptionsObj.enumCommOptions.coGetOsVersion));
				}
				catch(CommOptionsException) {
				}
			}
		}
		
		/// <summary>
		/// This function adds the get terminal application version string action to the tasklist. Will be reported with StatusInformation.
		/// </summary>
		public void AddGetTerminalApplicationVersion() {
			lock(_optionsList) {
				try {
					_optionsList.Add(new CommOptionsObj(CommOptionsObj.enumCommOptions.coGetApplicationVersion));
				}
				catch(CommOptionsException) {
				}
			}
		}
		
		/// <summary>
		/// This function adds the get file listing from the terminal file system action to the tasklist. Will be reported with StatusInformation.
		/// </summary>
		/// /// <param name="queryFile">Path to query, "" for root and supports 8.3 wildcards.</param>
		/// /// <param name="terminalDrive">Drive on the terminal (ignored if not supported).</param>
		/// <returns>Returns true if the action was successfully added, false otherwise.</returns>
		public bool AddGetTerminalFileList(string queryFile, short terminalDrive) {
			bool result = true;
			lock(_optionsList) {
				try {
					// File listing and deletion share one constructor form, a pattern plus drive;
					// the worker sends the pattern in a 14-byte field whose last byte is the
					// drive.
					_optionsList.Add(new CommOptionsObj(CommOptionsObj.enumCommOptions.coGetFileListing, queryFile, terminalDrive));
				}
				catch(CommOptionsException) {
					result = false;
				}
			}
			return result;
		}
		
		/// <summary>
		/// This function adds the delete files from the terminal file system action to the tasklist. Will be reported with StatusInformation.
		/// </summary>
		/// /// <param name="deleteFile">Path of file to delete, supports 8.3 wildcards.</param>
		/// /// <param name="terminalDrive">Terminal drive (ignored if not supported).</param>
		/// <returns>Returns true if the action was successfully added, false otherwise.</returns>
		public bool AddDeleteTerminalFiles(string deleteFile, short terminalDrive) {
			bool result = true;
			lock(_optionsList) {
				try {
					_optionsList.Add(new CommOptionsObj(CommOptionsObj.enumCommOptions.coDeleteFile, deleteFile, terminalDrive));
				}
				catch(CommOptionsException) {
					result = false;
				}
			}
			return result;
		}
		
		/// <summary>
		/// This function adds a set variable command action to the tasklist.
		/// </summary>
		/// /// <param name="variableKey">Key of the variable. Max length 256.</param>
		/// /// <param name="variableValue">Value of the variable. Max length 16384 - 258 = 16126.</param>
		/// <returns>Returns true if the action was successfully added, false otherwise.  </returns>
		public bool AddSetVariable(string variableKey, string variableValue) {
			bool result = true;
			lock(_optionsList) {
				try {
					// The terminal receives key and value as two NUL-terminated strings in one
					// frame's data area, so together they must fit in a single frame.
					_optionsList.Add(new CommOptionsObj(variableKey, variableValue));
				}
				catch(CommOptionsException) {
					result = false;
				}
			}
			return result;
		}
		
		/// <summary>
		/// This function adds a get variable command action to the tasklist.
		/// </summary>
		/// /// <param name="variableKey">Key of the variable to query, supports 8.3 wildcards.</param>
		/// /// <param name="includeTerminalID">Terminal also answers with terminal ID.</param>
		/// /// <param name="variableDataFormat">Format of the collected variables.</param>
		/// <returns>Returns true if the action was successfully added, false otherwise.  </returns>
		public bool AddGetVariables(string variableKey, bool includeTerminalID, VariableDataFormat variableDataFormat) {
			bool result = true;
			lock(_optionsList) {
				try {
					// variableDataFormat decides how the final STAT_GET_VARIABLES_COMPL text is
					// built, key=value lines or a JSON object.
					_optionsList.Add(new CommOptionsObj(variableKey, includeTerminalID, variableDataFormat));
				}
				catch(CommOptionsException) {
					result = false;
				}
			}
			return result;
		}
		#endregion

		#region Service Methods
		/// <summary>
		/// Disposes the designer container when one exists; this override does not stop the
		/// protocol, which only the explicit IDisposable.Dispose does.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}		
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
		}

		/// <summary>
		/// Encodes with StreamWriter's default encoding, UTF-8 without a byte-order mark, and
		/// returns the bytes with no terminator; callers place the NUL themselves at the string's
		/// character count.
		/// </summary>
		static byte[] ConvertStringToBytes(string input) {
			MemoryStream ms = new System.IO.MemoryStream();
			using (StreamWriter sw = new StreamWriter(ms)) {
				sw.Write(input);
				sw.Flush();
			}
			// MemoryStream.ToArray still works after the writer has closed the stream.
			return ms.ToArray();
		}

		/// <summary>
		/// Decodes a whole buffer and returns its first non-empty NUL-separated piece: "A.TXT"
		/// followed by a NUL and older bytes gives "A.TXT", and leading NULs are skipped.
		/// </summary>
		static string ConvertBytesToString(byte[] bytes) {
			string sFile = String.Empty;
			System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes);
			ms.Position = 0;
			using (StreamReader sr = new StreamReader(ms)) {
				sFile = sr.ReadToEnd();
				// Break a string into substrings in an array at specified characters
				char[] MyChar = {'\0'};
				string[] subs = sFile.Split(MyChar, StringSplitOptions.RemoveEmptyEntries);
				if(subs.Count() != 0)
					sFile = subs[0];
				else
					sFile = String.Empty;
			}
			return sFile;
		}

		/// <summary>
		/// Escapes only backslash and double quote, backslash first so the backslashes added for
		/// quotes are not doubled again: a"b\c becomes a\"b\\c.
		/// </summary>
		static string EscapeJson(string input) {
			return input.Replace("\\", "\\\\").Replace("\"", "\\\"");
		}
		#endregion

		#region OseCommProtocol 
		/// <summary>
		/// Protocol thread body. Each pass of the outer loop is one poll and, on contact, one
		/// session that runs the queued actions; it returns on abort, a fatal port error or a
		/// reached stop count. A negative value from PollForTerminal is a StatusErrorCodes value,
		/// any other is a session ID.
		/// </summary>
		private void OseCommProtocolThreadWorker(Object sender) {
			int sessionID;
			StatusErrorCodes err;
			int optCount;
			int optTotal = 0;

			CommOptionsObj options = null;

			// setup run-while tables for success/fail counting
			int successTimes = 0;
			// conTimes counts failed polls in a row for CommNoAnswer; successTimes counts sessions
			// that finished every action for CommSuccess.
			int conTimes = 0;

			while(true) {
				/*
				 * -- POLL --
				 */
				sessionID = PollForTerminal();
				// Only user abort and port errors end the thread; any other poll failure, such as
				// no answer or a bad CRC, flushes the port and polls again.
				if(sessionID < (int)StatusErrorCodes.COMM_OK) {
					// Some errors are fatal..
					if(sessionID == (int)StatusErrorCodes.ERR_USER_ABORT ||
						sessionID == (int)StatusErrorCodes.ERR_COMPORT_ERROR) {
						if(sessionID == (int)StatusErrorCodes.ERR_COMPORT_ERROR)
							OnStatusInformation(StatusErrorCodes.ERR_COMPORT_ERROR, "", "");
						return;
					}
					try {
						// Flush comport buffers
						port.DiscardInBuffer();
						port.DiscardOutBuffer();
					}
					catch(Exception e) {
						System.Diagnostics.Trace.WriteLine("DiscardInBuffer: " + e.Message);
						OnStatusInformation(StatusErrorCodes.ERR_COMPORT_ERROR, "", "");
						return;
					}
						
					// Handle nonanswering terminal
					if(_commType == CommType.CommNoAnswer) {
						// If we reach max times, exit..
						if(++conTimes >= _commTimes) {
							System.Diagnostics.Trace.WriteLine("No answer abort for {0} times", conTimes.ToString());
							OnStatusInformation(StatusErrorCodes.STAT_ABORT_X_NO_ANSWER, "" + conTimes, "");
							return;
						}
					}
					// Polls again at once, so the poll's own answer timeout mostly sets the pace.
					// With CommNoAnswer and _commTimes 3, three failed polls in a row end the
					// thread, and a successful poll in between resets the count.
					continue;
				}

				// We have contact..
				if(_commType == CommType.CommNoAnswer)
					conTimes = 0;

				// Connected gets the session ID; the version text is major, a dot and a two-digit
				// minor, so bytes 1 and 2 give "1.02".
				OnConnected(sessionID);
				String verStr = string.Format("{0:D}.{1:D2}", _terminalProtocolVersion[0], _terminalProtocolVersion[1]);
				OnStatusInformation(StatusErrorCodes.STAT_OSECOMM_VERSION, verStr, "");

				/*
				 * -- We are in synch for terminalID. Now run through all the actions in tasklist
				 * --
				 */

				// Default return value..
				err = StatusErrorCodes.COMM_OK;

                // Go execute the tasklist, until all jobs are done
                optCount = 0;
				// The list is read by index under the lock on every pass, so actions added during
				// a session also run in it. If the list was cleared, the index resets to 0, the
				// count check ends the loop and the session closes normally.
				while(true) {
					// Should we abort?
					if(_manualResetEvt.WaitOne(0, false) == true) {
						System.Diagnostics.Trace.WriteLine("USER abort protocol");
						OnStatusInformation(StatusErrorCodes.ERR_USER_ABORT, "", "");
						return;
					}
					
					// Fetch next options..
					lock(_optionsList) {
						optTotal = _optionsList.Count;
						if(optTotal == 0)
							optCount = 0;
						if(optTotal > optCount)
							options = _optionsList[optCount];
					}

					// Should we exit?
					if(optCount >= optTotal)
						break;

					// info1 carries the PC file name into the error report for file transfers and
					// stays empty for other actions.
					String info1 = "";
					// Execute command
					switch(options.CommOptions) {
						case CommOptionsObj.enumCommOptions.coGetTimeDate:
						{
							System.Diagnostics.Trace.WriteLine("coGetTimeDate ");
							OnStatusInformation(StatusErrorCodes.STAT_GET_TIME_DATE, "", "");
							err = TransmitGetTimeDate(sessionID, options.fmtTimeDate);
						}
						break;
					
						case CommOptionsObj.enumCommOptions.coSetTimeDate:
						{
							System.Diagnostics.Trace.WriteLine("coSetTimeDate ");
							OnStatusInformation(StatusErrorCodes.STAT_SET_TIME_DATE, "", "");
							// The options fields hold the values passed to AddSetTerminalTimeDate.
							err = TransmitSetTimeDate(sessionID, options.Hour, options.Minutes, options.Seconds, options.Day, options.Month, options.Year);
							if(err == StatusErrorCodes.COMM_OK)
								OnStatusInformation(StatusErrorCodes.STAT_SET_TIME_DATE_OK, "", "");
						}
						break;
						
						case CommOptionsObj.enumCommOptions.coSetLocalTimeDate:
						{
							System.Diagnostics.Trace.WriteLine("coSetLocalTimeDate ");
							// Read here, so the terminal gets the clock value at execution time.
							DateTime TimeDate = System.DateTime.Now;
							OnStatusInformation(StatusErrorCodes.STAT_SET_LOCAL_TD, "", "");
							err = TransmitSetTimeDate(sessionID, TimeDate.Hour, TimeDate.Minute, TimeDate.Second, TimeDate.Day, TimeDate.Month, TimeDate.Year);
							if(err == StatusErrorCodes.COMM_OK)
								OnStatusInformation(StatusErrorCodes.STAT_SET_LOCAL_TD_OK, "", "");
						}
						break;
						
						case CommOptionsObj.enumCommOptions.coReceiveFileFromTerminal:
						{
							System.Diagnostics.Trace.WriteLine("coReceiveFileFromTerminal ");
							// A file missing on the terminal with ContinueOnNotAvailable set is
							// reported as STAT_CONT_ON_NOT_AVAIL and turned into success, so the
							// session moves on; any other failure ends it.
							err = ReceiveFileFromTerminal(sessionID, options.PcFile, options.downType, options.TerminalFile, options.TerminalDrive);
							if(err != StatusErrorCodes.COMM_OK) {
								info1 = options.PcFile;
								if(options.ContinueOnNotAvailable && err == StatusErrorCodes.ERR_FILE_UNAVAILABLE) {
									OnStatusInformation(StatusErrorCodes.STAT_CONT_ON_NOT_AVAIL, "", "");
									err = StatusErrorCodes.COMM_OK;
								}
							}
						}
						break;
							
						case CommOptionsObj.enumCommOptions.coTransmitFileToTerminal:
						{
							System.Diagnostics.Trace.WriteLine("coTransmitFileToTerminal ");
							err = TransmitFileToTerminal(sessionID, options.PcFile, options.TerminalFile, options.TerminalDrive);
							if(err != StatusErrorCodes.COMM_OK) {
								info1 = options.PcFile;
								// Same rule for transfers to the terminal, but keyed on the PC
								// file being missing.
								if(options.ContinueOnNotAvailable && err == StatusErrorCodes.ERR_PC_FILE_UNAVAILABLE) {
									OnStatusInformation(StatusErrorCodes.STAT_CONT_ON_NOT_AVAIL, "", "");
									err = StatusErrorCodes.COMM_OK;
								}
							}
						}
						break;

						case CommOptionsObj.enumCommOptions.coGetOsVersion:
						{
							System.Diagnostics.Trace.WriteLine("coGetOsVersion ");
							OnStatusInformation(StatusErrorCodes.STAT_GET_OS_VERSION, "", "");
							err = TransmitGetOsVersion(sessionID);
						}
						break;
				
						case CommOptionsObj.enumCommOptions.coGetApplicationVersion:
						{
							System.Diagnostics.Trace.WriteLine("coGetApplicationVersion ");
							OnStatusInformation(StatusErrorCodes.STAT_GET_APP_VERSION, "", "");
							err = TransmitGetApplicationVersion(sessionID);
						}
						break;
						
						case CommOptionsObj.enumCommOptions.coGetFileListing:
						{
							System.Diagnostics.Trace.WriteLine(string.Format("coGetFileListing - DRIVE = {0}", options.TerminalDrive));
							err = TransmitListFiles(sessionID, options.TerminalFile, options.TerminalDrive);
						}
						break;
						
						case CommOptionsObj.enumCommOptions.coDeleteFile:
						{
							System.Diagnostics.Trace.WriteLine(string.Format("coDeleteFile - DRIVE = {0}", options.TerminalDrive));
							// Delete needs terminal protocol 1.01 or later: (1,1) and (2,0) pass,
							// (1,0) and (0,9) do not. When refused, err keeps its value, which is
							// COMM_OK since any earlier error would have ended the loop, so only
							// ERR_NOT_SUPPORTED is reported and the session goes on.
							if((_terminalProtocolVersion[0] > 1) ||
								((_terminalProtocolVersion[0] == 1) && (_terminalProtocolVersion[1] >= 1)))
								err = TransmitDeleteFiles(sessionID, options.TerminalFile, options.TerminalDrive);
							else
								OnStatusInformation(StatusErrorCodes.ERR_NOT_SUPPORTED, "1.01", "");
						}
						break;

						case CommOptionsObj.enumCommOptions.coSetVariable:
						{
							System.Diagnostics.Trace.WriteLine(string.Format("coSetVariable - {0} = {1}", options.VariableKey, options.VariableValue));
							// Variable actions need protocol 1.02 or later, tested the same way; a
							// refusal likewise reports ERR_NOT_SUPPORTED and continues.
							if((_terminalProtocolVersion[0] > 1) ||
								((_terminalProtocolVersion[0] == 1) && (_terminalProtocolVersion[1] >= 2))) {
								err = TransmitSetVariable(sessionID, options.VariableKey, options.VariableValue);
							}
							else
								OnStatusInformation(StatusErrorCodes.ERR_NOT_SUPPORTED, "1.02", "");
						}
						break;

						case CommOptionsObj.enumCommOptions.coGetVariables:
						{
							System.Diagnostics.Trace.WriteLine(string.Format("coGetVariables - {0}", options.VariableKey));
							if((_terminalProtocolVersion[0] > 1) ||
								((_terminalProtocolVersion[0] == 1) && (_terminalProtocolVersion[1] >= 2))) {
								err = TransmitGetVariables(sessionID, options.VariableKey, options.IncludeTerminalID, options.VariableDataFormat);
							}
							else
								OnStatusInformation(StatusErrorCodes.ERR_NOT_SUPPORTED, "1.02", "");
						}
						break;

					} // switch
					
					// Should we abort hard?
					if(_manualResetEvt.WaitOne(0, false) == true) {
						System.Diagnostics.Trace.WriteLine("USER abort protocol");
						return;
					}
					
					// Any error in execution?
					if(err != StatusErrorCodes.COMM_OK) {
						OnStatusInformation(err, info1, "");
						break;
					}
					
					// Next task..
					optCount++;
				}// while

                // All ok, just end session?
                if(optCount == optTotal) {
                    // Reached only when every action ran, or the list was emptied; after an error
                    // the terminal gets no end-of-session frame and the next poll starts over.
                    TransmitEndOfSession(sessionID);
                    OnStatusInformation(StatusErrorCodes.STAT_SESSION_COMPLETE, "", "");
                }

				// Check stop conditions
				if(_commType == CommType.CommSuccess && optCount == optTotal) {
					if(++successTimes >= _commTimes) {
						OnStatusInformation(StatusErrorCodes.STAT_ABORT_X_SUCCES, "" + successTimes, "");
						return;
					}
				}

				// A signal seen here leaves the loop and returns; otherwise CommContinuous polls
				// again without end.
				if(_manualResetEvt.WaitOne(0, false) == true)
					break;
			}// while(1)

			System.Diagnostics.Trace.WriteLine("USER abort protocol");

			return;
		}

		/// <summary>
		/// Returns true and reports ERR_USER_ABORT if the abort signal is set within timeout ms.
		/// With 0 it is a non-blocking test; with PROTOCOL_RETRY_TIMEOUT it is the pause between
		/// retries, which ends early on abort.
		/// </summary>
		private bool StopOseCommProtocol(int timeout) {
            // Wait at most timeout milliseconds for the abort signal
            if (_manualResetEvt.WaitOne(timeout) == true) {
				OnStatusInformation(StatusErrorCodes.ERR_USER_ABORT, "", "");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sends the fixed poll frame and returns either the session ID from the terminal's answer
		/// or a negative StatusErrorCodes value.
		/// </summary>
		private int PollForTerminal() {
			int	index = 0;
			try {
				// Bytes left from an earlier exchange are dropped so the search for the answer's
				// start byte begins clean.
				port.DiscardInBuffer();
				port.DiscardOutBuffer();
			}
			catch(Exception e) {
				System.Diagnostics.Trace.WriteLine("PollForTerminal: " + e.Message);
				return (int)StatusErrorCodes.ERR_COMPORT_ERROR;
			}
			// Fixed six-byte frame: start byte, length 0x0006 that matches the six bytes sent, one
			// more fixed byte, then the CRC of those four bytes.
			_txBuffer[index++] = FRAME_START_PC;
			_txBuffer[index++] = 0x00;
			_txBuffer[index++] = 0x06;
			_txBuffer[index++] = 0x05;
			ushort crc16 = this.crc16.CalcCrc16(_txBuffer, index);
			_txBuffer[index++] = (byte) ((crc16 & 0xFF00) >> 8);
			_txBuffer[index++] = (byte) (crc16 & 0x00FF);
			try {
				port.Write(_txBuffer, 0, index);
			}
			catch(UnauthorizedAccessException) {
				// Denied access gets its own code; it is not one of the codes the worker stops on,
				// so polling goes on.
				return (int)StatusErrorCodes.ERR_CANNOT_OPEN_PORT;
			}
			catch(Exception) {
				System.Diagnostics.Trace.WriteLine("--> Poll for Terminal");
				OnStatusInformation(StatusErrorCodes.ERR_SENDING_FRAME, "", "");
				return (int)StatusErrorCodes.ERR_SENDING_FRAME;
			}
			return ReceiveSessionID();
		}
		
		/// <summary>
		/// sessionID starts at -1 so ReceiveSessionFrame adopts whatever ID the answer carries; the
		/// first byte may take up to POLL_READ_TIMEOUT.
		/// </summary>
		private int ReceiveSessionID() {
            StatusErrorCodes status;

            int sessionID = -1;
			int frameLength = 0;
			int rcvError = 0;
			int blockNr = 0;
            System.Diagnostics.Trace.WriteLine("ReceiveSessionID() ");
            status = ReceiveSessionFrame(ref sessionID, CMD_RCV_SESSION_ID, ref rcvError, ref blockNr, ref frameLength, POLL_READ_TIMEOUT);
            if(status != StatusErrorCodes.COMM_OK)
                return (int)status;

			// Buffer size and protocol versions
			_maxFrameSize = _rxBuffer[POS_FRAME_START_DATA + 0];
			_maxFrameSize = _maxFrameSize << 8;
			_maxFrameSize |= _rxBuffer[POS_FRAME_START_DATA + 1];
			if(_maxFrameSize > MAX_FRAME_SIZE) {
				System.Diagnostics.Trace.WriteLine("MAX frame error");
				OnStatusInformation(StatusErrorCodes.ERR_MAX_FRAME, "", "");
				return (int)StatusErrorCodes.ERR_MAX_FRAME;
			}
			// Data bytes 2 and 3 are the major and minor protocol version, kept until the next
			// poll replaces them.
			_terminalProtocolVersion[0] = _rxBuffer[POS_FRAME_START_DATA + 2];
			_terminalProtocolVersion[1] = _rxBuffer[POS_FRAME_START_DATA + 3];
			return sessionID;
		}
		
		/// <summary>
		/// Reads one terminal frame and checks, in order, start byte, length bound, CRC, session ID
		/// and command. On success rcvError holds the negated error byte, blockNr the block byte
		/// and frameLength the total length, and the data stays in _rxBuffer from
		/// POS_FRAME_START_DATA.
		/// </summary>
		private StatusErrorCodes ReceiveSessionFrame(ref int sessionID, int command, ref int rcvError, ref int blockNr, ref int frameLength, int timeout) {
			int temp;
			int p = 0;

			// Setting parameter..
			try {
				// timeout applies only to the first byte; every later byte uses READ_TIMEOUT.
				port.ReadTimeout = timeout;
			}
			catch {
				return StatusErrorCodes.ERR_COMPORT_ERROR;
			}

			// First char if any..
			do {
				try {
					// A read timeout throws from SerialPort.ReadByte and is reported as no answer,
					// or as user abort if the signal is set.
					temp = port.ReadByte();
				}
				catch(Exception e) {
					System.Diagnostics.Trace.WriteLine("ReceiveSessionFrame: " + e.Message);
					// Special case..
					if(StopOseCommProtocol(0))
						return StatusErrorCodes.ERR_USER_ABORT;
					return StatusErrorCodes.ERR_NO_RESPONSE;
				}
				
				if(StopOseCommProtocol(0))
					return StatusErrorCodes.ERR_USER_ABORT;
				
				// Following bytes use the normal read timeout
				try {
					// After the first byte the shorter READ_TIMEOUT applies, also while skipping
					// bytes that are not a frame start.
					port.ReadTimeout = READ_TIMEOUT;
				}
				catch(Exception e) {
					System.Diagnostics.Trace.WriteLine("ReceiveSessionFrame: " + e.Message);
					return StatusErrorCodes.ERR_COMPORT_ERROR;
				}
			} while(temp != FRAME_START_TERMINAL);

			// We have found the frame start
			_rxBuffer[p++] = (byte)temp;
			frameLength = 0;
			try {
				// Two length bytes, high first: 0x00 and 0x0B give 11, the length of a frame
				// without data.
				for(int tempInt=0; tempInt<2; tempInt++) {
					try {
						temp = port.ReadByte();
					}
					catch(Exception e) {
						System.Diagnostics.Trace.WriteLine("ReceiveSessionFrame: " + e.Message);
						return StatusErrorCodes.ERR_COMPORT_ERROR;
					}
					if(StopOseCommProtocol(0))
						return StatusErrorCodes.ERR_USER_ABORT;
					frameLength = frameLength << 8;
					frameLength = frameLength| (byte)temp;
					_rxBuffer[p++] = (byte)temp;
				}
			}
			catch(Exception) {
				System.Diagnostics.Trace.WriteLine("ReceiveSessionFrame --> ERROR no response");
				OnStatusInformation(StatusErrorCodes.ERR_NO_RESPONSE, "", "");
				return StatusErrorCodes.ERR_NO_RESPONSE;
			}
			if(frameLength > MAX_FRAME_SIZE) {
				System.Diagnostics.Trace.WriteLine("ReceiveSessionFrame --> ERROR MAX FRAME");
				OnStatusInformation(StatusErrorCodes.ERR_MAX_FRAME, "", "");
				return StatusErrorCodes.ERR_MAX_FRAME;
			}
			System.Diagnostics.Trace.WriteLine("FRAMELENGTH = " + frameLength);
			// p is 3 here, so toget is the number of bytes still missing. Read may return fewer
			// than asked, and the offset frameLength - toget follows what is already stored: for
			// frameLength 20 the first read asks 17 bytes at offset 3, and if it gets 10 the next
			// asks 7 at offset 13.
			int toget = frameLength - p;
			try {
				while(toget != 0) {
					if((toget = toget - port.Read(_rxBuffer, p + (frameLength-p) - toget, toget)) > 0)
						System.Diagnostics.Trace.WriteLine(string.Format("ReceiveSessionFrame --> ERROR READ NOT ALL ITEMS wanted={0}, read={1}", (frameLength-p), (frameLength-p-toget)));
				}
			}
			catch(Exception) {
				System.Diagnostics.Trace.WriteLine("ReceiveSessionFrame --> ERROR no response, read rest of frame");
				OnStatusInformation(StatusErrorCodes.ERR_NO_RESPONSE, "", "");
				return StatusErrorCodes.ERR_NO_RESPONSE;
			}
			if(StopOseCommProtocol(0))
				return StatusErrorCodes.ERR_USER_ABORT;
            // ushort is converted to int for compare easiness
	        ushort calcCrc = this.crc16.CalcCrc16(_rxBuffer, frameLength - 2);
			if((((calcCrc & 0xFF00) >> 8) != _rxBuffer[frameLength - 2]) || ((calcCrc & 0x00FF) != _rxBuffer[frameLength - 1])) {
				System.Diagnostics.Trace.WriteLine("ReceiveSessionFrame --> ERROR CRC");
				OnStatusInformation(StatusErrorCodes.ERR_CRC, "", "");
				return StatusErrorCodes.ERR_CRC;
			}
			int frameSessionId = 0;

			// Session ID is the three bytes at 3 to 5, high first, giving 0 to 0xFFFFFF.
			p = POS_FRAME_START_SSID;
			for(; p <= POS_FRAME_START_SSID + 2; p++) {
				frameSessionId = frameSessionId << 8;
				frameSessionId |= _rxBuffer[p];
			}

			// Is session established?
			if(sessionID == -1) {
				sessionID = frameSessionId;
			}
			// Only the poll passes -1 and adopts the frame's ID; every later exchange passes the
			// poll's ID, so an answer carrying another ID is rejected.
			if(sessionID != frameSessionId) {
				OnStatusInformation(StatusErrorCodes.ERR_SESSION_ID, "", "");
				return StatusErrorCodes.ERR_SESSION_ID;
			}
			// The answer must echo the request's command code.
			if(command != _rxBuffer[POS_FRAME_COMMAND]) {
				OnStatusInformation(StatusErrorCodes.ERR_CMD_MISMATCH, "", "");
				return StatusErrorCodes.ERR_CMD_MISMATCH;
			}
			// The terminal sends a positive error byte, negated here into a StatusErrorCodes
			// value: byte 13 becomes -13, ERR_FILE_UNAVAILABLE, and byte 0 is COMM_OK.
			rcvError = -_rxBuffer[POS_FRAME_ERR_SUC];
			blockNr = _rxBuffer[POS_FRAME_BLOCK_NR];
			return StatusErrorCodes.COMM_OK;
		}
		
		/// <summary>
		/// Builds one PC frame in _txBuffer and writes it: header, the first dataLength bytes of
		/// data, length field, CRC. With dataLength 0 the data array is not touched and may be
		/// null.
		/// </summary>
		private StatusErrorCodes TransmitSessionFrame(int sessionID, int command, int errorCode, int blockNr, byte[] data, int dataLength) {
			int	index = 0;

			_txBuffer[index++] = FRAME_START_PC;
			// Skip package length...
			index = index + 2;

			// Only the low 24 bits of sessionID are sent, high byte first, mirroring the
			// three-byte field ReceiveSessionFrame reads.
			_txBuffer[index++] = (byte)((sessionID & 0x00FF0000) >> 16);
			_txBuffer[index++] = (byte)((sessionID & 0x0000FF00) >> 8);
			_txBuffer[index++] = (byte)(sessionID & 0x000000FF);

			_txBuffer[index++] = (byte)command;
			// The error code is negated into one byte, the reverse of ReceiveSessionFrame's
			// decoding; every caller passes 0, so the byte is 0.
			_txBuffer[index++] = (byte)(0 - (errorCode & 0x00FF));
			_txBuffer[index++] = (byte)blockNr;

			if(dataLength != 0) {
				Array.Copy(data, 0, _txBuffer, index, dataLength);
				index += dataLength;
			}
			// The length counts the two CRC bytes still to come: with no data index is 9 and the
			// field says 11.
			_txBuffer[POS_FRAME_LENGTH_1] = (byte)(((index+2) & 0xFF00) >> 8);
			_txBuffer[POS_FRAME_LENGTH_2] = (byte)((index+2) & 0x00FF);

			// Computed after the length is filled in, since the CRC covers bytes 0 to index - 1
			// including the length.
			ushort crc16 = this.crc16.CalcCrc16(_txBuffer, index);
			_txBuffer[index++] = (byte)((crc16 & 0xFF00) >> 8);
			_txBuffer[index++] = (byte)(crc16 & 0x00FF);
			try {
				// Pending input is dropped before each send so bytes from an earlier try or a late
				// answer are not read as the answer to this frame.
				port.DiscardInBuffer();
				port.DiscardOutBuffer();
				port.Write(_txBuffer, 0, index);
			}
			catch(Exception e) {
				System.Diagnostics.Trace.WriteLine("TransmitSessionFrame: " + e.Message);
				OnStatusInformation(StatusErrorCodes.ERR_SENDING_FRAME, "", "");
				return StatusErrorCodes.ERR_SENDING_FRAME;
			}
			return StatusErrorCodes.COMM_OK;
		}
		
		/// <summary>
		/// Sends END_OF_SESSION up to three times until the terminal echoes it; nothing is
		/// returned, so a lost end frame does not fail the session.
		/// </summary>
		private void TransmitEndOfSession(int sessionID) {
			StatusErrorCodes	err;
			int	retries;
			int	frameLength = 0;
			int	rcvError = 0;
			int	blockNr = 0;

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return;
                }
				if(TransmitSessionFrame(sessionID, CMD_END_OF_SESSION, 0, 0, null, 0) != StatusErrorCodes.COMM_OK)
					return;
				err = ReceiveSessionFrame(ref sessionID, CMD_END_OF_SESSION, ref rcvError, ref blockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err == StatusErrorCodes.COMM_OK)
					break;
				if(err == StatusErrorCodes.ERR_USER_ABORT)
					return;
			}
		}
		
		/// <summary>
		/// Retry pattern used by the request methods: before every try after the first, pause
		/// PROTOCOL_RETRY_TIMEOUT ms unless abort is signalled; a send failure returns at once; a
		/// receive failure other than abort tries again; three failed receives give ERR_RETRIES.
		/// </summary>
		private StatusErrorCodes TransmitGetTimeDate(int sessionID, OseComm.TimeDateFmt fmtTimeDate) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	frameLength = 0;
			int	retries;
			int	rcvError = 0;
			int	blockNr = 0;
			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_GET_TIME_DATE, 0, 0, null, 0);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_GET_TIME_DATE, ref rcvError, ref blockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err == StatusErrorCodes.COMM_OK)
					break;
				if(err == StatusErrorCodes.ERR_USER_ABORT)
					return err;
			}
			if(err != StatusErrorCodes.COMM_OK) {
				OnStatusInformation(StatusErrorCodes.ERR_RETRIES, "", "");
				return StatusErrorCodes.ERR_RETRIES;
			}
			// Answer data is hour, minute, second, day and month as one byte each, then the year
			// as two bytes high first, for example 0x12 and 0x34 give 0x1234; the chosen format is
			// passed along with them.
			TimeDateFmtString timeDateStr = new TimeDateFmtString(
				_rxBuffer[POS_FRAME_START_DATA],			// hour
				_rxBuffer[POS_FRAME_START_DATA + 1],		// min
				_rxBuffer[POS_FRAME_START_DATA + 2],		// sec
				_rxBuffer[POS_FRAME_START_DATA + 3],		// day
				_rxBuffer[POS_FRAME_START_DATA + 4],		// month
				(short)(((_rxBuffer[POS_FRAME_START_DATA + 5]<<8) & 0xFF00) + _rxBuffer[POS_FRAME_START_DATA + 6]), // year
				fmtTimeDate);// format
			OnStatusInformation(StatusErrorCodes.STAT_GET_TIME_DATE_OK, timeDateStr.TimeDateFormatString, "");
			return StatusErrorCodes.COMM_OK;
		}
		
		private StatusErrorCodes TransmitSetTimeDate(int sessionID, int hour, int min, int sec, int day, int month, int year) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	frameLength = 0;
			int	retries;
			int	rcvError = 0;
			int	blockNr = 0;
			
			/* set up frame */
			int index = 0;
			// Seven data bytes in the same layout as the answer to CMD_GET_TIME_DATE; each part is
			// cut to its low byte, and the year to its low two bytes.
			_dataBuffer[index++] = (byte)(hour & 0x00FF);
			_dataBuffer[index++] = (byte)(min & 0x00FF);
			_dataBuffer[index++] = (byte)(sec & 0x00FF);
			_dataBuffer[index++] = (byte)(day & 0x00FF);
			_dataBuffer[index++] = (byte)(month & 0x00FF);
			_dataBuffer[index++] = (byte)((year & 0xFF00) >> 8); 
			_dataBuffer[index++] = (byte)(year & 0x00FF);

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				// Any answer frame with the matching command counts as success here; its error
				// byte is not examined.
				err = TransmitSessionFrame(sessionID, CMD_SET_TIME_DATE, 0, 0, _dataBuffer, 7);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_SET_TIME_DATE, ref rcvError, ref blockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err == StatusErrorCodes.COMM_OK)
					break;
				if(err == StatusErrorCodes.ERR_USER_ABORT)
					return err;
			}
			if(err != StatusErrorCodes.COMM_OK) {
				OnStatusInformation(StatusErrorCodes.ERR_RETRIES, "", "");
				return StatusErrorCodes.ERR_RETRIES;
			}
			return StatusErrorCodes.COMM_OK;
		}
		
		private StatusErrorCodes TransmitGetOsVersion(int sessionID) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	frameLength = 0;
			int	retries;
			int	rcvError = 0;
			int	blockNr = 0;
			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_GET_OS_VERSION, 0, 0, null, 0);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_GET_OS_VERSION, ref rcvError, ref blockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err == StatusErrorCodes.COMM_OK)
					break;
				if(err == StatusErrorCodes.ERR_USER_ABORT)
					return err;
			}
			if(err != StatusErrorCodes.COMM_OK) {
				OnStatusInformation(StatusErrorCodes.ERR_RETRIES, "", "");
				return StatusErrorCodes.ERR_RETRIES;
			}
			// The version text is the whole data area, frame length minus the 11 overhead bytes,
			// read as ASCII.
			string version = Encoding.ASCII.GetString(_rxBuffer, POS_FRAME_START_DATA, frameLength-FRAME_OVERHEAD);
			OnStatusInformation(StatusErrorCodes.STAT_GET_OS_VERSION_OK, version, "");
			return StatusErrorCodes.COMM_OK;
		}
		
		private StatusErrorCodes TransmitGetApplicationVersion(int sessionID) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	frameLength = 0;
			int	retries;
			int	rcvError = 0;
			int	blockNr = 0;
			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_GET_APP_VERSION, 0, 0, null, 0);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_GET_APP_VERSION, ref rcvError, ref blockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err == StatusErrorCodes.COMM_OK)
					break;
				if(err == StatusErrorCodes.ERR_USER_ABORT)
					return err;
			}
			if(err != StatusErrorCodes.COMM_OK) {
				OnStatusInformation(StatusErrorCodes.ERR_RETRIES, "", "");
				return StatusErrorCodes.ERR_RETRIES;
			}
			string version = Encoding.ASCII.GetString(_rxBuffer, POS_FRAME_START_DATA, frameLength-FRAME_OVERHEAD);
			OnStatusInformation(StatusErrorCodes.STAT_GET_APP_VERSION_OK, version, "");
			return StatusErrorCodes.COMM_OK;
		}

		/// <summary>
		/// Asks the terminal to open a file and returns its size through fileSize.
		/// </summary>
		private StatusErrorCodes TransmitReceiveFileCommand(int sessionID, string terminalFilename, int drive, ref long fileSize) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	retries;
			int	frameLength = 0;
			int	rcvError = 0;
			int	blockNr = 0;
			OnStatusInformation(StatusErrorCodes.STAT_RECEIVE_FILE, terminalFilename, "");
			
			// Data is 14 bytes: the name and its NUL from byte 0, byte 12 zeroed and the drive in
			// byte 13, so a name of up to 12 characters keeps its terminator inside the name
			// field.
			ConvertStringToBytes(terminalFilename).CopyTo(_dataBuffer, 0);
			_dataBuffer[terminalFilename.Length] = 0;
			_dataBuffer[12] = 0;
			_dataBuffer[13] = (byte)drive;

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_RECEIVE_FILE, 0, 0, _dataBuffer, 14);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_RECEIVE_FILE, ref rcvError, ref blockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					// The terminal's code decides: 0 takes the size from data bytes 0 to 3, high
					// first; ERR_OPEN_FILE or ERR_FILE_UNAVAILABLE is reported with the name and
					// returned without retrying; any other code is retried.
					err = (StatusErrorCodes)rcvError; 
					if(err == StatusErrorCodes.COMM_OK) {
						// get FILE SIZE 
						fileSize = 0;
						for(int i=POS_FRAME_START_DATA; i<POS_FRAME_START_DATA + 4; i++){ 
							fileSize = fileSize << 8;
							fileSize = fileSize | _rxBuffer[i];
						}
						break;
					}
					if((err == StatusErrorCodes.ERR_OPEN_FILE)||(err == StatusErrorCodes.ERR_FILE_UNAVAILABLE)) {
						OnStatusInformation(err, terminalFilename, "");
						break;
					}
				}
			}
			// retries reaches PROTOCOL_RETRIES only when no try broke out, so an error that
			// stopped the loop keeps its own code.
			if(retries == PROTOCOL_RETRIES)
				err = StatusErrorCodes.ERR_RETRIES;
			return err;
		}
		
		/// <summary>
		/// Requests block blockNr and copies its data into buffer; dataLength is the frame length
		/// minus overhead. An answer for another block, or one with a terminal error, is retried.
		/// </summary>
		private StatusErrorCodes TransmitReceiveFileBlock(int sessionID, byte[] buffer, int blockNr, ref int dataLength) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	retries;
			int	frameLength = 0;
			int	rcvError = 0;
			int	rcvBlockNr = 0;
			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_RECEIVE_FILE_BLOCK, 0, blockNr, null, 0);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_RECEIVE_FILE_BLOCK, ref rcvError, ref rcvBlockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					if(blockNr != rcvBlockNr) {
						err = StatusErrorCodes.ERR_WRONG_BLOCK;
					}
					else {
						dataLength = frameLength - FRAME_OVERHEAD;
						err = (StatusErrorCodes)rcvError; 
						if(err == StatusErrorCodes.COMM_OK) {
							Array.Copy(_rxBuffer, POS_FRAME_START_DATA, buffer, 0, dataLength);
							break;
						}
					}
				}
			}
			if(retries == PROTOCOL_RETRIES)
				err = StatusErrorCodes.ERR_RETRIES;
			return err;
		}

		/// <summary>
		/// Sends a data-less END or FINISH command and waits for its echo with a zero error byte;
		/// nonzero codes are retried and three failures give ERR_RETRIES.
		/// </summary>
		private StatusErrorCodes TransmitEndFinishFrame(int sessionID, int command) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	frameLength = 0;
			int	retries;
			int	rcvError = 0;
			int	blockNr = 0;
			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, command, 0, 0, null, 0);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, command, ref rcvError, ref blockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					err = (StatusErrorCodes)rcvError; 
					if(err == StatusErrorCodes.COMM_OK)
						break;
				}
			}
			if(retries == PROTOCOL_RETRIES)
				err = StatusErrorCodes.ERR_RETRIES;
			return err;
		}	

		/// <summary>
		/// DownNewExtension replaces the extension with a three-digit counter until the name is
		/// free: log.txt becomes log.000, then log.001, up to log.999. DownNewFile puts a
		/// four-digit counter before the extension: log0000.txt to log9999.txt. A name that does
		/// not yet exist is kept as given.
		/// </summary>
		private StatusErrorCodes CreateUniqueFilename(ref string filePathName, DownType downType) {
			// Extract path, file & ext
			string pc_path = Path.GetDirectoryName(filePathName);
			string pc_file = Path.GetFileNameWithoutExtension(filePathName);
			string pc_ext = Path.GetExtension(filePathName);
			int i = 0;

			while(File.Exists(filePathName) == true) {
				filePathName = pc_path + Path.DirectorySeparatorChar;
				if(downType == DownType.DownNewExtension) {
					// i passes 999 only after every name from 000 to 999 was found taken.
					if(i > 999)
						return StatusErrorCodes.ERR_NO_MORE_EXT_AVAIL;
					pc_ext = i.ToString("D3");
					filePathName = filePathName + pc_file + "." + pc_ext;
				}
				else if(downType == DownType.DownNewFile) {
					if(i > 9999)
						return StatusErrorCodes.ERR_NO_MORE_FNAME_AVAIL;
					filePathName = filePathName + pc_file + i.ToString("D4") + pc_ext;
				}
				i++;
			}
			return StatusErrorCodes.COMM_OK;
		}
		
		/// <summary>
		/// Writes the first fileSize bytes of fileBuf to the PC file, choosing how to open it from
		/// downType; filePathName comes back as the name actually used, which differs after
		/// CreateUniqueFilename.
		/// </summary>
		private StatusErrorCodes StoreDataInFile(ref string filePathName, DownType downType, byte[] fileBuf, long fileSize) {
			// The target directory must already exist; it is never created.
			if(Directory.Exists(Path.GetDirectoryName(filePathName)) == false) {
				OnStatusInformation(StatusErrorCodes.ERR_PC_PATH_NOT_EXIST, Path.GetDirectoryName(filePathName), "");
				return StatusErrorCodes.ERR_PC_PATH_NOT_EXIST;
			}
			FileStream fs;
			try {
				switch(downType) {
					case DownType.DownAppend:
						// Append adds to an existing file or creates it, Overwrite replaces it,
						// and the two new-name types always write a new file.
						fs = new FileStream(filePathName, FileMode.Append);
						break;
					case DownType.DownOverwrite:
						fs = new FileStream(filePathName, FileMode.Create);
						break;
					case DownType.DownNewExtension:
					case DownType.DownNewFile:
					{
						StatusErrorCodes err;
						if((err = CreateUniqueFilename(ref filePathName, downType)) != StatusErrorCodes.COMM_OK)
							return err;
						fs = new FileStream(filePathName, FileMode.Create);
					}
						break;
					default:
						// A downType outside the four members is reported as ERR_CMD_MISMATCH.
						return StatusErrorCodes.ERR_CMD_MISMATCH;
				}
			}
			catch(Exception e) {
				System.Diagnostics.Trace.WriteLine(e.Message);
				return StatusErrorCodes.ERR_OPEN_PC_FILE;
			}
			BinaryWriter filewriter = new BinaryWriter(fs);
			try {
				// fileSize bounds the write because the caller passes a MemoryStream buffer that
				// can be longer than its content.
				filewriter.Write(fileBuf, 0, (int)fileSize);
			}
			catch(Exception) {
				return StatusErrorCodes.ERR_WRITE_TO_FILE;
			}
			finally {
				filewriter.Close();
				fs.Close();
				fs.Dispose();
			}
			return StatusErrorCodes.COMM_OK;
		}
		
		/// <summary>
		/// Receives a whole file into memory block by block, then writes it to disk and closes the
		/// transfer with END and FINISH.
		/// </summary>
		private StatusErrorCodes ReceiveFileFromTerminal(int sessionID, string filePathName, DownType downType, string terminalFilename, int drive) {
			StatusErrorCodes status;
			long fileSize = 0;
			long count = 0;
			int dataLength = 0;
			int block = 0;
			MemoryStream fileData = new MemoryStream();
			CommunicationProgress comProg = new CommunicationProgress();

			// Transmit all bytes of file
			status = TransmitReceiveFileCommand(sessionID, terminalFilename, drive, ref fileSize);
			if(status != StatusErrorCodes.COMM_OK) {
				return status;
			}
			comProg.SetMaxValue(fileSize);
			// Block numbers run 0 to 255 and wrap, so the 257th block is requested as number 0
			// again. A file of size 0 skips the loop and is written empty.
			while(count < fileSize) {
				status = TransmitReceiveFileBlock(sessionID, _dataBuffer, block, ref dataLength);
				if(status != StatusErrorCodes.COMM_OK) {
					OnProgress(0);
					return status;
				}
				fileData.Write(_dataBuffer, 0, dataLength);
				if(++block > 255) 
					block = 0;
				count += dataLength;
				comProg.SetCurrentValue(count);
				if(comProg.IsUpdated)
					OnProgress((short)comProg.Percentage);
			}

			comProg.SetCurrentValue(count);
			if(comProg.IsUpdated)
				OnProgress((short)comProg.Percentage);
			// Blocks from the terminal can total more than the announced size; only an exact match
			// is stored.
			if(count == fileSize) {
				status = StoreDataInFile(ref filePathName, downType, fileData.GetBuffer(), fileSize);
				if(status != StatusErrorCodes.COMM_OK) {
					OnProgress(0);
					return status;
				}
				// FINISH follows only an acknowledged END; neither result changes the returned
				// status, which comes from the file write.
				if(TransmitEndFinishFrame(sessionID, CMD_RECEIVE_FILE_END) == StatusErrorCodes.COMM_OK)
					TransmitEndFinishFrame(sessionID, CMD_RECEIVE_FILE_FINISH);
				OnStatusInformation(StatusErrorCodes.STAT_RECEIVE_FILE_OK, terminalFilename, filePathName);
			}
			else {
				status = StatusErrorCodes.ERR_FILE_SIZE_MISMATCH;
				OnStatusInformation(StatusErrorCodes.ERR_FILE_SIZE_MISMATCH, "", "");
			}
			// Progress goes back to 0 when a transfer ends, as it does on every failure path after
			// the size is known.
			OnProgress(0);
			return status;
		}
		
		/// <summary>
		/// Checks that the PC file exists, then announces name, drive and size to the terminal.
		/// </summary>
		private StatusErrorCodes TransmitSendFileCommand(int sessionID, string filePathName, string terminalFilename, int drive, ref long fileSize) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	retries;
			int	rcvError = 0;
			int	rcvBlockNr = 0;
			int	frameLength = 0;
			OnStatusInformation(StatusErrorCodes.STAT_TRANSMIT_FILE, filePathName, "");
			
			// Data is 18 bytes: the name from byte 0 inside a cleared 20-byte area so it ends in
			// NULs, the drive in byte 13 and the size in bytes 14 to 17 high first; a 70000-byte
			// file gives 0x00, 0x01, 0x11, 0x70.
			Array.Clear(_dataBuffer, 0, 20);
			ConvertStringToBytes(terminalFilename).CopyTo(_dataBuffer, 0);
			int index = 13;
			_dataBuffer[index++] = (byte)drive;

			// Check file existence
			if(File.Exists(filePathName) == false) {
				OnStatusInformation(StatusErrorCodes.ERR_PC_FILE_UNAVAILABLE, filePathName, "");
				return StatusErrorCodes.ERR_PC_FILE_UNAVAILABLE;
			}

			// Get file information
			FileInfo fileInfo = new FileInfo(filePathName);
			fileSize = fileInfo.Length;
			for(int i=24; i>=0; i -=8)
				_dataBuffer[index++] = (byte)((fileInfo.Length >> i) & 0xFF);

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_SEND_FILE, 0, 0, _dataBuffer, index);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_SEND_FILE, ref rcvError, ref rcvBlockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					// ERR_OPEN_FILE from the terminal is reported with the terminal name and
					// returned without retrying; other terminal codes are retried.
					err = (StatusErrorCodes)rcvError; 
					if(err == StatusErrorCodes.ERR_OPEN_FILE)
						OnStatusInformation(StatusErrorCodes.ERR_OPEN_FILE, terminalFilename, "");
					if((err == StatusErrorCodes.COMM_OK) || (err == StatusErrorCodes.ERR_OPEN_FILE))
						break;
				}
			}
			if(retries == PROTOCOL_RETRIES)
				err = StatusErrorCodes.ERR_RETRIES;
			return err;
		}
		
		/// <summary>
		/// Sends the block starting at offset transmitSize of fileBuf and returns its length in
		/// dataLength. With _maxFrameSize 1024 each block carries 1013 bytes, so a 2500-byte file
		/// goes as 1013, 1013 and 474.
		/// </summary>
		private StatusErrorCodes TransmitSendFileBlock(int sessionID, byte[] fileBuf, ref int blockNr, long transmitSize, ref long dataLength) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	retries;
			int	rcvError = 0;
			int	rcvBlockNr = 0;
			int	frameLength = 0;

			// Calculate optimum frame size....
			dataLength = _maxFrameSize - FRAME_OVERHEAD; /* Keep FRAME OVERHEAD */
			if((fileBuf.Length - transmitSize) < dataLength)
				dataLength = fileBuf.Length - transmitSize;
			Array.Copy(fileBuf, transmitSize, _dataBuffer, 0, dataLength);

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_SEND_FILE_BLOCK, 0, blockNr, _dataBuffer, (int)dataLength);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_SEND_FILE_BLOCK, ref rcvError, ref rcvBlockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					if(blockNr != rcvBlockNr) {
						err = StatusErrorCodes.ERR_WRONG_BLOCK;
					}
					else {
						err = (StatusErrorCodes)rcvError; 
						// ERR_WRITE_TO_FILE and ERR_FILE_SIZE from the terminal end the block
						// without retrying and are returned, which ends the transfer.
						if((err == StatusErrorCodes.COMM_OK) ||
							(err == StatusErrorCodes.ERR_WRITE_TO_FILE) ||
							(err == StatusErrorCodes.ERR_FILE_SIZE)) {
							break;
						}
					}
				}
			}
			if(retries == PROTOCOL_RETRIES)
				err = StatusErrorCodes.ERR_RETRIES;
			return err;
		}		
		
		/// <summary>
		/// Reads the whole PC file into memory, announces it, sends it block by block, then closes
		/// with END and FINISH.
		/// </summary>
		private StatusErrorCodes TransmitFileToTerminal(int sessionID, string filePathName, string terminalFilename, int drive) {
			StatusErrorCodes status;
			long fileSize = 0;
			long count = 0;
			long dataLength = 0;
			int block = 0;
			byte[] fileBuf;
			CommunicationProgress comProg = new CommunicationProgress();

			// Transmit all bytes of file
			if((status = TransmitSendFileCommand(sessionID, filePathName, terminalFilename, drive, ref fileSize)) != StatusErrorCodes.COMM_OK) {
				return status;
			}

			FileStream fs;
			try {
				fs = new FileStream(filePathName, FileMode.Open, FileAccess.Read);
			}
			catch(Exception) {
				return StatusErrorCodes.ERR_OPEN_PC_FILE;
			}
			try {
				// The file is held in one array sized fileSize and read with an int count.
				fileBuf = new byte[fileSize];
				BinaryReader file = new BinaryReader(fs);
				file.Read(fileBuf, 0, (int)fileSize);
				file.Close();
			}
			catch(Exception) {
				fs.Close();
				fs.Dispose();
				return StatusErrorCodes.ERR_READ_FROM_FILE;
			}
			fs.Close();
			fs.Dispose();

			count = 0;
			comProg.SetMaxValue(fileSize);
            while (count < fileSize)
            {
                // block advances and wraps 0 to 255 as in ReceiveFileFromTerminal, and count
                // advances by the length TransmitSendFileBlock actually sent.
                if ((status = TransmitSendFileBlock(sessionID, fileBuf, ref block, count, ref dataLength)) != StatusErrorCodes.COMM_OK)
                {
                    OnProgress(0);
					return status;
				}
				if(++block > 255) 
					block = 0;
				count += dataLength;
				comProg.SetCurrentValue(count);
				if(comProg.IsUpdated)
					OnProgress((short)comProg.Percentage);
			}
			comProg.SetCurrentValue(count);
			if(comProg.IsUpdated)
				OnProgress((short)comProg.Percentage);
			if(count == fileSize) {
				// A failed END is returned as the result; FINISH and STAT_TRANSMIT_FILE_OK follow
				// only an acknowledged END.
				if((status = TransmitEndFinishFrame(sessionID, CMD_SEND_FILE_END)) == StatusErrorCodes.COMM_OK) {
					TransmitEndFinishFrame(sessionID, CMD_SEND_FILE_FINISH);
					OnStatusInformation(StatusErrorCodes.STAT_TRANSMIT_FILE_OK, filePathName, terminalFilename);
				}
			}
			else {
				status = StatusErrorCodes.ERR_FILE_SIZE_MISMATCH;
				OnStatusInformation(StatusErrorCodes.ERR_FILE_SIZE_MISMATCH, "", "");
			}
			OnProgress(0);
			return status;
		}
			
		/// <summary>
		/// Sends a file pattern and drive and returns how many entries the terminal reports.
		/// </summary>
		private StatusErrorCodes TransmitListFileCommand(int sessionID, string terminalFilename, int drive, ref int totalFiles) {
			int	retries;
			StatusErrorCodes err = StatusErrorCodes.COMM_OK;
			int	frameLength = 0;
			int	rcvError = 0;
			int	rcvBlockNr = 0;

			// Same 14-byte layout as the file commands: pattern from byte 0 in a cleared area,
			// drive in byte 13.
			Array.Clear(_dataBuffer, 0, 20);
			ConvertStringToBytes(terminalFilename).CopyTo(_dataBuffer, 0);
			int index = 13;
			_dataBuffer[index++] = (byte)drive;

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_LIST_FILES, 0, 0, _dataBuffer, index);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_LIST_FILES, ref rcvError, ref rcvBlockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					// Success reads the count from data bytes 0 and 1, high first;
					// ERR_FILE_UNAVAILABLE is returned at once without retrying.
					err = (StatusErrorCodes)rcvError; 
					if(err == StatusErrorCodes.COMM_OK) {
						// Get total number of files folders
						for(int i=POS_FRAME_START_DATA; i<POS_FRAME_START_DATA + 2; i++) {
							// The count is shifted onto the caller's value, which both callers
							// start at 0.
							totalFiles = totalFiles << 8;
							totalFiles = totalFiles | _rxBuffer[i];
						}
						break;
					}
					if(err == StatusErrorCodes.ERR_FILE_UNAVAILABLE) {
						break;
					}
				}
			}
			if(retries == PROTOCOL_RETRIES)
				err = StatusErrorCodes.ERR_RETRIES;
			return err;
		}
		
		/// <summary>
		/// Fetches listing entry blockNr into data. Returns on the first answer with the right
		/// block and a zero error byte; a wrong block or a terminal error is retried.
		/// </summary>
		private StatusErrorCodes TransmitListFileX(int sessionID, byte[] data, int blockNr, ref int dataLength) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	retries;
			int	rcvError = 0;
			int	rcvBlockNr = 0;
			int	frameLength = 0;

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_LIST_FILES_X, 0, blockNr, null, 0);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_LIST_FILES_X, ref rcvError, ref rcvBlockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					if(blockNr != rcvBlockNr) {
						err = StatusErrorCodes.ERR_WRONG_BLOCK;
					}
					else {
						dataLength = frameLength - FRAME_OVERHEAD;
						// Last valid frame?
						if(rcvError == (int)StatusErrorCodes.COMM_OK) {
							Array.Copy(_rxBuffer, POS_FRAME_START_DATA, data, 0, dataLength);
							return StatusErrorCodes.COMM_OK;
						}
					}
				}
			}
			if(retries == PROTOCOL_RETRIES)
				err = StatusErrorCodes.ERR_RETRIES;
			return err;
		}
		
		private StatusErrorCodes TransmitListFiles(int sessionID, string fileName, int drive) {
			StatusErrorCodes status;
			int count = 0;
			OnStatusInformation(StatusErrorCodes.STAT_LIST_FILES, fileName, "");

			// Transmit pattern and receive count
			if((status = TransmitListFileCommand(sessionID, fileName, drive, ref count)) != StatusErrorCodes.COMM_OK) {
				return status;
			}

			OnStatusInformation(StatusErrorCodes.STAT_LIST_FILES_COUNT, ""+count, "");
			int block = 0;
			int dataLength = 0;
			string fileInfo;
			// One request per reported entry; a failed entry stops the loop and its status is
			// returned without END or FINISH.
			for(int i=0; i<count; i++) {
				if((status = TransmitListFileX(sessionID, _dataBuffer, block, ref dataLength)) != StatusErrorCodes.COMM_OK) {
					break;
				}
				// Entry layout: NUL-terminated name from byte 0 and a four-byte big-endian size at
				// bytes 13 to 16; each entry is reported as STAT_LIST_FILE_X with name and size.
				fileInfo = ConvertBytesToString(_dataBuffer);
				long fileSize = 0;
				for(int j=13; j<13+4; j++) {
					fileSize = fileSize << 8;
					fileSize = fileSize | _dataBuffer[j];
				}
				OnStatusInformation(StatusErrorCodes.STAT_LIST_FILE_X, fileInfo, ""+fileSize);
				if(++block > 255)
					block = 0;
			}
			
			// End session
			if((status == StatusErrorCodes.COMM_OK) && (TransmitEndFinishFrame(sessionID, CMD_LIST_FILES_END) == StatusErrorCodes.COMM_OK)) {
				// Reached only when every entry was fetched and END was acknowledged;
				// STAT_LIST_FILES_COMPL follows FINISH whatever its result.
				TransmitEndFinishFrame(sessionID, CMD_LIST_FILES_FINISH);
				OnStatusInformation(StatusErrorCodes.STAT_LIST_FILES_COMPL, "", "");
			}
			else {
				return status;
			}
			return StatusErrorCodes.COMM_OK;
		}
		
		/// <summary>
		/// Same exchange as TransmitListFileCommand with CMD_DELETE_FILES: pattern and drive out,
		/// count of matched entries back, ERR_FILE_UNAVAILABLE returned without retrying.
		/// </summary>
		private StatusErrorCodes TransmitDeleteFileCommand(int sessionID, string filename, int drive, ref int totalFiles) {
			int	retries;
			StatusErrorCodes err = StatusErrorCodes.COMM_OK;
			int	frameLength = 0;
			int	rcvError = 0;
			int	rcvBlockNr = 0;

			Array.Clear(_dataBuffer, 0, 20);
			ConvertStringToBytes(filename).CopyTo(_dataBuffer, 0);
			int index = 13;
			_dataBuffer[index++] = (byte)drive;

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_DELETE_FILES, 0, 0, _dataBuffer, index);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_DELETE_FILES, ref rcvError, ref rcvBlockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					err = (StatusErrorCodes)rcvError; 
					if(err == StatusErrorCodes.COMM_OK) {
						for(int i=POS_FRAME_START_DATA; i<POS_FRAME_START_DATA + 2; i++) {
							totalFiles = totalFiles << 8;
							totalFiles = totalFiles | _rxBuffer[i];
						}
						break;
					}
					if(err == StatusErrorCodes.ERR_FILE_UNAVAILABLE) {
						break;
					}
				}
			}
			if(retries == PROTOCOL_RETRIES)
				err = StatusErrorCodes.ERR_RETRIES;
			return err;
		}
		
		/// <summary>
		/// Fetches entry blockNr of the delete result, with the same block check and retry rules as
		/// TransmitListFileX.
		/// </summary>
		private StatusErrorCodes TransmitDeleteFileX(int sessionID, byte[] data, int blockNr, ref int dataLength) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	retries;
			int	rcvError = 0;
			int	rcvBlockNr = 0;
			int	frameLength = 0;

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_DELETE_FILES_X, 0, blockNr, null, 0);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_DELETE_FILES_X, ref rcvError, ref rcvBlockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					if(blockNr != rcvBlockNr) {
						err = StatusErrorCodes.ERR_WRONG_BLOCK;
					}
					else {
						dataLength = frameLength - FRAME_OVERHEAD;
						// Last valid frame?
						if(rcvError == (int)StatusErrorCodes.COMM_OK) {
							Array.Copy(_rxBuffer, POS_FRAME_START_DATA, data, 0, dataLength);
							return StatusErrorCodes.COMM_OK;
						}
					}
				}
			}
			if(retries == PROTOCOL_RETRIES)
				err = StatusErrorCodes.ERR_RETRIES;
			return err;
		}
		
		/// <summary>
		/// Runs a delete: count, one request per entry reported as STAT_DELETE_FILE_X with its
		/// name, then END and FINISH; STAT_DELETE_FILES_COMPL comes only after END is acknowledged.
		/// </summary>
		private StatusErrorCodes TransmitDeleteFiles(int sessionID, string filename, int drive) {
			StatusErrorCodes status = StatusErrorCodes.COMM_OK;
			int count = 0;
			OnStatusInformation(StatusErrorCodes.STAT_DELETE_FILES, filename, "");

			// Transmit pattern and receive count
			if((status = TransmitDeleteFileCommand(sessionID, filename, drive, ref count)) != StatusErrorCodes.COMM_OK) {
				return status;
			}

			OnStatusInformation(StatusErrorCodes.STAT_DELETE_FILES_COUNT, ""+count, "");
			int block = 0;
			int dataLength = 0;
			for(int i=0; i<count; i++) {
				if((status = TransmitDeleteFileX(sessionID, _dataBuffer, block, ref dataLength)) != StatusErrorCodes.COMM_OK) {
					break;
				}
				string fileInfo = ConvertBytesToString(_dataBuffer);
				OnStatusInformation(StatusErrorCodes.STAT_DELETE_FILE_X, fileInfo, "");
				if(++block > 255)
					block = 0;
			}
			// End Session
			if((status == StatusErrorCodes.COMM_OK) && (TransmitEndFinishFrame(sessionID, CMD_DELETE_FILES_END) == StatusErrorCodes.COMM_OK)) {
				TransmitEndFinishFrame(sessionID, CMD_DELETE_FILES_FINISH);
				OnStatusInformation(StatusErrorCodes.STAT_DELETE_FILES_COMPL, "", "");
			}
			else {
				return status;
			}
			return StatusErrorCodes.COMM_OK;
		}	
		
		/// <summary>
		/// Sends key and value in one frame and waits for a zero error byte; any failure left after
		/// the retries is reported and returned as ERR_RETRIES, including a terminal error code.
		/// </summary>
		private StatusErrorCodes TransmitSetVariable(int sessionID, string variableKey, string variableValue) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	frameLength = 0;
			int	retries;
			int	rcvError = 0;
			int	blockNr = 0;
			OnStatusInformation(StatusErrorCodes.STAT_SET_VARIABLE, variableKey, variableValue);
			// Data is key, NUL, value, NUL: key "A" and value "BC" give 'A', 0, 'B', 'C', 0,
			// length 1 + 2 + 2 = 5.
			ConvertStringToBytes(variableKey).CopyTo(_dataBuffer, 0);
			ConvertStringToBytes(variableValue).CopyTo(_dataBuffer, variableKey.Length + 1);
			_dataBuffer[variableKey.Length] = 0;
			_dataBuffer[variableKey.Length + 1 + variableValue.Length] = 0;

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_SET_VARIABLE, 0, 0, _dataBuffer, variableKey.Length + variableValue.Length + 2);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_SET_VARIABLE, ref rcvError, ref blockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					err = (StatusErrorCodes)rcvError; 
					if(err == StatusErrorCodes.COMM_OK)
						break;
				}
			}
			if(err != StatusErrorCodes.COMM_OK) {
				OnStatusInformation(StatusErrorCodes.ERR_RETRIES, "", "");
				return StatusErrorCodes.ERR_RETRIES;
			}
			// OK, all done
			OnStatusInformation(StatusErrorCodes.STAT_SET_VARIABLE_OK, "", "");
			return StatusErrorCodes.COMM_OK;
		}
		
		/// <summary>
		/// Sends the key pattern and the include-ID flag; returns the variable count and the
		/// terminal ID text.
		/// </summary>
		private StatusErrorCodes TransmitGetVariablesCommand(int sessionID, string variableKey, bool inclTermId, ref int totalVars, ref string termId) {
			int	retries;
			StatusErrorCodes err = StatusErrorCodes.COMM_OK;
			int	frameLength = 0;
			int	rcvError = 0;
			int	rcvBlockNr = 0;
			totalVars = 0;
			// Data is key, NUL, then one flag byte, 1 to include the ID, so its length is key
			// length + 2.
			ConvertStringToBytes(variableKey).CopyTo(_dataBuffer, 0);
			_dataBuffer[variableKey.Length] = 0;
			_dataBuffer[variableKey.Length + 1] = inclTermId ? (byte)1 : (byte)0;

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_GET_VARIABLES, 0, 0, _dataBuffer, variableKey.Length + 2);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_GET_VARIABLES, ref rcvError, ref rcvBlockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					err = (StatusErrorCodes)rcvError; 
					if(err == StatusErrorCodes.COMM_OK) {
						// Get total number of variables
						for(int i=POS_FRAME_START_DATA; i<POS_FRAME_START_DATA + 2; i++) {
							totalVars = totalVars << 8;
							totalVars = totalVars | _rxBuffer[i];
						}
						// The variable value contains CR+LF so take out the last two bytes to remove CR+LF from termID
						termId = Encoding.ASCII.GetString(_rxBuffer, POS_FRAME_START_DATA + 2, frameLength - FRAME_OVERHEAD - 2);
						break;
					}
					// ERR_FILE_UNAVAILABLE and ERR_KEY_NOT_FOUND are returned at once; other
					// terminal codes are retried.
					if(err == StatusErrorCodes.ERR_FILE_UNAVAILABLE || err == StatusErrorCodes.ERR_KEY_NOT_FOUND) {
						break;
					}
				}
			}
			if(retries == PROTOCOL_RETRIES)
				err = StatusErrorCodes.ERR_RETRIES;
			return err;
		}
		
		/// <summary>
		/// Fetches variable number varNr as key and value; varNr travels in the block byte, so it
		/// wraps like file block numbers.
		/// </summary>
		private StatusErrorCodes TransmitGetVariablesX(int sessionID, int varNr, ref string key, ref string value) {
			StatusErrorCodes	err = StatusErrorCodes.COMM_OK;
			int	retries;
			int	rcvError = 0;
			int	rcvBlockNr = 0;
			int	frameLength = 0;

			for(retries = 0; retries < PROTOCOL_RETRIES; retries++) {
				if(retries != 0) {
                    if (StopOseCommProtocol(PROTOCOL_RETRY_TIMEOUT))
						return StatusErrorCodes.ERR_USER_ABORT;
				}
				err = TransmitSessionFrame(sessionID, CMD_GET_VARIABLES_X, 0, varNr, null, 0);
				if(err != StatusErrorCodes.COMM_OK) 
					return err;
				err = ReceiveSessionFrame(ref sessionID, CMD_GET_VARIABLES_X, ref rcvError, ref rcvBlockNr, ref frameLength, PROTOCOL_TIMEOUT);
				if(err != StatusErrorCodes.COMM_OK) {
					if(err == StatusErrorCodes.ERR_USER_ABORT)
						return err;
				}
				else {
					if(varNr != rcvBlockNr) {
						err = StatusErrorCodes.ERR_WRONG_BLOCK;
					}
					else {
						int dataLength = frameLength - FRAME_OVERHEAD;
						// Answer data must be key, NUL, value, NUL, with the first NUL at least
						// two bytes before the end: 'K', 0, 'V', 0 gives dataLength 4, x 1, key
						// "K" and a value of 4 - 1 - 2 = 1 byte, "V". 'K', 'V', 0 gives x 2 > 3 -
						// 2 and ERR_FRAME_FORMAT, which is retried.
						if(rcvError == (int)StatusErrorCodes.COMM_OK) {
							// The answer must end with a 0x00 terminator
							if(_rxBuffer[POS_FRAME_START_DATA + dataLength - 1] != 0) {
								err = StatusErrorCodes.ERR_FRAME_FORMAT;
							}
							else {
								// Find 0x00 separating the variable-key and variablevalue
								int x = 0;
								for(; x<dataLength; x++) {
									if(_rxBuffer[POS_FRAME_START_DATA + x] == '\0')
										break;
								}
								if(x > dataLength - 2) {
									err = StatusErrorCodes.ERR_FRAME_FORMAT;
								}
								else {
									key = Encoding.ASCII.GetString(_rxBuffer, POS_FRAME_START_DATA, x);
									value = Encoding.ASCII.GetString(_rxBuffer, POS_FRAME_START_DATA + x + 1, dataLength - x - 2);
									return StatusErrorCodes.COMM_OK;
								}
							}
						}
					}
				}
			}
			if(retries == PROTOCOL_RETRIES)
				err = StatusErrorCodes.ERR_RETRIES;
			return err;
		}
		
		/// <summary>
		/// Collects all matching variables, reports each as STAT_GET_VARIABLES_X, and on success
		/// reports the whole text in STAT_GET_VARIABLES_COMPL.
		/// </summary>
		private StatusErrorCodes TransmitGetVariables(int sessionID, string variableKey, bool inclTermId, VariableDataFormat fmt) {
			StatusErrorCodes status = StatusErrorCodes.COMM_OK;
			int count = 0;
			string key = "";
			string value = "";
			string terminalId = "";
			string output = "";
			
			// JSON?
			if(fmt == VariableDataFormat.JSON)
				output = "{\n";

			OnStatusInformation(StatusErrorCodes.STAT_GET_VARIABLES, variableKey, "");

			// Transmit pattern and receive count
			status = TransmitGetVariablesCommand(sessionID, variableKey, inclTermId, ref count, ref terminalId);
			if(status != StatusErrorCodes.COMM_OK) {
				System.Diagnostics.Trace.WriteLine(string.Format("TransmitGetVariablesCommand error = {0}", status));
				return status;
			}

			// --- Format or report ID ---
			if(inclTermId) {
				OnStatusInformation(StatusErrorCodes.STAT_GET_VARIABLES_X, "id", terminalId);
				if(fmt == VariableDataFormat.JSON)
					output += string.Format("  \"id\": \"{0}\",\n", EscapeJson(terminalId));
			}
			
			// With the ID "T1" and one variable a=1, the finished JSON is {\n  "id": "T1",\n
			// "variables": {\n    "a": "1"\n  }\n}; plain text would be a=1 followed by a newline.
			if(fmt == VariableDataFormat.JSON)
				output += "  \"variables\": {\n";
			
			int block = 0;
			for(int i=0; i<count; i++) {
				if((status = TransmitGetVariablesX(sessionID, block, ref key, ref value)) != StatusErrorCodes.COMM_OK) {
					System.Diagnostics.Trace.WriteLine(string.Format("Err TRGV {0}", status));
					break;
				}
				System.Diagnostics.Trace.WriteLine(string.Format("Received variable: |{0}={1}|", key, value));
				OnStatusInformation(StatusErrorCodes.STAT_GET_VARIABLES_X, key, value);
				switch(fmt) {
					// --- Plain text? ---
					case VariableDataFormat.PlainText:
						output += string.Format("{0}={1}\n", key, value);
						break;
						// --- Manages JSON output
					case VariableDataFormat.JSON:
						output += string.Format("    \"{0}\": \"{1}\"", EscapeJson(key), EscapeJson(value));
						// No comma after the entry with index count - 1; if the loop stops early
						// the text stays unfinished, but it is then never reported.
						output += i == (count-1) ? "\n" : ",\n";
						break;
				}
				// Next
				if(++block > 255) 
					block = 0;
			}
			
			// Closing braces are added only after every variable was read.
			if((status == StatusErrorCodes.COMM_OK)) {
				// Close JSON tag?
				if(fmt == VariableDataFormat.JSON) {
					output += "  }\n}";
				}
				// STAT_GET_VARIABLES_COMPL is raised only after END is acknowledged; FINISH's
				// result is not examined.
				if(TransmitEndFinishFrame(sessionID, CMD_GET_VARIABLE_END) == StatusErrorCodes.COMM_OK) {
					TransmitEndFinishFrame(sessionID, CMD_GET_VARIABLE_FINISH);
					OnStatusInformation(StatusErrorCodes.STAT_GET_VARIABLES_COMPL, output, "");
				}
				else {
					return status;
				}
			}
			return status;
		}
		#endregion
		/// <summary>
		/// Output layouts for the terminal's time and date, passed with the received values to
		/// TimeDateFmtString.
		/// </summary>
		public enum TimeDateFmt {
			FmthhmmssDDMMYYYYY = 0,
			FmthhmmssDDMMYY = 1,
			FmthhmmssMMDDYYYY = 2,
			FmthhmmssMMDDYY = 3,
			FmthhmmssYYYYMMDD = 4,
			FmthhmmssYYMMDD = 5,
			FmthhmmDDMMYYYYY = 6,
			FmthhmmDDMMYY = 7,
			FmthhmmMMDDYYYY = 8,
			FmthhmmMMDDYY = 9,
			FmthhmmYYYYMMDD = 10,
			FmthhmmYYMMDD = 11,
			Fmthhmmss = 12,
			Fmthhmm = 13,
			FmtDDMMYYYYY = 14,
			FmtDDMMYY = 15,
			FmtMMDDYYYY = 16,
			FmtMMDDYY = 17,
			FmtYYYYMMDD = 18,
			FmtYYMMDD = 19,
		};
		
		/// <summary>
		/// How StoreDataInFile treats the PC file: append to it, replace it, or write under a new
		/// extension or numbered name.
		/// </summary>
		public enum DownType {
			DownAppend = 0,
			DownOverwrite = 1,
			DownNewExtension = 2,
			DownNewFile = 3
		};

		/// <summary>
		/// Stop rule for the protocol thread: CommContinuous runs until stopped, CommSuccess ends
		/// after the given number of sessions that finished every action, and CommNoAnswer ends
		/// after that many failed polls in a row.
		/// </summary>
		public enum CommType {
			CommContinuous = 0,
			CommSuccess = 1,
			CommNoAnswer = 2
		};

		/// <summary>
		/// Layout of the text in STAT_GET_VARIABLES_COMPL, key=value lines or a JSON object.
		/// </summary>
		public enum VariableDataFormat {
			PlainText = 0,
			JSON
		};

		/// <summary>
		/// Public set of status names with positive short values; the events in this class are
		/// raised with StatusErrorCodes values instead.
		/// </summary>
		public enum StatusCodes : short {
			COMM_OK = 1,
			ERR_NO_RESPONSE = 10,
			ERR_CRC = 20,
			ERR_CMD_MISMATCH = 30,
			ERR_FRAME_LENGTH = 40,
			ERR_SESSION_ID = 50,
			ERR_SENDING_FRAME = 60,
			ERR_OPEN_FILE = 70,
			ERR_READ_FROM_FILE = 80,
			ERR_WRITE_TO_FILE = 90,
			ERR_WRONG_BLOCK = 100,
			ERR_FILE_SIZE = 110,
			ERR_FILE_UNAVAILABLE = 120,
			ERR_RETRIES = 130,
			ERR_MAX_FRAME = 140,
			ERR_PC_PATH_NOT_EXIST = 150,
			ERR_OPEN_PC_FILE = 160,
			ERR_PC_FILE_UNAVAILABLE = 170,
			ERR_USER_ABORT = 180,
			ERR_CANNOT_OPEN_PORT = 190,
			ERR_NO_MORE_EXT_AVAIL = 200,
			ERR_NO_MORE_FNAME_AVAIL = 210,
			ERR_FILE_SIZE_MISMATCH = 220,
			ERR_NOT_SUPPORTED = 230,
			ERR_COMPORT_ERROR = 240,
			STAT_ABORT_X_SUCCES = 1000,
			STAT_ABORT_X_NO_ANSWER = 1010,
			STAT_GET_TIME_DATE = 1020,
			STAT_GET_TIME_DATE_OK = 1030,
			STAT_SET_TIME_DATE = 1040,
			STAT_SET_TIME_DATE_OK = 1050,
			STAT_SET_LOCAL_TD = 1060,
			STAT_SET_LOCAL_TD_OK = 1070,
			STAT_RECEIVE_FILE = 1080,
			STAT_RECEIVE_FILE_OK = 1090,
			STAT_CONT_ON_NOT_AVAIL = 1100,
			STAT_TRANSMIT_FILE = 1110,
			STAT_TRANSMIT_FILE_OK = 1120,
			STAT_GET_OS_VERSION = 1130,
			STAT_GET_OS_VERSION_OK = 1140,
			STAT_GET_APP_VERSION = 1150,
			STAT_GET_APP_VERSION_OK = 1160,
			STAT_LIST_FILES = 1170,
			STAT_LIST_FILES_COUNT = 1180,
			STAT_LIST_FILE_X = 1190,
			STAT_LIST_FILES_COMPL = 1200,
			STAT_SESSION_COMPLETE = 1210,
			STAT_OSECOMM_VERSION = 1220,
			STAT_DELETE_FILES = 1300,
			STAT_DELETE_FILES_COUNT = 1310,
			STAT_DELETE_FILE_X = 1320,
			STAT_DELETE_FILES_COMPL = 1330,
			STAT_SET_VARIABLE = 1400,
			STAT_SET_VARIABLE_OK = 1410,
			STAT_GET_VARIABLES = 1420,
			STAT_GET_VARIABLES_COUNT = 1430,
			STAT_GET_VARIABLES_X = 1440,
			STAT_GET_VARIABLES_COMPL = 1450
		}

		/// <summary>
		/// Internal result codes: 0 is success and every other value is negative, so
		/// PollForTerminal can return either a session ID of 0 or more or one of these in the same
		/// int. Error bytes from the terminal are negated and then compared with these names, for
		/// example byte 7 as ERR_OPEN_FILE.
		/// </summary>
		internal enum StatusErrorCodes {
			COMM_OK = 0,
			ERR_NO_RESPONSE = -1,
			ERR_CRC = -2,
			ERR_CMD_MISMATCH = -3,
			ERR_FRAME_LENGTH = -4,
			ERR_SESSION_ID = -5,
			ERR_SENDING_FRAME = -6,
			ERR_OPEN_FILE = -7,
			ERR_READ_FROM_FILE = -8,
			ERR_WRITE_TO_FILE = -9,
			ERR_WRONG_BLOCK = -10,
			ERR_FILE_SIZE = -11,
			ERR_POLL_COMMAND = -12,
			ERR_FILE_UNAVAILABLE = -13,
			ERR_RETRIES = -14,
			ERR_MAX_FRAME = -15,
			ERR_PC_PATH_NOT_EXIST = -16,
			ERR_OPEN_PC_FILE = -17,
			ERR_PC_FILE_UNAVAILABLE = -18,
			ERR_CANNOT_OPEN_PORT = -19,
			ERR_NO_MORE_EXT_AVAIL = -20,
			ERR_NO_MORE_FNAME_AVAIL = -21,
			ERR_FILE_SIZE_MISMATCH = -22,
			ERR_NOT_SUPPORTED = -23,
			ERR_COMPORT_ERROR = -24,
			ERR_FRAME_FORMAT = -25,
			ERR_KEY_NOT_FOUND = -26,
			ERR_USER_ABORT = -30,
			STAT_ABORT_X_SUCCES = -100,
			STAT_ABORT_X_NO_ANSWER = -101,
			STAT_GET_TIME_DATE = -102,
			STAT_GET_TIME_DATE_OK = -103,
			STAT_SET_TIME_DATE = -104,
			STAT_SET_TIME_DATE_OK = -105,
			STAT_SET_LOCAL_TD = -106,
			STAT_SET_LOCAL_TD_OK = -107,
			STAT_RECEIVE_FILE = -108,
			STAT_RECEIVE_FILE_OK = -109,
			STAT_CONT_ON_NOT_AVAIL = -110,
			STAT_TRANSMIT_FILE = -111,
			STAT_TRANSMIT_FILE_OK = -112,
			STAT_GET_OS_VERSION = -113,
			STAT_GET_OS_VERSION_OK = -114,
			STAT_GET_APP_VERSION = -115,
			STAT_GET_APP_VERSION_OK = -116,
			STAT_LIST_FILES = -117,
			STAT_LIST_FILES_COUNT = -118,
			STAT_LIST_FILE_X = -119,
			STAT_LIST_FILES_COMPL = -120,
			STAT_SESSION_COMPLETE = -121,
			STAT_DELETE_FILES = -122,
			STAT_DELETE_FILES_COUNT = -123,
			STAT_DELETE_FILE_X = -124,
			STAT_DELETE_FILES_COMPL = -125,
			STAT_OSECOMM_VERSION = -126,
			STAT_SET_VARIABLE = -127,
			STAT_SET_VARIABLE_OK = -128,
			STAT_GET_VARIABLES = -129,
			STAT_GET_VARIABLES_COUNT = -130,
			STAT_GET_VARIABLES_X = -131,
			STAT_GET_VARIABLES_COMPL = -132
		}
	}
}
