using System;
using System.Collections;
using System.Data;
using System.Threading;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Communication;

namespace DRAVEVIO.PCM.DRCON
{
	/// <summary>
	/// Base of the recorder dispatchers: the jobs the front end hands on, the shared parameter
	/// callbacks, and the events that report how a job ended.
	/// </summary>
	public abstract class DRCommDispatcherBase
	{
		protected DRState state;
		protected PCMCommunicationWrapper cw;
		protected COMTRADEData comtrade;
		protected ManualResetEvent singleShotEvent = new ManualResetEvent(false);
		protected ParameterJobStatus jobStatus;
		protected PCMParameterDescription[] jobDesc;

		public PCMDRJobStatusEvent PCMDRJobStatusEventHandler;
		public PCMDRJobReadyEvent PCMDRJobReadyEventHandler;

		public DRState State
		{
			get { return state; }
			set { state = value; }
		}

		public string ActiveRecordID { get; set; }
		public string RecordingPath { get; set; }
		public string RecordingName { get; set; }

		public abstract bool IsNumberOfRecordingsAvailable(DRState state);
		public abstract int GetNumberOfRecordings(DRState state, ref bool boolPossiblyMore);
		public abstract DataTable GetAvailableRecordingsData(DRState state);
		public abstract bool IsExecuteManualTrigPossible(DRState state);
		public abstract void ExecuteManualTrig(DRState state);
		public abstract bool IsClearLEDsPossible(DRState state);
		public abstract void ClearLEDs(DRState state);
		public abstract bool IsUploadIEDRecordingSubsetPossible(DRState state);
		public abstract void UploadIEDRecordings(DRState state, String strSavePath);
		public abstract void UploadIEDRecordings(DRState state, ArrayList alRecordingIds, String strSavePath);
		public abstract bool IsDeleteRecordingSubsetPossible(DRState state);
		public abstract void DeleteRecordings(DRState state);
		public abstract void DeleteRecordings(DRState state, ArrayList alRecordingIds);
		public abstract void DeleteRecordings(ArrayList idList);
		public abstract bool IsMapFileAvailable(DRState state);
		public abstract string GetMapFile(DRState state);

		/// <summary>
		/// Ready callback of a parameter job: keeps its status and data, then wakes the waiter.
		/// </summary>
		protected void readReady(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			jobStatus = status;
			jobDesc = data;
			singleShotEvent.Set();
		}

		/// <summary>
		/// Status callback of a parameter job. The outcome, a failure too, also reaches readReady,
		/// so nothing is kept here.
		/// </summary>
		protected void readStatusReady(ParameterJobStatus status, PCMParameterDescription[] data, int index, int total)
		{
		}

		protected void sendStatus(DRJobStatus status)
		{
			if (PCMDRJobStatusEventHandler != null)
				PCMDRJobStatusEventHandler(status);
		}

		protected void sendReadyEvent(DRJobStatus status)
		{
			if (PCMDRJobReadyEventHandler != null)
				PCMDRJobReadyEventHandler(status);
		}

		/// <summary>
		/// Saves the uploaded recording as COMTRADE files, then reports the job ready.
		/// </summary>
		protected void sendData(DRJobStatus status)
		{
			comtrade.Write(RecordingPath, RecordingName);
			sendReadyEvent(status);
		}

		/// <summary>
		/// Adds one sample to every digital channel: bit k of the word is the k-th channel added.
		/// </summary>
		protected void decodeDigitalSample(short data)
		{
			for (int k = 0; k < comtrade.DigitalChannelCount; ++k)
				comtrade.AddDigitalSample(k, (data >> k) & 1);
		}
	}
}
