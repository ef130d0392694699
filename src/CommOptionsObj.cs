using SeldaTec = Mivanix.OseComm;
using System;
using System.IO;
using System.Linq;

namespace Mivanix
{
	/// <summary>
	/// Describes one terminal job; each constructor fixes the job kind and checks only the inputs
	/// that job uses.
	/// </summary>
	class CommOptionsObj
	{
		#region enum enumCommOptions
		public enum enumCommOptions
		{
			coGetTimeDate = 0,
			coSetTimeDate,
			coSetLocalTimeDate,
			coReceiveFileFromTerminal,
			coTransmitFileToTerminal,
			coGetOsVersion,
			coGetApplicationVersion,
			coGetFileListing,
			coDeleteFile,
            coSetVariable,
            coGetVariables,
		}
		#endregion

		private enumCommOptions _commOption = enumCommOptions.coGetOsVersion;

		#region set and get DataTime
		private string _pcFile;
		private SeldaTec.DownType _downType;
		private string _terminalFile;
		private bool _continueOnNotAvailable;
		private short _hours;
		private short _minutes;
		private short _seconds;
		private short _day;
		private short _month;
		private short _year;
		private SeldaTec.TimeDateFmt _fmtTimeDate = SeldaTec.TimeDateFmt.FmthhmmDDMMYYYYY;

        // Variables section
        string _variableKey;
        string _variableValue;
        bool _includeTerminalID;
        SeldaTec.VariableDataFormat _variableDataFormat;

		#endregion

		#region Constructors
		public CommOptionsObj()
		{
        }	// CommOptionsObj

		public CommOptionsObj(enumCommOptions commOption)
		{
			// The upper bound is 8, so coSetVariable and coGetVariables are rejected here and can
			// only be built through the variable constructors.
			if((int)commOption < 0 || (int)commOption > 8)
				throw new CommOptionsException("Invalid option value");
			else
				_commOption = commOption;
		}	// CommOptionsObj

		public CommOptionsObj(SeldaTec.TimeDateFmt fmtTimeDate)
		{
			_commOption = enumCommOptions.coGetTimeDate;
			// Only format values 0 to 19 are accepted; anything else throws before the object is
			// usable.
			if((int)fmtTimeDate >= 0 && (int)fmtTimeDate <= 19)
				_fmtTimeDate = fmtTimeDate;
			else
				throw new CommOptionsException("Time date invalid format");
		}	// CommOptionsObj

		public CommOptionsObj(short hours, short minutes, short seconds, short day, short month, short year)
		{
			try
			{
				_commOption = enumCommOptions.coSetTimeDate;
				// DateTime validates the fields together, so a day of 31 in a 30-day month or an
				// hour of 24 throws and is reported as a CommOptionsException.
				System.DateTime dt = new DateTime(year, month, day, hours, minutes, seconds);

				_hours = (short)dt.Hour;
				_minutes = (short)dt.Minute;
				_seconds = (short)dt.Second;
				_day = (short)dt.Day;
				_month = (short)dt.Month;
				_year = (short)dt.Year;
			}
			catch(Exception )
			{
				// I assume that if an exception is generated, is that a parameter has an invalid value by
				// that I throw a CommOptionsException exception
				throw new CommOptionsException("Error Time Date Value");
			}
		}	// CommOptionsObj
		#endregion

		#region receive and transmit file constructors
		/// <summary>
		/// Stays -1 for jobs that take no drive.
		/// </summary>
		private short _terminalDrive = -1;

		public CommOptionsObj(string pcFile, SeldaTec.DownType downType, string terminalFile, short terminalDrive, bool contOnNotAvail)
		{
			// This constructor always marks the job as a receive; the transmit overload differs
			// only by lacking a download type.
			_commOption = enumCommOptions.coReceiveFileFromTerminal;

			// Verify is the Pc file is a valid filename
			if(pcFile.Length < 3)
				throw new CommOptionsException("PC Filename error");
			_pcFile = pcFile;

			// Verify if the Download type is a valid value
			if((int)downType >= 0 && (int)downType < 4)
				_downType = downType;
			else
				throw new CommOptionsException("Error Download Type");

			// Verify if the SeldaTec_Terminal filename is a valid value
			if(!IsLegalTerminalFilename(terminalFile))
				throw new CommOptionsException("Error terminal filename");
			else
				_terminalFile = terminalFile;

			_terminalDrive = terminalDrive;
			_continueOnNotAvailable = contOnNotAvail;
		}	// CommOptionsObj

		public CommOptionsObj(string pcFile, string terminalFile, short terminalDrive, bool contOnNotAvail)
		{
			_commOption = enumCommOptions.coTransmitFileToTerminal;

			// Verify is the Pc file is a valid filename
			if(pcFile.Length < 3)
				throw new CommOptionsException("PC Filename error");
			_pcFile = pcFile;

			// Verify if the SeldaTec_Terminal filename is a valid value
			if(!IsLegalTerminalFilename(terminalFile))
				throw new CommOptionsException("Error terminal filename");
			else
				_terminalFile = terminalFile;

			_terminalDrive = terminalDrive;
			_continueOnNotAvailable = contOnNotAvail;
		}	// CommOptionsObj
		#endregion

		#region delete constructor
		/// <summary>
		/// The job kind is taken from the caller unchecked, so this overload can build any kind
		/// with only a filename and drive set.
		/// </summary>
		public CommOptionsObj(enumCommOptions commOption, string filename, short terminalDrive)
		{
			// Verify if the filename is legal
			if(!IsLegalTerminalFilename(filename))
				throw new CommOptionsException("Error terminal filename");
			
			_commOption = commOption;
			_terminalFile = filename;
			_terminalDrive = terminalDrive;
		}	// CommOptionsObj
		#endregion

        // constructors for variables
        public CommOptionsObj(string variableKey, string variableValue)
        {
            // Neither key nor value is validated, so null or empty strings pass through.
            _commOption = enumCommOptions.coSetVariable;
            _variableKey = variableKey;
            _variableValue = variableValue;
        }

        public CommOptionsObj(string variableKey, bool includeTerminalID, SeldaTec.VariableDataFormat dataFormat)
        {
            _commOption = enumCommOptions.coGetVariables;
            _variableKey = variableKey;
            _includeTerminalID = includeTerminalID;
            // Only formats 0 and 1 are accepted.
            if ((int)dataFormat < 0 || (int)dataFormat > 1)
                throw new CommOptionsException("Error Download Type");
            else
                _variableDataFormat = dataFormat;
        }

		// Verifies if a Filename is a valide filename
		// This procedure was made based on Microsoft SeldaTec_Terminal filename rules
		//	The name I base my code was "File Name Conventions (C++ Programming Guildlines).htm" form
		// http://msdn.microsoft.com/visualc/productinfo/overview/codelibrary/io/filenames.asp
		private bool IsLegalTerminalFilename(string fileName)
		{
			int len;
			int indexDot;
			
			// 1. Verifies all characters, if one is not valid, return false
			if((len = fileName.Length) > 12)
				return false;
			if(fileName.Contains('<'))
				return false;
			if(fileName.Contains('>'))
				return false;
			if(fileName.Contains(':'))
				return false;
			if(fileName.Contains('"'))
				return false;
			if(fileName.Contains('/'))
				return false;
			if(fileName.Contains('\\'))
				return false;
			if(fileName.Contains('|'))
				return false;
			if(fileName.Contains(' '))
				return false;

			// 2. Verifies the Length of file
			if((indexDot = fileName.IndexOf('.')) == -1)
			{
				// Without a dot the whole name is the base and must fit 8 characters.
				if(len > 8)
					return false;
			}
			else
			{
				// In this case, we have a file extension
				// 2.1 Verifies if the file name has one extension
				if(fileName.IndexOf('.', indexDot + 1) != -1)
					return false;
				
				// 2.2 Verifies if the file name has more the 8 characters
				if(indexDot > 8)
					return false;

				// 2.3 Verifies if the ".FileExtension" has more then 4 characters
				if(len - (indexDot + 1) > 3)
					return false;
			}

			return true;
		}	// IsLegalTerminalFilename


		#region Properties
		public enumCommOptions CommOptions{ get{return _commOption;}}

		// SetTime and GetTime 
		public SeldaTec.TimeDateFmt fmtTimeDate{ get{return _fmtTimeDate;}}
		public short Hour{ get{return _hours;}}
		public short Minutes{ get{return _minutes;}}
		public short Seconds{ get{return _seconds;}}
		public short Day{ get{return _day;}}
		public short Month{ get{return _month;}}
		public short Year{ get{return _year;}}

		// ReceiveFileFromTerminal and TransmitFileToTerminal
		public string PcFile{ get{return _pcFile;}}
		// ReceiveFileFromTerminal
		public SeldaTec.DownType downType{ get{return _downType;}}
		// ReceiveFileFromTerminal and TransmitFileToTerminal and Delete
		public string TerminalFile{ get{return _terminalFile;}}
		// ReceiveFileFromTerminal and TransmitFileToTerminal and Delete
		public short TerminalDrive{ get{return _terminalDrive;}}
		// ReceiveFileFromTerminal and TransmitFileToTerminal
		public bool ContinueOnNotAvailable{ get{return _continueOnNotAvailable;}}

        // SetVariable and GetVariables
        public string VariableKey { get { return _variableKey; } }
        
        // SetVariable
        public string VariableValue { get { return _variableValue; } }

        // GetVariables
        public bool IncludeTerminalID { get { return _includeTerminalID; } }
        public SeldaTec.VariableDataFormat VariableDataFormat { get { return _variableDataFormat; } }
        #endregion
	}	// CommOptionsObj
}	// namespace Mivanix
