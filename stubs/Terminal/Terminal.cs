// Stand-in for the hand-held terminal, not the device itself: it opens a pseudo-terminal, links
// COM<n> in the current folder to its slave end and answers the OseComm frames on the master end
// from what it holds: its files (drive d is the sub-folder d of its folder), its clock (this
// machine's local time plus the offset that the last set time/date made) and its variables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Mivanix.Stubs
{
	public sealed class Terminal : IDisposable {
		#region Settings
		public int Id { get; set; } = 4711;
		public byte VersionMajor { get; set; } = 1;
		public byte VersionMinor { get; set; } = 2;
		public int MaxFrameSize { get; set; } = 1024;
		public string OsVersion { get; set; } = "Stand-in OS 1.0";
		public string ApplicationVersion { get; set; } = "Stand-in application 1.0";
		// False for a terminal out of reach: it reads the frames but answers none.
		public bool Answering { get; set; } = true;
		#endregion

		public DateTime Clock => DateTime.Now + clockOffset;
		public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>();
		// The bytes received outside frames, where an IrDA adapter's speed byte lands.
		public List<byte> OutsideFrames { get; } = new List<byte>();

		readonly string folder;
		readonly string link;
		readonly int master;
		readonly int slave;
		readonly Thread thread;
		readonly CRC16 crc16 = new CRC16();
		readonly byte[] input = new byte[4096];
		int inputLength;
		int inputPos;
		volatile bool stopping;
		TimeSpan clockOffset;
		// The file that the PC receives, the file that it transmits, and the matches of a listing,
		// a delete or a get variables, served one entry at a time.
		byte[] readData;
		int readPos;
		FileStream writeFile;
		long writeSize;
		List<string> entries = new List<string>();
		int entryPos;

		public Terminal(int comNumber, string folder) {
			this.folder = folder;
			byte[] name = new byte[256];
			if(openpty(out master, out slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
				throw new IOException("openpty failed: " + Marshal.GetLastPInvokeErrorMessage());
			byte[] termios = new byte[256];
			tcgetattr(slave, termios);
			cfmakeraw(termios);
			tcsetattr(slave, 0, termios);
			link = "COM" + comNumber;
			File.Delete(link);
			File.CreateSymbolicLink(link, Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0)));
			thread = new Thread(Serve) { IsBackground = true, Name = "Stand-in terminal" };
			thread.Start();
		}

		public void Dispose() {
			stopping = true;
			thread.Join(2000);
			File.Delete(link);
			writeFile?.Dispose();
			close(master);
			close(slave);
		}

		void Serve() {
			try {
				while(true) {
					byte start = Next();
					if(start != 0x50) {
						OutsideFrames.Add(start);
						continue;
					}
					int length = Next() << 8 | Next();
					if(length < 6 || length > 16384)
						continue;
					byte[] frame = new byte[length];
					frame[0] = start;
					frame[1] = (byte)(length >> 8);
					frame[2] = (byte)length;
					for(int i = 3; i < length; i++)
						frame[i] = Next();
					ushort crc = crc16.CalcCrc16(frame, length - 2);
					if(frame[length - 2] != crc >> 8 || frame[length - 1] != (byte)crc || !Answering)
						continue;
					try {
						if(length == 6)
							Send(0xFE, 0, 0, new byte[] { (byte)(MaxFrameSize >> 8), (byte)MaxFrameSize, VersionMajor, VersionMinor });
						else
							Answer(frame[6], frame[8], frame[9..(length - 2)]);
					}
					catch(Exception e) {
						Console.Error.WriteLine("Stand-in terminal: command {0:X2} not answered: {1}", frame[6], e.Message);
					}
				}
			}
			catch(OperationCanceledException) {
			}
		}

		// The next byte from the PC; throws OperationCanceledException once the terminal stops.
		byte Next() {
			while(inputPos == inputLength) {
				if(stopping)
					throw new OperationCanceledException();
				PollFd fd = new PollFd { fd = master, events = 1 };
				if(poll(ref fd, 1, 100) > 0) {
					inputLength = (int)Math.Max(0, read(master, input, input.Length));
					inputPos = 0;
				}
			}
			return input[inputPos++];
		}

		void Answer(byte command, byte block, byte[] data) {
			byte[] answer = new byte[0];
			int error = 0;
			switch(command) {
				case 0x00: case 0x12: case 0x13: case 0x32: case 0x33: case 0x42: case 0x43: case 0x53: case 0x54:
					break;
				case 0x01: {
					DateTime now = Clock;
					answer = new byte[] { (byte)now.Hour, (byte)now.Minute, (byte)now.Second, (byte)now.Day, (byte)now.Month, (byte)(now.Year >> 8), (byte)now.Year };
					break;
				}
				case 0x02:
					clockOffset = new DateTime(data[5] << 8 | data[6], data[4], data[3], data[0], data[1], data[2]) - DateTime.Now;
					break;
				case 0x03:
					answer = Encoding.ASCII.GetBytes(OsVersion);
					break;
				case 0x04:
					answer = Encoding.ASCII.GetBytes(ApplicationVersion);
					break;
				case 0x10: {
					string path = FilePath(data);
					if(!File.Exists(path)) {
						error = 13;
						break;
					}
					try {
						readData = File.ReadAllBytes(path);
					}
					catch(Exception e) when(e is IOException || e is UnauthorizedAccessException) {
						error = 7;
						break;
					}
					readPos = 0;
					answer = Number(readData.Length, 4);
					break;
				}
				case 0x11: {
					int count = Math.Min(MaxFrameSize - 11, readData.Length - readPos);
					answer = readData[readPos..(readPos + count)];
					readPos += count;
					break;
				}
				case 0x20:
					try {
						writeFile = new FileStream(FilePath(data), FileMode.Create);
						writeSize = data[14] << 24 | data[15] << 16 | data[16] << 8 | data[17];
					}
					catch(Exception e) when(e is IOException || e is UnauthorizedAccessException) {
						error = 7;
					}
					break;
				case 0x21:
					if(writeFile.Length + data.Length > writeSize) {
						error = 11;
						break;
					}
					try {
						writeFile.Write(data);
					}
					catch(IOException) {
						error = 9;
					}
					break;
				case 0x22: case 0x23:
					writeFile?.Dispose();
					writeFile = null;
					break;
				case 0x30: case 0x40: {
					string drive = Path.Combine(folder, data[13].ToString());
					entries = Directory.Exists(drive) ? Directory.GetFiles(drive).Where(f => Matches(Name(data), Path.GetFileName(f))).OrderBy(f => f, StringComparer.Ordinal).ToList() : new List<string>();
					entryPos = 0;
					answer = Number(entries.Count, 2);
					break;
				}
				case 0x31: {
					FileInfo file = new FileInfo(entries[entryPos++]);
					answer = new byte[13];
					Encoding.ASCII.GetBytes(file.Name).CopyTo(answer, 0);
					answer = answer.Concat(Number(file.Length, 4)).ToArray();
					break;
				}
				case 0x41: {
					string path = entries[entryPos++];
					File.Delete(path);
					answer = Encoding.ASCII.GetBytes(Path.GetFileName(path) + "\0");
					break;
				}
				case 0x50: {
					string[] keyValue = Encoding.ASCII.GetString(data).Split('\0');
					Variables[keyValue[0]] = keyValue[1];
					break;
				}
				case 0x51: {
					string pattern = Name(data);
					entries = Variables.Keys.Where(k => Matches(pattern, k)).ToList();
					entryPos = 0;
					if(entries.Count == 0)
						error = 26;
					else
						answer = Number(entries.Count, 2).Concat(Encoding.ASCII.GetBytes(data[pattern.Length + 1] != 0 ? Id.ToString() : "")).ToArray();
					break;
				}
				case 0x52: {
					string key = entries[entryPos++];
					answer = Encoding.ASCII.GetBytes(key + "\0" + Variables[key] + "\0");
					break;
				}
				default:
					return;
			}
			Send(command, error, block, answer);
		}

		// The NUL-terminated name, pattern or key at the start of a command's data.
		static string Name(byte[] data) {
			int end = Array.IndexOf(data, (byte)0);
			return Encoding.ASCII.GetString(data, 0, end < 0 ? data.Length : end);
		}

		string FilePath(byte[] data) {
			return Path.Combine(folder, data[13].ToString(), Name(data));
		}

		// An empty pattern matches every name; '*' stands for any run of characters, '?' for one.
		static bool Matches(string pattern, string name) {
			return pattern.Length == 0 || Regex.IsMatch(name, "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
		}

		static byte[] Number(long value, int length) {
			byte[] bytes = new byte[length];
			for(int i = 0; i < length; i++)
				bytes[i] = (byte)(value >> (8 * (length - 1 - i)));
			return bytes;
		}

		void Send(byte command, int error, byte block, byte[] data) {
			byte[] frame = new byte[data.Length + 11];
			frame[0] = 0x54;
			frame[1] = (byte)(frame.Length >> 8);
			frame[2] = (byte)frame.Length;
			frame[3] = (byte)(Id >> 16);
			frame[4] = (byte)(Id >> 8);
			frame[5] = (byte)Id;
			frame[6] = command;
			frame[7] = (byte)error;
			frame[8] = block;
			data.CopyTo(frame, 9);
			ushort crc = crc16.CalcCrc16(frame, frame.Length - 2);
			frame[^2] = (byte)(crc >> 8);
			frame[^1] = (byte)crc;
			for(int done = 0; done < frame.Length; )
				done += (int)write(master, ref frame[done], frame.Length - done);
		}

		public static void Main(string[] args) {
			using(Terminal terminal = new Terminal(int.Parse(args[0]), args[1])) {
				ManualResetEvent stop = new ManualResetEvent(false);
				using PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
				using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
				Console.WriteLine("Stand-in terminal {0} on {1}, files in {2}; Ctrl+C stops it.", terminal.Id, terminal.link, Path.GetFullPath(args[1]));
				stop.WaitOne();
			}
		}

		#region libc
		struct PollFd {
			public int fd;
			public short events;
			public short revents;
		}

		[DllImport("libc", SetLastError = true)]
		static extern int openpty(out int master, out int slave, byte[] name, IntPtr termp, IntPtr winp);
		[DllImport("libc")]
		static extern int tcgetattr(int fd, byte[] termios);
		[DllImport("libc")]
		static extern void cfmakeraw(byte[] termios);
		[DllImport("libc")]
		static extern int tcsetattr(int fd, int actions, byte[] termios);
		[DllImport("libc")]
		static extern int poll(ref PollFd fds, nuint count, int timeout);
		[DllImport("libc")]
		static extern nint read(int fd, byte[] buffer, nint count);
		[DllImport("libc")]
		static extern nint write(int fd, ref byte buffer, nint count);
		[DllImport("libc")]
		static extern int close(int fd);
		#endregion
	}
}
