// Stand-in for the host engineering tool's interfaces and shared types (navigator objects, tools,
// the disturbance-recorder dispatcher interface, the tool exception and the data-structure types).
// Only the members the connector calls.
using System;
using System.Collections;
using System.Data;
using DRAVEVIO.PCM.Data.EnumTypes;

namespace DRAVEVIO.PCM.PCMInterfaces
{
	public interface IPCMTool
	{
		string Name { get; }
	}

	public interface IPCMUserManagement : IPCMTool
	{
		string GetUserName();
	}

	public interface IPCMKernel
	{
		IPCMTool GetToolDescriptorInstance(string name);
	}

	public interface IPCMDataStructureObject
	{
		DataStructureObjectType DataStructureObjectType { get; }
	}

	public interface IPCMNavigatorStructureObject
	{
		IPCMKernel Kernel { get; }
		string Caption { get; }
		IPCMDataStructureObject Dso { get; }
		IPCMNavigatorStructureObject GetParent();
	}
}

namespace DRAVEVIO.PCM.PCMInterfaces.Tools.DRInterfaces
{
	public delegate void ExecuteManualTrigHandler(IPCMNavigatorStructureObject nso);
	public delegate void ClearLEDsHandler(IPCMNavigatorStructureObject nso);
	public delegate void DeleteRecordingHandler(IPCMNavigatorStructureObject nso);
	public delegate void UploadIEDRecordingHandler(IPCMNavigatorStructureObject nso, string recordId);

	public interface IPCMDRDispatcher
	{
		event ExecuteManualTrigHandler OnExecuteManualTrig;
		event ClearLEDsHandler onClearLEDs;
		event DeleteRecordingHandler onDeleteRecording;
		event UploadIEDRecordingHandler onUploadIEDRecording;

		void InitializeDRConn(IPCMNavigatorStructureObject nso);
		bool IsNumberOfRecordingsAvailable(IPCMNavigatorStructureObject nsoSelectedObject);
		int GetNumberOfRecordings(IPCMNavigatorStructureObject nsoSelectedObject, ref bool boolPossiblyMore);
		DataTable GetAvailableRecordingsData(IPCMNavigatorStructureObject nsoSelectedObject);
		bool IsExecuteManualTrigPossible(IPCMNavigatorStructureObject nsoSelectedObject);
		void ExecuteManualTrig(IPCMNavigatorStructureObject nsoSelectedObject);
		bool IsClearLEDsPossible(IPCMNavigatorStructureObject nsoSelectedObject);
		void ClearLEDs(IPCMNavigatorStructureObject nsoSelectedObject);
		bool IsUploadIEDRecordingSubsetPossible(IPCMNavigatorStructureObject nsoSelectedObject);
		void UploadIEDRecordings(IPCMNavigatorStructureObject nsoSelectedObject, string strSavePath);
		void UploadIEDRecordings(IPCMNavigatorStructureObject nsoSelectedObject, ArrayList alRecordingIds, string strSavePath);
		bool IsDeleteRecordingSubsetPossible(IPCMNavigatorStructureObject nsoSelectedObject);
		void DeleteRecordings(IPCMNavigatorStructureObject nsoSelectedObject);
		void DeleteRecordings(IPCMNavigatorStructureObject nsoSelectedObject, ArrayList alRecordingIds);
		bool IsMapFileAvailable(IPCMNavigatorStructureObject nsoSelectedObject);
		String GetMapFile(IPCMNavigatorStructureObject nsoSelectedObject);
	}
}

namespace DRAVEVIO.PCM.Utility.Exceptions
{
	public class PCMToolException : Exception
	{
		public PCMToolException(string message) : base(message)
		{
		}

		public PCMToolException(Exception inner) : base(inner.Message, inner)
		{
		}
	}
}

namespace DRAVEVIO.PCM.Data.EnumTypes
{
	public enum DataStructureObjectType
	{
		ROOT,
		AT_STATION,
		AT_IED
	}
}
