/*
 * Drives a fluorescence light unit over a serial command channel. The constructor reads port
 * settings from SerialComm.XML and may open a dedicated port. Initialize then loads the unit's
 * command strings from hardwareoperations.xml into four arrays indexed by the private enums and,
 * if communication is ready, sends the connect sequence and reads status. Execute is the single
 * entry point: it dispatches on action and command to private helpers, all of which go through
 * SendCommand, which serializes sends on a static lock, spaces them by a per-command delay and can
 * clear the readiness flags. Until both commInitialized and fluoInitialized are true, Execute
 * accepts only CONNECT and COMINIT.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using CommonTypesParms;
using JH.CommBase;
using HardwareBase;
using FileManager;

namespace Hardware
{
	public class Fluorescence : Instrument, ICloneable
	{
        /// <summary>
        /// Each value is a slot in flConfigCommands, filled by Initialize from one SET entry in
        /// string order, so Intensity must be that entry's first string and ExposureTime its
        /// second.
        /// </summary>
        enum flConfigCommandIndex : int
        {
            Intensity = 0,
            ExposureTime
        }
        /// <summary>
        /// Slots in flExecutionCommands, filled from the ACTION entry in string order; for example
        /// ConnectFluor is the ninth string, index 8, of that entry.
        /// </summary>
        enum flExeCommandIndex : int
        {
            ClearAlarm = 0,
            OpenShutter,
            CloseShutter,
            RunTimedExp,
            LockPanel,
            OpenPanel,
            LampOn,
            LampOff,
            ConnectFluor
        }
        /// <summary>
        /// Slots in flQueryCommands, filled from the STATUS entry in string order; Status is index
        /// 1, so the status query must be the entry's second string.
        /// </summary>
        enum flQueryCommandIndex : int
        {
            LampHours = 0,
            Status,
            Intensity,
            ExposureTime,
            Version
        }

        #region constants
        /// <summary>
        /// Prepended by Initialize to every loaded command when the configured port string is "0".
        /// </summary>
        private const string CCUFLUOPREFIX = "+";
		#endregion constants

		#region attributes
		/// <summary>
		/// dtimer and dtime together space out commands: dtimer restarts after each send and dtime
		/// holds the delay requested by that send, so the delay a command passes governs the wait
		/// before the next command, not before itself.
		/// </summary>
		CommonTypesParms.TestTimer dtimer = new  CommonTypesParms.TestTimer ();
		float dtime=0;
		/// <summary>
		/// Default spacing used by most commands; the shutter, panel-lock and
		/// intensity-with-open-shutter paths pass longer values.
		/// </summary>
		float PWDELAY = 0.1f;


		/// <summary>
		/// Fixed sizes cap how many strings the XML may supply per group; a surplus string makes
		/// Initialize throw IndexOutOfRangeException.
		/// </summary>
		string [] flInitializeCommands = new string[5];
		string [] flExecutionCommands = new string[9];
		string[] flConfigCommands = new string[2];
		string[] flQueryCommands = new string[5];
		/// <summary>
		/// Cached values: intensity and exposure time hold the last clamped value sent or the last
		/// value read back, and GetFluorInfoMem returns them without asking the unit.
		/// </summary>
		int flIntensity = 0;
		int flLampHours = 0;
		int flExposureTime = 0;
		bool flPanelLock = false;
		bool flShutterOpen = false;
		bool flLampOn = false;
		/// <summary>
		/// Set only through SETVALUE TIMEDEXPOSURE; when true, an open-shutter request runs a timed
		/// exposure instead of a plain open.
		/// </summary>
		bool flTimedExposure = false;
        string exfoportstr = "0";
        int exfobaud = 0;
        bool simComm = true;
        int s364Delay = 10;
        int ccuDelay = 10;
        string checksum = "";
        /// <summary>
        /// Both flags must be true for Execute to accept anything beyond CONNECT and COMINIT;
        /// SendCommand clears both on a write or read error.
        /// </summary>
        bool commInitialized = false;
        bool fluoInitialized = false;
        /// <summary>
        /// Set to CCU by InitExfoCOM and passed with every send.
        /// </summary>
        JH.CommBase.comPort.enmCOMMode fluCOMMode = default(comPort.enmCOMMode);

        /// <summary>
        /// Static, so all instances of this class share one lock and their sends are serialized
        /// together.
        /// </summary>
        private static object sendLock = new object();

        #endregion attributes

        #region constructors

        public Fluorescence()
		{
            string filename = ("SerialComm.XML");
            // Only deserialization sits in the try; an error raised by the FileStream constructor
            // itself reaches the caller unchanged.
            FileStream ofile = new FileStream(filename, FileMode.Open);
            commPortSerializer commPorts;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(commPortSerializer));
                commPorts = (commPortSerializer)serializer.Deserialize(ofile);
                ofile.Close();
            }
            catch
            {
                ofile.Close();
                string errstr = base.firmwareComm.log.GetMessage(msgID.FILE_NOTFOUNDERR);
                throw new Exception(String.Format(errstr, "Fluorescence", filename));
            }

            exfoportstr = commPorts.exfoPort;
            exfobaud = commPorts.exfoBaudRate;
            simComm = commPorts.simulate != 0;
            checksum = commPorts.checksum;
            s364Delay = commPorts.StepperDelay;
            ccuDelay = commPorts.CCUDelay;
            // A dedicated port is used only when both baud rate and port number are positive; a
            // port string that is not numeric makes Convert.ToInt32 throw here.
            if (exfobaud > 0 && (Convert.ToInt32(exfoportstr) > 0))
                base.OwnComPort = true;            

            // Without a dedicated port, communication is marked ready at once and no port is
            // opened by this class.
            if (!base.OwnComPort)
            {
                commInitialized = true;
                return;
            }

            // false because nothing is open yet; an opened-port failure leaves commInitialized
            // false so Execute will only take CONNECT or COMINIT.
            InitExfoCOM(false);
		}

        #endregion constructors

        #region initializers
		/// <summary>
		/// Loads command strings for this hardware type from the operations file, marks the
		/// instrument available and, if communication is up, runs the connect sequence.
		/// </summary>
		public override bool Initialize()
		{
			string filename = ("hardwareoperations.xml");
			FileStream ofile = new FileStream(filename, FileMode.Open, FileAccess.Read);
            string errstr;
            
            HardwareOperations Device;
			try
			{
				// Construct and initialize settings for a XmlSerializer.
				XmlSerializer serializer = new XmlSerializer(typeof(HardwareOperations));
				Device = (HardwareOperations)serializer.Deserialize(ofile);
				ofile.Close();
			}
			catch
			{				
				ofile.Close();
                errstr = base.firmwareComm.log.GetMessage(msgID.FILE_NOTFOUNDERR);
                throw new Exception(String.Format(errstr, "Fluorescence", filename));
			}

            // Every loaded command gets the prefix when the port string is exactly "0", and none
            // otherwise.
            string pfx = exfoportstr == "0" ? CCUFLUOPREFIX : "";

			// gidx keeps counting across all CONNECT entries, so their strings are appended in
			// file order; pidx is reset per entry, so each SET, ACTION or STATUS entry fills its
			// array from slot 0 and a later entry of the same kind overwrites an earlier one.
			int pidx = 0;
			int gidx = 0;
			for(int i=0;i<Device.Commands.Length;i++)
			{
				// Commands for other hardware types in the shared file are ignored.
				if(Device.Commands[i].HardwareType != (int)hardwareType.FLUORESCENCE)
					continue;
				pidx = 0;

				switch(Device.Commands[i].CommandID)
				{
                    // Version entries are recognized but none of their strings are stored.
                    case (int)hardwareCommands.FIRMWAREVERSION:
					break;
                        
                    case (int)hardwareCommands.SOFTWAREVERSION:
					break;

                    case (int)hardwareCommands.CONNECT:
					{
						for(int j=0;j<Device.Commands[i].Commandstrings.Length;j++)
						{
							flInitializeCommands[gidx++] = (pfx + Device.Commands[i].Commandstrings[j]);
						}
					}
					break;

                    case (int)hardwareCommands.SET:
					{
						for(int j=0;j<Device.Commands[i].Commandstrings.Length;j++)
						{
							flConfigCommands[pidx++] = (pfx + Device.Commands[i].Commandstrings[j]);
						}
					}
					break;
				
                    case (int)hardwareCommands.ACTION:
					{
						for(int j=0;j<Device.Commands[i].Commandstrings.Length;j++)
						{
							flExecutionCommands[pidx++] = (pfx + Device.Commands[i].Commandstrings[j]);
						}
					}
					break;
				
                    case (int)hardwareCommands.STATUS:
					{
						for(int j=0;j<Device.Commands[i].Commandstrings.Length;j++)
						{
							flQueryCommands[pidx++] = (pfx + Device.Commands[i].Commandstrings[j]);
						}
					}
					break;
				}
			} 
			// Set before the connect attempt, so the state is AVAILABLE even if SendFluorInit
			// fails; fluoInitialized then records that failure.
			base.CurrentState = hardwareState.AVAILABLE;
            base.Type = hardwareType.FLUORESCENCE;
            if (commInitialized)
            {
                // When commInitialized is false here, the connect sequence can be run later
                // through Execute with SET and COMINIT.
                SendFluorInit();
            }

            return true;
        }

		/// <summary>
		/// Closes the port only if this instance opened its own; a shared port is left open.
		/// </summary>
		public override bool Shutdown()
		{
			// close com
            if (base.OwnComPort)
                base.firmwareComm.Close();

            return true;
		}

        #endregion initializers

        #region operations
		/// <summary>
		/// Always returns a fresh HardwareParameters through parms, assigned before any early
		/// return, so callers get a non-null object even when false is returned.
		/// </summary>
		public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters parmsIn, out HardwareParameters parms)
		{
            bool retVal = true;
            HardwareParameters parmsOut = new HardwareParameters();
            parms = parmsOut;
            // Gate: before both init flags are true, only CONNECT and COMINIT pass; COMINIT is how
            // a caller recovers after SendCommand has cleared the flags.
            if (!fluoInitialized || !commInitialized)
            {
                if (command != hardwareCommands.CONNECT && command != hardwareCommands.COMINIT)
                    return false;
            }  
          
            string errstr;
            try
            {
                if (action == hardwareAction.SET)
                {
                    // SET commands need the AVAILABLE state, which Initialize sets; any other
                    // state throws, and the throw is logged and rethrown by the catch below.
                    if (CurrentState == hardwareState.AVAILABLE)
                    {
                        switch (command)
                        {
                            case hardwareCommands.CONNECT:
                                retVal = ConnectFluor();
                                break;
                            case hardwareCommands.TIMEDEXPOSURE:
                                retVal = RunTimedExposure(out parmsOut.stringValue);
                                break;
                            case hardwareCommands.CLEARALARM:
                                retVal = ClearAlarm();
                                break;
                            case hardwareCommands.LOCKFRONTPANEL:
                                retVal = LockFrontPanel(parmsIn.boolValue);
                                break;
                            case hardwareCommands.LAMPON:
                                retVal = LampOn((parmsIn.OnOff == (int)enumOnOffType.ON), out parmsOut.stringValue);
                                break;
                            case hardwareCommands.SHUTTEROPEN:
                                retVal = OpenShutter((parmsIn.OnOff == (int)enumOnOffType.ON), out parmsOut.stringValue);
                                break;
                            // Reopens the port only if communication is down, then runs the
                            // connect sequence only if the port is up and the unit is not yet
                            // initialized; retVal stays true whatever those calls return.
                            case hardwareCommands.COMINIT:
                                if (!commInitialized)
                                {
                                    InitExfoCOM(true);
                                }
                                if (commInitialized && !fluoInitialized)
                                {
                                   SendFluorInit();
                                }
                                break;
                        }
                    }
                    else
                    {
                        retVal = false;
                        errstr = "{0} is not in correct state for {1} commands.";
                        // The literal format string is the fallback when no log is attached to
                        // look up the localized message.
                        if (base.firmwareComm.log != null)
                            errstr = base.firmwareComm.log.GetMessage(msgID.INSTRUMENT_ERROR);
                        throw new Exception(String.Format(errstr, "Fluorescence", "Execute"));
                    }
                }
                else if (action == hardwareAction.RETRIEVEOBJ)
                {
                    fluorUnitStatus ustat;
                    fluorGetValues ffvals, fvals;
                    switch (command)
                    {
                        case hardwareCommands.CONNECT:
                            // Reports readiness without any traffic to the unit.
                            parmsOut.boolValue = commInitialized && fluoInitialized;
                            break;
                        case hardwareCommands.STATUS:
                            retVal = GetUnitStatus(out ustat);
                            parmsOut.O = ustat;
                            break;
                        case hardwareCommands.VERSION:
                            retVal = GetSoftwareVersion(out parmsOut.stringValue);
                            break;

                        // FLUORINFO queries the unit for each requested item, while
                        // FLUORINFOCASHED returns cached values and queries only the unit status;
                        // a null parmsIn leaves retVal true and parmsOut.O unset.
                        case hardwareCommands.FLUORINFO:
                            if (parmsIn == null)
                                break;
                            retVal = GetFluorInfo(parmsIn.intValue1, out ffvals);
                            parmsOut.O = ffvals;
                            break;

                        case hardwareCommands.FLUORINFOCASHED:
                            if (parmsIn == null)
                                break;
                            retVal = GetFluorInfoMem(parmsIn.intValue1, out fvals);
                            parmsOut.O = fvals;
                            break;

                        default:
                            break;
                    }
                }
                else if (action == hardwareAction.SETVALUE)
                {
                    switch (command)
                    {
                        case hardwareCommands.INTENSITY:
                            if (parmsIn != null)
                                retVal = SetIntensityLevel(parmsIn.intValue1);
                            break;

                        case hardwareCommands.EXPOSURETIME:
                            if (parmsIn != null)
                                retVal = SetExposureTime(parmsIn.intValue1);
                            break;

                        // Stores the flag only; no command is sent until a later shutter-open
                        // request.
                        case hardwareCommands.TIMEDEXPOSURE:
                            if (parmsIn != null)
                                retVal = SetTimedExposure(parmsIn.boolValue);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the action and command with the exception message, then rethrows; parms
                // still carries the output object built so far.
                if (base.firmwareComm.log != null)
                {
                    errstr = base.firmwareComm.log.GetLogMessage(msgID.INSTRUMENT_HARDWARE_ERR);
                    base.firmwareComm.log.WriteToLog(String.Format(errstr, "Fluorescence", action, command));
                    base.firmwareComm.log.WriteToLog(ex.Message);
                }
                parms = parmsOut;
                throw ex;
            }

            parms = parmsOut;
            return retVal;
		}
        #endregion operations

        #region ICloneable Members
        public object Clone()
        {
            return null;
        }

        #endregion ICloneable Members

        #region Fluorescence methods

        /// <summary>
        /// Opens the dedicated port and records the outcome in commInitialized; with no dedicated
        /// port it sends nothing and simply sets commInitialized true.
        /// </summary>
        private bool InitExfoCOM(bool closeExisting)
        {
            bool retVal = true;
            if (base.OwnComPort)
            {
                // When reinitializing, the old port object is closed, disposed and dropped before
                // a new one is built, so only one instance holds the serial device.
                if (closeExisting && base.firmwareComm.IsOpen)
                {
                    base.firmwareComm.Close();
                    base.firmwareComm.Dispose();
                    base.firmwareComm = null;
                }

                fluCOMMode = comPort.enmCOMMode.CCU;
                try
                {
                    base.firmwareComm = new comPort(exfobaud, exfoportstr, simComm, checksum, s364Delay, ccuDelay);
                    // A false Init and a constructor exception both give false; neither is
                    // rethrown.
                    if (!base.firmwareComm.Init(exfoportstr, comPort.enmCOMMode.CCU))
                    {
                        retVal = false;
                    }
                }
                catch
                {
                    retVal = false;
                }
            }
            commInitialized = retVal;
            return retVal;
        }
        /// <summary>
        /// Sends the stored CONNECT strings in order, then counts the unit as initialized only if a
        /// status query decodes successfully.
        /// </summary>
        private bool SendFluorInit()
        {
            bool retVal = false;
            string retStr = null;

            try
            {
                int ncmnd = this.flInitializeCommands.Length;
                if (base.firmwareComm.log != null)
                    base.firmwareComm.log.WriteToLog(msgID.INSTRUMENT_INIT_COMMAND);

                for (int i = 0; i < ncmnd; i++)
                {
                    // Unused slots are null, so the first empty entry ends the sequence; for
                    // example three CONNECT strings send slots 0 to 2 and stop at slot 3.
                    if (this.flInitializeCommands[i] == null || this.flInitializeCommands[i] == "")
                        break;
                    
                    // Goes straight to the port, bypassing SendCommand, so there is no spacing, no
                    // retry and no lock here.
                    base.firmwareComm.SendCommand
                        (flInitializeCommands[i], this.fluCOMMode, true, ref retStr);
                    
                    // A reply containing "d" logs the "Timeout" text and stops the remaining
                    // strings, but the status check below still runs and alone decides
                    // fluoInitialized.
                    if (retStr.IndexOf("d") >= 0)
                    {
                        if (base.firmwareComm.log == null)
                            break;
                        string errstr = base.firmwareComm.log.GetLogMessage(msgID.INSTRUMENT_ERRORCOMMAND);
                        base.firmwareComm.log.WriteToLog(String.Format(errstr, "Timeout"));             
                        break;
                    }
                }

                base.firmwareComm.log.WriteToLog(msgID.INSTRUMENT_INIT_COMPLETE);
            }
            catch (Exception e)
            {
                if (base.firmwareComm.log != null)
                {
                    string errstr = base.firmwareComm.log.GetLogMessage(msgID.INSTRUMENT_ERRORCOMMAND);
                    base.firmwareComm.log.WriteToLog(String.Format(errstr, e.Message));
                }
                // A send exception returns false without touching fluoInitialized, so its earlier
                // value is kept.
                return retVal;
            }

            fluorUnitStatus ustat;
            retVal = GetUnitStatus(out ustat);
            fluoInitialized = retVal;
            return retVal;
        }
        /// <summary>
        /// Action commands are never retried; getresponse says whether a reply is awaited.
        /// </summary>
        private bool SendFluorExeCommand(flExeCommandIndex cmd, out string retString, bool getresponse, float delay)
        {
            retString = "";
            string scmnd = this.flExecutionCommands[(int)cmd];
            return SendCommand(scmnd, false, getresponse, out retString, delay);
        }
        private bool SendFluorConfigCommand(flConfigCommandIndex cmd, string valstr, out string retString, float delay)
        {
            retString = "";
            // The value is appended to the stored command text, for example an intensity of 4 adds
            // "4".
            string scmnd = this.flConfigCommands[(int)cmd] + valstr;
            return SendCommand(scmnd, false, true, out retString, delay);
        }
        private bool SendFluorQueryCommand(flQueryCommandIndex cmd, out string retString, float delay)
        {
            retString = "";
            string scmnd = this.flQueryCommands[(int)cmd];
            // Queries are the only commands sent with retry enabled.
            return SendCommand(scmnd, true, true, out retString, delay);
        }

        /// <summary>
        /// Returns false when the reply contains "e" or "d", or when the port reports a write or
        /// read error; only the latter also clears both init flags.
        /// </summary>
        private bool SendCommand(string cmd, bool retry, bool getresponse, out string retString, float delay)
        {
            bool retVal = true;
            retString = "";
            COMErrorCode sdCOMRet = COMErrorCode.Success;

            lock (sendLock)
            {
                // Waits, polling every 25 ms, until the delay set by the previous command has
                // elapsed; the first command runs at once because dtime starts at 0.
                while (dtimer.GetElapsedTime() < dtime)
                {
                    System.Threading.Thread.Sleep(25);
                }
                sdCOMRet = base.firmwareComm.SendCommand(
                        cmd,
                        this.fluCOMMode,
                        getresponse,
                       ref retString);

                // Restarts the clock and stores this command's delay as the gap before the next
                // command.
                dtimer.Start();
                dtime = delay;

                if (retString.IndexOf("e") >= 0 || retString.IndexOf("d") >= 0)
                {
                    // One retry after 100 ms; the reply and COM code of the retry replace the
                    // first ones, and dtime keeps this command's delay.
                    if (retry)
                    {
                        System.Threading.Thread.Sleep(100);
                        sdCOMRet = base.firmwareComm.SendCommand(
                                cmd,
                                this.fluCOMMode,
                                getresponse,
                               ref retString);
                        dtimer.Start();
                    }
                }
            }
            // A bad reply takes precedence: it returns false but leaves the init flags alone, so a
            // write or read error alongside such a reply does not clear them.
            if (retString.IndexOf("e") >= 0 || retString.IndexOf("d") >= 0)
            {
                retVal = false;
            }
            else if (sdCOMRet == COMErrorCode.CommWriteError || sdCOMRet == COMErrorCode.CommReadError)
            {
                retVal = false;
                commInitialized = false;
                fluoInitialized = false;
            }

            return retVal;
        }

        #region Config commands
        private bool SetIntensityLevel(int ilevel)
        {
            // Clamps to 0 to 4 before sending, for example -2 sends "0" and 7 sends "4"; the
            // clamped value is cached even if the send fails.
            this.flIntensity = ilevel < 0 ? 0 : (ilevel > 4 ? 4 : ilevel);
            string strval = this.flIntensity.ToString("0");
            // An open shutter asks for a longer 0.65 gap before the next command instead of the
            // default.
            float delay = this.flShutterOpen ? 0.65f : this.PWDELAY;            
            string retstr;

            return SendFluorConfigCommand(flConfigCommandIndex.Intensity, strval, out retstr, delay);
        }
        private bool SetExposureTime(int exptime)
        {
            // Clamps to 2 to 9999 and pads to four digits, for example 35 sends "0035" and 1 sends
            // "0002".
            this.flExposureTime = exptime < 2 ? 2 : (exptime > 9999 ? 9999 : exptime);
            string strval = this.flExposureTime.ToString("0000");
            float delay = this.PWDELAY;
            string retstr;
            return SendFluorConfigCommand(flConfigCommandIndex.ExposureTime, strval, out retstr, delay);
        }
        private bool SetTimedExposure(bool btimed)
        {
            this.flTimedExposure = btimed;
            return true;
        }

        #endregion Config commands
        #region Query commands
        /// <summary>
        /// Queries each item selected by getindex, ALL selecting every one; a failed query leaves
        /// its field at its default and makes the result false, but the remaining items are still
        /// queried.
        /// </summary>
        private bool GetFluorInfo(int getindex, out fluorGetValues vals)
        {
            bool retVal = true;
            string retstr="";
            vals = new fluorGetValues();

            float delay = this.PWDELAY;
            if (getindex == (int)fluorGetState.ALL || getindex == (int)fluorGetState.LAMPHOURS)
            {
                if(SendFluorQueryCommand(flQueryCommandIndex.LampHours, out retstr, delay))
                {
                    // The reply must be a plain integer; other text makes Convert.ToInt32 throw,
                    // which Execute logs and rethrows.
                    this.flLampHours = Convert.ToInt32(retstr);
                    vals.lamphours = this.flLampHours;
                }
                else
                    retVal = false;
            }
            if (getindex == (int)fluorGetState.ALL || getindex == (int)fluorGetState.INTENSITY)
            {
                if(SendFluorQueryCommand(flQueryCommandIndex.Intensity, out retstr, delay))
                {
                    this.flIntensity = Convert.ToInt32(retstr);
                    vals.intensity = this.flIntensity;
                }
                else
                    retVal = false;
            }
            if (getindex == (int)fluorGetState.ALL || getindex == (int)fluorGetState.EXPOSTIME)
            {
                if(SendFluorQueryCommand(flQueryCommandIndex.ExposureTime, out retstr, delay))
                {
                    this.flExposureTime = Convert.ToInt32(retstr);
                    vals.exposuretime = this.flExposureTime;
                }
                else
                    retVal = false;
            }
            if (getindex == (int)fluorGetState.ALL || getindex == (int)fluorGetState.UNITSTATUS)
            {
                if(SendFluorQueryCommand(flQueryCommandIndex.Status, out retstr, delay))
                {
                    // The raw status number is returned undecoded and, unlike the other items, is
                    // not cached.
                    vals.unitstatus = Convert.ToInt32(retstr);
                }
                else
                    retVal = false;
            }
            
            return retVal;
        }
        /// <summary>
        /// Cached values come back without traffic, so they are only as current as the last set or
        /// query; retVal can only turn false when unit status is requested.
        /// </summary>
        private bool GetFluorInfoMem(int getindex, out fluorGetValues vals)
        {
            bool retVal = true;
            vals = new fluorGetValues();

            if (getindex == (int)fluorGetState.ALL || getindex == (int)fluorGetState.LAMPHOURS)
            {
                vals.lamphours = this.flLampHours;
            }
            if (getindex == (int)fluorGetState.ALL || getindex == (int)fluorGetState.INTENSITY)
            {
                vals.intensity = this.flIntensity;
            }
            if (getindex == (int)fluorGetState.ALL || getindex == (int)fluorGetState.EXPOSTIME)
            {
                vals.exposuretime = this.flExposureTime;
            }
            if (getindex == (int)fluorGetState.ALL || getindex == (int)fluorGetState.UNITSTATUS)
            {
                float delay = this.PWDELAY;
                string retstr;
                if (retVal = SendFluorQueryCommand(flQueryCommandIndex.Status, out retstr, delay))
                {
                    vals.unitstatus = Convert.ToInt32(retstr);
                }
            }
            
            return retVal;
        }

        /// <summary>
        /// Reads the status number and decodes its six low bits into flags; any value outside 0 to
        /// 63, a failed query or a parse error returns false with all flags false.
        /// </summary>
        private bool GetUnitStatus(out fluorUnitStatus ustat)
        {
            bool retVal = false;
            string retstr="";
            ustat = new fluorUnitStatus();
            
            float delay = this.PWDELAY;
            if (SendFluorQueryCommand(flQueryCommandIndex.Status, out retstr, delay))
            {
                try
                {
                    int stat = Convert.ToInt32(retstr);
                    // For example 19 is 0x13, bits 0, 1 and 4, giving Alarm, LampOn and LampReady
                    // true and the rest false.
                    if (stat >= 0 && stat < 64)
                    {
                        ustat.Alarm = ((stat & 0x01) == 0x01);
                        ustat.LampOn = ((stat & 0x02) == 0x02);
                        ustat.Shutter = ((stat & 0x04) == 0x04);
                        ustat.ShutterHome = ((stat & 0x08) == 0x08);
                        ustat.LampReady = ((stat & 0x10) == 0x10);
                        ustat.FrontLocked = ((stat & 0x20) == 0x20);
                        retVal = true;
                    }
                }
                catch (Exception ex)
                {
                    // Parse errors are only logged here, not rethrown.
                    string errstr = base.firmwareComm.log.GetLogMessage(msgID.INSTRUMENT_INTERNAL_ERR);
                    base.firmwareComm.log.WriteToLog(String.Format(errstr,ex.Message));
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the raw reply text as the version string.
        /// </summary>
        private bool GetSoftwareVersion(out string swVersion)
        {
            float delay = this.PWDELAY;
            return SendFluorQueryCommand(flQueryCommandIndex.Version, out swVersion, delay);
        }

        #endregion Query commands

        #region Action Commands
        /// <summary>
        /// Sends the stored connect action and waits for its acknowledgement; it does not set
        /// fluoInitialized.
        /// </summary>
        private bool ConnectFluor()
        {
            string retstr;
            float delay = this.PWDELAY;
            // acknowledgement only
            return SendFluorExeCommand(flExeCommandIndex.ConnectFluor, out retstr, true, delay);
        }
        private bool LockFrontPanel(bool bLock)
        {
            bool retVal = false;
            // The cached lock state changes before sending, so it records the request even if the
            // send fails.
            flPanelLock = bLock;

            string retstr;
            if (flPanelLock)
            {
                // Locking asks for a 1.05 gap before the next command, unlocking only the default.
                float delay = 1.05f;
                // acknowledgement only
                retVal = SendFluorExeCommand(flExeCommandIndex.LockPanel, out retstr, true, delay);
            }
            else
            {
                float delay = this.PWDELAY;
                retVal = SendFluorExeCommand(flExeCommandIndex.OpenPanel, out retstr, true, delay);
            }

            return retVal;
        }
        /// <summary>
        /// Refuses a request that matches the lamp's current state, returning false with a message
        /// naming that state.
        /// </summary>
        private bool LampOn(bool bOnOff, out string errorstr)
        {
            bool retVal = false;
            // Preset so that a failed status read returns false with the generic instrument error
            // text.
            errorstr = base.firmwareComm.log.GetMessage(msgID.INSTRUMENT_ERROR);
            
            string retstr;
            fluorUnitStatus ustat;
            if (GetUnitStatus(out ustat))
            {
                if (bOnOff == ustat.LampOn)
                {
                    string sval = base.firmwareComm.log.GetMessage(msgID.INSTRUMENT_CURRENTSTATEERR);
                    errorstr = String.Format(sval, (bOnOff ? "ON" : "OFF"));
                    return false;
                }
                // The cached lamp state is updated before the send and kept whatever the send
                // returns.
                flLampOn = bOnOff;
                float delay = this.PWDELAY;
                if (flLampOn)
                {
                    // acknowledgement only
                    retVal = SendFluorExeCommand(flExeCommandIndex.LampOn, out retstr, true, delay);
                }
                else
                {
                    retVal = SendFluorExeCommand(flExeCommandIndex.LampOff, out retstr, true, delay);
                }
            }
            return retVal;
        }
        private bool OpenShutter(bool bOpen, out string errorstr)
        {
            bool retVal = true;
            errorstr = "";
            string retstr;
            
            fluorUnitStatus ustat;
            // If the status cannot be read, this check is skipped and the shutter command is still
            // sent. A readable status showing the lamp not ready refuses an opening with false and
            // an empty error string; a close is still sent.
            if (GetUnitStatus(out ustat))
            {
                if (bOpen && !ustat.LampReady)
                    return false;
            }

            // When timed exposure is enabled, an open request runs the timed exposure instead and
            // the shutter is cached as closed.
            if (bOpen && flTimedExposure)
            {
                // timed, will timeout after texp time
                this.flShutterOpen = false;
                retVal = RunTimedExposure(out errorstr);
                return retVal;
            }

            this.flShutterOpen = bOpen;

            // Shutter commands do not wait for a reply and ask for a 0.3 gap before the next
            // command.
            float delay = 0.3f;
            if (flShutterOpen)
            {
                // acknowledgement only
                retVal = SendFluorExeCommand(flExeCommandIndex.OpenShutter, out retstr, false, delay);
            }
            else
            {
                retVal = SendFluorExeCommand(flExeCommandIndex.CloseShutter, out retstr, false, delay);
            }

            return retVal;
        }
        /// <summary>
        /// Starts a timed exposure only when the status shows the lamp on, the shutter closed and
        /// the lamp ready.
        /// </summary>
        private bool RunTimedExposure(out string errorstr)
        {
            bool retVal = false;
            errorstr = "";
            string retstr;

            float delay = 0.3f;
            fluorUnitStatus ustat;
            if (GetUnitStatus(out ustat))
            {
                // Lamp off or shutter open return false with a specific message; a lamp that is on
                // but not ready, or an unreadable status, return false with an empty message.
                if (!ustat.LampOn)
                {
                    errorstr = base.firmwareComm.log.GetMessage(msgID.INSTRUMENT_TEXPLAMPNOTON);
                    return retVal;
                }
                if (ustat.Shutter)
                {
                    errorstr = base.firmwareComm.log.GetMessage(msgID.INSTRUMENT_TEXPSHUTTERNOTCLO);
                    return retVal;
                }

                if (ustat.LampReady)
                {
                    retVal = SendFluorExeCommand(flExeCommandIndex.RunTimedExp, out retstr, false, delay);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Sends the clear only when the status shows an alarm, so with no alarm active it returns
        /// false without sending anything.
        /// </summary>
        private bool ClearAlarm()
        {
            bool retVal = false;
            fluorUnitStatus ustat;
            if (GetUnitStatus(out ustat))
            {
                if (ustat.Alarm)
                {
                    string retstr;
                    float delay = this.PWDELAY;
                    retVal = SendFluorExeCommand(flExeCommandIndex.ClearAlarm, out retstr, true, delay);
                }
            }
            return retVal;
        }

        #endregion Action Commands
        #endregion Fluorescence methods
    }
}
