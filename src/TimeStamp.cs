using System;
using System.Globalization;

namespace DRAVEVIO.PCM.DRCON
{
	/// <summary>
	/// A point in time to the microsecond, written as COMTRADE writes time stamps.
	/// </summary>
	public class TimeStamp
	{
		private DateTime time;

		public TimeStamp(DateTime time)
		{
			this.time = time;
		}

		public DateTime Time
		{
			get { return time; }
		}

		public TimeStamp Clone()
		{
			return new TimeStamp(time);
		}

		public void subtract(decimal seconds)
		{
			time = time.AddTicks(-(long)Math.Round(seconds * TimeSpan.TicksPerSecond));
		}

		public override string ToString()
		{
			return time.ToString("dd/MM/yyyy,HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
		}
	}
}
