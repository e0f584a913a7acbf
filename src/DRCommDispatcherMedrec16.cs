/*
 * Runs recording jobs (count, list, manual trigger, clear LEDs, upload, delete) by passing each
 * request to one DRDispatcherMEDREC16 instance and turning its callbacks into this class's public
 * events. Every job method follows the same order. It reads the user name from the "UMS" tool and
 * calls setupCommunication, which builds and probes the shared communication wrapper once. It then
 * stores the selected object in the shared DRState, opens a session, wires the callbacks, records
 * the job type and starts the job. Count and list calls close their session themselves; the other
 * jobs are closed by JobStatusHandler or JobReadyEventHandler, which choose a branch from
 * drJobType. The endSessionCalled flag marks a session that is still open, so the next
 * setupCommunication can close it.
 */
namespace DRAVEVIO.PCM.DRCON {
    using DRAVEVIO.PCM.Communication;
    using DRAVEVIO.PCM.PCMInterfaces;
    using DRAVEVIO.PCM.PCMInterfaces.Communication;
    using DRAVEVIO.PCM.PCMInterfaces.Tools.DRInterfaces;
    using DRAVEVIO.PCM.Utility.Exceptions;
    using System;
    using System.Collections;
    using System.Data;
    using System.Threading;
    using System.IO;

    /// <summary>
    /// Holds one job at a time: drJobType, savePath and the session flag are single fields shared
    /// by all job methods and read back by the handlers, so a second job started before the first
    /// completes changes how the first job's callbacks are handled.
    /// </summary>
    public class DRCommDispatcherMedrec16 : IPCMDRDispatcher {

        // Id of REF542plus
        private const String REF542_ID_STRING_SUB = "542";
        // Id of SPCD
        private const String SPCD_ID_STRING_BEGINNING = "SPCD";
        private const String SPCD3D55_ID_STRING_SUB = "3D55";
        private const String SPCD3D53_ID_STRING_SUB = "3D53";
        // Id of SPCR
        private const String SPCR_ID_STRING_BEGINNING = "SPCR";
        private const String SPCR8C27_ID_STRING_SUB = "8C27";

        /// <summary>
        /// Number of probe attempts in setupCommunication. With 1 the loop runs once, for i = 0. A
        /// completed probe breaks with i = 0 and keeps the wrapper. A timeout, a status other than
        /// Completed or a throwing read job leaves the loop with i = 1, which equals RETRY_COUNT
        /// and raises the communication error.
        /// </summary>
        private const int RETRY_COUNT = 1;
        private string[] MEDREC16_ID_STRING_BEGINNING_ARRAY = { "REF", "REX" };

        /// <summary>
        /// These events are raised from the completion handlers with the object stored in
        /// state.NavigatorStructureObject. For every job type except UploadRecordingNext, the
        /// session is ended only when the matching event has a subscriber; otherwise
        /// endSessionCalled stays false until the next setupCommunication closes the session.
        /// </summary>
        public event ExecuteManualTrigHandler OnExecuteManualTrig;
        public event ClearLEDsHandler onClearLEDs;
        public event DeleteRecordingHandler onDeleteRecording;
        public event UploadIEDRecordingHandler onUploadIEDRecording;

        /// <summary>
        /// Inner dispatcher that performs the device work; every job method and both handlers go
        /// through this one instance.
        /// </summary>
        private DRCommDispatcherBase activeDRDispatcher = null;
        /// <summary>
        /// Shared with the inner dispatcher; it carries the communication wrapper and the selected
        /// navigator object. It is created on the first setupCommunication call, so it is null
        /// until a job method has run, and the handlers assume a job has started.
        /// </summary>
        private DRState state = null;
        /// <summary>
        /// True means no job session is open. Each job method sets it to false just before starting
        /// its work. The completion handlers, or the count and list once done, set it back to true
        /// after EndSession.
        /// setupCommunication closes the session if the flag is still false.
        /// </summary>
        private bool endSessionCalled = true;

        /// <summary>
        /// Save path of the latest upload call, kept so that an UploadRecordingNext pass in
        /// JobReadyEventHandler can start the next upload with the same path.
        /// </summary>
        private string savePath = null;
        /// <summary>
        /// Signalled by parameterReady when the probe read job answers. It is reset before each
        /// attempt, so a signal left from an earlier attempt is not taken as a fresh answer.
        /// </summary>
        private ManualResetEvent readyEvent = null;
        /// <summary>
        /// Status delivered with the probe answer; it starts as Error and is compared only after
        /// readyEvent has been signalled.
        /// </summary>
        private ParameterJobStatus readyStatus = ParameterJobStatus.Error;
        /// <summary>
        /// Set by each job method just before it starts the job, and read by both handlers to
        /// choose which event to raise and whether to start another pass.
        /// </summary>
        private DRJobType drJobType;

        /// <summary>
        /// The event starts unsignalled and the inner dispatcher is fixed to DRDispatcherMEDREC16;
        /// state and the wrapper are built later, on the first job call.
        /// </summary>
        public DRCommDispatcherMedrec16() {
            activeDRDispatcher = null;
            state = null;
            this.readyEvent = new ManualResetEvent(false);
            activeDRDispatcher = new DRDispatcherMEDREC16();
        }

        /// <summary>
        /// Status callback of the inner dispatcher. A status other than OK ends the open session
        /// and then throws, so the PCMToolException propagates to whatever raised the callback. An
        /// OK status completes only a manual trigger job; for the other job types completion comes
        /// through JobReadyEventHandler.
        /// </summary>
        private void JobStatusHandler(DRJobStatus status) {
            // Serialises this callback with JobReadyEventHandler and setupCommunication, which
            // take the same lock.
            lock(this) {
                if(status != DRJobStatus.OK) {
                    // The session is ended only when a wrapper exists; the exception is thrown
                    // either way.
                    if(state.CommunicationWrapper != null) {
                        state.CommunicationWrapper.EndSession();
                        endSessionCalled = true;
                    }
                    PCMToolException ex;
                    ex = new PCMToolException(status.ToString());
                    throw ex;
                }

                // ExecuteManualTrig wires no ready callback, so an OK status is its completion.
                // The session is closed and the flag set before the event, so a job the subscriber
                // starts from the event finds no session still open.
                if(this.drJobType == DRJobType.ManualTrig) {
                    if(OnExecuteManualTrig != null) {
                        state.CommunicationWrapper.EndSession();
                        endSessionCalled = true;

                        OnExecuteManualTrig(state.NavigatorStructureObject);
                    }
                }
            }
        }

        /// <summary>
        /// Ready callback of the inner dispatcher, branching on drJobType. ClearLeds,
        /// DeleteRecordings and UploadRecordings end the session and raise their event once. The
        /// two Next types ask for the recording count again and, while it is above zero, start
        /// another delete or upload pass, whose ready callback returns here. The lock is a Monitor,
        /// which is reentrant, so a pass that calls back on this same thread re-enters without
        /// blocking.
        /// </summary>
        private void JobReadyEventHandler(DRJobStatus status) {
            lock(this) {
                if(drJobType == DRJobType.ClearLeds) {
                    if(onClearLEDs != null) {
                        state.CommunicationWrapper.EndSession();
                        endSessionCalled = true;

                        onClearLEDs(state.NavigatorStructureObject);
                    }
                }
                else if(drJobType == DRJobType.DeleteRecordings) {
                    if(onDeleteRecording != null) {
                        state.CommunicationWrapper.EndSession();
                        endSessionCalled = true;

                        onDeleteRecording(state.NavigatorStructureObject);
                    }
                }
                else if(drJobType == DRJobType.DeleteRecordingsNext) {
                    // Without a subscriber this branch does nothing, so the delete chain stops
                    // after the first pass and its session stays open.
                    if(onDeleteRecording != null) {
                        bool boolPossiblyMore = false;
                        // The count is taken again after every delete pass, and any positive count
                        // starts another full delete. Example: counts of 5, 2 and then 0 give two
                        // more passes, then the session is ended and the event raised. A zero or
                        // negative count ends the chain.
                        int recCount = activeDRDispatcher.GetNumberOfRecordings(state, ref boolPossiblyMore);
                        if(recCount > 0)
                            activeDRDispatcher.DeleteRecordings(state);
                        else {
                            state.CommunicationWrapper.EndSession();
                            endSessionCalled = true;

                            onDeleteRecording(state.NavigatorStructureObject);
                        }
                    }
                }
                else if(drJobType == DRJobType.UploadRecordings) {
                    if(onUploadIEDRecording != null) {
                        state.CommunicationWrapper.EndSession();
                        endSessionCalled = true;

                        onUploadIEDRecording(state.NavigatorStructureObject, activeDRDispatcher.ActiveRecordID);
                    }
                }
                else if(drJobType == DRJobType.UploadRecordingNext) {
                    // Unlike the delete chain, this branch continues whether or not
                    // onUploadIEDRecording has a subscriber.
                    if(activeDRDispatcher != null) {
                        bool boolPossiblyMore = false;
                        int recCount = activeDRDispatcher.GetNumberOfRecordings(state, ref boolPossiblyMore);

                        // A positive count means recordings remain: the event is raised for the
                        // recording just finished, with ActiveRecordID, and the next upload starts
                        // while the session stays open.
                        if(recCount > 0) {
                            if(onUploadIEDRecording != null)
                                onUploadIEDRecording(state.NavigatorStructureObject, activeDRDispatcher.ActiveRecordID);

                            // Hack. DRDispatcherREF545 needs a recording Id to open the correct COMTRADE File
                            ArrayList recordIDs = new ArrayList();
                            recordIDs.Add(activeDRDispatcher.ActiveRecordID.ToString());

                            // The callback carries no path, so the path stored by
                            // UploadIEDRecordings is reused for every pass. A file name is kept
                            // for the first recording only, so later ones do not overwrite it.
                            activeDRDispatcher.RecordingName = "";
                            activeDRDispatcher.UploadIEDRecordings(state, SavePath);
                        }
                        else {
                            // No recordings are left, so the session ends and the event is raised
                            // once more with ActiveRecordID as the inner dispatcher last left it.
                            state.CommunicationWrapper.EndSession();
                            endSessionCalled = true;

                            if(onUploadIEDRecording != null)
                                onUploadIEDRecording(state.NavigatorStructureObject, activeDRDispatcher.ActiveRecordID);
                        }
                    }
                }
            }
        }

        private string SavePath {
            get { return savePath; }
            set { savePath = value; }
        }

        /// <summary>
        /// Gives false for any object, so setupCommunication keeps RetryCount 5, RetryDelay 2000
        /// and the 10-second wait.
        /// </summary>
        private bool IsParentVLDialup(IPCMNavigatorStructureObject selectedNso) {
            bool isDialup = false;
            return isDialup;
        }

        // Setups the communication if not already setup
        // !watch out for possible deadlock
        // The for loop is used to reconnect if signal is lost
        // When a parameter job is ready, the parameterReady callback is run
        // When the readyEvent is set, activeDRDispatcher is sent back to execute the next job
        private void setupCommunication(IPCMNavigatorStructureObject nso) {
            // The lock is held for the whole probe, including the wait on readyEvent, so both job
            // handlers block meanwhile. parameterReady takes no lock and can still release the
            // wait.
            lock(this) {
                if(state == null)
                    state = new DRState();

                // Only the first call, or the first after a failed probe has set the wrapper back
                // to null, builds and probes a wrapper. Later calls reuse it and go straight to
                // the session check at the end.
                if(state.CommunicationWrapper == null) {
                    state.CommunicationWrapper = new PCMCommunicationWrapper();

                    IPCMUserManagement ums = (IPCMUserManagement)nso.Kernel.GetToolDescriptorInstance("UMS");
                    string userName = ums.GetUserName();
                    bool isDialup = false;
                    // Any exception from the dialup check is swallowed and leaves isDialup false.
                    try {
                        isDialup = IsParentVLDialup(nso);
                    } catch {
                    }
                    // These are retry settings of the wrapper itself, separate from RETRY_COUNT:
                    // RetryCount 5 with RetryDelay 2000, or 9 with 10000 for a dialup object.
                    state.CommunicationWrapper.RetryCount = 5;
                    state.CommunicationWrapper.RetryDelay = 2000;
                    if(isDialup) {
                        state.CommunicationWrapper.RetryCount = 9;
                        state.CommunicationWrapper.RetryDelay = 10000;
                    }

                    // The probe runs inside its own session, which is ended after the loop
                    // whatever the result.
                    state.CommunicationWrapper.BeginSession(nso, "127.0.0.1", "DRCommDispatcher", userName);

                    PCMParameterDescription[] pd = new PCMParameterDescription[1];

                    pd[0] = new PCMParameterDescription("F");

                    // Only the parameter ready callback is wired. It points at parameterReady,
                    // which releases the wait in the loop.
                    state.CommunicationWrapper.PCMFileJobStatusEventHandler = null;
                    state.CommunicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(parameterReady);

                    // Pauses one second after opening the session, before the first read job.
                    Thread.Sleep(1000);

                    // Loops for a chance to reconnect
                    int i;
                    for(i = 0; i < RETRY_COUNT; i++) {
                        readyEvent.Reset(); // signal that no event is yet ready

                        // A read job that throws, e.g. on a lost connection, is a failed attempt.
                        try {
                            state.CommunicationWrapper.StartParameterReadJob(pd, ParameterJobControl.ControlFile);
                        } catch {
                            continue;
                        }

                        bool status = false;
                        if(isDialup)
                            status = readyEvent.WaitOne(90000, false); // After 90 seconds timeout
                        else
                            status = readyEvent.WaitOne(10000, false); // After 10 seconds timeout

                        // Both conditions are needed: a timed-out wait returns false, and a
                        // signalled answer can still carry a status other than Completed, which
                        // counts as a failed attempt.
                        if(status == true && readyStatus == ParameterJobStatus.Completed) {
                            // Communication seems to work
                            break;
                        }
                    }

                    // Closes the probe session on success and on failure alike; each job method
                    // then opens its own session.
                    state.CommunicationWrapper.EndSession();

                    // If communication did not succeed after last try
                    // set it to null and throw an exception
                    if(i >= RETRY_COUNT) {
                        state.CommunicationWrapper = null;
                        throw new PCMToolException("Communication Error!");
                    }
                }

                // Runs on every call, including when the wrapper already existed. A session left
                // open by an earlier job, because its event had no subscriber or its call threw
                // before closing, is ended here so that the caller's BeginSession starts fresh.
                if(endSessionCalled == false) {
                    state.CommunicationWrapper.EndSession();
                    endSessionCalled = true;
                }
            }
        }

        // Handler that takes care of when parameter is ready
        // status = status of parameter retrival (file data)
        // setts status and makes sure readyEvent (that's been waiting in setupCommuncication) is released before
        // the timeout.
        private void parameterReady(ParameterJobStatus status, PCMParameterDescription[] data) {
            // Takes no lock, because setupCommunication holds lock(this) while it waits on
            // readyEvent; locking here would hold back the signal until the wait timed out. The
            // status is stored before Set, so the woken thread reads the new value.
            readyStatus = status;
            readyEvent.Set();
        }

        /// <summary>
        /// Does nothing; the wrapper is built lazily by setupCommunication on the first job call.
        /// </summary>
        public void InitializeDRConn(IPCMNavigatorStructureObject nso) {
        }

        /// <summary>
        /// Passes null instead of the selected object, so the inner dispatcher's answer cannot
        /// depend on it; any exception is rewrapped as PCMToolException.
        /// </summary>
        public bool IsNumberOfRecordingsAvailable(IPCMNavigatorStructureObject nsoSelectedObject) {
            bool possible = false;
            try {
                if(activeDRDispatcher != null)
                    possible = activeDRDispatcher.IsNumberOfRecordingsAvailable(null);
            }
            catch(Exception e) {
                throw new PCMToolException(e);
            }
            return possible;
        }

        /// <summary>
        /// Synchronous count: it opens a session, asks the inner dispatcher and closes the session
        /// before returning, and returns -1 when there is no inner dispatcher. If the count throws,
        /// the session stays open with endSessionCalled false, and the next setupCommunication
        /// closes it.
        /// </summary>
        public int GetNumberOfRecordings(IPCMNavigatorStructureObject nsoSelectedObject,
            ref bool boolPossiblyMore) {
            int recCount = -1;

            if(activeDRDispatcher != null) {
                try {
                    IPCMUserManagement ums = (IPCMUserManagement)nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS");
                    string userName = ums.GetUserName();

                    this.setupCommunication(nsoSelectedObject);

                    // Stored in the shared state for the inner dispatcher and for the handlers,
                    // which raise their events with this object.
                    state.NavigatorStructureObject = nsoSelectedObject;

                    state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", userName);

                    this.endSessionCalled = false;
                    recCount = activeDRDispatcher.GetNumberOfRecordings(state, ref boolPossiblyMore);

                    state.CommunicationWrapper.EndSession();
                    endSessionCalled = true;
                }
                catch(Exception e) {
                    throw new PCMToolException(e);
                }
            }
            return recCount;
        }

        /// <summary>
        /// Same synchronous session pattern as GetNumberOfRecordings; returns null when there is no
        /// inner dispatcher.
        /// </summary>
        public DataTable GetAvailableRecordingsData(IPCMNavigatorStructureObject nsoSelectedObject) {
            DataTable fullData = null;
            if(activeDRDispatcher != null) {
                try {
                    IPCMUserManagement ums = (IPCMUserManagement)nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS");
                    string userName = ums.GetUserName();

                    this.setupCommunication(nsoSelectedObject);

                    state.NavigatorStructureObject = nsoSelectedObject;

                    state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", userName);

                    this.endSessionCalled = false;
                    fullData = activeDRDispatcher.GetAvailableRecordingsData(state);

                    state.CommunicationWrapper.EndSession();
                    endSessionCalled = true;
                }
                catch(Exception e) {
                    throw new PCMToolException(e);
                }
            }
            return fullData;
        }

        #region Manual Trig
        /// <summary>
        /// Same pattern as IsNumberOfRecordingsAvailable: null is passed on and exceptions are
        /// rewrapped.
        /// </summary>
        public bool IsExecuteManualTrigPossible(IPCMNavigatorStructureObject nsoSelectedObject) {
            bool possible = false;
            try {
                if(activeDRDispatcher != null)
                    possible = activeDRDispatcher.IsExecuteManualTrigPossible(null);
            }
            catch(Exception e) {
                throw new PCMToolException(e);
            }
            return possible;
        }

        /// <summary>
        /// Starts a manual trigger and returns. Completion arrives as an OK status in
        /// JobStatusHandler, which ends the session and raises OnExecuteManualTrig. Only the status
        /// callback is assigned here.
        /// </summary>
        public void ExecuteManualTrig(IPCMNavigatorStructureObject nsoSelectedObject) {
            if(activeDRDispatcher != null) {
                try {
                    // UMS
                    IPCMUserManagement ums = (IPCMUserManagement)nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS");
                    string userName = ums.GetUserName();

                    this.setupCommunication(nsoSelectedObject);

                    state.NavigatorStructureObject = nsoSelectedObject;

                    state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", userName);

                    // Callbacks are wired and drJobType is set before the job starts, so a
                    // callback that arrives at once finds the right handler and branch.
                    activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);

                    // Cleared before the job starts, because the completion handler may set it
                    // back to true as soon as the job runs.
                    this.endSessionCalled = false;
                    drJobType = DRJobType.ManualTrig;
                    activeDRDispatcher.ExecuteManualTrig(state);
                }
                catch(Exception e) {
                    throw new PCMToolException(e);
                }
            }
        }
        #endregion

        #region Clear LEDS
        public bool IsClearLEDsPossible(IPCMNavigatorStructureObject nsoSelectedObject) {
            bool possible = false;
            try {
                if(activeDRDispatcher != null)
                    possible = activeDRDispatcher.IsClearLEDsPossible(null);
            }
            catch(Exception e) {
                throw new PCMToolException(e);
            }
            return possible;
        }

        /// <summary>
        /// Starts clearing and returns; the ClearLeds branch of JobReadyEventHandler ends the
        /// session and raises onClearLEDs.
        /// </summary>
        public void ClearLEDs(IPCMNavigatorStructureObject nsoSelectedObject) {
            if(activeDRDispatcher != null) {
                try {
                    // UMS
                    IPCMUserManagement ums = (IPCMUserManagement)nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS");
                    string userName = ums.GetUserName();

                    this.setupCommunication(nsoSelectedObject);

                    state.NavigatorStructureObject = nsoSelectedObject;


                    state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", userName);

                    activeDRDispatcher.PCMDRJobReadyEventHandler = new PCMDRJobReadyEvent(JobReadyEventHandler);
                    activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);

                    this.endSessionCalled = false;
                    drJobType = DRJobType.ClearLeds;
                    activeDRDispatcher.ClearLEDs(state);
                }
                catch(Exception e) {
                    throw new PCMToolException(e);
                }
            }
        }
        #endregion

        #region Upload Recording
        public bool IsUploadIEDRecordingSubsetPossible(IPCMNavigatorStructureObject nsoSelectedObject) {
            bool possible = false;
            if(activeDRDispatcher != null) {
                try {
                    possible = activeDRDispatcher.IsUploadIEDRecordingSubsetPossible(null);
                }
                catch(Exception e) {
                    throw new PCMToolException(e);
                }
            }
            return possible;
        }

        /// <summary>
        /// Uploads every recording, one after another. The UploadRecordingNext type makes each
        /// ready callback count again and start another upload, raising onUploadIEDRecording per
        /// recording, until the count reaches zero. The save path is split into folder and file
        /// name before the session opens, so an invalid path fails before any device work.
        /// </summary>
        public void UploadIEDRecordings(IPCMNavigatorStructureObject nsoSelectedObject,
            string strSavePath) {
            if(activeDRDispatcher != null) {
                try {
                    //1. First decide whether recordingPath or recordingName should be changed
                    activeDRDispatcher.RecordingPath = "";
                    activeDRDispatcher.RecordingName = "";
                    if(strSavePath != null && !strSavePath.Equals("")) {
                        // A path that is not a folder names the file, new or not, in a folder that must exist.
                        FileAttributes fileAttr = Directory.Exists(strSavePath) ? FileAttributes.Directory : File.GetAttributes(Path.GetDirectoryName(Path.GetFullPath(strSavePath))) & ~FileAttributes.Directory;

                        // The second arm of the ternary clears the Directory bit, so this test is
                        // true only when strSavePath is an existing folder, and GetAttributes
                        // there throws if the parent folder is missing. Example: with D:\data
                        // existing, "D:\data" sets only the path, while "D:\data\a.cfg" gives path
                        // D:\data and name a.cfg.
                        if((fileAttr & FileAttributes.Directory) == FileAttributes.Directory) {
                            activeDRDispatcher.RecordingPath = strSavePath;
                            activeDRDispatcher.RecordingName = "";
                        }
                        else {
                            activeDRDispatcher.RecordingPath = Path.GetDirectoryName(strSavePath);
                            activeDRDispatcher.RecordingName = Path.GetFileName(strSavePath);
                        }
                    }

                    // UMS
                    IPCMUserManagement ums = (IPCMUserManagement)nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS");
                    string userName = ums.GetUserName();

                    this.setupCommunication(nsoSelectedObject);

                    state.NavigatorStructureObject = nsoSelectedObject;


                    PCMReservationInfo reservInfo =state.CommunicationWrapper.BeginSession(
                        nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", userName);

                    activeDRDispatcher.PCMDRJobReadyEventHandler = new PCMDRJobReadyEvent(JobReadyEventHandler);
                    activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);

                    this.endSessionCalled = false;
                    // Stored for JobReadyEventHandler, which starts each further pass with this
                    // path.
                    this.SavePath = strSavePath;
                    drJobType = DRJobType.UploadRecordingNext;
                    activeDRDispatcher.UploadIEDRecordings(state, SavePath);
                }
                catch(Exception e) {
                    throw new PCMToolException(e);
                }
            }
        }

        /// <summary>
        /// Uploads only the listed recordings, as one job. The UploadRecordings type makes the
        /// ready callback end the session and raise onUploadIEDRecording once. Path handling
        /// matches the upload-all overload.
        /// </summary>
        public void UploadIEDRecordings(IPCMNavigatorStructureObject nsoSelectedObject,
            ArrayList alRecordingIds, string strSavePath) {
            if(activeDRDispatcher != null) {
                try {
                    //1. First decide whether recordingPath or recordingName should be changed
                    activeDRDispatcher.RecordingPath = "";
                    activeDRDispatcher.RecordingName = "";
                    if(strSavePath != null && !strSavePath.Equals("")) {
                        // A path that is not a folder names the file, new or not, in a folder that must exist.
                        FileAttributes fileAttr = Directory.Exists(strSavePath) ? FileAttributes.Directory : File.GetAttributes(Path.GetDirectoryName(Path.GetFullPath(strSavePath))) & ~FileAttributes.Directory;

                        if((fileAttr & FileAttributes.Directory) == FileAttributes.Directory) {
                            activeDRDispatcher.RecordingPath = strSavePath;
                            activeDRDispatcher.RecordingName = "";
                        }
                        else {
                            activeDRDispatcher.RecordingPath = Path.GetDirectoryName(strSavePath);
                            activeDRDispatcher.RecordingName = Path.GetFileName(strSavePath);
                        }
                    }

                    // UMS
                    IPCMUserManagement ums = (IPCMUserManagement)nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS");
                    string userName = ums.GetUserName();

                    this.setupCommunication(nsoSelectedObject);

                    state.NavigatorStructureObject = nsoSelectedObject;


                    PCMReservationInfo reservInfo = state.CommunicationWrapper.BeginSession(
                        nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", userName);

                    activeDRDispatcher.PCMDRJobReadyEventHandler = new PCMDRJobReadyEvent(JobReadyEventHandler);
                    activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);

                    this.endSessionCalled = false;
                    this.SavePath = strSavePath;
                    drJobType = DRJobType.UploadRecordings;
                    activeDRDispatcher.UploadIEDRecordings(state, alRecordingIds, SavePath);
                }
                catch(Exception e) {
                    throw new PCMToolException(e);
                }
            }
        }
        #endregion

        #region Delete Recording
        /// <summary>
        /// Same pattern as IsUploadIEDRecordingSubsetPossible: null is passed on and exceptions are
        /// rewrapped.
        /// </summary>
        public bool IsDeleteRecordingSubsetPossible(IPCMNavigatorStructureObject nsoSelectedObject) {
            bool possible = false;
            if(activeDRDispatcher != null) {
                try {
                    possible = activeDRDispatcher.IsDeleteRecordingSubsetPossible(null);
                }
                catch(Exception e) {
                    throw new PCMToolException(e);
                }
            }
            return possible;
        }

        /// <summary>
        /// Deletes all recordings. The DeleteRecordingsNext type makes each ready callback count
        /// again and delete again until the device reports none, then raise onDeleteRecording.
        /// </summary>
        public void DeleteRecordings(IPCMNavigatorStructureObject nsoSelectedObject) {
            if(activeDRDispatcher != null) {
                try {
                    // UMS
                    IPCMUserManagement ums = (IPCMUserManagement)nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS");
                    string userName = ums.GetUserName();

                    this.setupCommunication(nsoSelectedObject);

                    state.NavigatorStructureObject = nsoSelectedObject;


                    PCMReservationInfo reservInfo =state.CommunicationWrapper.BeginSession(
                        nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", userName);

                    activeDRDispatcher.PCMDRJobReadyEventHandler = new PCMDRJobReadyEvent(JobReadyEventHandler);
                    activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);

                    this.endSessionCalled = false;
                    drJobType = DRJobType.DeleteRecordingsNext;
                    activeDRDispatcher.DeleteRecordings(state);
                }
                catch(Exception e) {
                    throw new PCMToolException(e);
                }
            }
        }

        /// <summary>
        /// Deletes only the listed recordings, as one job; the ready callback ends the session and
        /// raises onDeleteRecording.
        /// </summary>
        public void DeleteRecordings(IPCMNavigatorStructureObject nsoSelectedObject, ArrayList alRecordingIds) {
            if(activeDRDispatcher != null) {
                try {
                    // UMS
                    IPCMUserManagement ums = (IPCMUserManagement)nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS");
                    string userName = ums.GetUserName();

                    this.setupCommunication(nsoSelectedObject);

                    state.NavigatorStructureObject = nsoSelectedObject;


                    PCMReservationInfo reservInfo =state.CommunicationWrapper.BeginSession(
                        nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", userName);

                    activeDRDispatcher.PCMDRJobReadyEventHandler = new PCMDRJobReadyEvent(JobReadyEventHandler);
                    activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);

                    this.endSessionCalled = false;
                    drJobType = DRJobType.DeleteRecordings;
                    activeDRDispatcher.DeleteRecordings(state, alRecordingIds);
                }
                catch(Exception e) {
                    throw new PCMToolException(e);
                }
            }
        }
        #endregion

        #region Map File
        /// <summary>
        /// Passes null to the inner dispatcher and rewraps any exception, like the other
        /// availability checks.
        /// </summary>
        public bool IsMapFileAvailable(IPCMNavigatorStructureObject nsoSelectedObject) {
            bool possible = false;
            if(activeDRDispatcher != null) {
                try {
                    possible = activeDRDispatcher.IsMapFileAvailable(null);
                }
                catch(Exception e) {
                    throw new PCMToolException(e);
                }
            }
            return possible;
        }

        /// <summary>
        /// Returns null for any selected object and opens no session.
        /// </summary>
        public String GetMapFile(IPCMNavigatorStructureObject nsoSelectedObject) {
            String mapFile = null;
            return mapFile;
        }
        #endregion

    }
}
