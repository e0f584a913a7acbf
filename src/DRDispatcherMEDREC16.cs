/*
 * Runs disturbance-recorder operations for the MEDREC16 device by reading and writing named device
 * parameters and files through the communication wrapper. Most operations follow one pattern:
 * install ready and status handlers, reset an event, start a job, wait on the event, then check
 * the status the handler stored. Upload is a chain of callbacks: readParameters, then
 * readTransferDataValidParameter, then a lock write, readDataValidity, the header file "26", the
 * data file "27" decoded into comtrade, and unLockData. unLockData reopens the session and polls
 * again, so the chain repeats until 225V32 reads zero. The steps share parameterTable, header,
 * comtrade, the events and the handlers on cw, which each step replaces, so the steps must not
 * overlap.
 */
using System;
using System.Collections;
using System.Data;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.DRCON;
using DRAVEVIO.PCM.Utility.Exceptions;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.Data.EnumTypes;
using System.IO;
using System.Threading;
using System.Net;

namespace DRAVEVIO.PCM.DRCON
{
	/// <summary>
	/// Disturbance recording dispatcher for MEDREC16 devices.
	/// </summary>
	internal class DRDispatcherMEDREC16 : DRCommDispatcherBase
	{
		#region Constants
        /// <summary>
        /// convertSample multiplies decoded values by this so they can be stored as integers, and
        /// defineChannels divides every channel multiplier by it, so the two cancel: a raw value of
        /// 1.0 is stored as 1000 and later multiplied by sqrt(2) times the channel scale divided by
        /// 1000.
        /// </summary>
        public const int SCALING_FACTOR = 1000;
        /// <summary>
        /// Value of the 225V3 mode parameter for which GetNumberOfRecordings reports one recording
        /// fewer than 225M16 gives.
        /// </summary>
        private static int OVERWRITE_OPERATION_MODE = 2;
		#endregion

		#region Variable Declaration
		/// <summary>
		/// Holds the values written by defineParameters, keyed by parameter name such as "225M16".
		/// Values are cast to string when read, and entries stay across jobs until they are
		/// overwritten or removed.
		/// </summary>
		protected Hashtable parameterTable;
		/// <summary>
		/// Set only by dataTransferReady after a data file decodes, and cleared by Upload. While it
		/// is true, a zero 225V32 ends the upload through sendData instead of NO_DATA_FILE, and
		/// headerTransferReady fetches another data file only for an extension recording.
		/// </summary>
		protected bool dataFileTransferred;
		/// <summary>
		/// Bit mask taken from 225M14; bit n enables the digital channel named by parameter
		/// 225M(40+n) in defineChannels.
		/// </summary>
		protected int usedDigitalChannels;
		/// <summary>
		/// A single reused instance; each Parse call overwrites what the previous header held.
		/// </summary>
		protected MEDREC16Header header;
		/// <summary>
		/// Signalled by defineParameters after every parameter read, whatever its status, so
		/// waiters must still check parameterJobStatus.
		/// </summary>
		protected ManualResetEvent readEvent;
		/// <summary>
		/// Signalled only by parameterTransferReady, which unLockData installs for its unlock
		/// write.
		/// </summary>
		protected ManualResetEvent writeEvent;
		/// <summary>
		/// Last status passed to defineParameters or parameterTransferReady; it is read after the
		/// matching event fires.
		/// </summary>
		protected ParameterJobStatus parameterJobStatus;
		/// <summary>
		/// Written by the header file callbacks before fileEvent is set, and read by
		/// GetAvailableRecordingsData after its wait. It is volatile so that read sees the
		/// callback's write.
		/// </summary>
		protected volatile FileJobStatus fileJobStatus;
		// Fields to read recording information
        protected PCMFileDescription headerFile = null;
        /// <summary>
        /// Set only for a JOB_OK or ABORTED header transfer. Any other outcome leaves it unset, so
        /// the waiter runs to its time limit.
        /// </summary>
        protected ManualResetEvent fileEvent = null;
		#endregion

		/// <summary>
		/// All three events start unsignalled. Every user resets its event before starting a job,
		/// so a leftover signal from an earlier job cannot end a new wait early.
		/// </summary>
		public DRDispatcherMEDREC16()
		{
			parameterTable  = new Hashtable();
			header = new MEDREC16Header();
            readEvent = new ManualResetEvent(false);
            writeEvent = new ManualResetEvent(false);
            fileEvent = new ManualResetEvent(false);	
		}

		/// <summary>
		/// Returns false for every node, so each caller keeps the non-dial-up retry count, retry
		/// delay and wait time it sets first.
		/// </summary>
		private bool IsParentVLDialup(IPCMNavigatorStructureObject selectedNso)
		{
			return false;
		}

		#region DR-Methods

		public override bool IsNumberOfRecordingsAvailable(DRState state)
		{
			return true;
		}

		public override int GetNumberOfRecordings(DRState state, ref bool boolPossiblyMore)
		{
            // Reads 225M16 as the recording count. When it is positive, the method also reads
            // 225V3 and subtracts one if that value equals OVERWRITE_OPERATION_MODE. For example,
            // a count of 1 with mode 2 returns 0, while a count of 1 with any other mode returns
            // 1. Errors, empty answers and expired waits all throw PCMToolException.
            int returnValue = -1;
			// first read whether or not the device contains valid recording data
			PCMParameterDescription[] pd ;
			pd = new PCMParameterDescription[1];
			pd[0] = new PCMParameterDescription("225M16");
			// The handlers are installed and singleShotEvent is reset before the job starts, so
			// the wait below only reacts to a signal raised after the reset.
			state.CommunicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(readReady);
			state.CommunicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(readStatusReady);
			singleShotEvent.Reset();
			bool IsDialup = false;
			try
			{
				IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch{}
			state.CommunicationWrapper.RetryCount = 5;
			state.CommunicationWrapper.RetryDelay = 2000;
			if ( IsDialup ) 
				{
					state.CommunicationWrapper.RetryCount = 9;
					state.CommunicationWrapper.RetryDelay = 10000;
				}
	
			state.CommunicationWrapper.StartParameterReadJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
				
			// WaitOne returns true when the event was signalled and false when the limit passed.
			// Despite its name, timeout is therefore true on completion, and false means ten
			// seconds went by with no answer.
			bool timeout = false ; 
			if ( IsDialup ) 
				 timeout = singleShotEvent.WaitOne(90000, false) ; 
			else 
				 timeout = singleShotEvent.WaitOne(10000, false);
			if(true == timeout)
			{
				switch (jobStatus)
				{
					case ParameterJobStatus.COMMUNICATION_ERROR:
						throw new PCMToolException("Communication error!");
					case ParameterJobStatus.JOB_OK:
						// A non-numeric value makes int.Parse throw FormatException, which reaches
						// the caller unchanged.
						if (jobDesc.LongLength > 0)
							returnValue = int.Parse((string)jobDesc[0].Value);
						else
							throw new PCMToolException("Invalid return value");
						break;
					default:
						throw new PCMToolException(jobStatus.ToString());
				}
			}
			else
				throw new PCMToolException("Timeout!");
				
            //If there are records, check whether the latest record is extended one
            if (returnValue > 0)
            {
				// read the operation mode of the latest recording
				pd = new PCMParameterDescription[1];
				pd[0] = new PCMParameterDescription("225V3");
				state.CommunicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(readReady);
				state.CommunicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(readStatusReady);
				singleShotEvent.Reset();
				state.CommunicationWrapper.StartParameterReadJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
				if (IsDialup)
					 timeout = singleShotEvent.WaitOne(90000, false) ; 
				else
					 timeout = singleShotEvent.WaitOne(10000, false);
				if(true == timeout)
				{
					switch (jobStatus)
					{
						case ParameterJobStatus.COMMUNICATION_ERROR:
							throw new PCMToolException("Communication error!");
						case ParameterJobStatus.JOB_OK:
							if (jobDesc.LongLength > 0)
							{
                                //If the latest record is not extended, then decrease the number of records by one
                                //and display and access only normal records
                                if (int.Parse((string)jobDesc[0].Value) == OVERWRITE_OPERATION_MODE)
                                    returnValue--;
							}
							else
								throw new PCMToolException("Invalid return value");
							break;
						default:
							throw new PCMToolException(jobStatus.ToString());
					}
				}
				else
					throw new PCMToolException("Timeout!");
            }
            // This dispatcher always reports the count as complete.
            boolPossiblyMore = false;
			return returnValue;
		}

        public override DataTable GetAvailableRecordingsData(DRState state)
        {
            // Builds a one-row recording table from the header file and eleven parameters. A
            // failed header transfer, a failed parameter read, an expired wait or a missing or
            // non-numeric parameter all end in an exception instead of a partial row.
            int count = 0;
            PCMParameterDescription[] pd;
            string id = "";
			cw = state.CommunicationWrapper;

			// Exactly eleven slots: one trigger parameter chosen from the header, plus the ten
			// fixed reads that follow the header step.
			pd = new PCMParameterDescription[11];

			// read the recording headers
			PCMFileDescription fd = new PCMFileDescription(FileType.TEMPORARY_FILE, "26");
			cw.PCMFileJobStatusEventHandler = new PCMFileJobStatusEvent(headerTransferStatusSignal);
			cw.PCMFileJobReadyEventHandler = new PCMFileJobReadyEvent(headerTransferReadySignal);
			fileEvent.Reset();
			bool IsDialup = false;
			try
			{
				IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch{}
			cw.RetryCount = 6;
			cw.RetryDelay = 10000;
			if ( IsDialup ) 
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.StartFileReadJob(fd,0);
			bool timeout = false;
			if ( IsDialup ) 
					timeout = fileEvent.WaitOne(90000, false);
			else
					timeout = fileEvent.WaitOne(60000, false);
              
			if (timeout)
			{
				FileJobStatus state1 = fileJobStatus;
				
				// Only JOB_OK and ABORTED ever set fileEvent. ABORTED falls into the default
				// branch and throws with the status name.
				switch (state1)
				{
					case FileJobStatus.JOB_OK:
						header.Parse(headerFile);
						if (header.TriggeringChannelA != -1)
						{
							// Analog trigger channels map one-based to 225M60..225M75, so
							// TriggeringChannelA 3 gives "225M62". Digital channels map to
							// 225M40..225M55, so TriggeringChannelD 1 gives "225M40". With neither
							// set, 225V1 is read and id stays empty.
							id = "225M" + (60 + header.TriggeringChannelA - 1);
							pd[count++] = new PCMParameterDescription(id);
						}
						else if (header.TriggeringChannelD != -1)
						{
							id = "225M" + (40 + header.TriggeringChannelD - 1);
							pd[count++] = new PCMParameterDescription(id);
						}
						else 
						{
							pd[count++] = new PCMParameterDescription("225V1");
						}
						break;
					default:
						throw new PCMToolException(state1.ToString());
				}
            }
            else
                throw new PCMToolException("Timeout!");
            
			/*IED type*/
			pd[count++] = new PCMParameterDescription("225M18");

			/*AI channels used*/
			pd[count++] = new PCMParameterDescription("225M13");

			/*BI channels used*/
			pd[count++] = new PCMParameterDescription("225M14");

			/*System Freq*/
			pd[count++] = new PCMParameterDescription("225M19");

			/*Sampling frequency*/
			pd[count++] = new PCMParameterDescription("225M15");

			/*Recorder ID*/
			pd[count++] = new PCMParameterDescription("225M16");

			/*Object Name*/
			pd[count++] = new PCMParameterDescription("225M20");

			/*Pre-trig Time %*/
			pd[count++] = new PCMParameterDescription("225V5");
				
			/*Recording Number*/
			pd[count++] = new PCMParameterDescription("225M11");

			/*IED Type*/
			pd[count++] = new PCMParameterDescription("F");

            cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(parameterStatus);
            cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(defineParameters);

            // create data base table
            RecordingInformationCollection aric = new RecordingInformationCollection();

            parameterTable.Remove("225V1");
            readEvent.Reset();
            cw.StartParameterReadJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
			
			timeout = false;
			if ( IsDialup ) 
				timeout = readEvent.WaitOne(90000, false);
			else
				timeout = readEvent.WaitOne(60000, false);
            if (timeout)
                switch (parameterJobStatus)
                {
                    case ParameterJobStatus.COMMUNICATION_ERROR:
                        throw new PCMToolException("Communication error!");
                    case ParameterJobStatus.JOB_OK:
                        // Exactly one recording, with identity and number 1, is listed.
                        aric.Clear();
                        RecordingInformationMedrec16 ari = new RecordingInformationMedrec16();
                        ari.RecordingIdentity = 1;
                        ari.AIChannelsUsed = int.Parse((string)parameterTable["225M13"]);
                        ari.BIChannelsUsed = int.Parse((string)parameterTable["225M14"]);
                        ari.SystemFreq = int.Parse((string)parameterTable["225M19"]);
                        ari.SamplingFrequency = int.Parse((string)parameterTable["225M15"]);
                        ari.RecorderId = (string)parameterTable["225M18"];
                        ari.IEDType = (string)parameterTable["F"];
                        ari.ObjectName = (string)parameterTable["225M20"];

                        ari.IEDName = "";
                        ari.StationId = "";

                        ari.IEDNumber = "";

                        ari.RecordingNumber = "1";
                        // Total time is RecordingLength times TaskSamples divided by
                        // SamplingFrequency, in seconds. For example, 100 times 10 divided by 1000
                        // gives "1s". Decimal division keeps fractions, and a SamplingFrequency of
                        // 0 throws DivideByZeroException.
                        ari.TotalRecordingTime = ((decimal)(header.RecordingLength * header.TaskSamples) / (decimal)ari.SamplingFrequency).ToString() + "s";
                        // The trigger source is chosen in this order: the header's external flag;
                        // then 225V1, where 0 means External and any other number means Periodic,
                        // and an unreadable value leaves TrigChannel unset; and finally the name
                        // read for the triggering channel id.
                        if (header.TriggeringExternal != -1)
                            ari.TrigChannel = "External";
                        else if (parameterTable.Contains("225V1"))
                        {
                            try
                            {
                                if (Convert.ToInt32(parameterTable["225V1"]) == 0)
                                    ari.TrigChannel = "External";
                                else
                                    ari.TrigChannel = "Periodic";
                            }
                            catch
                            { }
                        }
                        else
                            ari.TrigChannel = (string)parameterTable[id];
                        ari.TrigDateTime = header.TriggeringTime.ToString();
                        // 225V5 is the pre-trigger share in percent, and the post share is the
                        // remainder: 25 gives "25%" and "75%".
                        ari.PreTriggeringTimeSetting = (string)parameterTable["225V5"] + "%";
                        ari.PostTriggeringTimeSetting = (100 - int.Parse((string)parameterTable["225V5"])).ToString() + "%";
                        decimal pre;
                        decimal post;
                        // With TriggeringPoint 20, RecordingLength 100, TaskSamples 10 and 1000
                        // Hz, pre is 0.2 s and post is 0.8 s.
                        pre = (decimal)(header.TriggeringPoint * header.TaskSamples) / (decimal)ari.SamplingFrequency;
                        post = (decimal)((header.RecordingLength - header.TriggeringPoint) * header.TaskSamples) / (decimal)ari.SamplingFrequency;
                        ari.PreTriggeringTime = (decimal)pre + "s";
                        ari.PostTriggeringTime = (decimal)post + "s";

                        // "EMPTY" remains when no station ancestor is found or the lookup throws.
                        string stationName = "EMPTY";
                        try
                        {
                            IPCMNavigatorStructureObject parentNso = null;
                            if ((parentNso = GetParentNso(state.NavigatorStructureObject, DataStructureObjectType.AT_STATION)) != null)
                                stationName = parentNso.Caption;
                        }
                        catch { }
                        ari.StationId = stationName;

                        aric.Add((IRecordingInformation)ari);
                        break;
                    default:
                        throw new PCMToolException(parameterJobStatus.ToString());
                } // switch
            else
                throw new PCMToolException("Timeout!");

            // if the recording was removed by another task before access there is also a JOB_OK. But
            // since the recording was removed during the read all recording objects are invalid !
            if ((timeout) && (int.Parse((string)parameterTable["225M16"]) == 0))
                aric.Clear();
            
            return aric.GetDataTable();
        }

		public override bool IsExecuteManualTrigPossible(DRState state)
		{
			return true;
		}

		public override void ExecuteManualTrig(DRState state)
		{
			// cw is assigned first because remoteTriggering and its follow-up methods use cw
			// rather than state.
			cw = state.CommunicationWrapper;
			remoteTriggering();
		}

		public override bool IsClearLEDsPossible(DRState state)
		{
			return true;
		}
        
		public override void ClearLEDs(DRState state)
		{
			//Clear LED 
			PCMParameterDescription[] pd = new PCMParameterDescription[2];
			// Writes 1 and then 0 to 1V11 in a single job, so the parameter is pulsed and ends at
			// 0. Success is reported through sendReadyEvent; failures throw.
			pd[0] = new PCMParameterDescription("1V11","1");
			pd[1] = new PCMParameterDescription("1V11","0");
			state.CommunicationWrapper.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(readReady);
			state.CommunicationWrapper.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(readStatusReady);
			singleShotEvent.Reset();
            bool IsDialup = false;
			try
			{
				IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch{}
			state.CommunicationWrapper.RetryCount = 5;
			state.CommunicationWrapper.RetryDelay = 2000;
			if ( IsDialup ) 
			{
				state.CommunicationWrapper.RetryCount = 9;
				state.CommunicationWrapper.RetryDelay = 10000;
			}
			state.CommunicationWrapper.StartParameterWriteJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
            bool timeout = false;
			if ( IsDialup ) 
				 timeout = singleShotEvent.WaitOne(90000, false);
			else
				 timeout = singleShotEvent.WaitOne(10000, false);
			if(true == timeout)
				switch (jobStatus)
				{
                case ParameterJobStatus.COMMUNICATION_ERROR: throw new PCMToolException("Communication error!");
				case ParameterJobStatus.JOB_OK: sendReadyEvent(DRJobStatus.OK); break;
                default: throw new PCMToolException(jobStatus.ToString());
				}
			else
                throw new PCMToolException("Timeout!");
		} // ClearLEDs

		public override bool IsUploadIEDRecordingSubsetPossible(DRState state)
		{
			return true;
		}

		public override void UploadIEDRecordings(DRState state, String strSavePath)
		{
			// State and cw are set before Upload because every step of the chain it starts reads
			// them.
			this.State			= state;
			this.cw = state.CommunicationWrapper;
			this.Upload();
		}

		public override void UploadIEDRecordings(DRState state, ArrayList alRecordingIds, String strSavePath)
		{
			this.State			= state;
			this.cw = state.CommunicationWrapper;
			this.Upload();
		}

		public override bool IsDeleteRecordingSubsetPossible(DRState state)
		{
			return true;
		}
    
		public override void DeleteRecordings(DRState state)
		{
			// command the recorder to delete the recording
			PCMParameterDescription[] pd = new PCMParameterDescription[2];
			// Pulses 225M2 to 1 and then back to 0 in one job. Success is reported through
			// sendReadyEvent; errors and expired waits throw.
			pd[0] = new PCMParameterDescription("225M2","1");
			pd[1] = new PCMParameterDescription("225M2","0");
			cw = state.CommunicationWrapper;
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(readReady);
			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(readStatusReady);
			singleShotEvent.Reset();
			bool IsDialup = false;
			try
			{
				IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch{}
			cw.RetryCount = 5;
			cw.RetryDelay = 2000;
			if ( IsDialup ) 
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
    	
			cw.StartParameterWriteJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
			bool timeout = false;
			if ( IsDialup ) 
					timeout = singleShotEvent.WaitOne(90000, false);
			else
					timeout = singleShotEvent.WaitOne(10000, false);
			if(true == timeout)
				switch (jobStatus)
				{
				case ParameterJobStatus.COMMUNICATION_ERROR: throw new PCMToolException("Communication error!");
				case ParameterJobStatus.JOB_OK: sendReadyEvent(DRJobStatus.OK); break;
				default: throw new PCMToolException(jobStatus.ToString());
				}
			else
				throw new PCMToolException("Timeout!");
			}

		
			public override void DeleteRecordings(DRState state, ArrayList alRecordingIds)
			{
				// command the recorder to delete the recording
				PCMParameterDescription[] pd = new PCMParameterDescription[2];
				// Pulses 225V33, the same parameter that the upload chain sets to 1 before a
				// transfer and back to 0 in unLockData.
				pd[0] = new PCMParameterDescription("225V33","1");
				pd[1] = new PCMParameterDescription("225V33","0");
				cw = state.CommunicationWrapper;
				cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(readReady);
				cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(readStatusReady);
				singleShotEvent.Reset();
				bool IsDialup = false;
				try
				{
					IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
				}
				catch{}
				cw.RetryCount = 5;
				cw.RetryDelay = 2000;
				if ( IsDialup ) 
				{
					cw.RetryCount = 9;
					cw.RetryDelay = 10000;
				}
    	
				cw.StartParameterWriteJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
				bool timeout = false;
				if ( IsDialup ) 
						timeout = singleShotEvent.WaitOne(90000, false);
				else
						timeout = singleShotEvent.WaitOne(10000, false);

				if(true == timeout)
					switch (jobStatus)
					{
					case ParameterJobStatus.COMMUNICATION_ERROR: throw new PCMToolException("Communication error!");
					case ParameterJobStatus.JOB_OK: sendReadyEvent(DRJobStatus.OK); break;
					default: throw new PCMToolException(jobStatus.ToString());
					}
				else
					throw new PCMToolException("Timeout!");
			}
		
			public override bool IsMapFileAvailable(DRState state)
			{
				return false;
			}

			public override string GetMapFile(DRState state)
			{
				return null;
			}
		#endregion
		#region Missing implementations

		#region Brief description
		/// <summary>
		/// Converts a 16 bit floating point sample (4 bit exponent, sign bit,
		/// 11 bit mantissa) to an integer value scaled by SCALING_FACTOR.
		/// </summary>
		#endregion
		protected int convertSample (short sample) 
		{
			// The short is widened to int with sign extension, but masking before the shift keeps
			// only the four top bits, so exponent is 0..15 even for negative shorts.
			int exponent = (sample & 0xF000) >> 12;
			int sign = sample & 0x0800;
			int mantissa = (sample & 0x07FF);
			int result;
			double fvalue = 0;

			// Positive case: 0xA000 has exponent 10 and mantissa 0, giving 1 × 1 × 1000 + 0.5 =
			// 1000.5, which becomes 1000. 0xA400 has mantissa 1024 and gives 1500.
			if (sign == 0)
			{
				fvalue = Math.Pow(2, (exponent-10)) * (1 + ((double)mantissa/2048)) * SCALING_FACTOR;
				// rounding up
				fvalue += 0.5;
			}
			else
			{
				// With the sign bit set, the mantissa counts up from -2. 0xA800 gives -2000, and
				// 0xAC00, with mantissa 1024, gives -1.5 × 1000 = -1500.
				fvalue = Math.Pow(2, exponent-10) * (-2 + ((double)mantissa/2048)) * SCALING_FACTOR;
				// rounding down
				fvalue -= 0.5;
			}
			// The int cast truncates toward zero, so adding or subtracting 0.5 first rounds both
			// branches to the nearest integer, with halves moving away from zero.
			result = (int) fvalue;
			return result;
		} // convertSample

		#region Brief description
		/// <summary>
		/// Decodes fault recording data
		/// </summary>
		#endregion
		protected void decodeData(PCMFileDescription fd)
		{
			int i, j, k, val;
			short data;
			bool pad = false;
			MemoryStream mem = new MemoryStream(fd.Bytes, 0, fd.Bytes.Length);
			BinaryReader reader = new BinaryReader(mem);
			// An odd number of 16-bit analog words per block gets one 16-bit pad word, so the
			// block stays a multiple of 32 bits. getRecordingLengthInBytes uses the same test.
			if ((comtrade.AnalogChannelCount * header.TaskSamples) % 2 == 0)
				pad = false;
			else
				pad = true;
			// Each of the RecordingLength blocks holds TaskSamples rows of AnalogChannelCount
			// big-endian samples, with the channel index varying fastest. Then come a run counter,
			// the optional pad and one digital word. The counter and pad are read only to move the
			// stream forward.
			for (i = 0 ; i < header.RecordingLength ; ++i)
			{
				// analog
				for (j = 0 ; j < header.TaskSamples ; ++j)
					for (k = 0 ; k < comtrade.AnalogChannelCount ; ++k)
					{
						val = convertSample(IPAddress.NetworkToHostOrder(reader.ReadInt16()));
						comtrade.AddAnalogSample(k, val);
					}
				// run counter
				val = reader.ReadInt16();
				// padding to get a 32 bit multiple
				if (pad)
					val = reader.ReadInt16();
				// digital
				data = IPAddress.NetworkToHostOrder(reader.ReadInt16());
				// The block's single digital word is passed to decodeDigitalSample once per task
				// sample.
				for (j = 0 ; j < header.TaskSamples ; ++j)
					decodeDigitalSample(data);
			}
		}

		public override void DeleteRecordings(ArrayList idList)
		{
			// Only the list [1] is accepted. Any other id, or more than one element, throws
			// PCMToolException. An empty list throws ArgumentOutOfRangeException at idList[0], and
			// a non-int element throws InvalidCastException.
			if (idList.Count > 1 || (int)idList[0] != 1)
				throw new PCMToolException("RecordID list invalid!");
			// command the recorder to delete the recording

			PCMParameterDescription[] pd = new PCMParameterDescription[2];
			pd[0] = new PCMParameterDescription("225V33","1");
			pd[1] = new PCMParameterDescription("225V33","0");
			// The handlers are cleared and the method returns without waiting, so no completion is
			// reported. cw must already have been assigned by an earlier call.
			cw.PCMParameterJobStatusEventHandler = null;
			cw.PCMParameterJobReadyEventHandler = null;
			cw.StartParameterWriteJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
		}
		#endregion
		#region Upload and associated methods

		public void Upload()
		{
			// A fresh COMTRADEData is created for each upload. Samples from every data file
			// decoded in this upload, including extension recordings, accumulate in it.
			comtrade = new COMTRADEData();
			comtrade.COMTRADEDataFileType = DataFileType.BINARY;
            //Additional station name
            string stationName = "EMPTY";
            try
            {
                IPCMNavigatorStructureObject parentNso = null;
                if ((parentNso = GetParentNso(state.NavigatorStructureObject, DataStructureObjectType.AT_STATION)) != null)
                    stationName = parentNso.Caption;
            }
            catch{}
			comtrade.StationName = stationName;
            //Get tool name and version and prepare it for comtrade header
            try
            {
                // Keeps the text between "Version=" and the next comma of the assembly's full
                // name. Any failure, such as a missing tool or no "Version=", leaves SoftwareName
                // and SoftwareVersion unset.
                IPCMTool ift = state.NavigatorStructureObject.Kernel.GetToolDescriptorInstance("DRHToolPCM600");
                string name = "";
                string Version = "";
                name = ift.Name;
                Version = ift.GetType().Assembly.FullName;
                Version = Version.Substring(Version.IndexOf("Version="));
                Version = Version.Substring(8, Version.IndexOf(",") - 8);
                comtrade.SoftwareName = name;
                comtrade.SoftwareVersion = Version;
            }
            catch { }
			// validate parameters
			this.dataFileTransferred = false;
			ActiveRecordID = "1";
			readParameters();
		}

		protected void readTransferDataValidParameter()
		{
			// wait until the data is ready before reading it
			PCMParameterDescription[] pd = new PCMParameterDescription[1];
    	
			// 225V32 is polled here, and a nonzero value sends the chain on to the lock write.
			pd[0] = new PCMParameterDescription("225V32"); 

			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(parameterStatus);
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(defineParameters);
    	
			readEvent.Reset();
			int val;
			bool IsDialup = false;
			try
			{
				IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch{}
			cw.RetryCount = 5;
			cw.RetryDelay = 2000;
			if ( IsDialup ) 
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.StartParameterReadJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
			int j = 0;
			// Up to four waits. A pass whose wait expires or whose status is not JOB_OK moves
			// straight to the next wait without restarting the read.
			for (j = 0; j < 4;  j++)
			{
				bool timeout = false;
				if ( IsDialup ) 
					timeout = readEvent.WaitOne(90000, false);
				else
					timeout = readEvent.WaitOne(10000, false);
				if ( true == timeout && parameterJobStatus == ParameterJobStatus.JOB_OK)
				{
					val = (int.Parse((string)parameterTable["225V32"]));
					// A value of 0 is read again after 200 ms. Once a data file has been decoded,
					// a zero on the fourth pass (j == 3) ends the upload through sendData.
					if (val == 0)
					{
						if (dataFileTransferred && j >= 3)
						{
							sendData(DRJobStatus.OK);
							return;
						}
						else
						{
							Thread.Sleep(200);
							readEvent.Reset();
							cw.StartParameterReadJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
						}
					}
					else
					{
						//Lock data
						pd = new PCMParameterDescription[1];
						// For a nonzero value, 225V33 is written as 1 and the write's completion
						// goes to readDataValidity, which continues the transfer. The loop ends
						// without waiting for that write.
						pd[0] = new PCMParameterDescription("225V33","1");
						cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(parameterStatus);
						cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(readDataValidity);
						cw.StartParameterWriteJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
						break;
					}
				}
			}
			// j reaches 4 only when every pass ran without break or return, for example four zero
			// readings before any data file was decoded.
			if (j > 3)
				sendStatus(DRJobStatus.NO_DATA_FILE);
		} // readTransferDataValidParameter

		private void readDataValidity(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			// Runs when the lock write completes. After a successful write it reads 225V32 up to
			// three times. A nonzero value starts the header file read and leaves the loop. A zero
			// value ends with sendData after a decoded file, or reports NO_DATA_FILE and reads
			// again. A failed lock write reports NO_DATA_FILE straight away.
			if (status == ParameterJobStatus.JOB_OK) 
			{
				PCMParameterDescription[] pd = new PCMParameterDescription[1];
				pd[0] = new PCMParameterDescription("225V32"); 
				Thread.Sleep(100);
				cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(parameterStatus);
				cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(defineParameters);
				PCMFileDescription fd;
				for (int j = 0; j < 3;  j++) 
				{
					readEvent.Reset();
					bool IsDialup = false;
					try
					{
						IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
					}
					catch{}
					cw.RetryCount = 5;
					cw.RetryDelay = 2000;
					if ( IsDialup ) 
					{
						cw.RetryCount = 9;
						cw.RetryDelay = 10000;
					}
					cw.StartParameterReadJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
					// check if data is available
					bool timeout = false;
					if ( IsDialup ) 
						timeout = readEvent.WaitOne(90000, false);
					else
						timeout = readEvent.WaitOne(10000, false);
					if (true == timeout)
						if (parameterJobStatus == ParameterJobStatus.JOB_OK)
						{
							int val = (int.Parse((string)parameterTable["225V32"]));
							if (val == 0)
							{
								//No data available
								if (dataFileTransferred)
								{
									sendData(DRJobStatus.OK);
									return;
								}
								else
								sendStatus(DRJobStatus.NO_DATA_FILE);
							}
							else
							{
								Thread.Sleep(2000);
								// read the recording headers
								fd = new PCMFileDescription(FileType.TEMPORARY_FILE, "26");
								cw.PCMFileJobStatusEventHandler = new PCMFileJobStatusEvent(headerTransferStatus);
                                cw.PCMFileJobReadyEventHandler = new PCMFileJobReadyEvent(headerTransferReady);
                                cw.StartFileReadJob(fd, 0);
                                Thread.Sleep(2000);

                                break;
                            }
                        }
                        else
                            sendStatus(DRJobStatus.NO_DATA_FILE);
                    else
                        sendStatus(DRJobStatus.NO_DATA_FILE);
                }
            }
            else
                sendStatus(DRJobStatus.NO_DATA_FILE);
        }

        private void headerTransferStatus(FileJobStatus status)
        {
            // Only ABORTED is acted on; success and failure of the header content are handled by
            // headerTransferReady.
            switch (status)
            {
                case FileJobStatus.IN_PROGRESS:
                    break;
                case FileJobStatus.ABORTED:
                    sendStatus(DRJobStatus.NO_DATA_FILE);
                    break;
                default:
                    break;
            }
        }

        private void headerTransferStatusSignal(FileJobStatus status)
        {
            // Used only by GetAvailableRecordingsData. ABORTED ends that caller's wait with a
            // status that makes it throw.
            switch (status)
            {
                case FileJobStatus.ABORTED:
                    fileJobStatus = status;
                    fileEvent.Set();
                    break;
                default:
                    break;
            }
        }

        private void headerTransferReadySignal(FileJobStatus status, PCMFileDescription fd)
        {
            // The status and file are stored before fileEvent is set, so the waiting caller never
            // sees the signal without the file.
            switch (status)
            {
                case FileJobStatus.JOB_OK:
                    {
                        //Set the fileJobStatus and read the recordings
                        fileJobStatus = status;
                        headerFile = fd;
                        fileEvent.Set();
                        break;
                    }
                default:
                    break;
            }
        }

		private void headerTransferReady(FileJobStatus status, PCMFileDescription fd)
		{
			PCMFileDescription dfd;
			decimal achTimeDelay;
			int val,expectedDataLength=0;
			TimeStamp actTriggerTime;

			// Parses the header and then either finishes the upload or starts a data file read.
			// Any status other than JOB_OK reports NO_DATA_FILE.
			if (status == FileJobStatus.JOB_OK)
			{
				header.Parse(fd);
				if (dataFileTransferred)
				{
					// After a first decoded file, the upload finishes unless the header marks an
					// extension recording. In that case another data file is read into the same
					// comtrade, with the channel list left as it was defined before.
					if (!header.ExtensionRecording)
						sendData(DRJobStatus.OK);
					else
					{
						expectedDataLength = getRecordingLengthInBytes();
						dfd = new PCMFileDescription(FileType.TEMPORARY_FILE, "27", expectedDataLength);
						cw.PCMFileJobReadyEventHandler = new PCMFileJobReadyEvent(dataTransferReady);
						cw.StartFileReadJob(dfd, expectedDataLength);
					}
				}
				else
				{
					// data file has not not been transferred yet
					val = int.Parse((string)parameterTable["225M15"]);
					// With TriggeringPoint 20, TaskSamples 10 and 1000 Hz, the delay is 0.2 s.
					// actTriggerTime becomes the trigger time minus 0.2 s, the time of the first
					// sample, and subtract is applied to the clone.
					achTimeDelay = (decimal)(header.TriggeringPoint * header.TaskSamples) / (decimal)val;
					actTriggerTime = header.TriggeringTime.Clone();
					actTriggerTime.subtract(achTimeDelay);
					// here we use the actual trigger time ! achTriggerTime is only needed to calculate the 
					// triggering time that is matching the sample numbers in the record.
					comtrade.TriggerPointTimeStamp = header.TriggeringTime;
					comtrade.DataValueTimeStamp = actTriggerTime;
					if (header.TriggeringChannelA != -1)
						comtrade.TriggeringChannelA = header.TriggeringChannelA;
					if (header.TriggeringChannelD != -1)
						comtrade.TriggeringChannelD = header.TriggeringChannelD;
					// defineChannels adds the analog channels to comtrade before
					// getRecordingLengthInBytes and decodeData use comtrade.AnalogChannelCount.
					defineChannels();
					expectedDataLength = getRecordingLengthInBytes();
					dfd = new PCMFileDescription(FileType.TEMPORARY_FILE, "27",expectedDataLength);
					cw.PCMFileJobReadyEventHandler = new PCMFileJobReadyEvent(dataTransferReady);
					cw.PCMFileJobStatusEventHandler = new PCMFileJobStatusEvent(dataTransferStatus);
					cw.StartFileReadJob(dfd, expectedDataLength);
				}
			}
			else
				sendStatus(DRJobStatus.NO_DATA_FILE);
		}

		private int getRecordingLengthInBytes()
		{
			// Example with RecordingLength 100 and TaskSamples 1: 8 analog channels give 100 × 18
			// + 200 = 2000 bytes. 3 channels (odd) give 100 × 8 + 400 = 1200 bytes, which is 12
			// bytes per block: 6 analog, 2 counter, 2 pad and 2 digital.
			int estimateLength=0;
			// The +2 for each sample is for the rotating counter, the * 2 for analog values because they are 2 bytes long
			if ((comtrade.AnalogChannelCount * header.TaskSamples) % 2 == 0)
				estimateLength = ((header.RecordingLength * header.TaskSamples) * ((comtrade.AnalogChannelCount * 2) + 2)) + (header.RecordingLength * 2);
			else
				estimateLength = ((header.RecordingLength * header.TaskSamples) * ((comtrade.AnalogChannelCount * 2) + 2)) + (header.RecordingLength * 4);
			return estimateLength;
		}

		/// <summary>
		/// Status updates of the data file read are not acted on; the outcome is handled by
		/// dataTransferReady.
		/// </summary>
		private void dataTransferStatus(FileJobStatus status)
		{
		}

		private void dataTransferReady(FileJobStatus status, PCMFileDescription fd)
		{
			if (status == FileJobStatus.JOB_OK)
			{
				dataFileTransferred = true;
				decodeData(fd);
			}
			else
				sendStatus(DRJobStatus.NO_DATA_FILE);
			// The unlock runs after both success and failure, so 225V33 is written back to 0
			// either way.
			unLockData();
		}

		protected void unLockData()
		{
			//Unlock data
			PCMParameterDescription[] pd = new PCMParameterDescription[1];
			pd[0] = new PCMParameterDescription("225V33","0");
			// Only the ready handler is replaced. The status handler remains the one installed by
			// the previous step.
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(parameterTransferReady);

			writeEvent.Reset();
			bool IsDialup = false;
			try
			{
				IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch{}
			cw.RetryCount = 5;
			cw.RetryDelay = 2000;
			if ( IsDialup ) 
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			Thread.Sleep(10000);
			cw.StartParameterWriteJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
			bool timeout = false;
			if ( IsDialup ) 
				timeout = writeEvent.WaitOne(90000, false);
			else
				timeout = writeEvent.WaitOne(10000, false);
			// After a successful unlock, the session is ended and a new one is begun under the
			// current user. cw is then reloaded from State, and 225V32 is polled again, so the
			// transfer cycle repeats until that parameter reads zero.
			if(true == timeout)
				if(parameterJobStatus == ParameterJobStatus.JOB_OK)
				{
					cw.EndSession();
					IPCMUserManagement ums = (IPCMUserManagement)State.NavigatorStructureObject.Kernel.GetToolDescriptorInstance("UMS");
					string name = ums.GetUserName();
					State.CommunicationWrapper.BeginSession(State.NavigatorStructureObject, "127.0.0.1", "DRCommDispatcher", name);
					cw = State.CommunicationWrapper;
					readTransferDataValidParameter();
				}
				else
					sendStatus(DRJobStatus.NO_DATA_FILE);
			else
				sendStatus(DRJobStatus.NO_DATA_FILE);
		}

		private void activateNextRecording()
		{
			int i;
			// 16 + 16 + 16 + 2 + 3 + 4 = 57 slots, the same set as readParameters. On JOB_OK it
			// continues with readTransferDataValidParameter without checking 225M16 or setting the
			// comtrade fields.
			PCMParameterDescription[] pd = new PCMParameterDescription[57];
			int p = 0;
			for (i = 40; i < 56; ++i)
			{
				pd[p] = new PCMParameterDescription("225M" + i);
				p++;
			}
			for (i = 60; i < 76; ++i)
			{
				pd[p] = new PCMParameterDescription("225M" + i);
				p++;
			}
			for (i = 80; i < 96; ++i)
			{
				pd[p] = new PCMParameterDescription("225M" + i);
				p++;
			}
			for (i = 14; i < 16; ++i)
			{
				pd[p] = new PCMParameterDescription("225M" + i);
				p++;
			}
			for (i = 18; i < 21; ++i)
			{
				pd[p] = new PCMParameterDescription("225M" + i);
				p++;
			}
			pd[p] = new PCMParameterDescription("225M100");
			p++;
			pd[p] = new PCMParameterDescription("225M11");
			p++;
			pd[p] = new PCMParameterDescription("225M12");
			p++;
			pd[p] = new PCMParameterDescription("225M16");

			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(defineParameters);
			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(parameterStatus);
			bool IsDialup = false;
			try
			{
				IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch{}
			cw.RetryCount = 10;
			cw.RetryDelay = 6000;
			if ( IsDialup ) 
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			for ( i = 0 ; i < 3 ; ++i)
			{
				readEvent.Reset();
				cw.StartParameterReadJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
				bool timeout = false;
				// defineParameters stores the values in parameterTable and sets readEvent.
				if ( IsDialup ) 
					timeout = readEvent.WaitOne(90000, false);
				else
					timeout = readEvent.WaitOne(60000, false);
				if(true == timeout)
					if(parameterJobStatus == ParameterJobStatus.JOB_OK)
					{
						readTransferDataValidParameter();
						break;
					}
					else
						sendStatus(DRJobStatus.NO_DATA_FILE);
				else
					sendStatus(DRJobStatus.NO_DATA_FILE);
			} // for
		} // activateNextRecording

		protected void readParameters()
		{
			int i, val;
			// 57 slots: 225M40..55 are the digital channel names, 225M60..75 the analog channel
			// names and 225M80..95 the analog scales. Then come 225M14 and 225M15, 225M18..20, and
			// finally 225M100, 225M11, 225M12 and 225M16.
			PCMParameterDescription[] pd = new PCMParameterDescription[57];
			int p = 0;
			for (i = 40; i < 56; ++i)
			{
				pd[p] = new PCMParameterDescription("225M" + i);
				p++;
			}
			for (i = 60; i < 76; ++i)
			{
				pd[p] = new PCMParameterDescription("225M" + i);
				p++;
			}
			for (i = 80; i < 96; ++i)
			{
				pd[p] = new PCMParameterDescription("225M" + i);
				p++;
			}
			for (i = 14; i < 16; ++i)
			{
				pd[p] = new PCMParameterDescription("225M" + i);
				p++;
			}
			for (i = 18; i < 21; ++i)
			{
				pd[p] = new PCMParameterDescription("225M" + i);
				p++;
			}
			pd[p] = new PCMParameterDescription("225M100");
			p++;
			pd[p] = new PCMParameterDescription("225M11");
			p++;
			pd[p] = new PCMParameterDescription("225M12");
			p++;
			pd[p] = new PCMParameterDescription("225M16");
			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(parameterStatus);
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(defineParameters);
			bool IsDialup = false;
			try
			{
				IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch{}
			// The upload begins with six retries ten seconds apart and a sixty-second wait for the
			// parameter answer.
			cw.RetryCount = 6;
			cw.RetryDelay = 10000;
			if ( IsDialup ) 
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			for ( i = 0 ; i < 3 ; ++i)
			{
				readEvent.Reset();
				cw.StartParameterReadJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
				bool timeout = false;
				if ( IsDialup ) 
					timeout = readEvent.WaitOne(90000, false);
				else
					timeout = readEvent.WaitOne(60000, false);
				if(true == timeout)
				{
					if(parameterJobStatus == ParameterJobStatus.JOB_OK)
					{
						// To access only the valid recording
						val = int.Parse((string)parameterTable["225M16"]);
						// A count of 0 or less reports NO_DATA_FILE and tries again. Expired waits
						// and failed jobs also lead to another attempt.
						if (val > 0)
						{
							usedDigitalChannels = int.Parse((string)parameterTable["225M14"]);
							comtrade.AddSamplingRate(int.Parse((string)parameterTable["225M15"]));
							comtrade.DeviceID = (string)parameterTable["225M18"];
							comtrade.LineFrequency = double.Parse((string)parameterTable["225M19"]);
							readTransferDataValidParameter();
							break;
						}
						else
							sendStatus(DRJobStatus.NO_DATA_FILE);
					}
				}
			}
			// i reaches 3 only when no attempt reached the break, so NO_DATA_FILE is reported once
			// more after the per-attempt reports.
			if (i >= 3)
				sendStatus(DRJobStatus.NO_DATA_FILE);
		}

		private void defineChannels()
		{
			// Adds the digital channels first and then the analog channels, each numbered from 1
			// in bit order. The parameters come from readParameters and the analog mask from
			// header.
			int i, mask = 1, id, dval, j, k;
			double temp;
			id = 0;
			k=0;
			// The digital channels
			for (i = 40; i < 56 ; ++i)
			{
				// Bit n selects parameter 225M(40+n). For example, usedDigitalChannels 5 (binary
				// 101) adds 225M40 and 225M42 as channels 1 and 2.
				if ((usedDigitalChannels & mask) != 0)
				{
					DigitalChannel dc = new DigitalChannel();
					dc.ChannelID =(String) parameterTable[("225M" + i)];
					dc.ChannelNumber = id + 1;
					comtrade.AddChannel(dc);
					++id;
				}
				mask <<= 1;
			}
			// The analog channels
			dval = int.Parse((string)parameterTable["225M100"]);
			mask = 1;
			id = 0;
			for (i = 0 ; i < 16 ; ++i)
			{
				if ((header.UsedAnalogChannels & mask) != 0)
				{
					AnalogChannel ac = new AnalogChannel();
					k = 60 + i;
					ac.ChannelID = (string)parameterTable["225M" + k];
					ac.ChannelNumber = id + 1;
					k = 80+ i;
					// Convert to string and replace , or . with comma or dot respectively
					// so that parsing can be done

					// Replace the comma/dot with dot/comma if it is not same or different as in Invariant Culture format
					string strValue;
					strValue = (string)parameterTable["225M" + k];
					try
					{
						// A first parse that fails under the current culture swaps the decimal
						// separator: '.' becomes ',' when a dot appears after the first character,
						// otherwise ',' becomes '.'. The second parse throws if the text is still
						// unreadable.
						temp = double.Parse(strValue);
					}
					catch (Exception ex)
					{
						if(strValue.IndexOf(".")>0)
							strValue = strValue.Replace(".",",");
						else
							strValue = strValue.Replace(",",".");
					}
					temp = double.Parse(strValue);

					// Scale 100 gives sqrt(2) × 100 / 1000 ≈ 0.1414, which undoes the
					// SCALING_FACTOR applied to samples in convertSample.
					ac.ChannelMultiplier = Math.Sqrt(2) * temp / (double)SCALING_FACTOR;
					if ((dval & mask) != 0) // current
						ac.Unit = "A";
					else // voltage
						ac.Unit = "kV";
					comtrade.AddChannel(ac);
					++id;
				}
				mask <<= 1;
			}
		}

		private void defineParameters(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			// The status is stored before readEvent is set, and readEvent is set even on failure,
			// so every waiter wakes and decides from parameterJobStatus.
			parameterJobStatus = status;
			if(status == ParameterJobStatus.JOB_OK)
			{
				// Values are upserted, so parameterTable keeps the latest value for every name
				// across jobs. GetAvailableRecordingsData drops 225V1 before its read, so a 225V1
				// entry there was read for the recording being listed.
				for (int i = 0 ; i < data.Length ; ++i)
				if (!parameterTable.ContainsKey(data[i].Name))
					parameterTable.Add(data[i].Name, data[i].Value);
				else
					parameterTable[data[i].Name] = data[i].Value;
			}
			else
				sendStatus(DRJobStatus.NO_DATA_FILE);
			readEvent.Set();
		} // defineParameters

		protected void parameterTransferReady(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			// Stores the status before setting writeEvent, so unLockData reads this write's
			// outcome.
			parameterJobStatus = status;
			writeEvent.Set();
		} // parameterTransferReady

		private void parameterStatus(ParameterJobStatus status, PCMParameterDescription[] data, int index, int total)
		{
			// Only JOB_ERROR progress reports are acted on; other progress updates are ignored.
			if(status == ParameterJobStatus.JOB_ERROR)
				sendStatus(DRJobStatus.NO_DATA_FILE);
		}

		public virtual void remoteTriggering()
		{
			// first read whether or not the device contains valid recording data
			PCMParameterDescription[] pd ;
			pd = new PCMParameterDescription[2];
			// Reads 225M3 and 225M16 together, in that order. remoteTriggeringCheckReady reads
			// them by position, as data[0] and data[1].
			pd[0] = new PCMParameterDescription("225M3");
			pd[1] = new PCMParameterDescription("225M16");
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(readReady);
			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(readStatusReady);
			singleShotEvent.Reset();
			bool IsDialup = false;
			try
			{
				IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch{}
			cw.RetryCount = 5;
			cw.RetryDelay = 2000;
			if ( IsDialup ) 
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.StartParameterReadJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
			bool timeout = false;
			if ( IsDialup ) 
					timeout = singleShotEvent.WaitOne(90000, false);
			else
					timeout = singleShotEvent.WaitOne(10000, false);
			if(true == timeout)
				remoteTriggeringCheckReady(jobStatus, jobDesc);
			else
				sendStatus(DRJobStatus.COMMUNICATION_ERROR);
		}

		protected virtual void remoteTriggeringCheckReady(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			if (status == ParameterJobStatus.JOB_OK)
			{
				// the parameter access was OK, extract the result data
				int active = int.Parse((string)data[0].Value);
				int aval   = int.Parse((string)data[1].Value);
				if (aval < active)
				{
					// there is room for more recordings, set the remote trigger command
					PCMParameterDescription[] pd ;
					pd = new PCMParameterDescription[1];
					// Writes 1 to 225M1; its outcome is passed on to remoteTriggeringReady.
					pd[0] = new PCMParameterDescription("225M1","1");

					cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(readReady);
					cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(readStatusReady);
					bool IsDialup = false;
					try
					{
						IsDialup = IsParentVLDialup(state.NavigatorStructureObject);
					}
					catch{}
					cw.RetryCount = 5;
					cw.RetryDelay = 2000;
					if ( IsDialup ) 
					{
						cw.RetryCount = 9;
						cw.RetryDelay = 10000;
					}
					singleShotEvent.Reset();
					cw.StartParameterWriteJob(pd, ParameterJobControl.ABORT_ON_FIRST_ERROR);
					bool timeout = false;
					if ( IsDialup ) 
						timeout = singleShotEvent.WaitOne(90000, false);
					else
						timeout = singleShotEvent.WaitOne(10000, false);
					if(true == timeout)
						remoteTriggeringReady(jobStatus, jobDesc);
					else
						sendStatus(DRJobStatus.COMMUNICATION_ERROR);
				}
				else
					sendStatus(DRJobStatus.ACCESS_DENIED);
			} else
				sendStatus(DRJobStatus.COMMUNICATION_ERROR);
		} // remoteTriggeringCheckReady

		protected virtual void remoteTriggeringReady(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			// Maps the write status to OK or COMMUNICATION_ERROR.
			if (status == ParameterJobStatus.JOB_OK)
				sendStatus(DRJobStatus.OK);
			else
				sendStatus(DRJobStatus.COMMUNICATION_ERROR);
		} // remoteTriggeringReady

        private IPCMNavigatorStructureObject GetParentNso(IPCMNavigatorStructureObject selectedNso, DataStructureObjectType dsot)
        {
            // Returns selectedNso itself if it already has the wanted type, otherwise the nearest
            // matching ancestor. It returns null when the walk hits a null parent or a ROOT node,
            // or when anything in the walk throws, including a null selectedNso.
            IPCMNavigatorStructureObject workingNso = selectedNso;
            try
            {
                while (workingNso.Dso.DataStructureObjectType != dsot)
                {
                    workingNso = workingNso.GetParent();
                    if ((workingNso == null) || (workingNso.Dso.DataStructureObjectType == DataStructureObjectType.ROOT))
                    {
                        workingNso = null;
                        break;
                    }
                }
            }
            catch
            {
                workingNso = null;
            }
            return workingNso;
        } // GetParentNso

		#endregion
    } // DRDispatcherMEDREC16
} // DRAVEVIO.PCM.DRCON
