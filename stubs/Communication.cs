// Stand-in for the host tool's communication layer: parameter and file descriptions, job
// statuses and callbacks, and the wrapper that runs jobs on a recorder. It talks to the recorder
// stand-in (Recorder.cs) in process, whatever address a session names, and answers each job
// before Start...Job returns.
using System;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using Stubs;

namespace DRAVEVIO.PCM.PCMInterfaces.Communication
{
	public enum FileType
	{
		TEMPORARY_FILE
	}

	public enum FileJobStatus
	{
		JOB_OK,
		IN_PROGRESS,
		ABORTED
	}

	public enum ParameterJobControl
	{
		ABORT_ON_FIRST_ERROR,
		ControlFile
	}

	public enum ParameterJobStatus
	{
		JOB_OK,
		JOB_ERROR,
		COMMUNICATION_ERROR,
		Completed = JOB_OK,
		Error = JOB_ERROR
	}

	public delegate void PCMParameterJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] data);
	public delegate void PCMParameterJobStatusEvent(ParameterJobStatus status, PCMParameterDescription[] data, int index, int total);
	public delegate void PCMFileJobReadyEvent(FileJobStatus status, PCMFileDescription fd);
	public delegate void PCMFileJobStatusEvent(FileJobStatus status);

	public class PCMParameterDescription
	{
		public PCMParameterDescription(string name) : this(name, null)
		{
		}

		public PCMParameterDescription(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public object Value { get; set; }
	}

	public class PCMFileDescription
	{
		public PCMFileDescription(FileType type, string name)
		{
			Name = name;
		}

		// The expected length is a hint for the transfer; the stand-in hands over the whole file.
		public PCMFileDescription(FileType type, string name, int length) : this(type, name)
		{
		}

		public string Name { get; }
		public byte[] Bytes { get; set; }
	}
}

namespace DRAVEVIO.PCM.Communication
{
	public class PCMReservationInfo
	{
	}

	public class PCMCommunicationWrapper
	{
		private Recorder recorder;

		public int RetryCount { get; set; }
		public int RetryDelay { get; set; }
		public PCMParameterJobReadyEvent PCMParameterJobReadyEventHandler { get; set; }
		public PCMParameterJobStatusEvent PCMParameterJobStatusEventHandler { get; set; }
		public PCMFileJobReadyEvent PCMFileJobReadyEventHandler { get; set; }
		public PCMFileJobStatusEvent PCMFileJobStatusEventHandler { get; set; }

		/// <summary>
		/// Reaches the recorder of the given navigator object; one without a recorder leaves the
		/// session unconnected, so its jobs end in COMMUNICATION_ERROR.
		/// </summary>
		public PCMReservationInfo BeginSession(IPCMNavigatorStructureObject nso, string address, string application, string userName)
		{
			NavigatorObject no = nso as NavigatorObject;
			recorder = no == null ? null : no.Recorder;
			return new PCMReservationInfo();
		}

		public void EndSession()
		{
			recorder = null;
		}

		public void StartParameterReadJob(PCMParameterDescription[] pd, ParameterJobControl control)
		{
			runParameterJob(pd, false);
		}

		public void StartParameterWriteJob(PCMParameterDescription[] pd, ParameterJobControl control)
		{
			runParameterJob(pd, true);
		}

		/// <summary>
		/// Reads or writes the parameters in order and stops at the first one the recorder lacks,
		/// which the status handler hears of; the ready handler gets the job's outcome.
		/// </summary>
		private void runParameterJob(PCMParameterDescription[] pd, bool write)
		{
			PCMParameterJobReadyEvent ready = PCMParameterJobReadyEventHandler;
			PCMParameterJobStatusEvent status = PCMParameterJobStatusEventHandler;
			ParameterJobStatus result = ParameterJobStatus.JOB_OK;
			if (recorder == null)
				result = ParameterJobStatus.COMMUNICATION_ERROR;
			else
				for (int i = 0; i < pd.Length; ++i)
				{
					bool ok;
					if (write)
						ok = recorder.Write(pd[i].Name, Convert.ToString(pd[i].Value));
					else
					{
						string value = recorder.Read(pd[i].Name);
						ok = value != null;
						if (ok)
							pd[i].Value = value;
					}
					if (!ok)
					{
						result = ParameterJobStatus.JOB_ERROR;
						if (status != null)
							status(result, pd, i, pd.Length);
						break;
					}
				}
			if (ready != null)
				ready(result, pd);
		}

		public void StartFileReadJob(PCMFileDescription fd, int length)
		{
			PCMFileJobReadyEvent ready = PCMFileJobReadyEventHandler;
			PCMFileJobStatusEvent status = PCMFileJobStatusEventHandler;
			byte[] bytes = recorder == null ? null : recorder.ReadFile(fd.Name);
			if (bytes == null)
			{
				if (status != null)
					status(FileJobStatus.ABORTED);
				return;
			}
			fd.Bytes = bytes;
			if (ready != null)
				ready(FileJobStatus.JOB_OK, fd);
		}
	}
}
