/*
 * Drives a stepper-controlled Z focus axis through text commands. Initialize loads command lists
 * and calibration from XML, pushes per-objective motion profiles and runs the startup sequence;
 * Execute then dispatches set, get and execute requests that move, home, stream or query the axis.
 * Positions are held in micrometres and turned into steps through MicronsPerStep, which follows
 * the active step resolution, and absolute targets are clamped by VerifyZTarget. Blocking moves
 * start a polling thread via SendCommandToFirmware, ended by threadCondition, and spin until it
 * stops. curZPos, savedZpos, curParams and the objective and magnifier flags are shared state
 * across all moves.
 */
namespace Hardware
{
    using HardwareBase;
    using JH.CommBase;
    using FileManager;
    using CommonTypesParms;

    using System;
    using System.IO;
    using System.Threading;
    using System.Timers;
    using System.Xml.Serialization;

    public partial class Focus : StepperCard
    {
        /// <summary>
        /// Holds at most 15 startup commands; Initialize appends every initialize block here
        /// through initCount, and more than 15 strings in total throws IndexOutOfRangeException.
        /// </summary>
        public string[] initializeCommands = new string[15];
        /// <summary>
        /// Entry 0 is both the query that returns the step counter and, with a step count appended,
        /// the command that sets it (see SetStepPosition).
        /// </summary>
        public string[] getPositionCommands = new string[2];
        /// <summary>
        /// Entry 0 is the status query used by GetStatus and the polled command of every
        /// status-wait thread started in this class.
        /// </summary>
        public string[] getStatusCommands = new string[2];
        /// <summary>
        /// StopNow sends these in order and stops at the first null entry, so unused slots must
        /// stay null.
        /// </summary>
        public string[] stopCommands = new string[2];
        /// <summary>
        /// Sent in order by Homefocus until the first null entry; entries for which
        /// CheckQueryStatusCommand returns true are followed by a status wait.
        /// </summary>
        public string[] homeCommands = new string[30];
        /// <summary>
        /// Entry 0 takes the target step count appended; entry 1 is the follow-up query sent after
        /// the move, whose expected bits drive the status wait in Movefocus.
        /// </summary>
        public string[] moveCommands = new string[3];
        public string[] shutdownCommands = new string[6];
        /// <summary>
        /// Index of the last home command that has a status wait, found in Initialize; Homefocus
        /// reattaches the caller's completion callback just before that wait so only the final wait
        /// reports to the caller.
        /// </summary>
        int lastHomeAPGG = 20;
        /// <summary>
        /// Prefixes indexed by config364CmdIndex; the decimal text of a value is appended to form
        /// the full configuration command.
        /// </summary>
        public string[] axisConfigurationCommands = new string[20];
        /// <summary>
        /// Values read from the focus XML by GetConfigParameters, indexed like
        /// axisConfigurationCommands; the soft-stop and reference values are stored at literal
        /// indexes 13 and 14.
        /// </summary>
        public int[] axisConfigurations = new int[20];
        /// <summary>
        /// Timer period handed to the status-polling thread that Movefocus waits on.
        /// </summary>
        public int moveTime = 45000;
        public int expectedBitFlag = 0;

        /// <summary>
        /// Objective whose motion profile was last pushed; compared with _CurrentLens so a lens
        /// change makes SetMoveProfile resend even when the move type is unchanged.
        /// </summary>
        protected int curmoveLens = 0;
        /// <summary>
        /// -1 marks a controller value as unknown; configuration values are compared with this
        /// cache before sending, so a -1 entry differs from any non-negative table value and forces
        /// that value out.
        /// </summary>
        int[] curParams = new int[] { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };

        /// <summary>
        /// Selects which focusData offset column applies in every parfocal correction: 6 when set,
        /// 5 otherwise.
        /// </summary>
        bool bLensMagnifier = false;

        /// <summary>
        /// Defaults used until GetConfigParameters and the motion profile overwrite them;
        /// stepResolution, pulseDivisor and rampDivisor feed the exponents in CalcSpeedMult and
        /// CalcAccelMult.
        /// </summary>
        int FocusGearRatio = 40;
        /// <summary>
        /// Controller clock in Hz used by both conversion-factor calculations; GetConfigParameters
        /// does not load it.
        /// </summary>
        int clkFrequency = 14745600;
        int stepResolution = 4;
        int pulseDivisor = 2;
        int rampDivisor = 6;
        int Vmax = 500;
        int Vmin = 10;
        int Amax = 2047;
        /// <summary>
        /// Conversion factors from micrometre speed and acceleration to controller Vmax and Amax
        /// units, recomputed whenever a profile changes pulse, ramp or step resolution.
        /// </summary>
        float speedToVmax = 0;
        float accelToAmax = 0;
        /// <summary>
        /// Last streamed target and speed; the zstream execute case sends a new move only when
        /// either differs from the incoming request.
        /// </summary>
        float lastZtarget = 0;
        float ZSpeed = 0;


        /// <summary>
        /// Last known Z in micrometres, measured by GetPosition or set to the clamped target by
        /// moves, including moves that do not wait for arrival.
        /// </summary>
        float curZPos = 0;

        /// <summary>
        /// Global limits used by VerifyZTarget and the range query only when no objective is
        /// selected (_CurrentLens below 0).
        /// </summary>
        float minimumZ = 50;
        float maximumZ = 15000;
        float Zero2Stage = 55000;

        /// <summary>
        /// Per-objective rows, up to 7. Columns used here: 2 and 3 are the lower and upper Z clamp,
        /// 4 the distance used by MovefocusDelta and returned by the zstream get, 5 and 6 the
        /// parfocal offsets without and with the magnifier, 7 the correction used by
        /// MovefocusParZUV, 8 the depth-of-field unit.
        /// </summary>
        float[,] focusData = new float[7, 9];
        /// <summary>
        /// Indexed [objective, profile, parameter]: two profiles per objective, each with 12
        /// controller values indexed like axisConfigurationCommands; filled from the lens XML by
        /// GetObjFocusInfo.
        /// </summary>
        int[,,] moveProf = new int[7, 2, 12];

        /// <summary>
        /// Sum of successful relative moves made by MovefocusDelta; most execute commands reset it
        /// to 0 before moving.
        /// </summary>
        float movedDeltaZ = 0;
        /// <summary>
        /// Recorded by applyFocusParZ; the next downward delta move returns to lastknownZ corrected
        /// by the parfocal difference to the new objective, then sets lastknownObj to -1 so the
        /// return happens once.
        /// </summary>
        float lastknownZ = 0;
        int lastknownObj = -1;
        /// <summary>
        /// When savedZindex is 0 to 4, position reads and moves also write the offset-free Z into
        /// that slot of savedZpos; the default -1 turns this tracking off.
        /// </summary>
        int savedZindex = -1;
        float[] savedZpos = new float[5];
        float OffloadOffsetZ = 0;

        //Auto-Focus
        float afThreshold = 1.1f;
        /// <summary>
        /// Auto-focus settings are loaded from the focus XML and handed out by GetAFParameters as a
        /// 10-element array.
        /// </summary>
        float afStartZC = -32;
        float afStartZF = -2;
        float afStepZC = 5;
        float afStepZF = 10;
        float afDofCoarse = 8;
        float afDofFine = 0.8f;
        float afAbort = 3;
        float afDelay = 10;
        float afAcceptMin = 1;

        TestTimer tperf = new TestTimer();
        /// <summary>
        /// savinterval holds queryInterval while MovefocusDoF lowers it for a large move;
        /// queryDelay and cmdDelay are the pauses between polls and after commands, replaced from
        /// the COMM XML when it parses.
        /// </summary>
        int savinterval = 1000;
        int queryDelay = 50;
        int cmdDelay = 50;

        public Focus()
            : base()
        {
            // queryInterval becomes the wait between commands of each polling thread created by
            // SendCommandToFirmware.
            queryInterval = 100;
            this.Type = hardwareType.hwFOCUS;
        }

        /// <summary>
        /// Sends the stop list until its first null entry, pausing cmdDelay after each, then marks
        /// the axis idle without any status wait. Zeroing ZSpeed makes the next zstream request
        /// pass its change test even if it repeats the last one.
        /// </summary>
        public override bool StopNow()
        {
            string cmdS;
            string pszReturn = null;

            for (int i = 0; i < stopCommands.Length; i++)
            {
                cmdS = stopCommands[i];
                if (cmdS == null)
                    break;
                firmwareComm.SendCommand(cmdS, comPort.enmCOMMode.normalMode, false, ref pszReturn);
                Thread.Sleep(cmdDelay);
            }

            ZSpeed = 0;
            firmwareComm.log.WriteToLog(msgID.FirmwareCommunication_StopNow);
            _currentState = hardwareState.hsIDLE;
            Thread.Sleep(cmdDelay);
            return true;
        }

        /// <summary>
        /// Default completion callback of polling threads, also called directly to finish commands
        /// that needed no move, so the status callback fires either way. The callback is cleared
        /// after one call, so it reports a single completion.
        /// </summary>
        public void endOfThread(hardwareState state)
        {
            this.CurrentState = state;
            if (statuscallbackMethod != null)
            {
                statuscallbackMethod(hardwareType.hwFOCUS, state);
                statuscallbackMethod = null;
            }
        }

        /// <summary>
        /// End test polled by the firmware thread. s is the expected bit mask in decimal,
        /// optionally prefixed with '-': for "4" the poll ends once the 0x4 bit of the first reply
        /// field is set, for "-4" once it is clear. In simulation every poll succeeds, and a reply
        /// of five characters or fewer keeps the thread polling.
        /// </summary>
        public bool threadCondition(string s)
        {
            if (firmwareComm.simulate)
                return true;

            bool toggled = false;
            if (s[0] == '-')
                toggled = true;
            int bitFlag = Convert.ToInt32(s);
            bitFlag = Math.Abs(bitFlag);

            if (firmwareComm.commandReturnString.Length > 5)
            {
                int x, y;
                GetReplyDigits(out x, out y);
                // Outside homing, an end-of-move flag in the reply is treated as an error: the
                // stepper status becomes error and true is returned so the thread stops rather
                // than waiting for its timer.
                if (!stepperHoming && (x & (int)stepperCondition.wfEndOfMove) == (int)stepperCondition.wfEndOfMove)
                {
                    this.CurrentStepperStatus = stepperStatus.stepperERROR;

                    string logMsg = firmwareComm.log.GetLogMessage(msgID.UnexpectedFirmwareResponse);
                    firmwareComm.log.WriteToLog(String.Format(logMsg, "Focus", "top"));
                    
                    return true;
                }

                if (!toggled)
                    return ( (x & bitFlag) == bitFlag);
                else
                    return (!( (x & bitFlag) == bitFlag));
            }

            return false;
        }
        /// <summary>
        /// Order matters: COMM delays, the command lists and GetConfigParameters must be in place
        /// before the startup sequence and SendConfigurationParameters use them. Failures after the
        /// XML stage are logged and rethrown, and true is returned only when everything ran.
        /// </summary>
        public override bool Initialize()
        {
            string strReturn = "";
            string cmdS = "";
            // Try to initialize the firmware
            string xmlName;
            string strError = null;
            string strLog;

            // -initialize COMM port from XML
            xmlName = files.GetXMLFilename(XMLFile.COMM_INITIALIZATION, false);
            // A deserialization failure for the COMM file is swallowed after closing the stream,
            // leaving queryDelay and cmdDelay at their defaults; unlike the operations file below,
            // it does not stop initialization.
            FileStream fs = new FileStream(xmlName, FileMode.Open);
            XmlSerializer s;
            FileManager.commPortSerializer coms;
            try
            {
                s = new XmlSerializer(typeof(commPortSerializer));
                coms = (commPortSerializer)s.Deserialize(fs);
                fs.Close();
                cmdDelay = coms.SendCommandDelay;

                queryDelay = coms.SendQueryDelay;
            }
            catch
            {
                fs.Close();
            }

            // The hardware operations file is required: a parse failure closes the stream and
            // throws with the invalid-XML message.
            xmlName = files.GetXMLFilename(XMLFile.HARDWARE_OPERATIONS, false);
            fs = new FileStream(xmlName, FileMode.Open);
            FileManager.HardwareOperations hwOperations;
            try
            {
                s = new XmlSerializer(typeof(FileManager.HardwareOperations));
                hwOperations = (FileManager.HardwareOperations)s.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                strError = firmwareComm.log.GetMessage(msgID.FirmwareCommunication_Initialize_InvalidXML);
                throw new System.Exception(strError);
            }

            int initCount = 0, cmdIndex = 0;
            for (int i = 0; i < hwOperations.Commands.Length; i++)
            {
                // cmdIndex restarts at zero for each command block, so a repeated block for the
                // same command overwrites the earlier one. Initialize commands accumulate through
                // initCount across blocks, up to 15.
                cmdIndex = 0;
                // Only blocks for the focus hardware type are kept; a command ID not listed below
                // is ignored.
                if (hwOperations.Commands[i].HardwareType == (int)hardwareType.hwFOCUS)
                {
                    if (hwOperations.Commands[i].CommandID == (int)CommonTypesParms.commandType.initialize)
                    {
                        for (int j = 0; j < hwOperations.Commands[i].Commandstrings.Length; j++)
                        {
                            initializeCommands[initCount++] = (hwOperations.Commands[i].Commandstrings[j]);
                        }
                    }
                    else if (hwOperations.Commands[i].CommandID == (int)CommonTypesParms.commandType.axisConfigurations)
                    {
                        for (int j = 0; j < hwOperations.Commands[i].Commandstrings.Length; j++)
                        {
                            axisConfigurationCommands[cmdIndex++] = (hwOperations.Commands[i].Commandstrings[j]);
                        }
                    }
                    else if (hwOperations.Commands[i].CommandID == (int)CommonTypesParms.commandType.getPosition)
                    {
                        for (int j = 0; j < hwOperations.Commands[i].Commandstrings.Length; j++)
                        {
                            getPositionCommands[cmdIndex++] = (hwOperations.Commands[i].Commandstrings[j]);
                        }
                    }
                    else if (hwOperations.Commands[i].CommandID == (int)CommonTypesParms.commandType.move)
                    {
                        for (int j = 0; j < hwOperations.Commands[i].Commandstrings.Length; j++)
                        {
                            moveCommands[cmdIndex++] = (hwOperations.Commands[i].Commandstrings[j]);
                        }
                    }
                    else if (hwOperations.Commands[i].CommandID == (int)CommonTypesParms.commandType.home)
                    {
                        for (int j = 0; j < hwOperations.Commands[i].Commandstrings.Length; j++)
                        {
                            homeCommands[cmdIndex++] = (hwOperations.Commands[i].Commandstrings[j]);
                            // Each home command that CheckQueryStatusCommand accepts overwrites
                            // lastHomeAPGG, so it ends as the index of the last such command.
                            if (CheckQueryStatusCommand(homeCommands[j], out strReturn, out cmdS))
                                lastHomeAPGG = j;
                        }
                    }
                    else if (hwOperations.Commands[i].CommandID == (int)CommonTypesParms.commandType.halt)
                    {
                        for (int j = 0; j < hwOperations.Commands[i].Commandstrings.Length; j++)
                        {
                            stopCommands[cmdIndex++] = (hwOperations.Commands[i].Commandstrings[j]);
                        }
                    }
                    else if (hwOperations.Commands[i].CommandID == (int)CommonTypesParms.commandType.shutdown)
                    {
                        for (int j = 0; j < hwOperations.Commands[i].Commandstrings.Length; j++)
                        {
                            shutdownCommands[cmdIndex++] = (hwOperations.Commands[i].Commandstrings[j]);
                        }
                    }
                    else if (hwOperations.Commands[i].CommandID == (int)CommonTypesParms.commandType.getStatus)
                    {
                        for (int j = 0; j < hwOperations.Commands[i].Commandstrings.Length; j++)
                        {
                            getStatusCommands[cmdIndex++] = (hwOperations.Commands[i].Commandstrings[j]);
                        }
                    }
                }

            }

            // Loads limits, offsets and the moveProf and focusData tables that
            // SendConfigurationParameters reads further down.
            GetConfigParameters();

            // Clears the five saved Z slots; savedZindex itself is left as it was.
            for (int i = 0; i < 5; i++)
                savedZpos[i] = 0;

            this.Type = hardwareType.hwFOCUS;
            this.CurrentState = hardwareState.hsIDLE;


            try
            {
                // try to initailize hardware here
                if (!StepperCard.StepperInitialized)
                {
                    // StepperInitialized is static on StepperCard, so the stepper card is
                    // initialized once for every instance sharing it; a failed attempt throws and
                    // leaves the flag false for the next try.
                    StepperCard.StepperInitialized = InitStepper();
                    if (!StepperCard.StepperInitialized)
                    {
                        strError = firmwareComm.log.GetMessage(msgID.FirmwareCommunication_Initialize_InvalidXML);
                        throw new System.Exception(strError);
                    }
                }


                // -initialize FOCUS MCU with configurations from manufacturer
                // clear command end delegate then return before exiting
                CommonTypesParms.instrumentDelegate saveEndDel = commandEndMethod;
                commandEndMethod = null;
                firmwareComm.log.WriteToLog(msgID.FirmwareCommunication_Initialize);

                bool expCondition = false;
                string localCmdS = "";
                string bitExpected = "";
                int timerPeriod = 45000;
                // Each startup command waits queryDelay first and null slots are skipped. When
                // CheckQueryStatusCommand returns true, the status query is polled on a separate
                // thread with the expected bits and this loop spins until that thread stops, so
                // startup commands never overlap.
                for (int i = 0; i < initCount; i++)
                {
                    Thread.Sleep(queryDelay);
                    localCmdS = initializeCommands[i];
                    if (localCmdS == null)
                        continue;
                    expCondition = CheckQueryStatusCommand(localCmdS, out bitExpected, out cmdS);
                    firmwareComm.SendCommand(cmdS, comPort.enmCOMMode.normalMode, false, ref strError);
                    if (expCondition)
                    {
                        localCmdS = getStatusCommands[0];
                        cmdS = localCmdS;
                        SendCommandToFirmware(localCmdS, cmdS, bitExpected, timerPeriod);
                        //wait for thread to complete and deal with return conditions
                        if (Instrument.commandThread != null)
                        {
                            while (Instrument.commandThread.ThreadState != ThreadState.Stopped)
                            {
                                Thread.Sleep(queryDelay);
                                ;
                            }
                        }
                    }
                }

                commandEndMethod = saveEndDel;
                firmwareComm.log.WriteToLog(msgID.FirmwareCommunication_Initialize_End);

                Thread.Sleep(cmdDelay);

                // Pushes the slow profile for the current objective, sending only values that
                // differ from curParams.
                SendConfigurationParameters();

            }
            catch (System.Exception ex)
            {
                strLog = firmwareComm.log.GetLogMessage(msgID.Controls_serrorLog);
                firmwareComm.log.WriteToLog(String.Format(strLog, "focus initialization", ex.Message));
                // throw exception here
                throw ex;
            }

            this.CurrentState = hardwareState.hsIDLE;

            return true;
        }

        /// <summary>
        /// Refuses to run unless the critical state is OK, and returns false without sending the
        /// focus commands when ShutdownStepper fails. Exceptions during shutdown are logged and
        /// swallowed, after which true is still returned.
        /// </summary>
        public override bool Shutdown()
        {
            if (_CriticalState != hardwareCriticalState.hsOK)
                return false;

            string strReturn = null;
            int cmd;
            string strLog;

            try
            {
                if (!ShutdownStepper())
                    return false;

                // Stops at the first null entry; these go out in the stepper mode, while StopNow
                // sends in normal mode.
                for (cmd = 0; cmd < shutdownCommands.Length; cmd++)
                {
                    if (shutdownCommands[cmd] == null)
                        break;
                    firmwareComm.SendCommand(shutdownCommands[cmd], this.modeStepper, false, ref strReturn);
                    Thread.Sleep(cmdDelay);
                }
                firmwareComm.log.WriteToLog(msgID.FirmwareCommunication_ShutDown);

                Thread.Sleep(cmdDelay);
            }
            catch (System.Exception ex)
            {
                strLog = firmwareComm.log.GetLogMessage(msgID.Controls_serrorLog);
                if (firmwareComm != null)
                    firmwareComm.log.WriteToLog(String.Format(strLog, "focus shutdown", ex.Message));
            }

            return true;
        }

        /// <summary>
        /// haExecute requires the idle state, marks the axis busy and leaves it to the called
        /// method to set the state back to idle, the saved state or error. haSet only updates
        /// cached values and the position counter; haGet requires idle and mostly answers from
        /// cached data. Any exception is logged with action and command and rethrown, with parms
        /// set to the partly filled result.
        /// </summary>
        public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters parmsIn, out HardwareParameters parms)
        {
            bool bRtn = true;
            HardwareParameters pm = new HardwareParameters();
            parms = pm;

            if (_CriticalState != hardwareCriticalState.hsOK)
                return false;

            //force mode to normal
            Instrument.mode = JH.CommBase.comPort.enmCOMMode.normalMode;
            string strLog;
            try
            {
                if (action == hardwareAction.haExecute)
                {
                    // can only execute commands when hardware in idle thread
                    if (this.CurrentState == hardwareState.hsIDLE)
                    {
                        // _savedState lets no-move paths such as MovefocusParZ and
                        // ChangefocusLensMagnifier restore the state the command found.
                        _savedState = _currentState;
                        // make sure to reset state when done
                        this.CurrentState = hardwareState.hsBUSY;

                        // Every execute command first adopts the objective in parmsIn, so profile,
                        // limit and offset lookups below use it.
                        if (parmsIn != null)
                            _CurrentLens = parmsIn.Objective;

                        switch (command)
                        {
                            case hardwareCommands.auto_focus:
                                {
                                    float zpos;
                                    if (!(bRtn = MovefocusAFstart(out zpos)))
                                        break;
                                    pm.PositionZ = zpos;

                                    break;
                                }
                            case hardwareCommands.auto_focus_dof: // params: cd = dof index
                                {
                                    // using no wait queries
                                    // optional to block thread while moving Z

                                    if (parmsIn == null)
                                        break;

                                    // singleValue1 is a count of depth-of-field units for the
                                    // current objective; boolValue selects the move that does not
                                    // wait for arrival.
                                    bRtn = MovefocusDoF(parmsIn.singleValue1, out pm.singleValue1, parmsIn.boolValue);
                                    break;
                                }
                            case hardwareCommands.arbitraryZThreadMove:
                                {
                                    if (parmsIn == null)
                                        break;
                                    movedDeltaZ = 0;
                                    // This variant sends the move without waiting for arrival;
                                    // arbitraryMove below blocks on the status thread.
                                    bRtn = MovefocusSFF(stageMoveType.zDeltabackSlow, parmsIn.PositionZ, parmsIn.boolValue);
                                    break;
                                }
                            case hardwareCommands.arbitraryMove:
                                {
                                    if (parmsIn == null)
                                        break;
                                    movedDeltaZ = 0;
                                    bRtn = Movefocus(stageMoveType.zDeltabackSlow, parmsIn.PositionZ, parmsIn.boolValue);
                                    break;
                                }
                            case hardwareCommands.setZByObj:
                                {
                                    if (parmsIn == null)
                                        break;
                                    movedDeltaZ = 0;
                                    // intValue1 is the new objective and Power the direction
                                    // multiplier passed to MovefocusDelta.
                                    bRtn = MovefocusDelta(parmsIn.Objective, parmsIn.intValue1, parmsIn.Power);
                                    break;
                                }
                            case hardwareCommands.curObjOffset:
                                {
                                    if (parmsIn == null)
                                        break;
                                    bRtn = MovefocusParZUV(parmsIn.Objective, parmsIn.Power);
                                    break;
                                }
                            // Z streaming - check for changes in ZSpeed, skip if no change
                            case hardwareCommands.zstream:
                                {
                                    if (parmsIn == null)
                                        break;
                                    movedDeltaZ = 0;
                                    if (ZSpeed != parmsIn.singleValue1 || lastZtarget != parmsIn.PositionZ)
                                    {
                                        lastZtarget = parmsIn.PositionZ;
                                        ZSpeed = parmsIn.singleValue1;
                                        // The stream move converts ZSpeed through CalcVmax and
                                        // returns without waiting, leaving the axis idle.
                                        bRtn = MovefocusEx(parmsIn.PositionZ, true, false);
                                    }
                                    else
                                        this.CurrentState = hardwareState.hsIDLE;   // same speed, don't send command again
                                    break;
                                }
                            case hardwareCommands.home:
                                {
                                    bRtn = Homefocus();
                                    // Homing can leave the controller with other parameters, so
                                    // the cache is cleared and the slow profile reapplied afterwards.
                                    for (int i = 0; i < 12; i++)
                                        curParams[i] = -1;
                                    SendConfigurationParameters();
                                    break;
                                }
                            // this command will reposition lens magnifier 
                            // in its new home position (doesn't move it to)
                            // plane of focus
                            case hardwareCommands.applyFocusParZ:
                                {
                                    if (parmsIn == null)
                                        break;
                                    // lastknownObj and lastknownZ are stored before the move so a
                                    // later downward setZByObj can return to that Z with the new
                                    // objective's parfocal correction.
                                    lastknownObj = parmsIn.intValue2;
                                    lastknownZ = parmsIn.PositionZ;
                                    bRtn = MovefocusParZ(parmsIn.Objective, parmsIn.intValue1);
                                    break;
                                }
                            // this command assumes that the parZ was applied, it will
                            // change the offsets and will restore the plane of focus
                            // to the real position by applying the new offset
                            case hardwareCommands.changeFocusLensMag:
                                {
                                    if (parmsIn == null)
                                        break;
                                    bRtn = ChangefocusLensMagnifier(parmsIn.boolValue);
                                    break;
                                }

                            case hardwareCommands.setPosition:
                                {
                                    if (parmsIn == null)
                                        break;

                                    // Moves to saved slot intValue1 and reports curZPos, which
                                    // holds the clamped target of that move.
                                    bRtn = MovefocusSaved(stageMoveType.zDeltabackSlow, parmsIn.intValue1, true);
                                    pm.PositionZ = curZPos;
                                    break;
                                }


                            default:
                                break;
                        }	//switch(command)

                    }	//if (_currentState = hwIDLE)
                    else
                    {
                        strLog = firmwareComm.log.GetMessage(msgID.FirmwareCommunication_State);
                        throw new System.Exception(String.Format(strLog, "Focus", "Execute"));
                    }	//else

                }	//if(action = haExecute)
                else if (action == hardwareAction.haSet)
                {
                    switch (command)
                    {
                        // position redefines what the controller's counter reads at the current
                        // spot; it does not move the axis, and a negative value is ignored.
                        case hardwareCommands.position:
                            if (parmsIn != null)
                            {
                                if (parmsIn.singleValue1 >= 0)
                                    FocusSetPosition(parmsIn.singleValue1);
                            }
                            break;
                        case hardwareCommands.setPosition:
                            {
                                if (parmsIn != null)
                                {
                                    // negative will set index and nothing else
                                    if (parmsIn.singleValue1 < 0)
                                        FocusSetSavedIndex(parmsIn.intValue1);
                                    else
                                        savedZpos[parmsIn.intValue1] = parmsIn.singleValue1;
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }	// mode if/else if
                else if (action == hardwareAction.haGet)
                {
                    if (this.CurrentState == hardwareState.hsIDLE)
                    {
                        commandEndMethod = null;
                        switch (command)
                        {
                            case hardwareCommands.position:
                                float z;
                                // Memory mode answers from curZPos without a query; in both modes
                                // boolValue subtracts the active parfocal offset from the reported
                                // Z.
                                if (parmsIn.intValue1 == 1)     // 1 = memory
                                    bRtn = GetPositionMem(out z, parmsIn.boolValue);
                                else
                                    bRtn = GetPosition(out z, parmsIn.boolValue);

                                pm.PositionZ = z;
                                break;
                            case hardwareCommands.getStatus:
                                stagefocusStatus fStatus;
                                if (!(bRtn = GetStatus(out fStatus)))
                                    break;
                                pm.O = fStatus;
                                break;
                            case hardwareCommands.range:
                                // we are not posting this info through commThread
                                // because this is supposed to be called in the beginning before workflow
                                // then hardware needs to wait for this to finish in a way...
                                if (parmsIn != null)
                                    _CurrentLens = parmsIn.Objective;
                                strLog = firmwareComm.log.GetLogMessage(msgID.FocusRange);
                                firmwareComm.log.WriteToLog(String.Format(strLog, _CurrentLens));
                                // With no objective the global limits are returned; otherwise
                                // columns 2 and 3, the same bounds VerifyZTarget clamps to.
                                if (_CurrentLens < 0)
                                {
                                    pm.PositionZ = minimumZ;
                                    pm.singleValue1 = maximumZ;
                                    break;
                                }

                                pm.PositionZ = focusData[_CurrentLens, 2];
                                pm.singleValue1 = focusData[_CurrentLens, 3];

                                break;
                            case hardwareCommands.zstream:
                                if (parmsIn != null)
                                    _CurrentLens = parmsIn.Objective;
                                // Returns SafePositionZ without an objective, else column 4 of
                                // focusData for it.
                                if (_CurrentLens < 0)
                                {
                                    pm.PositionZ = _safePositionZ;
                                    break;
                                }
                                pm.PositionZ = focusData[_CurrentLens, 4];
                                break;
                            case hardwareCommands.auto_focus:
                                float[] afParam;
                                if (!(bRtn = GetAFParameters(out afParam)))
                                    break;
                                pm.O = afParam;
                                break;
                            case hardwareCommands.auto_focus_dof:
                                float[] zDoF;
                                if (!(bRtn = GetDepthOfField(out zDoF)))
                                    break;
                                pm.O = zDoF;
                                break;
                            case hardwareCommands.setPosition:
                                if (parmsIn == null)
                                    break;
                                // Reads a saved slot without touching the hardware.
                                pm.PositionZ = savedZpos[parmsIn.intValue1];
                                break;

                            // Unsupported get commands throw, which the catch below logs and
                            // rethrows.
                            default:
                                parms = pm;
                                strLog = firmwareComm.log.GetMessage(msgID.hardwareCommand);
                                throw new System.Exception(String.Format(strLog, "Focus-Get"));
                        }

                    }
                    else
                    {
                        strLog = firmwareComm.log.GetMessage(msgID.FirmwareCommunication_State);
                        throw new System.Exception(String.Format(strLog, "Focus", "Get"));
                    }

                }   // action if/else

            }
            catch (System.Exception exc)
            {
                bRtn = false;
                strLog = firmwareComm.log.GetLogMessage(msgID.Focus_Exception);
                firmwareComm.log.WriteToLog(String.Format(strLog, "Focus", action, command));
                firmwareComm.log.WriteToLog(exc.Message);
                parms = pm;
                throw exc;
            }

            parms = pm;
            return bRtn;
        }

        /// <summary>
        /// Reads the focus XML into axisConfigurations, limits, calibration and auto-focus
        /// settings, then the lens XML into SafePositionZ, moveProf and focusData; a parse failure
        /// in either file throws. MicronsPerStep is computed here from the current stepResolution
        /// field, and SendConfigurationParameters recomputes it from the applied profile.
        /// </summary>
        public override bool GetConfigParameters()
        {

            string strLog;
            // -get configurations from file
            string xmlName = files.GetXMLFilename(XMLFile.FOCUS_CONFIGURATION, false);
            FileStream fs = new FileStream(xmlName, FileMode.Open);
            XmlSerializer s;
            focusSerializer focuscfg;
            try
            {
                s = new XmlSerializer(typeof(focusSerializer));
                focuscfg = (focusSerializer)s.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                strLog = firmwareComm.log.GetMessage(msgID.ControlFileWriteError);
                throw new System.Exception(string.Format(strLog, "Focus", xmlName));
            }
            axisConfigurations[(int)config364CmdIndex.phaseCurrent] = focuscfg.PhaseCurrent;
            axisConfigurations[(int)config364CmdIndex.runCurrent] = focuscfg.RunCurrent;
            axisConfigurations[(int)config364CmdIndex.accelCurrent] = focuscfg.AccelCurrent;
            axisConfigurations[(int)config364CmdIndex.holdCurrent] = focuscfg.HoldCurrent;
            axisConfigurations[(int)config364CmdIndex.stepResolution] = focuscfg.StepResolution;
            axisConfigurations[(int)config364CmdIndex.velocityMax] = focuscfg.VelocityMax;
            axisConfigurations[(int)config364CmdIndex.velocityMin] = focuscfg.VelocityMin;
            axisConfigurations[(int)config364CmdIndex.accelMax] = focuscfg.AccelMax;
            axisConfigurations[(int)config364CmdIndex.rampDivisor] = focuscfg.RampDivisor;
            axisConfigurations[(int)config364CmdIndex.pulseDivisor] = focuscfg.PulseDivisor;
            axisConfigurations[(int)config364CmdIndex.zeroOffset] = focuscfg.ZeroOffset;
            axisConfigurations[(int)config364CmdIndex.stopLeft] = focuscfg.StopLeft;
            axisConfigurations[(int)config364CmdIndex.stopRight] = focuscfg.StopRight;
            axisConfigurations[13] = focuscfg.SoftStop; //softStop
            axisConfigurations[14] = focuscfg.RefRight; //refRight
            Zero2Stage = focuscfg.Z60ToStage;
            minimumZ = focuscfg.MinPositionZ;
            maximumZ = focuscfg.MaxPositionZ;
            this.OffloadOffsetZ = focuscfg.OffloadOffsetZ;
            this.MicronPerRound = focuscfg.MicronPerRound;
            this.FullStepsPerRound = focuscfg.FullStepsPerRound;
            this.FocusGearRatio = focuscfg.FocusGearRatio;

            this.afThreshold = focuscfg.AFthreshold;
            this.afStartZC = focuscfg.AFCoarseStart;
            this.afStartZF = focuscfg.AFFineStart;
            this.afStepZC = focuscfg.AFCoarseSteps;
            this.afStepZF = focuscfg.AFFineSteps;
            this.afDofCoarse = focuscfg.AFdofCoarse;
            this.afDofFine = focuscfg.AFdofFine;
            this.afDelay = focuscfg.AFDelay;
            this.afAbort = focuscfg.AFAbort;
            this.afAcceptMin = focuscfg.AFacceptMin;

            // With MicronPerRound 5000, gear ratio 40, 200 full steps and resolution 4: 5000 / (40
            // * 200 * 16) = 0.0390625 micrometres per step.
            this.MicronsPerStep = (MicronPerRound / (float)(FocusGearRatio * FullStepsPerRound * (Math.Pow(2, stepResolution))));

            // -get zlensinfo.xml

            xmlName = files.GetXMLFilename(XMLFile.ZLENS_INFORMATION, false);
            fs = new FileStream(xmlName, FileMode.Open);
            turretSerializer t;
            try
            {
                s = new XmlSerializer(typeof(turretSerializer));
                t = (turretSerializer)s.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                strLog = firmwareComm.log.GetMessage(msgID.ControlFileWriteError);
                throw new System.Exception(string.Format(strLog, "Focus", xmlName));
            }
            try
            {
                this.SafePositionZ = t.SafePositionZ;

                // GetObjFocusInfo fills both tables by reference; an exception there is logged
                // with its message and replaced by a generic error naming this method.
                t.GetObjFocusInfo(ref moveProf, ref focusData);
            }
            catch (System.Exception exc)
            {
                strLog = firmwareComm.log.GetLogMessage(msgID.Controls_serrorMethod);
                string errMsg = String.Format(strLog, "Focus-GetConfigParameters");
                firmwareComm.log.WriteToLog(errMsg);
                firmwareComm.log.WriteToLog(exc.Message);
                throw new System.Exception(errMsg);
            }

            return true;

        }

        /// <summary>
        /// Hands c1, c2 and exp to FirmwareThreadCommunication running on a new thread, with
        /// threadCondition as its end test, timerperiod as its timer and queryInterval between
        /// commands. It returns true in every case, so callers check Instrument.timeoutFlag and
        /// commandSendError after waiting for Instrument.commandThread, which this overwrites.
        /// </summary>
        public override bool SendCommandToFirmware(string c1, string c2, string exp, int timerperiod)
        {
            Instrument.mode = JH.CommBase.comPort.enmCOMMode.normalMode;
            HardwareBase.Instrument.FirmwareThreadCommunication fFirmComm = new Instrument.FirmwareThreadCommunication(c1, c2, exp, this.firmwareComm, 0);
            fFirmComm.timerPeriod = timerperiod;
            fFirmComm.waitBetweenCommandsPeriod = this.queryInterval;
            // A caller-supplied commandEndMethod takes precedence; otherwise endOfThread records
            // the final state.
            if (commandEndMethod != null)
                fFirmComm.commandEndMethod = commandEndMethod;
            else
                fFirmComm.commandEndMethod = new instrumentDelegate(endOfThread);
            fFirmComm.threadEndCondition = new conditionDelegate(threadCondition);

            Instrument.commandThread = new Thread(new ThreadStart(fFirmComm.FirmwareCommandThread));
            Instrument.commandThread.Start();

            return true;
        }

        #region encapsulated


        protected float _safePositionZ = 3000f;
        protected int _MicronPerRound = 5000;
        /// <summary>
        /// SafePositionZ is the Z distance MovefocusDelta uses and the value the zstream get
        /// returns when no objective is known.
        /// </summary>
        public float SafePositionZ { get { return _safePositionZ; } set { _safePositionZ = value; } }
        public int MicronPerRound { get { return _MicronPerRound; } set { _MicronPerRound = value; } }

        protected int _FullStepsPerRound = 200;
        public int FullStepsPerRound { get { return _FullStepsPerRound; } set { _FullStepsPerRound = value; } }

        protected float _MicronsPerStep = 1000;
        public float MicronsPerStep { get { return _MicronsPerStep; } set { _MicronsPerStep = value; } }

        protected int _MaxPosition = 20000000;
        public int MaxPosition { get { return _MaxPosition; } set { _MaxPosition = value; } }

        protected int _MinPosition = 1000;
        public int MinPosition { get { return _MinPosition; } set { _MinPosition = value; } }

        protected int _CurrentLens = 0;
        public int CurrentLens { get { return _CurrentLens; } set { _CurrentLens = value; } }

        protected stageMoveType _CurrentMoveType = stageMoveType.zAbsoluteslow;
        public stageMoveType CurrentMoveType { get { return _CurrentMoveType; } set { _CurrentMoveType = value; } }
        #endregion encapsulated



        /// <summary>
        /// Resets the move type to zAbsoluteslow and pushes all 12 values of that profile for
        /// _CurrentLens, which must be a row index 0 to 6. It then mirrors the profile's
        /// acceleration, velocity, step resolution and divisors into the fields used for unit
        /// conversion, so MicronsPerStep and the speed and acceleration factors match what the
        /// controller now holds.
        /// </summary>
        public void SendConfigurationParameters()
        {
            // set move profile to low res
            _CurrentMoveType = stageMoveType.zAbsoluteslow;
            curmoveLens = _CurrentLens;
            string retStr = null;
            int lens = _CurrentLens;
            int moveType = (int)_CurrentMoveType;

            firmwareComm.log.WriteToLog("Focus configurations - start");

            // curParams caches what the controller was last told. Any entry that still matches is
            // skipped, so homing, which can change values behind this cache, clears it first.
            for (int i = 0; i < 12; i++)
            {
                if (curParams[i] != moveProf[lens, moveType, i])
                {
                    curParams[i] = moveProf[lens, moveType, i];
                    string configCmd = axisConfigurationCommands[i] + curParams[i].ToString();
                    firmwareComm.SendCommand(configCmd, modeStepper, false, ref retStr);
                    Thread.Sleep(cmdDelay);
                }
            }

            firmwareComm.log.WriteToLog("Focus configurations - completed");
            Thread.Sleep(cmdDelay);

            Amax = moveProf[lens, moveType, (int)config364CmdIndex.accelMax];
            Vmax = moveProf[lens, moveType, (int)config364CmdIndex.velocityMax];
            stepResolution = moveProf[lens, moveType, (int)config364CmdIndex.stepResolution];
            pulseDivisor = moveProf[lens, moveType, (int)config364CmdIndex.pulseDivisor];
            rampDivisor = moveProf[lens, moveType, (int)config364CmdIndex.rampDivisor];

            MicronsPerStep = (MicronPerRound / (float)(FocusGearRatio * FullStepsPerRound * (Math.Pow(2, stepResolution))));

            this.CalcAccelMult();
            this.CalcSpeedMult();
        }

        /// <summary>
        /// Sends one value for command index 0 to 12 and ignores anything else. It leaves curParams
        /// as it was, so the cache still holds the value from the last profile push.
        /// </summary>
        public void SendConfigParameter(config364CmdIndex cmd, int ivalue)
        {
            string retStr = null;
            if ((int)cmd < 0 || (int)cmd > 12)
                return;

            string configCmd = axisConfigurationCommands[(int)cmd] + ivalue.ToString();
            firmwareComm.SendCommand(configCmd, modeStepper, false, ref retStr);
            Thread.Sleep(cmdDelay);
            return;
        }
        /// <summary>
        /// Finds expectedAnswer in the last reply, skips the five characters starting there and
        /// splits the rest on commas: for a remainder "3,16", x is 3 and y is 16. x and y stay 0
        /// when the reply is five characters or fewer, the marker is absent or there is no comma; a
        /// non-numeric field throws FormatException.
        /// </summary>
        public string GetReplyDigits(out int x, out int y)
        {
            x = 0;
            y = 0;
            string s = "";

            if (firmwareComm.commandReturnString.Length > 5)
            {
                int ndx = firmwareComm.commandReturnString.IndexOf(expectedAnswer);
                if (ndx < 0)
                    return s;
                s = firmwareComm.commandReturnString.Substring(ndx + 5, firmwareComm.commandReturnString.Length - (ndx + 5));

                string[] bits = new string[2];
                bits = s.Split(',');
                if (bits.Length > 1)
                {
                    x = Convert.ToInt32(bits[0]);
                    y = Convert.ToInt32(bits[1]);
                }
            }
            return s;
        }
        /// <summary>
        /// Folds move-type variants onto a base value: types at or above zDeltabackSlow lose 20,
        /// other types at or above zAbsoluteStream lose 10, and the rest are unchanged.
        /// </summary>
        private int GetBaseMoveType(stageMoveType movetype)
        {
            int baseType;
            if ((int)movetype >= (int)stageMoveType.zDeltabackSlow)
                baseType = (int)movetype - 20;
            else if ((int)movetype >= (int)stageMoveType.zAbsoluteStream)
                baseType = (int)movetype - 10;
            else
                baseType = (int)movetype;
            return baseType;
        }
        /// <summary>
        /// Types that share a base with the current one on the same objective only update
        /// _CurrentMoveType. Otherwise the profile row is the base type capped at 1, and only the
        /// first ten parameters are compared and sent. When step resolution changes, the step
        /// counter is read before and rescaled after, so the physical position in micrometres is
        /// preserved.
        /// </summary>
        public void SetMoveProfile(stageMoveType newType)
        {
            // for every axis command check what has changed
            // add a state check for movetype and check the moveprof table -
            if ((newType == stageMoveType.zEndofTable) || (newType == _CurrentMoveType))
                if (curmoveLens == _CurrentLens)
                    return;

            //need to consider positive and negative versions of modes
            int movetype = GetBaseMoveType(_CurrentMoveType);
            int newtype = GetBaseMoveType(newType);
            if ((movetype == newtype) && (curmoveLens == _CurrentLens))
            {
                _CurrentMoveType = newType;
                return;
            }

            if (_CurrentLens < 0)
                return;

            int zSteps = 0;
            int newZSteps;
            int curStepResolution = stepResolution;
            newtype = newtype > 1 ? 1 : newtype;
            stepResolution = moveProf[_CurrentLens, newtype, (int)config364CmdIndex.stepResolution];
            if (curStepResolution != stepResolution)
                GetStepPosition(out zSteps);

            //these are not shared by normalspeed and zero
            firmwareComm.log.WriteToLog(msgID.Focus_SetMoveProfile);
            string cmd, retString = null;
            for (int i = 0; i < 10; i++)
            {
                if (curParams[i] != moveProf[_CurrentLens, newtype, i])
                {
                    curParams[i] = moveProf[_CurrentLens, newtype, i];
                    cmd = axisConfigurationCommands[i] + curParams[i].ToString();
                    firmwareComm.SendCommand(cmd, modeStepper, false, ref retString);
                    Thread.Sleep(cmdDelay);
                }
            }

            firmwareComm.log.WriteToLog(msgID.Focus_SetMoveProfile_End);

            this._CurrentMoveType = newType;
            curmoveLens = _CurrentLens;

            Thread.Sleep(cmdDelay);

            Amax = moveProf[_CurrentLens, newtype, (int)config364CmdIndex.accelMax];
            Vmax = moveProf[_CurrentLens, newtype, (int)config364CmdIndex.velocityMax];
            Vmin = moveProf[_CurrentLens, newtype, (int)config364CmdIndex.velocityMin];
            pulseDivisor = moveProf[_CurrentLens, newtype, (int)config364CmdIndex.pulseDivisor];
            rampDivisor = moveProf[_CurrentLens, newtype, (int)config364CmdIndex.rampDivisor];

            this.CalcAccelMult();
            this.CalcSpeedMult();

            if (curStepResolution != stepResolution)
            {
                // Going from resolution 4 to 6 multiplies the count by 2^2: 1000 steps become
                // 4000, the same physical position.
                newZSteps = Convert.ToInt32(zSteps * Math.Pow(2, (stepResolution - curStepResolution)));
                SetStepPosition(newZSteps);

                MicronsPerStep = (MicronPerRound / (float)(FocusGearRatio * FullStepsPerRound * (Math.Pow(2, stepResolution))));

            }
        }

        // zSetto = soft limit only
        private void FocusSetPosition(float zsetto)
        {
            // Converts micrometres to steps, e.g. 1000 / 0.0390625 = 25600; negative results are
            // raised to 0. The GetPosition call afterwards refreshes curZPos and any active saved
            // slot from the new counter.
            int iZsetto = Convert.ToInt32(zsetto / MicronsPerStep);
            if (iZsetto < 0) iZsetto = 0;

            SetStepPosition(iZsetto);
            float zpos;
            GetPosition(out zpos, false);
        }
        /// <summary>
        /// Appends the step count to the prefix of the position query to set the counter; the reply
        /// is not checked.
        /// </summary>
        private void SetStepPosition(int zSteps)
        {
            string zSetCommand = "";

            string ret = null;
            int i = 0;
            zSetCommand = getPositionCommands[i++] + zSteps.ToString();

            firmwareComm.SendCommand(zSetCommand, modeStepper, true, ref ret);
            return;
        }

        /// <summary>
        /// Raw step count: the digits start five characters after the *ACP marker. zSteps stays 0
        /// if the reply is short or lacks the marker, and true is returned in every case.
        /// </summary>
        private bool GetStepPosition(out int zSteps)
        {
            string ret = "";
            string getZPosCommand = "";
            int i = 0;

            zSteps = 0;

            getZPosCommand = getPositionCommands[i++];

            firmwareComm.SendCommand(getZPosCommand, modeStepper, true, ref ret);

            if (firmwareComm.commandReturnString.Length > 5)
            {
                int ndx = ret.IndexOf("*ACP");
                if (ndx > -1)
                {
                    zSteps = Convert.ToInt32(ret.Substring(ndx + 5));
                }
            }
            return true;
        }
        /// <summary>
        /// Converts the counter to micrometres, e.g. 25600 steps * 0.0390625 = 1000; without a
        /// usable reply the cached curZPos is returned. curZPos always takes the unadjusted value,
        /// adjParZ only subtracts the active parfocal offset from the returned one, and an active
        /// saved slot receives the offset-free position.
        /// </summary>
        private bool GetPosition(out float zPos, bool adjParZ)
        {
            string ret = "";
            string getZPosCommand = "";
            int i = 0;

            zPos = curZPos;

            getZPosCommand = getPositionCommands[i++];

            firmwareComm.SendCommand(getZPosCommand, modeStepper, true, ref ret);

            if (firmwareComm.commandReturnString.Length > 5)
            {
                int ndx = ret.IndexOf("*ACP");
                if (ndx > -1)
                {
                    zPos = (Convert.ToSingle(ret.Substring(ndx + 5)) * MicronsPerStep);
                }
            }

            int ndxGF = (bLensMagnifier) ? 6 : 5;
            curZPos = zPos;
            if (adjParZ && (_CurrentLens >= 0))
                zPos = zPos - focusData[_CurrentLens, ndxGF];

            if ((savedZindex >= 0) && (savedZindex < 5) && (savedZindex != -1))
                savedZpos[savedZindex] = curZPos - ((_CurrentLens < 0) ? 0 : focusData[_CurrentLens, ndxGF]);

            return true;
        }

        /// <summary>
        /// Same offset handling as GetPosition but uses only curZPos, so after moves that do not
        /// wait it reports the commanded target rather than a measured one.
        /// </summary>
        private bool GetPositionMem(out float zPos, bool adjParZ)
        {
            zPos = curZPos;

            int ndxGF = (bLensMagnifier) ? 6 : 5;
            if (adjParZ && (_CurrentLens >= 0))
                zPos = zPos - focusData[_CurrentLens, ndxGF];
            return true;
        }



        /// <summary>
        /// Returns column 8 for all seven objective rows, the unit that MovefocusDoF multiplies.
        /// </summary>
        private bool GetDepthOfField(out float[] zDoF)
        {
            zDoF = new float[7];
            for (int i = 0; i < 7; i++)
                zDoF[i] = focusData[i, 8];
            return true;
        }

        /// <summary>
        /// Callers must use this index order: the delay is at 7 and the abort value at 8.
        /// </summary>
        private bool GetAFParameters(out float[] afParam)
        {
            afParam = new float[10];
            afParam[0] = this.afThreshold;
            afParam[1] = this.afStartZC;
            afParam[2] = this.afStartZF;
            afParam[3] = this.afStepZC;
            afParam[4] = this.afStepZF;
            afParam[5] = this.afDofCoarse;
            afParam[6] = this.afDofFine;
            afParam[7] = this.afDelay;
            afParam[8] = this.afAbort;
            afParam[9] = this.afAcceptMin;
            return true;
        }

        /// <summary>
        /// targetZ is bit 0x1 of the first reply field; the bottom and top limits are bits 0x10 and
        /// 0x20 of the second, so a second field of 48 (0x30) sets both. Returns false, with all
        /// flags false, when the reply is five characters or fewer.
        /// </summary>
        private bool GetStatus(out stagefocusStatus fStatus)
        {
            bool rtn = false;
            fStatus = new stagefocusStatus();


            string ret = "";
            string getStatus = "";
            int i = 0;
            int bits_1, bits_2;

            getStatus = getStatusCommands[i++];

            firmwareComm.SendCommand(getStatus, modeStepper, true, ref ret);

            if (firmwareComm.commandReturnString.Length > 5)
            {
                rtn = true;

                GetReplyDigits(out bits_1, out bits_2);

                fStatus.targetZ = ((bits_1 & 0x1) == 0x1);
                fStatus.botlimitZ = ((bits_2 & (0x10)) == 0x10);
                fStatus.toplimitZ = ((bits_2 & (0x20)) == 0x20);
            }

            return rtn;
        }

        /// <summary>
        /// Does not command the axis: it reports the cached curZPos and sets the state idle.
        /// </summary>
        private bool MovefocusAFstart(out float zpos)
        {
            zpos = curZPos;
            float zStage = Zero2Stage;
            float margin = focusData[_CurrentLens, 1];
            float zFocal = focusData[_CurrentLens, 0];

            //get current position z
            zpos = curZPos;

            this.CurrentState = hardwareState.hsIDLE;

            return true;
        }

        /// <summary>
        /// Moves by dof times the objective's depth-of-field unit. With bNoWait the move is sent
        /// without waiting. Otherwise a move under 50 is also sent without waiting but followed by
        /// a sleep of three times the computed travel time, and larger moves block on the status
        /// thread with queryInterval lowered to 20 and restored afterwards.
        /// </summary>
        private bool MovefocusDoF(float dof, out float zpos, bool bNoWait)
        {
            bool bRtn = true;
            float zStart = curZPos;
            float delta = dof * focusData[_CurrentLens, 8];

            if (bNoWait)
            {
                bRtn = MovefocusSFF(stageMoveType.zDeltabackSlow, curZPos + delta, false);
            }
            else
            {
                // the move that state is busy until complete
                // deltaZ/ AF position: the sleep is necessary as there is an issue
                // with the Z stage. The odb commands are verified when they complete
                // but the Z may still be moving. The sleep compensates

                float dZ = Math.Abs(delta);

                if (dZ < 50)
                {
                    bRtn = MovefocusSFF(stageMoveType.zDeltabackSlow, curZPos + delta, false);
                    // dZ is remeasured from curZPos, which MovefocusSFF set to the clamped target,
                    // so a clamped move gets a shorter sleep.
                    dZ = Math.Abs(curZPos - zStart);
                    float ms = this.CalcSpeed(Vmax);
                    // With a speed value of about 1098.6 (Vmax 500 and default divisors) and dZ of
                    // 20: 1000 * 20 / 1098.6 * 3 gives a sleep of about 54 ms.
                    ms = (ms == 0) ? 0 : ((1000 * dZ) / ms) * 3;
                    Thread.Sleep((int)ms);
                }
                else
                {
                    savinterval = this.queryInterval;
                    this.queryInterval = 20;
                    bRtn = Movefocus(stageMoveType.zDeltabackSlow, curZPos + delta, false);
                    this.queryInterval = savinterval;
                }
            }
            zpos = curZPos;
            return bRtn;
        }

        /// <summary>
        /// Streaming absolute move: switches to the stream profile, sets velocityMax from ZSpeed
        /// when bZSpeed is set or from the profile Vmax otherwise, clamps the target and sends the
        /// move and its query without waiting. curZPos becomes the target at once, so memory reads
        /// report where the axis is heading.
        /// </summary>
        private bool MovefocusEx(float z, bool bZSpeed, bool adjParZ)
        {
            tperf.Start();
            int zStep;
            string strReturn = null, cmdS, queryCmd;
            string strExp = "";
            int i = 0;
            movedDeltaZ = 0;

            if (_CurrentMoveType != stageMoveType.zAbsoluteStream)
                SetMoveProfile(stageMoveType.zAbsoluteStream);

            if (bZSpeed)
                SendConfigParameter(config364CmdIndex.velocityMax, CalcVmax(ZSpeed));
            else
                SendConfigParameter(config364CmdIndex.velocityMax, Vmax);

            float zSaved = z;
            this.curZPos = VerifyZTarget(z, out zSaved, adjParZ);
            if ((savedZindex >= 0) && (savedZindex < 5) && (savedZindex != -1))
                savedZpos[savedZindex] = zSaved;
            zStep = Convert.ToInt32(this.curZPos / MicronsPerStep);

            cmdS = moveCommands[i++] + zStep.ToString();

            firmwareComm.SendCommand(cmdS, comPort.enmCOMMode.normalMode, false, ref strReturn);

            //wait for stage to arrive using poll on query command
            cmdS = moveCommands[i];
            CheckQueryStatusCommand(cmdS, out strExp, out queryCmd);
            firmwareComm.SendCommand(queryCmd, comPort.enmCOMMode.normalMode, false, ref strReturn);
            // ***          the wait for note has been disabled to improve performance

            // hardware does not wait - assuming the GUI is polling
            // focus like the stage does not wait for arrival


            this.CurrentState = hardwareState.hsIDLE;

            return true;
        }
        /// <summary>
        /// Returns the clamped absolute target, and in zsav the same target with the active
        /// parfocal offset removed. With an objective, z 500 and offset 40 with adjParZ give 540; a
        /// lower limit of 600 makes it 600 and zsav 560. Without an objective the global limits
        /// apply and zsav equals the return. Upper clamping with an objective is not logged.
        /// </summary>
        private float VerifyZTarget(float z, out float zsav, bool adjParZ)
        {
            float zret = z;
            string strLog, logMsg;
            //clamps z target to max/min values
            int ndxGF = (bLensMagnifier) ? 6 : 5;

            if (_CurrentLens < 0)
            {
                if (zret > maximumZ)
                {
                    strLog = firmwareComm.log.GetLogMessage(msgID.FirmwareCommunication_targetZ);
                    logMsg = String.Format(strLog, zret, maximumZ);
                    firmwareComm.log.WriteToLog(logMsg);
                    zret = maximumZ;
                }
                else if (zret < minimumZ)
                {
                    strLog = firmwareComm.log.GetLogMessage(msgID.FirmwareCommunication_targetZMin);
                    logMsg = String.Format(strLog, zret, minimumZ);
                    firmwareComm.log.WriteToLog(logMsg);
                    zret = minimumZ;
                }
                zsav = zret;
            }
            else
            {
                if (adjParZ)
                    zret = zret + focusData[_CurrentLens, ndxGF];

                if (zret < focusData[_CurrentLens, 2])
                {
                    strLog = firmwareComm.log.GetLogMessage(msgID.FirmwareCommunication_targetZMin);
                    logMsg = String.Format(strLog, zret, focusData[_CurrentLens, 2]);
                    firmwareComm.log.WriteToLog(logMsg);
                    zret = focusData[_CurrentLens, 2];
                }
                else if (zret > focusData[_CurrentLens, 3])
                    zret = focusData[_CurrentLens, 3];

                zsav = (zret - ((_CurrentLens < 0) ? 0 : focusData[_CurrentLens, ndxGF]));
            }
            return zret;
        }

        /// <summary>
        /// Moves by the difference between the two offset columns of the current objective: with
        /// column 5 at 100 and column 6 at 130, enabling the magnifier moves +30 and disabling it
        /// -30. No change or a zero difference only finishes the command with the saved state. The
        /// flag takes the new value whatever the move returns.
        /// </summary>
        public bool ChangefocusLensMagnifier(bool bMagnifier)
        {
            bool bRtn = true;
            float deltaZ = 0;
            if (bMagnifier != bLensMagnifier)
            {
                if (bMagnifier)
                    deltaZ = focusData[_CurrentLens, 6] - focusData[_CurrentLens, 5];
                else
                    deltaZ = focusData[_CurrentLens, 5] - focusData[_CurrentLens, 6];

                if (deltaZ == 0)
                    endOfThread(this._savedState);
                else
                    bRtn = MovefocusRel(stageMoveType.zDeltabackSlow, deltaZ, false);

                bLensMagnifier = bMagnifier;
            }
            else
                endOfThread(this._savedState);
            return bRtn;
        }

        /// <summary>
        /// Moves by the difference of the active offset column between new and current objective,
        /// e.g. 120 - 80 = +40. The same objective or a negative index finishes the command at once
        /// with the saved state. Otherwise _CurrentLens becomes newobj after the move whatever it
        /// returns, which changes the limits and offsets used by later moves.
        /// </summary>
        public bool MovefocusParZ(int curobj, int newobj)
        {
            bool bRtn = true;
            float deltaZ = 0;

            if ((newobj == _CurrentLens) || (curobj < 0)|| (newobj < 0))
            {
                endOfThread(this._savedState);
                return true;
            }

            if (bLensMagnifier)
                deltaZ = focusData[newobj, 6] - focusData[curobj, 6];
            else
                deltaZ = focusData[newobj, 5] - focusData[curobj, 5];

            if (deltaZ == 0)
                endOfThread(this._savedState);
            else
                bRtn = MovefocusRel(stageMoveType.zDeltabackSlow, deltaZ, false);

            _CurrentLens = newobj;
            return bRtn;
        }

        /// <summary>
        /// Blocking absolute move: sets velocityMax, switches profile if the type or objective
        /// changed, clamps and sends the target, sends the query from moveCommands[1], then polls
        /// status on a thread with that query's expected bits and spins until it stops. On timeout
        /// or send error the state becomes error and false is returned with curZPos and the saved
        /// slot unchanged; on success both take the new target.
        /// </summary>
        private bool Movefocus(stageMoveType typeMove, float z, bool adjParZ)
        {
            bool bRtn = true;
            string cmdS = "";
            string statusCmd;
            string cmdFeature, strExp;
            int i = 0;

            SendConfigParameter(config364CmdIndex.velocityMax, Vmax);

            // check if current velocity change is required
            // and velocity profile: the profile must change back to 0 when moving
            if ((typeMove != _CurrentMoveType) || (curmoveLens != _CurrentLens))
                SetMoveProfile(typeMove);

            int zStep;

            float zSaved = z;
            // zTarget receives the clamped absolute target (the return value). zSaved is the
            // offset-adjusted value kept for the saved slot.
            float zTarget = VerifyZTarget(z, out zSaved, adjParZ);
            zStep = Convert.ToInt32(zTarget / MicronsPerStep);

            cmdFeature = moveCommands[i++];
            cmdFeature += zStep.ToString();

            string strTest = null;
            firmwareComm.SendCommand(cmdFeature, JH.CommBase.comPort.enmCOMMode.normalMode, false, ref strTest);

            //wait for stage to arrive using poll on query command
            cmdFeature = moveCommands[i];
            CheckQueryStatusCommand(cmdFeature, out strExp, out cmdS);
            firmwareComm.SendCommand(cmdS, JH.CommBase.comPort.enmCOMMode.normalMode, false, ref strTest);
            // ***          the wait for note has been disabled to improve performance
	        // hardware does not wait - assuming the GUI is polling
	        // focus like the stage does not wait for arrival

		    statusCmd = getStatusCommands[0];
		    cmdS = statusCmd;

            if (!SendCommandToFirmware(cmdS, statusCmd, strExp, moveTime))
            {
				//setting state will terminate the instrument
				this.CurrentState = hardwareState.hsERROR;

                bRtn = false;
            }
            if (Instrument.commandThread != null)
            {
                //thread termination signaled by threadCondition method
                while (Instrument.commandThread.ThreadState != ThreadState.Stopped)
                {
                    Thread.Sleep(queryDelay);
                    ;
                }
            }

            if (Instrument.timeoutFlag || Instrument.commandSendError)
            {
                _currentState = hardwareState.hsERROR;

                return false;
            }
            _currentState = hardwareState.hsIDLE;
            this.curZPos = zTarget;
            if ((savedZindex >= 0) && (savedZindex < 5) && (savedZindex != -1))
                savedZpos[savedZindex] = zSaved;

            return bRtn;
        }

        /// <summary>
        /// Like Movefocus but sends only the move through SendFast, with no query and no wait;
        /// state, curZPos and the saved slot are updated as if the target were reached.
        /// </summary>
        private bool MovefocusSFF(stageMoveType typeMove, float z, bool adjParZ)
        {
            string cmdS = "";
            int i = 0;

            SendConfigParameter(config364CmdIndex.velocityMax, Vmax);

            if ((typeMove != _CurrentMoveType) || (curmoveLens != _CurrentLens))
                SetMoveProfile(typeMove);

            int zStep;

            float zSaved = z;
            float zTarget = VerifyZTarget(z, out zSaved, adjParZ);
            zStep = Convert.ToInt32(zTarget / MicronsPerStep);

            cmdS = moveCommands[i++];
            cmdS += zStep.ToString();
            firmwareComm.SendFast(cmdS, true);
            this._currentState = hardwareState.hsIDLE;
            this.curZPos = zTarget;
            if ((savedZindex >= 0) && (savedZindex < 5) && (savedZindex != -1))
                savedZpos[savedZindex] = zSaved;

            return true;
        }

        /// <summary>
        /// Reads the real position first, which refreshes curZPos, and makes a blocking move to it
        /// plus z: at 1000 a z of -30 targets 970 before clamping.
        /// </summary>
        private bool MovefocusRel(stageMoveType moveType, float z, bool adjParZ)
        {
            float curZ = 0;
            GetPosition(out curZ, false);
            return Movefocus(moveType, curZ + z, adjParZ);
        }

        /// <summary>
        /// Runs only when the top limit switch reads active: the counter is set to 0, the axis
        /// moved to 2000, homed, and moved to curZPos, which after a completed first move holds
        /// that move's clamped target. Otherwise only the status query is sent.
        /// </summary>
        private void MovefocusFromSwitch()
        {
            stagefocusStatus fStatus;
            GetStatus(out fStatus);
            string strReturn = null;
            string cmdS;

            if (fStatus.toplimitZ)
            {
                cmdS = getPositionCommands[0] + "0";
                firmwareComm.SendCommand(cmdS, JH.CommBase.comPort.enmCOMMode.normalMode, false, ref strReturn);
                Movefocus(stageMoveType.zDeltabackSlow, 2000, false);
                Homefocus();
                Movefocus(stageMoveType.zDeltabackSlow, curZPos, false);
            }
        }

        /// <summary>
        /// Distance is the larger column-4 value of both objectives, or SafePositionZ if either
        /// index is negative. A positive mult subtracts what earlier delta moves covered; otherwise
        /// the distance is multiplied by mult, so values 3000 and 1500 with mult -1 give -3000.
        /// After a downward move, a recorded lastknownObj triggers a second move to lastknownZ plus
        /// the parfocal difference.
        /// </summary>
        private bool MovefocusDelta(int curobj, int newobj, int mult)
        {
            bool bRtn = false;
            MovefocusFromSwitch();

            string logStr = "Focus: delta move ({0}, {1}, {2}), current Z = {3}";
            string msgStr = String.Format(logStr, curobj, newobj, mult, curZPos);
            firmwareComm.log.WriteToLog(msgStr);

            float deltaZ = 0, deltaLensZ = 0;
            if ((curobj < 0) || (newobj < 0))
                deltaZ = this.SafePositionZ;
            else
                deltaZ = (focusData[newobj, 4] > focusData[curobj, 4]) ? focusData[newobj, 4] : focusData[curobj, 4];

            if (mult > 0)
                deltaZ -= movedDeltaZ;
            else
                deltaZ *= mult;
            // A zero distance skips the relative move but still honours a pending return to
            // lastknownZ; with none pending the saved state is restored and nothing moves.
            if (deltaZ == 0)
            {
                if ((mult == (int)deltaZDirection.zDOWN) && (lastknownObj >= 0))
                {
                    if (bLensMagnifier)
                        deltaLensZ = focusData[newobj, 6] - focusData[lastknownObj, 6];
                    else
                        deltaLensZ = focusData[newobj, 5] - focusData[lastknownObj, 5];

                    lastknownObj = -1;
                    msgStr = String.Format("Focus: delta move to {0}.", (lastknownZ + deltaLensZ));
                    firmwareComm.log.WriteToLog(msgStr);
                    return Movefocus(stageMoveType.zDeltabackSlow, lastknownZ + deltaLensZ, false);
                }
                else
                {
                    this._currentState = this._savedState;
                    return true;
                }
            }
            stageMoveType mtype = (mult == (int)deltaZDirection.zUP) ? stageMoveType.zDeltabackNOWAIT : stageMoveType.zDeltabackSlow;
            bRtn = MovefocusRel(mtype, deltaZ, false);
            // movedDeltaZ grows only when the relative move reports success.
            if (bRtn)
                movedDeltaZ += deltaZ;

            if ((mult == (int)deltaZDirection.zDOWN) && (lastknownObj >= 0))
            {
                if (bLensMagnifier)
                    deltaLensZ = focusData[newobj, 6] - focusData[lastknownObj, 6];
                else
                    deltaLensZ = focusData[newobj, 5] - focusData[lastknownObj, 5];

                lastknownObj = -1;
                msgStr = String.Format("Focus: delta move to {0}..", (lastknownZ + deltaLensZ));
                firmwareComm.log.WriteToLog(msgStr);
                bRtn = Movefocus(stageMoveType.zDeltabackSlow, lastknownZ + deltaLensZ, false);
            }
            return bRtn;
        }

        /// <summary>
        /// Moves by mult times column 7 of the objective; a zero entry restores the saved state
        /// without moving, and a negative objective returns false without changing the state.
        /// </summary>
        private bool MovefocusParZUV(int curobj, int mult)
        {
            if (curobj < 0)
                return false;

            // no need to change lens position
            if (focusData[curobj, 7] == 0)
            {
                this._currentState = this._savedState;
                return true;
            }

            return MovefocusRel(stageMoveType.zDeltabackSlow, mult * focusData[curobj, 7], false);
        }

        /// <summary>
        /// Any value outside 0 to 4, such as -1, turns off saved-slot tracking, because every
        /// writer checks that range.
        /// </summary>
        private bool FocusSetSavedIndex(int savindex)
        {
            savedZindex = savindex;
            return true;
        }

        #region HOME SECTION
        /// <summary>
        /// Runs the home list in order until a null entry. Commands with expected bits are followed
        /// by a status thread and a spin wait; the caller's callback is detached so intermediate
        /// waits do not report, and reattached before the wait at lastHomeAPGG. stepperHoming stays
        /// true meanwhile so threadCondition accepts end-of-move flags, and curZPos is not changed
        /// here.
        /// </summary>
        private bool Homefocus()
        {
            bool bRtn = true;

            bool expCondition = false;
            string localCmdS = "";
            string bitExpected = "";
            string cmdFeature = "";
            string cmdS;
            string strReturn = null;
            string statusCmd = getStatusCommands[0];
            int i;
            int timerPeriod = 45000;
            CommonTypesParms.instrumentDelegate saveEndDel = commandEndMethod;
            commandEndMethod = null;	// don't terminate the instrument
            stepperHoming = true;


            firmwareComm.log.WriteToLog(msgID.FirmwareCommunication_Home);
            for (i = 0; i < homeCommands.Length; i++)
            {
                Thread.Sleep(queryDelay);
	            localCmdS = homeCommands[i];
                if(localCmdS == null)
                    break;
                expCondition = CheckQueryStatusCommand(localCmdS, out bitExpected, out cmdFeature);
                firmwareComm.SendCommand(cmdFeature, comPort.enmCOMMode.normalMode, false, ref strReturn);
                if (expCondition)
		        {
                    if (i == lastHomeAPGG)
                        commandEndMethod = saveEndDel;

			        localCmdS = statusCmd;
			        cmdS = localCmdS;
			        if(!SendCommandToFirmware(localCmdS, cmdS, bitExpected, timerPeriod))
			        {
				        this.CurrentState = hardwareState.hsERROR;
				        bRtn = false;
                        return bRtn;
			        }
                    //wait for thread to complete and deal with return conditions
                    if (Instrument.commandThread != null)
                    {
                        while (Instrument.commandThread.ThreadState != ThreadState.Stopped)
                        {
                            Thread.Sleep(queryDelay);
                            ;
                        }
                    }
                    // A timeout ends homing: stepperHoming is cleared and the callback restored.
                    if (Instrument.timeoutFlag || Instrument.commandSendError)
                    {
                        _currentState = hardwareState.hsERROR;
                        stepperHoming = false;
                        commandEndMethod = saveEndDel;
                        return false;
                    }
                }
            }	//for

            stepperHoming = false;
            firmwareComm.log.WriteToLog(msgID.FirmwareCommunication_Home_End);
            _currentState = hardwareState.hsIDLE;
            commandEndMethod = saveEndDel;

            return bRtn;
        }
        #endregion HOME SECTION


        #region ADVANCED METHODS
        /// <summary>
        /// speedToVmax = 2^(pulseDivisor + stepResolution + 16) / clkFrequency * (gear ratio * full
        /// steps / MicronPerRound). With the defaults, 2^22 / 14745600 is about 0.2844, times 8000
        /// / 5000 = 1.6, giving about 0.4551.
        /// </summary>
        private void CalcSpeedMult()
        {
            float pPart = (float)(Math.Pow(2, pulseDivisor + stepResolution + 16) / clkFrequency);
            //scale correction factor to steps/usec and to actual stepsize
            speedToVmax = pPart * ((float)(FocusGearRatio * FullStepsPerRound) / (_MicronPerRound));
        }
        /// <summary>
        /// Adds .49 before conversion: a speed of 1000 gives 455.1 + 0.49 = 455.59, which becomes
        /// 456.
        /// </summary>
        private int CalcVmax(float speed)
        {
            return Convert.ToInt32(speed * speedToVmax + .49);
        }
        /// <summary>
        /// Inverse of CalcVmax without the rounding: Vmax 500 gives about 1098.6 with the default
        /// factor.
        /// </summary>
        private float CalcSpeed(int Vmax)
        {
            return (Vmax / speedToVmax);
        }
        /// <summary>
        /// The exponent also adds rampDivisor and 29, and the clock divides twice: with defaults
        /// 2^41 / 14745600 / 14745600 is about 0.01011, times 1.6 gives accelToAmax of about
        /// 0.01618.
        /// </summary>
        private void CalcAccelMult()
        {
            float pPart = (float)(Math.Pow(2, pulseDivisor + stepResolution + rampDivisor + 29) / clkFrequency);
            pPart = pPart / clkFrequency;
            //scale correction to steps/usec2 and to actual stepsize
            accelToAmax = pPart * ((float)(FocusGearRatio * FullStepsPerRound) / (_MicronPerRound));
        }
        private int CalcAmax(float accel)
        {
            return Convert.ToInt32(accel * accelToAmax);
        }
        /// <summary>
        /// Inverse of CalcAmax: Amax 2047 with the default factor gives about 126,500.
        /// </summary>
        private float CalcAccel(int Amax)
        {
            return (Amax / accelToAmax);
        }
        #endregion ADVANCED METHODS

    }  // end class
}	// end namespace
