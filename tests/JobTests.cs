using System.Collections;
using System.Linq;
using System.Data;
using System.Text.RegularExpressions;
using DRAVEVIO.PCM.DRCON;
using DRAVEVIO.PCM.Utility.Exceptions;
using Xunit;

namespace Tests
{
	public class JobTests
	{
		[Fact]
		public void J1_CountsTheRecordings()
		{
			// Host(2) writes two recordings before the dispatcher is asked anything.
			Host host = new Host(2);
			Assert.True(host.Dispatcher.IsNumberOfRecordingsAvailable(host.Ied));
			Assert.Equal(2, host.Count());
		}

		[Fact]
		public void Count_IsOneLessWhileTheLatestRecordingIsInOverwriteMode()
		{
			Host host = new Host(2);
			// Only the dispatcher's reported count is checked here, not Recorder.Count.
			host.Recorder.Settings["225V3"] = "2";
			Assert.Equal(1, host.Count());
		}

		[Fact]
		public void J2_ListsOneRowFromTheHeaderAndParameters()
		{
			Host host = new Host(2);
			DataTable table = host.Dispatcher.GetAvailableRecordingsData(host.Ied);

			// The expected column count is tied to the public property count of
			// RecordingInformationMedrec16, so adding a property to that type also changes the
			// table's columns.
			Assert.Equal(typeof(RecordingInformationMedrec16).GetProperties().Length, table.Columns.Count);
			DataRow row = Assert.Single(table.Rows.Cast<DataRow>());
			// Identity 1 is also the identity the delete and upload tests pass in their ArrayList.
			Assert.Equal(1, row["RecordingIdentity"]);
			Assert.Equal("IL1", row["TrigChannel"]);
			Assert.Equal("Station 1", row["StationId"]);
			Assert.Equal("Demo recorder 7", row["RecorderId"]);
			Assert.Equal(1000, row["SamplingFrequency"]);
			// 40 blocks of 4 samples at 1000 Hz, 10 of them before the trigger.
			Assert.Equal("0.16s", row["TotalRecordingTime"]);
			// 10 blocks × 4 samples = 40 samples, which at 1000 Hz is 0.04s; the post span is the
			// rest, 0.16 − 0.04 = 0.12s.
			Assert.Equal("0.04s", row["PreTriggeringTime"]);
			Assert.Equal("0.12s", row["PostTriggeringTime"]);
			// The percentages match those spans: 0.04 of 0.16 is 25%, and 0.12 of 0.16 is 75%.
			Assert.Equal("25%", row["PreTriggeringTimeSetting"]);
			Assert.Equal("75%", row["PostTriggeringTimeSetting"]);
			// The trigger time is checked only by its shape: two digits, two digits and four
			// digits for the date, then the time with six fractional digits.
			Assert.Matches(new Regex(@"^\d\d/\d\d/\d{4},\d\d:\d\d:\d\d\.\d{6}$"), (string)row["TrigDateTime"]);
		}

		/// <summary>
		/// rec.trigger selects the source. NONE is named External when 225V1 is "0" and Periodic
		/// when it is "1", while EXT reads External even with "1".
		/// </summary>
		[Theory]
		[InlineData("A2", "0", "IL2")]
		[InlineData("D3", "0", "Breaker open")]
		[InlineData("EXT", "1", "External")]
		[InlineData("NONE", "0", "External")]
		[InlineData("NONE", "1", "Periodic")]
		public void List_NamesTheTriggeringChannel(string trigger, string v1, string expected)
		{
			Host host = new Host();
			host.Recorder.Settings["rec.trigger"] = trigger;
			host.Recorder.Settings["225V1"] = v1;
			host.Recorder.Write("225M1", "1");
			DataTable table = host.Dispatcher.GetAvailableRecordingsData(host.Ied);
			Assert.Equal(expected, table.Rows[0]["TrigChannel"]);
		}

		[Fact]
		public void List_AfterAPeriodicRecordingWasDeleted_NamesTheNextOnesChannel()
		{
			Host host = new Host();
			host.Recorder.Settings["rec.trigger"] = "NONE";
			host.Recorder.Settings["225V1"] = "1";
			host.Recorder.Write("225M1", "1");
			host.Recorder.Settings["rec.trigger"] = "A1";
			host.Recorder.Write("225M1", "1");
			// The first recording is periodic and the second is triggered on A1, and the row
			// follows the first recording still on the recorder.
			Assert.Equal("Periodic", host.Dispatcher.GetAvailableRecordingsData(host.Ied).Rows[0]["TrigChannel"]);
			host.Dispatcher.DeleteRecordings(host.Ied, new ArrayList { 1 });
			Assert.Equal("IL1", host.Dispatcher.GetAvailableRecordingsData(host.Ied).Rows[0]["TrigChannel"]);
		}

		[Fact]
		public void List_OfAnEmptyRecorder_ThrowsWithTheFileStatus()
		{
			Host host = new Host();
			// An empty recorder makes the listing throw rather than return an empty table.
			PCMToolException e = Assert.Throws<PCMToolException>(() => host.Dispatcher.GetAvailableRecordingsData(host.Ied));
			Assert.Contains("ABORTED", e.Message);
		}

		[Fact]
		public void J3_ManualTrigRecordsOneMore()
		{
			Host host = new Host(1);
			Assert.True(host.Dispatcher.IsExecuteManualTrigPossible(host.Ied));
			host.Dispatcher.ExecuteManualTrig(host.Ied);
			Assert.Equal(2, host.Recorder.Count);
			Assert.Equal(new[] { "trig" }, host.Events);
		}

		[Fact]
		public void ManualTrig_OnAFullRecorder_RecordsNoneAndFailsWithoutItsEvent()
		{
			Host host = new Host(2);
			host.Recorder.Settings["225M3"] = "2";
			// The refused trigger leaves both the recording count and Events unchanged, so the
			// event is raised only after a successful trigger.
			PCMToolException e = Assert.Throws<PCMToolException>(() => host.Dispatcher.ExecuteManualTrig(host.Ied));
			Assert.Contains("ACCESS_DENIED", e.Message);
			Assert.Equal(2, host.Recorder.Count);
			Assert.Empty(host.Events);
		}

		[Fact]
		public void J4_ClearLEDsClearsTheRecordersLEDs()
		{
			Host host = new Host(1);
			// Host(1) starts with the LEDs lit, so the later false reading shows a real change.
			Assert.True(host.Recorder.LedsLit);
			Assert.True(host.Dispatcher.IsClearLEDsPossible(host.Ied));
			host.Dispatcher.ClearLEDs(host.Ied);
			Assert.False(host.Recorder.LedsLit);
			Assert.Equal(new[] { "clearleds" }, host.Events);
		}

		[Fact]
		public void J7_DeleteAllEmptiesTheRecorderWithOneEvent()
		{
			Host host = new Host(3);
			// The overload without a list deletes everything: three recordings go with a single
			// delete event, not one per recording.
			host.Dispatcher.DeleteRecordings(host.Ied);
			Assert.Equal(0, host.Recorder.Count);
			Assert.Equal(new[] { "delete" }, host.Events);
		}

		[Fact]
		public void J8_DeleteSelectedRemovesTheCurrentRecording()
		{
			Host host = new Host(2);
			Assert.True(host.Dispatcher.IsDeleteRecordingSubsetPossible(host.Ied));
			// Deleting a subset also raises exactly one event, and one of the two recordings
			// remains.
			host.Dispatcher.DeleteRecordings(host.Ied, new ArrayList { 1 });
			Assert.Equal(1, host.Recorder.Count);
			Assert.Equal(new[] { "delete" }, host.Events);
		}

		[Fact]
		public void J9_ThereIsNoMapFile()
		{
			Host host = new Host(1);
			Assert.False(host.Dispatcher.IsMapFileAvailable(host.Ied));
			// With no map file, GetMapFile returns null rather than throwing.
			Assert.Null(host.Dispatcher.GetMapFile(host.Ied));
		}

		[Fact]
		public void AnIedWithoutRecorder_EndsInCommunicationError()
		{
			Host host = new Host(connected: false);
			PCMToolException e = Assert.Throws<PCMToolException>(() => host.Count());
			// The exact message is compared, so changing its text breaks this test.
			Assert.Equal("Communication Error!", e.Message);
		}

		[Fact]
		public void UploadToAPathThatDoesNotExist_Throws()
		{
			Host host = new Host(1);
			// A failed upload leaves the recording on the recorder, unlike the successful uploads,
			// which empty it.
			Assert.Throws<PCMToolException>(() => host.Dispatcher.UploadIEDRecordings(host.Ied, "/nonexistent/drcon"));
			Assert.Equal(1, host.Recorder.Count);
		}
	}
}
