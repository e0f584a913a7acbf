// Stand-in for the MEDREC16 disturbance recorder (a device). Its parameters come from a
// name=value settings file (device.txt); it holds its recordings in memory, oldest first, and
// serves the oldest one as header file "26" and data file "27".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Stubs
{
	public class Recorder
	{
		private readonly List<byte[][]> recordings = new List<byte[][]>();
		private bool locked;
		private DateTime lastTrigger = DateTime.MinValue;

		public Recorder(Dictionary<string, string> settings)
		{
			Settings = settings;
		}

		/// <summary>Loads the settings: one name=value a line; blank lines and # comments are skipped.</summary>
		public static Recorder Load(string path)
		{
			Dictionary<string, string> settings = new Dictionary<string, string>();
			foreach (string line in File.ReadAllLines(path))
			{
				string text = line.Trim();
				int eq = text.IndexOf('=');
				if (text.Length > 0 && !text.StartsWith("#") && eq > 0)
					settings[text.Substring(0, eq).Trim()] = text.Substring(eq + 1).Trim();
			}
			return new Recorder(settings);
		}

		public Dictionary<string, string> Settings { get; }
		public int Count { get { return recordings.Count; } }
		public bool LedsLit { get; private set; }

		/// <summary>A parameter's value, or null when the recorder has no such parameter.</summary>
		public string Read(string name)
		{
			if (name == "225M16")
				return recordings.Count.ToString();
			if (name == "225V32")
				return recordings.Count > 0 ? "1" : "0";
			string value;
			return Settings.TryGetValue(name, out value) ? value : null;
		}

		/// <summary>Carries out a command parameter or stores a setting; false for an unknown name.</summary>
		public bool Write(string name, string value)
		{
			bool set = value == "1";
			switch (name)
			{
				case "225M1":
					if (set)
						record();
					return true;
				case "225M2":
					if (set)
						dropOldest();
					return true;
				case "1V11":
					if (set)
						LedsLit = false;
					return true;
				case "225V33":
					// Locking marks the oldest recording for read-out; the release drops it.
					if (set)
						locked = true;
					else if (locked)
						dropOldest();
					return true;
			}
			if (!Settings.ContainsKey(name))
				return false;
			Settings[name] = value;
			return true;
		}

		/// <summary>The oldest recording's header ("26") or data ("27"); null when there is none.</summary>
		public byte[] ReadFile(string name)
		{
			if (recordings.Count == 0)
				return null;
			if (name == "26")
				return recordings[0][0];
			if (name == "27")
				return recordings[0][1];
			return null;
		}

		private void dropOldest()
		{
			locked = false;
			if (recordings.Count > 0)
				recordings.RemoveAt(0);
		}

		private int setting(string name)
		{
			return int.Parse(Settings[name], CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Records a new recording: a header in the layout MEDREC16Header describes, and data blocks
		/// of analog words (16-bit float form), a run counter, a pad word when the analog word count
		/// is odd, and one digital word. Samples and digital words repeat the settings' lists.
		/// </summary>
		private void record()
		{
			int blocks = setting("rec.blocks");
			int taskSamples = setting("rec.tasksamples");
			int mask = setting("rec.analogmask");
			string trigger = Settings["rec.trigger"];
			int channelA = trigger.StartsWith("A") ? int.Parse(trigger.Substring(1)) : -1;
			int channelD = trigger.StartsWith("D") ? int.Parse(trigger.Substring(1)) : -1;
			DateTime now = DateTime.Now;
			if (now <= lastTrigger)
				now = lastTrigger.AddTicks(10);
			lastTrigger = now;

			MemoryStream header = new MemoryStream();
			int[] words = { blocks, taskSamples, setting("rec.pretrigger.blocks"), mask, channelA, channelD,
				trigger == "EXT" ? 1 : -1, setting("rec.extension"), now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second };
			foreach (int word in words)
				writeWord(header, word);
			int micro = (int)(now.Ticks % TimeSpan.TicksPerSecond / 10);
			writeWord(header, micro >> 16);
			writeWord(header, micro);

			List<double[]> analog = new List<double[]>();
			for (int i = 0; i < 16; ++i)
				if ((mask & (1 << i)) != 0)
					analog.Add(Array.ConvertAll(Settings["rec.analog" + (i + 1)].Split(','), s => double.Parse(s, CultureInfo.InvariantCulture)));
			string[] digital = Settings["rec.digital"].Split(',');
			MemoryStream data = new MemoryStream();
			for (int b = 0; b < blocks; ++b)
			{
				for (int j = 0; j < taskSamples; ++j)
					foreach (double[] values in analog)
						writeWord(data, encodeSample(values[(b * taskSamples + j) % values.Length]));
				writeWord(data, b);
				if ((analog.Count * taskSamples) % 2 != 0)
					writeWord(data, 0);
				writeWord(data, int.Parse(digital[b % digital.Length]));
			}
			recordings.Add(new byte[][] { header.ToArray(), data.ToArray() });
			LedsLit = true;
		}

		private static void writeWord(Stream s, int word)
		{
			s.WriteByte((byte)(word >> 8));
			s.WriteByte((byte)word);
		}

		/// <summary>
		/// The recorder's 16-bit float: exponent e in the top 4 bits, sign in bit 11, mantissa m in
		/// the low 11 bits; 2^(e-10) * (1 + m/2048) when positive, 2^(e-10) * (-2 + m/2048) when
		/// negative. Zero has no exact form and is stored as the smallest positive value.
		/// </summary>
		private static int encodeSample(double value)
		{
			if (value == 0)
				return 0;
			double size = Math.Abs(value);
			int exponent = value > 0 ? (int)Math.Floor(Math.Log2(size)) + 10 : (int)Math.Ceiling(Math.Log2(size)) + 9;
			exponent = Math.Max(0, Math.Min(15, exponent));
			double fraction = size / Math.Pow(2, exponent - 10);
			int mantissa = (int)Math.Round((value > 0 ? fraction - 1 : 2 - fraction) * 2048);
			mantissa = Math.Max(0, Math.Min(2047, mantissa));
			return (exponent << 12) | (value > 0 ? 0 : 0x0800) | mantissa;
		}
	}
}
