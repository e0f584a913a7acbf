/*
 * Builds a project, station and IED navigator tree over a kernel that has a user-management
 * service and a tool registered, and attaches the recorder loaded from device.txt to the IED. It
 * writes the requested number of recordings onto that recorder and subscribes to the dispatcher's
 * four events. Each event appends one short string to Events, so tests can check which events
 * fired and in what order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.DRCON;
using Stubs;

namespace Tests
{
	/// <summary>
	/// The host's part, as the example does it: a station with an IED that reaches the recorder
	/// stand-in loaded from device.txt, and the front end with its events recorded.
	/// </summary>
	public class Host
	{
		/// <summary>
		/// Loaded when the Host is created, before the constructor body writes any recordings onto
		/// it.
		/// </summary>
		public readonly Recorder Recorder = Recorder.Load(Path.Combine(AppContext.BaseDirectory, "device.txt"));
		public readonly NavigatorObject Ied;
		public readonly DRCommDispatcherMedrec16 Dispatcher = new DRCommDispatcherMedrec16();
		public readonly List<string> Events = new List<string>();

		public Host(int recordings = 0, bool connected = true)
		{
			Kernel kernel = new Kernel();
			kernel.Register("UMS", new UserManagement("tester"));
			kernel.Register("DRHToolPCM600", new Tool("DR tool"));
			NavigatorObject station = new NavigatorObject("Station 1", DataStructureObjectType.AT_STATION,
				new NavigatorObject("Project", DataStructureObjectType.ROOT, null, kernel, null), kernel, null);
			// When connected is false the IED gets null instead of the recorder, which makes
			// dispatcher calls fail with a communication error.
			Ied = new NavigatorObject("IED", DataStructureObjectType.AT_IED, station, kernel, connected ? Recorder : null);
			for (int i = 0; i < recordings; ++i)
				Recorder.Write("225M1", "1");
			Dispatcher.OnExecuteManualTrig += nso => Events.Add("trig");
			Dispatcher.onClearLEDs += nso => Events.Add("clearleds");
			Dispatcher.onDeleteRecording += nso => Events.Add("delete");
			Dispatcher.onUploadIEDRecording += (nso, id) => Events.Add("upload " + id);
		}

		/// <summary>
		/// The ref flag from GetNumberOfRecordings is required by the call but ignored here.
		/// </summary>
		public int Count()
		{
			bool more = false;
			return Dispatcher.GetNumberOfRecordings(Ied, ref more);
		}

		/// <summary>
		/// The GUID in N format adds 32 hex digits without dashes, so each call gets a new folder
		/// under the temp path.
		/// </summary>
		public static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "drcon-" + Guid.NewGuid().ToString("N"))).FullName;
		}
	}
}
