using System;
using System.Buffers.Binary;
using DRAVEVIO.PCM.PCMInterfaces.Communication;

namespace DRAVEVIO.PCM.DRCON
{
	/// <summary>
	/// Header of a MEDREC16 recording (file "26"). Big-endian 16-bit words, signed unless said:
	///  0 RecordingLength (blocks)        2 TaskSamples (samples per block)
	///  4 TriggeringPoint (blocks before the trigger)
	///  6 UsedAnalogChannels (unsigned bit mask, bit n = analog channel n + 1)
	///  8 TriggeringChannelA             10 TriggeringChannelD   (1-based, -1 when not the source)
	/// 12 TriggeringExternal (-1 when not the source)
	/// 14 ExtensionRecording (0 or 1)
	/// 16 year, 18 month, 20 day, 22 hour, 24 minute, 26 second of the trigger
	/// 28 microseconds of the trigger (32-bit)
	/// </summary>
	public class MEDREC16Header
	{
		public int RecordingLength;
		public int TaskSamples;
		public int TriggeringPoint;
		public int UsedAnalogChannels;
		public int TriggeringChannelA;
		public int TriggeringChannelD;
		public int TriggeringExternal;
		public bool ExtensionRecording;
		public TimeStamp TriggeringTime;

		public void Parse(PCMFileDescription fd)
		{
			byte[] b = fd.Bytes;
			RecordingLength = word(b, 0);
			TaskSamples = word(b, 2);
			TriggeringPoint = word(b, 4);
			UsedAnalogChannels = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(6));
			TriggeringChannelA = word(b, 8);
			TriggeringChannelD = word(b, 10);
			TriggeringExternal = word(b, 12);
			ExtensionRecording = word(b, 14) != 0;
			DateTime time = new DateTime(word(b, 16), word(b, 18), word(b, 20), word(b, 22), word(b, 24), word(b, 26));
			TriggeringTime = new TimeStamp(time.AddTicks(BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(28)) * 10L));
		}

		private static int word(byte[] b, int offset)
		{
			return BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(offset));
		}
	}
}
