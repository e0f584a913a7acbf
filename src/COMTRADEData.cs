using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DRAVEVIO.PCM.DRCON
{
	/// <summary>
	/// Form of the COMTRADE data file; this connector writes it binary.
	/// </summary>
	public enum DataFileType
	{
		BINARY
	}

	public class AnalogChannel
	{
		public string ChannelID;
		public int ChannelNumber;
		public double ChannelMultiplier;
		public string Unit;
		internal List<int> Samples = new List<int>();
	}

	public class DigitalChannel
	{
		public string ChannelID;
		public int ChannelNumber;
		internal List<int> Samples = new List<int>();
	}

	/// <summary>
	/// One recording in COMTRADE terms (IEEE C37.111-1999): its channels, samples and time
	/// stamps, written as NAME.cfg, NAME.dat and NAME.hdr.
	/// </summary>
	public class COMTRADEData
	{
		private ArrayList analogChannels = new ArrayList();
		private ArrayList digitalChannels = new ArrayList();
		private int samplingRate;

		public DataFileType COMTRADEDataFileType;
		public string StationName;
		public string DeviceID;
		public string SoftwareName;
		public string SoftwareVersion;
		public double LineFrequency;
		public TimeStamp TriggerPointTimeStamp;
		public TimeStamp DataValueTimeStamp;
		public int TriggeringChannelA = -1;
		public int TriggeringChannelD = -1;

		public int AnalogChannelCount
		{
			get { return analogChannels.Count; }
		}

		public int DigitalChannelCount
		{
			get { return digitalChannels.Count; }
		}

		/// <summary>
		/// The recorder samples at one rate, so a recording has a single rate line.
		/// </summary>
		public void AddSamplingRate(int rate)
		{
			samplingRate = rate;
		}

		public void AddChannel(AnalogChannel channel)
		{
			analogChannels.Add(channel);
		}

		public void AddChannel(DigitalChannel channel)
		{
			digitalChannels.Add(channel);
		}

		public void AddAnalogSample(int channel, int value)
		{
			((AnalogChannel)analogChannels[channel]).Samples.Add(value);
		}

		public void AddDigitalSample(int channel, int value)
		{
			((DigitalChannel)digitalChannels[channel]).Samples.Add(value);
		}

		private int SampleCount
		{
			get
			{
				if (analogChannels.Count > 0)
					return ((AnalogChannel)analogChannels[0]).Samples.Count;
				return digitalChannels.Count > 0 ? ((DigitalChannel)digitalChannels[0]).Samples.Count : 0;
			}
		}

		/// <summary>
		/// Writes the files into path. NAME is name without its extension, or when name is empty
		/// the trigger time, so that each recording gets files of its own.
		/// </summary>
		public void Write(string path, string name)
		{
			if (String.IsNullOrEmpty(name))
				name = TriggerPointTimeStamp.Time.ToString("yyyyMMdd_HHmmss_ffffff", CultureInfo.InvariantCulture);
			else
				name = Path.GetFileNameWithoutExtension(name);
			string file = Path.Combine(path ?? "", name);
			writeConfiguration(file + ".cfg");
			writeData(file + ".dat");
			File.WriteAllText(file + ".hdr", SoftwareName + " " + SoftwareVersion + "\r\nTriggering channel: "
				+ (TriggeringChannelA != -1 ? "analog " + TriggeringChannelA : TriggeringChannelD != -1 ? "digital " + TriggeringChannelD : "none") + "\r\n");
		}

		private void writeConfiguration(string fileName)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			StringBuilder cfg = new StringBuilder();
			cfg.Append(StationName + "," + DeviceID + ",1999\r\n");
			cfg.Append((AnalogChannelCount + DigitalChannelCount) + "," + AnalogChannelCount + "A," + DigitalChannelCount + "D\r\n");
			foreach (AnalogChannel ac in analogChannels)
				cfg.Append(ac.ChannelNumber + "," + ac.ChannelID + ",,," + ac.Unit + "," + ac.ChannelMultiplier.ToString(inv) + ",0,0,-32767,32767,1,1,P\r\n");
			foreach (DigitalChannel dc in digitalChannels)
				cfg.Append(dc.ChannelNumber + "," + dc.ChannelID + ",,,0\r\n");
			cfg.Append(LineFrequency.ToString(inv) + "\r\n1\r\n" + samplingRate + "," + SampleCount + "\r\n");
			cfg.Append(DataValueTimeStamp + "\r\n" + TriggerPointTimeStamp + "\r\n");
			cfg.Append(COMTRADEDataFileType + "\r\n1\r\n");
			File.WriteAllText(fileName, cfg.ToString());
		}

		/// <summary>
		/// Per sample: number and time stamp in microseconds (32-bit), one 16-bit word per analog
		/// channel, then the digital channels 16 to a word; little-endian.
		/// </summary>
		private void writeData(string fileName)
		{
			using (BinaryWriter writer = new BinaryWriter(File.Create(fileName)))
			{
				int count = SampleCount;
				for (int n = 0; n < count; ++n)
				{
					writer.Write((uint)(n + 1));
					writer.Write((uint)((long)n * 1000000 / samplingRate));
					foreach (AnalogChannel ac in analogChannels)
						writer.Write((short)Math.Max(-32767, Math.Min(32767, ac.Samples[n])));
					for (int w = 0; w < DigitalChannelCount; w += 16)
					{
						int word = 0;
						for (int k = w; k < Math.Min(w + 16, DigitalChannelCount); ++k)
							word |= ((DigitalChannel)digitalChannels[k]).Samples[n] << (k - w);
						writer.Write((ushort)word);
					}
				}
			}
		}
	}
}
