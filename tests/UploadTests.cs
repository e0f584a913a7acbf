/*
 * Uploads recordings through the dispatcher into fresh temp folders and checks the files written.
 * Each recording yields one cfg, dat and hdr file, the recorder ends empty, and one upload event
 * is logged per recording. A target path ending in .cfg names the first saved file. SelectedUpload
 * runs one selected upload and is shared by UploadSelectedTests as an xUnit class fixture, so
 * those tests read the same cfg lines and binary dat records without uploading again.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
	public class UploadAllTests
	{
		[Fact]
		public void J5_UploadAllSavesEveryRecordingAndReadsItOut()
		{
			Host host = new Host(2);
			string folder = Host.NewFolder();
			host.Dispatcher.UploadIEDRecordings(host.Ied, folder);

			foreach (string extension in new[] { "*.cfg", "*.dat", "*.hdr" })
				Assert.Equal(2, Directory.GetFiles(folder, extension).Length);
			Assert.Equal(0, host.Recorder.Count);
			// Both events carry identity 1 while the recorder ends empty, so identity 1 names
			// whichever recording is current at each upload.
			Assert.Equal(new[] { "upload 1", "upload 1" }, host.Events);
		}
	}

	public class UploadToANewFileTests
	{
		[Fact]
		public void UploadAll_SavesTheFirstUnderTheNewNameAndKeepsTheOthers()
		{
			Host host = new Host(2);
			string folder = Host.NewFolder();
			// With a file path instead of a folder, the first recording is saved as feeder.cfg and
			// feeder.dat, and the second gets another name in the same folder, hence two cfg
			// files.
			host.Dispatcher.UploadIEDRecordings(host.Ied, Path.Combine(folder, "feeder.cfg"));

			Assert.True(File.Exists(Path.Combine(folder, "feeder.dat")));
			Assert.Equal(2, Directory.GetFiles(folder, "*.cfg").Length);
			Assert.Equal(0, host.Recorder.Count);
		}

		[Fact]
		public void UploadSelected_SavesUnderTheNewName()
		{
			Host host = new Host(1);
			string folder = Host.NewFolder();
			host.Dispatcher.UploadIEDRecordings(host.Ied, new ArrayList { 1 }, Path.Combine(folder, "feeder.cfg"));

			Assert.Equal(new[] { Path.Combine(folder, "feeder.cfg") }, Directory.GetFiles(folder, "*.cfg"));
			Assert.Equal(new[] { "upload 1" }, host.Events);
		}
	}

	/// <summary>One recording uploaded by the selected-recording job, read by the tests below.</summary>
	public class SelectedUpload
	{
		public readonly Host Host = new Host(1);
		public readonly string Folder = Host.NewFolder();
		public readonly string[] Cfg;
		public readonly byte[] Dat;

		public SelectedUpload()
		{
			Assert.True(Host.Dispatcher.IsUploadIEDRecordingSubsetPossible(Host.Ied));
			Host.Dispatcher.UploadIEDRecordings(Host.Ied, new ArrayList { 1 }, Folder);
			string[] cfg = Directory.GetFiles(Folder, "*.cfg");
			// The fields stay null unless exactly one cfg was written, and the tests then fail
			// when they read them.
			if (cfg.Length == 1)
			{
				Cfg = File.ReadAllLines(cfg[0]);
				Dat = File.ReadAllBytes(Path.ChangeExtension(cfg[0], ".dat"));
			}
		}
	}

	public class UploadSelectedTests : IClassFixture<SelectedUpload>
	{
		// Per sample: number, time stamp, IL1, IL2, UL1, one digital word.
		private const int RecordSize = 4 + 4 + 3 * 2 + 2;
		private readonly SelectedUpload upload;

		public UploadSelectedTests(SelectedUpload upload)
		{
			this.upload = upload;
		}

		/// <summary>
		/// The byte offset is sample × 16 plus offset, so word(1, 8) reads bytes 24 and 25, the IL1
		/// value of the second sample; offsets 10, 12 and 14 hold IL2, UL1 and the digital word.
		/// </summary>
		private short word(int sample, int offset)
		{
			return BitConverter.ToInt16(upload.Dat, sample * RecordSize + offset);
		}

		private double multiplier(int line)
		{
			return double.Parse(upload.Cfg[line].Split(',')[5], CultureInfo.InvariantCulture);
		}

		[Fact]
		public void J6_UploadSelectedSavesTheCurrentRecording()
		{
			foreach (string extension in new[] { "*.cfg", "*.dat", "*.hdr" })
				Assert.Single(Directory.GetFiles(upload.Folder, extension));
			Assert.Equal(new[] { "upload 1" }, upload.Host.Events);
			Assert.Equal(0, upload.Host.Recorder.Count);
			// 160 samples × 16 bytes = 2560 bytes, matching 40 blocks of 4 samples and the
			// "1000,160" line.
			Assert.Equal(160 * RecordSize, upload.Dat.Length);
			Assert.Contains("analog 1", File.ReadAllText(Directory.GetFiles(upload.Folder, "*.hdr")[0]));
		}

		[Fact]
		public void Dat_HoldsTheDecodedSamples_ScaledByTheChannelMultiplier()
		{
			// IL1 records 1.5 and -1.5 with scale 2.5; UL1 records 10 with scale 0.4.
			Assert.Equal(1500, word(0, 8));
			Assert.Equal(-1500, word(1, 8));
			Assert.Equal(10000, word(0, 12));
			// Stored word × cfg multiplier must equal value × √2 × scale, for example −1500 × m ≈
			// −1.5 × 1.414 × 2.5 ≈ −5.303, to nine decimals.
			Assert.Equal(-1.5 * Math.Sqrt(2) * 2.5, word(1, 8) * multiplier(2), 9);
			Assert.Equal(10 * Math.Sqrt(2) * 0.4, word(0, 12) * multiplier(4), 9);
		}

		[Fact]
		public void Cfg_MarksCurrentChannelsInAAndVoltageChannelsInKV()
		{
			// The second line counts the channels: 5 in all, 3 analog and 2 digital.
			Assert.Equal("5,3A,2D", upload.Cfg[1]);
			Assert.StartsWith("1,IL1,,,A,", upload.Cfg[2]);
			Assert.StartsWith("3,UL1,,,kV,", upload.Cfg[4]);
		}

		[Fact]
		public void Dat_PutsEachDigitalBitInItsChannel()
		{
			// Digital words 1, 2, 3 for the first three blocks of four samples: bit 0 is Trip,
			// bit 1 the second used channel, Breaker open.
			Assert.Equal(new[] { "1,Trip,,,0", "2,Breaker open,,,0" }, upload.Cfg.Skip(5).Take(2));
			// Samples 0 and 3 fall in the first block (word 1), sample 4 in the second (word 2)
			// and sample 8 in the third (word 3, both bits set).
			Assert.Equal(new short[] { 1, 1, 2, 3 }, new[] { word(0, 14), word(3, 14), word(4, 14), word(8, 14) });
		}

		[Fact]
		public void Cfg_FirstSampleComesThePreTriggerSpanBeforeTheTrigger()
		{
			string[] lines = upload.Cfg;
			// The start and trigger timestamps sit just before the BINARY line, and the rate line
			// sits just before them.
			int first = Array.IndexOf(lines, "BINARY") - 2;
			DateTime start = DateTime.ParseExact(lines[first], "dd/MM/yyyy,HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
			DateTime trigger = DateTime.ParseExact(lines[first + 1], "dd/MM/yyyy,HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
			// 40 ms is the 40 pre-trigger samples at 1000 Hz.
			Assert.Equal(TimeSpan.FromMilliseconds(40), trigger - start);
			Assert.Equal("1000,160", lines[first - 1]);
		}
	}
}
