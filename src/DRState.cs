using System;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.PCMInterfaces;

namespace DRAVEVIO.PCM.DRCON
{
	/// <summary>
	/// Kind of job the front end has handed to the dispatcher; its ready callback branches on it.
	/// </summary>
	public enum DRJobType
	{
		ManualTrig,
		ClearLeds,
		DeleteRecordings,
		DeleteRecordingsNext,
		UploadRecordings,
		UploadRecordingNext
	}

	/// <summary>
	/// Outcome of a dispatcher job, reported through the status and ready events.
	/// </summary>
	public enum DRJobStatus
	{
		OK,
		NO_DATA_FILE,
		ACCESS_DENIED,
		COMMUNICATION_ERROR
	}

	public delegate void PCMDRJobStatusEvent(DRJobStatus status);
	public delegate void PCMDRJobReadyEvent(DRJobStatus status);

	/// <summary>
	/// What a job works on: the communication wrapper of the open session and the selected
	/// navigator object.
	/// </summary>
	public class DRState
	{
		public PCMCommunicationWrapper CommunicationWrapper;
		public IPCMNavigatorStructureObject NavigatorStructureObject;
	}
}
