using System.Collections.Generic;

namespace Mivanix
{
	/// <summary>
	/// Renders a terminal's time and date in one of the OseComm.TimeDateFmt formats.
	/// </summary>
	internal class TimeDateFmtString
	{
		private string _timeDateFormatString;

		public TimeDateFmtString(short hour, short minute, short second, short day, short month, short year, OseComm.TimeDateFmt format)
		{
			// The name after "Fmt" spells the layout: hh, mm, ss for the time, then DD, MM and
			// YYYY (some names write YYYYY) or YY for the date, in their order.
			string name = format.ToString().Substring(3);
			List<string> time = new List<string>();
			List<string> date = new List<string>();

			for(int i = 0, run; i < name.Length; i += run)
			{
				for(run = 1; i + run < name.Length && name[i + run] == name[i]; run++)
					;
				switch(name[i])
				{
					case 'h': time.Add(hour.ToString("D2")); break;
					case 'm': time.Add(minute.ToString("D2")); break;
					case 's': time.Add(second.ToString("D2")); break;
					case 'D': date.Add(day.ToString("D2")); break;
					case 'M': date.Add(month.ToString("D2")); break;
					case 'Y': date.Add(run == 2 ? (year % 100).ToString("D2") : year.ToString("D4")); break;
				}
			}

			string timeString = string.Join(":", time);
			string dateString = string.Join("-", date);
			_timeDateFormatString = (timeString.Length > 0 && dateString.Length > 0) ? timeString + " " + dateString : timeString + dateString;
		}	// TimeDateFmtString

		public string TimeDateFormatString{ get{return _timeDateFormatString;}}
	}	// TimeDateFmtString
}	// namespace Mivanix
