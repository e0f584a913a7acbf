// The start: does the host tool's part against the stand-in host and recorder (stubs/), then runs
// the jobs named on the command line in order. Usage: SETTINGS JOB...
using System;
using System.Collections;
using System.Data;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.DRCON;
using DRAVEVIO.PCM.Utility.Exceptions;
using Stubs;

class Program
{
	/// <summary>
	/// Needs the settings path as the first argument. Every later argument is a job, run in order,
	/// and a job that takes values reads them from the arguments right after it.
	/// </summary>
	static int Main(string[] args)
	{
		// With no arguments, only the usage line is printed and the exit code is 1.
		if (args.Length < 1)
		{
			Console.WriteLine("usage: SETTINGS [count|list|trig|clearleds|upload PATH|upload-selected PATH ID|delete|delete-selected ID|mapfile]...");
			return 1;
		}
		// The kernel hands tools out by name, and every navigator object below carries it, so the
		// tools are registered before the dispatcher is initialised.
		Kernel kernel = new Kernel();
		kernel.Register("UMS", new UserManagement(Environment.UserName));
		// The tool whose name and version go into the COMTRADE header.
		kernel.Register("DRHToolPCM600", new Tool("Disturbance handling"));
		// Root, station and IED form the tree the dispatcher works on. Only the IED holds a
		// recorder, so a session begun on the other objects stays unconnected.
		NavigatorObject root = new NavigatorObject("Project", DataStructureObjectType.ROOT, null, kernel, null);
		NavigatorObject station = new NavigatorObject("Station 1", DataStructureObjectType.AT_STATION, root, kernel, null);
		NavigatorObject ied = new NavigatorObject("Feeder 7 relay", DataStructureObjectType.AT_IED, station, kernel, Recorder.Load(args[0]));

		DRCommDispatcherMedrec16 dispatcher = new DRCommDispatcherMedrec16();
		// These handlers only print, and they are attached before any job runs.
		dispatcher.OnExecuteManualTrig += nso => Console.WriteLine("event: manual trigger done on " + nso.Caption);
		dispatcher.onClearLEDs += nso => Console.WriteLine("event: LEDs cleared on " + nso.Caption);
		dispatcher.onDeleteRecording += nso => Console.WriteLine("event: recordings deleted on " + nso.Caption);
		dispatcher.onUploadIEDRecording += (nso, id) => Console.WriteLine("event: recording " + id + " uploaded from " + nso.Caption);
		dispatcher.InitializeDRConn(ied);

		// Starts at 1 because args[0] is the settings file. The upload, upload-selected and
		// delete-selected cases advance i past their values, so for "dev.txt upload out count" the
		// loop runs upload with path out, then count.
		for (int i = 1; i < args.Length; ++i)
		{
			string job = args[i];
			Console.WriteLine("> " + job);
			// Only PCMToolException is caught. Any other exception, such as from a missing value
			// after a job or an ID that is not a number, ends the run.
			try
			{
				switch (job)
				{
					case "count":
						bool more = false;
						// The count is printed only when the dispatcher says it can be read.
						if (dispatcher.IsNumberOfRecordingsAvailable(ied))
							Console.WriteLine("recordings: " + dispatcher.GetNumberOfRecordings(ied, ref more));
						break;
					case "list":
						DataTable table = dispatcher.GetAvailableRecordingsData(ied);
						foreach (DataRow row in table.Rows)
							foreach (DataColumn column in table.Columns)
								Console.WriteLine("  " + column.ColumnName + ": " + row[column]);
						Console.WriteLine(table.Rows.Count + " recording(s) listed");
						break;
					case "trig":
						// This job and clearleds, upload-selected and delete-selected do nothing
						// and print nothing when the dispatcher reports them not possible. Upload
						// and delete run with no such check.
						if (dispatcher.IsExecuteManualTrigPossible(ied))
							dispatcher.ExecuteManualTrig(ied);
						break;
					case "clearleds":
						if (dispatcher.IsClearLEDsPossible(ied))
							dispatcher.ClearLEDs(ied);
						break;
					case "upload":
						dispatcher.UploadIEDRecordings(ied, args[++i]);
						break;
					case "upload-selected":
						// The path is read before the ID, so the command line gives PATH, then ID.
						string path = args[++i];
						ArrayList uploadIds = new ArrayList { int.Parse(args[++i]) };
						if (dispatcher.IsUploadIEDRecordingSubsetPossible(ied))
							dispatcher.UploadIEDRecordings(ied, uploadIds, path);
						break;
					case "delete":
						dispatcher.DeleteRecordings(ied);
						break;
					case "delete-selected":
						ArrayList deleteIds = new ArrayList { int.Parse(args[++i]) };
						if (dispatcher.IsDeleteRecordingSubsetPossible(ied))
							dispatcher.DeleteRecordings(ied, deleteIds);
						break;
					case "mapfile":
						bool available = dispatcher.IsMapFileAvailable(ied);
						// A null map file is shown as none.
						Console.WriteLine("map file available: " + available + ", map file: " + (dispatcher.GetMapFile(ied) ?? "none"));
						break;
					default:
						Console.WriteLine("unknown job " + job);
						break;
				}
			}
			catch (PCMToolException e)
			{
				// The failure is reported, and the loop goes on with the next job.
				Console.WriteLine(job + " failed: " + e.Message);
			}
		}
		// The exit code is 0 even when some jobs failed.
		return 0;
	}
}
