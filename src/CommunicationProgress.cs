/*
 * Tracks a progress percentage scaled against a maximum value, and flags when it changes after the
 * last read. Callers set the max value and an optional max percentage, then feed in current
 * values. Reading Percentage clears the flag, so IsUpdated reports only changes made since the
 * previous read.
 */
namespace Mivanix
{
	class CommunicationProgress
	{
		private int _percentage = 0;
		private long _maxValue = 0;
		private bool _isUpdated = false;
		private int _maxPercentage = 100;

		#region Constructors
		public CommunicationProgress()
		{
			_maxPercentage = 100;
			_percentage = 0;
			_maxValue = 0;
			_isUpdated = false;
		}	// CommunicationProgress
		#endregion

		#region Methods

		public void SetMaxPercentage(int maxPercentage)
		{
			// Verifies if maxPercentage has a valid value
			if(maxPercentage > 100 || maxPercentage < 0)
				return;

			_maxPercentage = maxPercentage;
			_isUpdated = true;
		}	// SetMaxPercentage

		public void SetMaxValue(long maxValue)
		{
			if(maxValue == 0)
				return;

			_maxValue = maxValue;
			_isUpdated = true;
		}	// SetMaxValue

		/// <summary>
		/// Example: a max value of 200, a current value of 50 and a max percentage of 100 give 25.
		/// </summary>
		public void SetCurrentValue(long currentValue)
		{
			// If no max value is set, any current value reports 100 percent.
			int perc = 100;

			// Verifies if _maxValue is setted
			if(_maxValue != 0)
				perc = (int)((_maxPercentage * currentValue) / _maxValue);

			SetPercentage(perc);
		}	// SetCurrentValue

		public void SetPercentage(int percentage)
		{
			if(percentage > 100)
				percentage = 100;

			if(percentage != _percentage)
				_isUpdated = true;
			
			_percentage = percentage;
		}	// SetPercentage
		#endregion

		#region Properties
		public int Percentage{get{_isUpdated = false; return _percentage;}}
		public bool IsUpdated{ get{ return _isUpdated;}}
		#endregion

	}	// CommunicationProgress
}	// namespace Mivanix
