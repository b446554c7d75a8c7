/*
 * Drives the focus (Z) axis of a Ti microscope through the ZDrive object of TISCOPELib, serving
 * the Set, SetI and Get requests that Execute dispatches. Initialize hooks change events on the
 * drive's position, Z-escape and dial-sensitivity parameters, loads per-objective tables from
 * three XML files, applies a speed and tolerance profile, and sends Z to 1500 µm. Positions are
 * held in microns in curZPos and converted to drive steps through MicronsPerStep. Absolute targets
 * are clamped by VerifyZTarget and then moved in one of three ways: blocking on a query thread, on
 * a background thread, or as a plain relative command. The event handlers set flags that the move
 * methods and the stepping thread read, and savedZindex picks a slot in savedZpos that absolute
 * moves and position reads keep up to date.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Threading;

using HardwareBase;
using CommonTypesParms;
using FileManager;

using TISCOPELib;
using MIPPARAMLib;


namespace Hardware
{
    public partial class NikonTiFocus : NikonTi
    {
        public string[] moveCommands;
        /// <summary>
        /// Bounds the wait per stepping move: FocusMoveExThr polls every 20 ms for at most
        /// moveTime/20 rounds, so 400 allows about 20 polls. Movefocus also passes it as the period
        /// of the query thread.
        /// </summary>
        public int moveTime;

        private float DrasazoOffset;

        /// <summary>
        /// Drive position parameter, read as a raw step count through RawValue. Its change event
        /// sets TiFocusPosChanged and refreshes curZPos.
        /// </summary>
        private MipParameter TiFocusMipPosition;
        /// <summary>
        /// Returned as singleValue1 next to the Z position by a FocusPosZ Get.
        /// </summary>
        private float TiDisplayOffset = 0;
        /// <summary>
        /// Written by the drive's change event and polled in a spin loop by FocusMoveExThr on
        /// another thread. volatile makes the loop re-read it on each pass instead of caching it.
        /// </summary>
        private volatile bool TiFocusPosChanged = false;
        /// <summary>
        /// While TiFocusZEscaped is true, every Set action is refused and TiMoveAbsolute and
        /// TiMoveRelative return false without commanding the drive.
        /// </summary>
        private MipParameter TiFocusMipZEscape;
        private bool TiFocusZEscaped = false;
        /// <summary>
        /// A dial-sensitivity change sets TiFocusDialSensChanged. This forces the next Movefocus,
        /// MovefocusSFF or MovefocusEx to reapply the profile, and SetMoveProfile clears it again.
        /// </summary>
        private MipParameter TiFocusMipDialSens;
        private bool TiFocusDialSensChanged = false;

        /// <summary>
        /// Compared with _CurrentLens to tell whether the applied speed/tolerance profile belongs
        /// to the objective now in use.
        /// </summary>
        protected int curmoveLens = -1;     // for change current move type only.
        /// <summary>
        /// Selects parfocal column 6 of focusData when true and column 5 when false, in every
        /// parfocal calculation here.
        /// </summary>
        private bool bLensMagnifier = false;
        /// <summary>
        /// FocusTravel compares these with the new request and skips the move when both speed and
        /// target are unchanged.
        /// </summary>
        private float lastZtarget = 0;
        /// <summary>
        /// Travel speed in microns per second for MicronPerSecondToSpeed. ThreadedFocusMoveEx also
        /// uses it, clipped to ±100, as the distance of each stepping move.
        /// </summary>
        private float ZSpeed = 100;        // default value

        /// <summary>
        /// Cached Z in microns. Set to the target by the absolute moves (before the drive gets
        /// there in the threaded ones), and refreshed by GetPosition and the position event.
        /// </summary>
        private float curZPos;

        /// <summary>
        /// Limits in microns, -6000 and 26000 by default, until GetConfigParameters replaces them
        /// with the Ti common configuration values. They clamp targets when no objective is
        /// selected, and they bound TiMoveAbsolute and the GetStatus limit flags.
        /// </summary>
        private float minimumZ = 10000 - 2 * 8000;  // hardware doesn't read back limits
        private float maximumZ = 10000 + 2 * 8000;  // 25 steps * 400 = 10,000um
        /// <summary>
        /// Loaded from the Z60ToStage entry of the focus configuration.
        /// </summary>
        private float Zero2Stage = 0; // default, can be customized in configuration file

        /// <summary>
        /// One row per objective, filled from the turret configuration. Columns used here: 0 and 1
        /// read at AF start, 2 and 3 the clamp range, 4 the delta-move distance, 5 and 6 the
        /// parfocal offsets without and with magnifier, 7 the ParZUV move, 8 the depth of field.
        /// </summary>
        private float[,] focusData;
        private int[,,] moveProf;
        /// <summary>
        /// Indexed [lens, base move type, k]: k = 0 holds a speed code for IntToSpeed and k = 1 a
        /// tolerance code for IntToTolerance. Only base types 0 and 1 are ever read.
        /// </summary>
        private int[,,] TiFocusProf;

        /// <summary>
        /// Sums the distances of successful relative delta moves. A positive-multiplier delta move
        /// subtracts it from its distance, and Execute resets it to 0 before each absolute move and
        /// each FocusDeltaMove.
        /// </summary>
        private float movedDeltaZ = 0;

        /// <summary>
        /// Recorded by a FocusParZ Set and used once by the next MovefocusDelta with mult -1, which
        /// then sets lastknownObj back to -1.
        /// </summary>
        private float lastknownZ = 0;
        private int lastknownObj = -1;

        private int savedZindex = -1;       // -1 means disabled.
        /// <summary>
        /// Five slots for saved Z values; savedZindex picks the slot the moves and GetPosition
        /// overwrite.
        /// </summary>
        private float[] savedZpos = { 0, 0, 0, 0, 0 };

        private float OffloadOffsetZ = 1000;

        /// <summary>
        /// Loaded from the focus configuration and returned by GetAFParameters in a fixed order.
        /// </summary>
        private float afThreshold;
        private float afStartZC;
        private float afStartZF;
        private float afStepZC;
        private float afStepZF;
        private float afDofCoarse;
        private float afDofFine;
        private float afAbort;
        private float afDelay;
        private float afAcceptMin;

        /// <summary>
        /// Started at the beginning of each MovefocusEx.
        /// </summary>
        private TestTimer tperf = new TestTimer(true);

        /// <summary>
        /// Holds queryInterval while MovefocusDoF lowers it to 20 for a long synchronous move.
        /// </summary>
        private int savinterval = 30;
        /// <summary>
        /// Held while threadCondition compares curZPos with the target and tolerance.
        /// </summary>
        private object thisLock = new object();

        protected float _safePositionZ = 1000;
        protected int _MaxPosition;
        protected int _MinPosition;
        /// <summary>
        /// -1 means no objective. Otherwise it is the row index into focusData and TiFocusProf, so
        /// it must be below the row count of both.
        /// </summary>
        protected int _CurrentLens = -1;
        protected stageMoveType _CurrentMoveType = stageMoveType.Magnifier;

        private bool _TiPFSActive = false; // controlled by NikonTiPFS class

        private hardwareAction lastAction = hardwareAction.None;
        private hardwareCommands lastCommand = hardwareCommands.none;

        // thread focus control properties
        private System.Threading.Thread TiFocusThread = null;
        private float thrMicronDiff;
        private float thrMicronPerMove;
        private int thrMaxNumberOfMoves;
        /// <summary>
        /// Set true only when a new stepping thread starts, and cleared by StopNow, which ends both
        /// wait loops in FocusMoveExThr at their next check.
        /// </summary>
        private bool thrKeepMoving;
        private bool thrChangeSpeed;
        private EnumSpeed thrSpeed;
        private float thrGotoZmicron;
        private bool thrMoveRel;
        /// <summary>
        /// Target and tolerance in microns for the "StopAt" end condition in threadCondition.
        /// Movefocus sets both before it starts the query thread.
        /// </summary>
        private float zMicronTarget = 0;
        private float zMaxDiff = 0;

        /// <summary>
        /// Stops focus motion from this class: clears the keep-moving flag, then drops the current
        /// thread so the next threaded move starts a new one. It always returns true.
        /// </summary>
        public override bool StopNow()
        {
            thrKeepMoving = false;
            if (TiFocusThread != null)
            {
                TiFocusThread.Abort(); // kill the thread and start a new one later.
                TiFocusThread = null;
            }
            return true;
        }

        /// <summary>
        /// End-of-command callback for the query thread. It publishes the final state and calls the
        /// status callback at most once, because the callback is cleared after use. The move
        /// methods also call it directly to restore the saved state when there is nothing to move.
        /// </summary>
        public void endOfThread(hardwareState state)
        {
            CurrentState = state;

            if (statuscallbackMethod != null)
            {
                statuscallbackMethod(hardwareType.Focus, state);
                statuscallbackMethod = null;
            }
        }

        /// <summary>
        /// End condition the query thread polls. In simulation it always reports done. A string
        /// starting with "StopAt" is done when |curZPos - zMicronTarget| &lt;= zMaxDiff, for
        /// example 1990 against 2000 with tolerance 20. An empty string is done at once, and any
        /// other string never.
        /// </summary>
        public bool threadCondition(string s)
        {
            bool status = false;

            if (firmwareComm.simulate)
            {
                return true;
            }

            lock (thisLock)
            {
                if (s.StartsWith("StopAt"))
                {
                    float diff = Math.Abs(curZPos - zMicronTarget);
                    status = (diff <= zMaxDiff);
                }
                else
                {
                    if (s == "")
                    {
                        status = true;
                    }
                }
            }
            return status;
        }

        // ======================================
        // base class functions
        //

        /// <summary>
        /// initialize the implementation of the Ti focus hardware
        /// output objective lens configuration parameters
        /// </summary>
        /// <returns></returns>
        public override bool Initialize()
        {
            // Base initialization must succeed first, since every drive access here goes through
            // NikonTi.Ti.
            if (!base.Initialize()) return false;

            // Starts all five saved-Z slots from 0 on each initialization.
            for (int i = 0; i < 5; i++)
            {
                savedZpos[i] = 0;
            }

            try
            {
                // Handlers are attached before any move so that curZPos, the Z-escape flag and the
                // dial flag track the drive from the first command.
                TiFocusMipPosition = (MipParameter)((INikonTi)NikonTi.Ti).ZDrive.Value;
                TiFocusMipPosition.OnValueChanged += TiFocusMipPosition_OnValueChanged;
                TiFocusMipZEscape = (MipParameter)((INikonTi)NikonTi.Ti).ZDrive.IsZEscape;
                TiFocusMipZEscape.OnValueChanged += TiFocusMipZEscape_OnValueChanged;
                TiFocusMipDialSens = (MipParameter)((INikonTi)NikonTi.Ti).ZDrive.DialSensitivity;
                TiFocusMipDialSens.OnValueChanged += TiFocusMipDialSens_OnValueChanged;
                // GetConfigParameters must come first: SendConfigurationParameters reads
                // TiFocusProf, which it fills.
                GetConfigParameters();
                SendConfigurationParameters();
                firmwareComm.log.WriteToLog(msgID.Hardware_Stage_Initialize);
                Thread.Sleep(cmdDelay);
            }
            catch (Exception e)
            {
                // Logs which component failed and rethrows, so a failed initialization never
                // reaches the move to 1500 µm or the Ready state.
                string msg = firmwareComm.log.GetLogMessage(msgID.Exception_HardwareInitialization);
                firmwareComm.log.WriteToLog(string.Format(msg, "NikonTi Focus initialization", e.Message));
                throw e;
            }
            // move Z to a safe position
            Movefocus(stageMoveType.Move, 1500, false);

            CurrentState = hardwareState.Ready;

            return true;
        }

        /// <summary>
        /// Drops the references to the three drive parameters, then runs base shutdown, logs, and
        /// waits cmdDelay.
        /// </summary>
        public override bool Shutdown()
        {
            // callbacks
            if (TiFocusMipPosition != null)
            {
                TiFocusMipPosition = null;
            }
            if (TiFocusMipZEscape != null)
            {
                TiFocusMipZEscape = null;
            }
            if (TiFocusMipDialSens != null)
            {
                TiFocusMipDialSens = null;
            }

            base.Shutdown();

            firmwareComm.log.WriteToLog(msgID.Hardware_Stage_Shutdown);
            Thread.Sleep(cmdDelay);
            return true;
        }

        /// <summary>
        /// Single entry point. Set runs moves and requires Ready and no Z-escape. SetI runs
        /// immediate commands with no state check. Get returns values in a new HardwareParameters.
        /// Every exception is logged with the action and command and then rethrown, so callers see
        /// either a bool result or an exception.
        /// </summary>
        public override bool Execute(hardwareAction action, hardwareCommands command,
            HardwareParameters parmsIn, out HardwareParameters parms)
        {
            bool bSuccess = true;
            HardwareParameters hp = new HardwareParameters();
            // The out parameter is assigned first because the Z-escape branch returns before the
            // end of the method.
            parms = hp;

            try
            {
                if (action == hardwareAction.Set)
                {
                    // Refuses every Set command while the drive is in Z-escape, with an error
                    // string for the caller. The state stays unchanged.
                    if (TiFocusZEscaped)
                    {
                        parms.stringError = "Ti ZDrive is in ZEscape. Please press Re-focus to re-enable focue controls.";
                        return false;
                    }

                    // The prior state is saved so that commands with nothing to do, such as the AF
                    // placeholders or a zero parfocal move, can restore it instead of staying in
                    // Executing.
                    if (CurrentState == hardwareState.Ready)
                    {
                        _savedState = _currentState;
                        CurrentState = hardwareState.Executing;

                        if (parmsIn != null)
                        {
                            // The objective in the request becomes the current lens for this
                            // command and all later ones, and the profile and parfocal lookups
                            // depend on it.
                            _CurrentLens = parmsIn.Objective;
                        }

                        float zpos;

                        switch (command)
                        {
                            #region AF
                            // These autofocus commands are accepted but do nothing, and they return
                            // the state to the saved one.
                            case hardwareCommands.FocusMove:
                            case hardwareCommands.AutoFocusMove:
                            case hardwareCommands.AutoFocusStep:
                            case hardwareCommands.AutoFocusEyepiece:
                            case hardwareCommands.AutoFocusEyepieceAdj:
                                _currentState = _savedState;
                                break;
                            case hardwareCommands.AutoFocusStart:
                                // On success the returned Z goes back to the caller as PositionZ.
                                if ((bSuccess = MovefocusAFstart(out zpos)) == true)
                                {
                                    hp.PositionZ = zpos;
                                }
                                break;
                            case hardwareCommands.FocusMoveDepthOfField:
                                if (parmsIn != null)
                                {
                                    // singleValue1 is the multiple of the depth of field to move.
                                    // The resulting Z comes back in hp.singleValue1, and boolValue
                                    // selects the non-waiting path.
                                    bSuccess = MovefocusDoF(parmsIn.singleValue1, out hp.singleValue1, parmsIn.boolValue);
                                }
                                break;
                            #endregion

                            case hardwareCommands.FocusReady:
                                if (parmsIn != null)
                                {
                                    // An absolute move restarts the accumulated delta distance
                                    // that MovefocusDelta subtracts.
                                    movedDeltaZ = 0;
                                    // Threaded absolute move. It returns with the state Ready
                                    // while the drive is still moving; boolValue adds the parfocal
                                    // offset.
                                    bSuccess = MovefocusSFF(stageMoveType.ZMove, parmsIn.PositionZ, parmsIn.boolValue);
                                }
                                break;
                            case hardwareCommands.FocusSetPosZ:
                                if (parmsIn != null)
                                {
                                    movedDeltaZ = 0;
                                    // Blocking absolute move: the call returns only after the
                                    // query thread ends.
                                    bSuccess = Movefocus(stageMoveType.ZMove, parmsIn.PositionZ, parmsIn.boolValue);
                                }
                                break;
                            case hardwareCommands.FocusDeltaMove:
                                if (parmsIn != null)
                                {
                                    movedDeltaZ = 0;
                                    // intValue1 is the new objective and Power the multiplier,
                                    // whose sign picks the direction and branch in MovefocusDelta.
                                    bSuccess = MovefocusDelta(parmsIn.Objective, parmsIn.intValue1, parmsIn.Power);
                                }
                                break;
                            case hardwareCommands.FocusParZUV:
                                if (parmsIn != null)
                                {
                                    bSuccess = MovefocusParZUV(parmsIn.Objective, parmsIn.Power);
                                }
                                break;
                            case hardwareCommands.FocusTravel:
                                if (parmsIn != null)
                                {
                                    movedDeltaZ = 0;

                                    // A repeat of the same speed and target only sets Ready. For
                                    // example, two requests for 3000 µm at 40 µm/s start a
                                    // stepping thread only once.
                                    if ((ZSpeed != parmsIn.singleValue1) || (lastZtarget != parmsIn.PositionZ))
                                    {
                                        lastZtarget = parmsIn.PositionZ;
                                        ZSpeed = parmsIn.singleValue1;
                                        // Starts the speed-controlled stepping move; the speed is
                                        // reapplied because bZSpeed is true.
                                        bSuccess = MovefocusEx(parmsIn.PositionZ, true, false);
                                    }
                                    else
                                    {
                                        CurrentState = hardwareState.Ready;
                                    }
                                }
                                break;
                            case hardwareCommands.FocusHome:
                                bSuccess = Homefocus();
                                // Reapplies the Magnifier profile and the current lens's speed and
                                // tolerance after homing.
                                SendConfigurationParameters();
                                break;
                            case hardwareCommands.FocusParZ:
                                if (parmsIn != null)
                                {
                                    // Saves the lens and Z given here so that a later delta move
                                    // with multiplier -1 can return to this Z, corrected for the
                                    // parfocal difference.
                                    lastknownObj = parmsIn.intValue2;
                                    lastknownZ = parmsIn.PositionZ;
                                    // Relative move by the parfocal difference between intValue1
                                    // and Objective; the latter is also the lens just stored as
                                    // current.
                                    bSuccess = MovefocusParZ(parmsIn.Objective, parmsIn.intValue1);
                                }
                                break;
                            case hardwareCommands.FocusParZLensChange:
                                if (parmsIn != null)
                                {
                                    bSuccess = ChangefocusLensMagnifier(parmsIn.boolValue);
                                }
                                break;
                            case hardwareCommands.FocusMoveSaved:
                                if (parmsIn != null)
                                {
                                    bSuccess = MovefocusSaved(stageMoveType.ZMove, parmsIn.intValue1, true);
                                    // Returns the cached Z after the saved-slot move.
                                    hp.PositionZ = curZPos;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // Not Ready: the exception is caught below, logged and rethrown to the
                        // caller.
                        string msg = firmwareComm.log.GetMessage(msgID.Exception_HardwareNotReady);
                        throw new Exception(string.Format(msg, "FocusNikonTi", "Execute"));
                    }
                }
                else if (action == hardwareAction.SetI)
                {
                    // Immediate commands: no Ready check, no Z-escape check and no state change.
                    switch (command)
                    {
                        case hardwareCommands.AutoFocusRefocus:
                            TiRefocus();
                            break;
                        case hardwareCommands.FocusZEscape:
                            TiZEscape();
                            break;
                        case hardwareCommands.FocusMoveSaved:
                            if (parmsIn != null)
                            {
                                // A negative value selects the slot that later moves and position
                                // reads overwrite; intValue1 = -1 turns this off. A non-negative
                                // value is stored straight into slot intValue1.
                                if (parmsIn.singleValue1 < 0)
                                {
                                    FocusSetSavedIndex(parmsIn.intValue1);
                                }
                                else
                                {
                                    savedZpos[parmsIn.intValue1] = parmsIn.singleValue1;
                                }
                            }
                            break;
                        case hardwareCommands.FocusSetPosZ:
                            if (parmsIn != null)
                            {
                                // Negative values are ignored. Otherwise FocusSetPosition converts
                                // the value to steps.
                                if (parmsIn.singleValue1 >= 0)
                                {
                                    FocusSetPosition(parmsIn.singleValue1);
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                else if (action == hardwareAction.Get)
                {
                    if (CurrentState == hardwareState.Ready)
                    {
                        // Clearing it makes the next SendCommandToFirmware fall back to
                        // endOfThread as its completion callback.
                        commandEndMethod = null;

                        float zpos;
                        CommonTypesParms.stagefocusStatus fstatus;

                        switch (command)
                        {
                            case hardwareCommands.FocusPosZ:
                                // intValue1 = 1 returns the cached curZPos without reading the
                                // drive, which is cheaper during motion. Any other request reads
                                // the drive and refreshes the cache.
                                if ((parmsIn != null) && (parmsIn.intValue1 == 1))
                                {
                                    bSuccess = GetPositionMem(out zpos, parmsIn.boolValue);
                                }
                                else
                                {
                                    bSuccess = GetPosition(out zpos, (parmsIn != null) && parmsIn.boolValue);  // position relative to ParZ
                                }
                                hp.PositionZ = zpos;
                                hp.singleValue1 = TiDisplayOffset;
                                break;
                            case hardwareCommands.FocusStatus:
                                if ((bSuccess = GetStatus(out fstatus)) == false) break;
                                hp.O = fstatus;
                                break;
                            case hardwareCommands.FocusParZ:
                                if (parmsIn != null)
                                {
                                    _CurrentLens = parmsIn.Objective;
                                }

                                string msg = firmwareComm.log.GetLogMessage(msgID.Focus_GetParZ);
                                firmwareComm.log.WriteToLog(string.Format(msg, _CurrentLens));

                                // With no objective the global limits are returned; otherwise the
                                // per-lens clamp range from columns 2 and 3.
                                if (_CurrentLens < 0)
                                {
                                    hp.PositionZ = minimumZ;
                                    hp.singleValue1 = maximumZ;
                                }
                                else
                                {
                                    hp.PositionZ = focusData[_CurrentLens, 2];
                                    hp.singleValue1 = focusData[_CurrentLens, 3];
                                }
                                break;
                            case hardwareCommands.FocusParZUV:
                                if (parmsIn != null)
                                {
                                    _CurrentLens = parmsIn.Objective;
                                }

                                // With no objective the safe Z is returned; otherwise the lens's
                                // column-4 distance, which MovefocusDelta uses too.
                                if (_CurrentLens < 0)
                                {
                                    hp.PositionZ = _safePositionZ;
                                }
                                else
                                {
                                    hp.PositionZ = focusData[_CurrentLens, 4];
                                }
                                break;
                            case hardwareCommands.AutoFocusStart:
                                float[] afParams;
                                bSuccess = GetAFParameters(out afParams);
                                hp.O = afParams;
                                break;
                            case hardwareCommands.FocusDepthOfField:
                                float[] zDoF;
                                bSuccess = GetDepthOfField(out zDoF);
                                hp.O = zDoF;
                                break;
                            case hardwareCommands.FocusMoveSaved:
                                if (parmsIn != null)
                                {
                                    hp.PositionZ = savedZpos[parmsIn.intValue1];
                                }
                                break;
                            default:
                                // Unknown Get commands are an error; the exception is caught and
                                // rethrown below.
                                parms = hp;
                                msg = firmwareComm.log.GetMessage(msgID.Exception_IllegalCaseSection);
                                throw new Exception(string.Format(msg, "FocusNikonTi-Get"));
                        }
                    }
                    else
                    {
                        string msg = firmwareComm.log.GetMessage(msgID.Exception_HardwareNotReady);
                        throw new Exception(string.Format(msg, "FocusNikonTi", "Get"));
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including the not-ready exceptions thrown above, reaches the
                // caller as an exception. bSuccess is only used by the normal return.
                bSuccess = false;
                string msg = firmwareComm.log.GetLogMessage(msgID.Exception_HardwareCommandExecute);
                firmwareComm.log.WriteToLog(string.Format(msg, "FocusNikonTi", action, command));
                firmwareComm.log.WriteToLog(e.Message);
                parms = hp;
                throw e;
            }

            // Recorded only when the method returns normally.
            lastAction = action;
            lastCommand = command;
            parms = hp;
            return bSuccess;
        }

        /// <summary>
        /// no hardware exchange.
        /// but read parameters from configuration XML files.
        /// </summary>
        /// <returns></returns>
        public override bool GetConfigParameters()
        {
            // get focus parameters
            string xmlFile = files.GetXMLFilename(XMLFile.Focus, false);
            // Reads three XML files in order: focus parameters, turret (per-objective tables),
            // then Ti common (limits, safe Z, profiles). FileMode.Open throws if a file is
            // missing. That happens outside the try blocks, so it surfaces as the FileStream
            // exception rather than the XML read message.
            FileStream rstream = new FileStream(xmlFile, FileMode.Open);
            focusSerializer fsz;
            string msg;

            try
            {
                XmlSerializer sr = new XmlSerializer(typeof(focusSerializer));
                fsz = (focusSerializer)sr.Deserialize(rstream);
                rstream.Close();
            }
            catch
            {
                // The stream is closed on both paths before the read error is thrown with the
                // component and file name.
                rstream.Close();
                msg = firmwareComm.log.GetMessage(msgID.FileMgr_XMLRead);
                throw new Exception(string.Format(msg, "FocusNikonTi", xmlFile));
            }

            Zero2Stage = fsz.Z60ToStage;
            OffloadOffsetZ = fsz.OffloadOffsetZ;
            afThreshold = fsz.AFthreshold;
            afStartZC = fsz.AFCoarseStart;
            afStartZF = fsz.AFFineStart;
            afStepZC = fsz.AFCoarseSteps;
            afStepZF = fsz.AFFineSteps;
            afDofCoarse = fsz.AFdofCoarse;
            afDofFine = fsz.AFdofFine;
            afDelay = fsz.AFDelay;
            afAbort = fsz.AFAbort;
            afAcceptMin = fsz.AFacceptMin;

            // get turret parameters
            xmlFile = files.GetXMLFilename(XMLFile.Turret, false);
            rstream = new FileStream(xmlFile, FileMode.Open);
            turretSerializer tsz;

            try
            {
                XmlSerializer sr = new XmlSerializer(typeof(turretSerializer));
                tsz = (turretSerializer)sr.Deserialize(rstream);
                rstream.Close();
            }
            catch
            {
                rstream.Close();
                msg = firmwareComm.log.GetMessage(msgID.FileMgr_XMLRead);
                throw new Exception(string.Format(msg, "FocusNikonTi", xmlFile));
            }

            try
            {
                // Fills moveProf and focusData. Any exception is logged and rethrown as a generic
                // configuration error, losing its type.
                tsz.GetObjFocusInfo(ref moveProf, ref focusData);
            }
            catch (Exception e)
            {
                msg = firmwareComm.log.GetLogMessage(msgID.FileMgr_Exception);
                string s = string.Format(msg, "FocusNikonTi-GetConfigParameters");
                firmwareComm.log.WriteToLog(s);
                firmwareComm.log.WriteToLog(e.Message);
                throw new Exception(s);
            }

            // get Ti parameters
            xmlFile = files.GetXMLFilename(XMLFile.NikonTiCommon, false);
            rstream = new FileStream(xmlFile, FileMode.Open);
            NikonTiSerializer sz;

            try
            {
                XmlSerializer sr = new XmlSerializer(typeof(NikonTiSerializer));
                sz = (NikonTiSerializer)sr.Deserialize(rstream);
                rstream.Close();
            }
            catch
            {
                rstream.Close();
                msg = firmwareComm.log.GetMessage(msgID.FileMgr_XMLRead);
                throw new Exception(string.Format(msg, "FocusNikonTi", xmlFile));
            }

            try
            {
                // The configured limits replace the defaults; VerifyZTarget, TiMoveAbsolute and
                // GetStatus use them afterwards.
                minimumZ = sz.MinimumZ;
                maximumZ = sz.MaximumZ;
                SafePositionZ = sz.SafePositionZ;
                DrasazoOffset = sz.DrasazoOffset;
                // Fills the [lens, move type, speed/tolerance] table read by
                // SendConfigurationParameters and SetMoveProfile.
                sz.GetFocusInfo(ref TiFocusProf);
            }
            catch (Exception e)
            {
                msg = firmwareComm.log.GetLogMessage(msgID.FileMgr_Exception);
                string s = string.Format(msg, "FocusNikonTi-GetConfigParameters");
                firmwareComm.log.WriteToLog(s);
                firmwareComm.log.WriteToLog(e.Message);
                throw new Exception(s);
            }

            return true;
        }

        /// <summary>
        /// Starts the query thread and returns at once. Completion goes to commandEndMethod when
        /// set, otherwise to endOfThread, and threadCondition decides when the thread stops.
        /// Movefocus waits for Instrument.commandThread to stop.
        /// </summary>
        public override bool SendCommandToFirmware(string c1, string c2, string exp,
            int timerperiod)
        {
            NikonTiQueryClass carrier = new NikonTiQueryClass(exp, this.firmwareComm, timerperiod);
            carrier.WaitBetweenCommandsPeriod = this.queryInterval;

            if (commandEndMethod != null)
            {
                carrier.CommandEndMethod = commandEndMethod;
            }
            else
            {
                carrier.CommandEndMethod = this.endOfThread;
            }

            carrier.ThreadEndCondition = this.threadCondition;

            // Cleared before the thread starts so that only position events after this command set
            // it.
            TiFocusPosChanged = false;
            Instrument.commandThread = new Thread(carrier.NikonTiQueryThread);
            Instrument.commandThread.Start();

            return true;
        }

        #region properties
        public float SafePositionZ
        {
            get { return _safePositionZ; }
            set { _safePositionZ = value; }
        }
        /// <summary>
        /// Resolution divided by 1000. With the fallback resolution of 25 this gives 0.025 µm per
        /// step, so 1500 µm is 60000 steps.
        /// </summary>
        public float MicronsPerStep
        {
            get { return TiFocusStepResolution / 1000.0f; }
        }

        public int MaxPosition
        {
            get { return _MaxPosition; }
            set { _MaxPosition = value; }
        }

        public int MinPosition
        {
            get { return _MinPosition; }
            set { _MinPosition = value; }
        }

        public int CurrentLens
        {
            get { return _CurrentLens; }
            set { _CurrentLens = value; }
        }

        public stageMoveType CurrentMoveType
        {
            get { return _CurrentMoveType; }
            set { _CurrentMoveType = value; }
        }

        private bool TiPFSActive
        {
            get { return _TiPFSActive; }
            set { _TiPFSActive = value; }
        }
        #endregion

        // Class specific user defined methods/properties
        //

        public void SendConfigurationParameters()
        {
            // this function need to configure TI focus properties

            _CurrentMoveType = stageMoveType.Magnifier;
            // Resets to the Magnifier profile and records which lens it was applied for, so the
            // next move's profile check compares against this lens.
            curmoveLens = _CurrentLens;

            firmwareComm.log.WriteToLog("TiFocus configurations - start");

            int i = GetBaseMoveType(_CurrentMoveType);
            // With no objective there is no profile row; the first move with one sets it.
            if (_CurrentLens >= 0)
            {
                // Base index 0 (Magnifier) row for the current lens: speed code then tolerance
                // code.
                TiFocusSpeed = IntToSpeed(TiFocusProf[_CurrentLens, i, 0]);
                TiFocusTolerance = IntToTolerance(TiFocusProf[_CurrentLens, i, 1]);
            }

            firmwareComm.log.WriteToLog("TiFocus configurations - completed");

            Thread.Sleep(cmdDelay);

        }

        /// <summary>
        /// Maps a move type to the base index used as the TiFocusProf column. Values at or above
        /// ZModes are offset from ZModes (checked first), those at or above Modes from Modes, and
        /// the rest are used as they are.
        /// </summary>
        private int GetBaseMoveType(stageMoveType movetype)
        {
            // definition:
            // _move type =
            // 0 - Magnifier (Mag, default)
            // 1 - fast medium speed - ZMove (Obj change)
            // 2 - professional, control speed AF fine - TravelZ (Travel Z-Speed) - 
            //
            int bmove;
            if (movetype >= stageMoveType.ZModes)
            {
                bmove = (int)(movetype) - (int)stageMoveType.ZModes;
            }
            else if (movetype >= stageMoveType.Modes)
            {
                bmove = (int)(movetype) - (int)stageMoveType.Modes;
            }
            else
            {
                bmove = (int)movetype;
            }

            return bmove;
        }

        /// <summary>
        /// Applies the speed and tolerance for a move type to the drive. It does nothing when the
        /// drive is absent or PFS is active. When the profile, lens and dial state are all
        /// unchanged it only records the new type. It needs a valid current lens.
        /// </summary>
        public void SetMoveProfile(stageMoveType newType)
        {
            // 9 - Recover
            if (TiFocusIsMounted == false)
            {
                return;
            }
            if (_TiPFSActive)
            {
                return;
            }

            // Recover, or the same type again, keeps the current profile unless the lens changed
            // or the dial sensitivity moved.
            if ((newType == stageMoveType.Recover) ||
                (newType == _CurrentMoveType))
            {
                if (curmoveLens == _CurrentLens)
                {
                    if (TiFocusDialSensChanged == false)
                    {
                        return;
                    }
                }
            }

            int i = GetBaseMoveType(_CurrentMoveType);
            int j = GetBaseMoveType(newType);

            // don't need to change profile if both move use the same one.
            if ((TiFocusDialSensChanged == false) && (i == j) && (curmoveLens == _CurrentLens))
            {
                _CurrentMoveType = newType;
                return;
            }
            else if (_CurrentLens < 0) // should don't be here
            {
                return;
            }

            // Every type above base 1 uses row 1. For example, base 2 (travel) gets the same speed
            // and tolerance as ZMove.
            j = j > 1 ? 1 : j; // maximum j = 1

            // set Move Profile data
            TiFocusSpeed = IntToSpeed(TiFocusProf[_CurrentLens, j, 0]);
            TiFocusTolerance = IntToTolerance(TiFocusProf[_CurrentLens, j, 1]);

            firmwareComm.log.WriteToLog(msgID.Focus_MoveProfile);
            _CurrentMoveType = newType;
            curmoveLens = _CurrentLens;
            // The profile now matches the dial setting, so the forced reapply is cleared.
            TiFocusDialSensChanged = false;
            
            Thread.Sleep(cmdDelay);
            return;
        }

        /// <summary>
        /// Converts microns to steps with rounding, and raises negative results to 0 because the
        /// drive accepts only a limited range. It then rereads the drive so curZPos and the saved
        /// slot follow.
        /// </summary>
        private void FocusSetPosition(float zsetto)
        {
            int ztarget = Convert.ToInt32(zsetto / MicronsPerStep);
            if (ztarget < 0)
            {
                ztarget = 0; // zdrive only accept limited numbers
            }
            SetStepPosition(ztarget);
            float refz;
            GetPosition(out refz, false);
        }

        private void SetStepPosition(int zSteps)
        {
            if ((TiFocusIsMounted == false) ||
                (_TiPFSActive == true))
            {
                return;
            }
        }

        /// <summary>
        /// Raw drive steps; 0 and false when the drive is absent.
        /// </summary>
        private bool GetStepPosition(out int zSteps)
        {
            if (TiFocusIsMounted == false)
            {
                zSteps = 0;
                return false;
            }

            // get current position in steps

            zSteps = TiFocusStepPosition;

            return true;
        }

        /// <summary>
        /// Reads the drive and refreshes curZPos. A reading of 0 is treated as no reading and keeps
        /// the cached value. With adjParZ the parfocal offset of the current lens is subtracted,
        /// none with no objective.
        /// </summary>
        private bool GetPosition(out float zPos, bool adjParZ)
        {
            // With no drive the cached value is reported and false returned, so callers can tell
            // it was not read.
            if (TiFocusIsMounted == false)
            {
                zPos = curZPos;
                return false;
            }

            // get current position in steps and convert it in microns
            // adjusted to parfocal position
            zPos = TiFocusStepPosition * MicronsPerStep;

            // default value.
            if (zPos == 0)
            {
                zPos = curZPos;
            }

            // The parfocal column follows the magnifier state, as in every other parfocal lookup.
            int parzindex = bLensMagnifier ? 6 : 5;

            curZPos = zPos;

            if (adjParZ == true)
            {
                zPos = zPos - ((_CurrentLens < 0) ? 0 : focusData[_CurrentLens, parzindex]);
            }

            // The selected slot always stores the position minus the lens's parfocal offset,
            // whatever adjParZ is. For example, curZPos 3000 and offset 200 store 2800.
            if ((savedZindex >= 0) && (savedZindex < 5) && (savedZindex != -1))
            {
                //save as current _CurrentLens
                savedZpos[savedZindex] = curZPos - ((_CurrentLens < 0) ? 0 : focusData[_CurrentLens, parzindex]);
            }

            return true;
        }

        /// <summary>
        /// Same result as GetPosition but from the cached curZPos only. It never touches the drive
        /// and always returns true.
        /// </summary>
        private bool GetPositionMem(out float zPos, bool adjParZ)
        {
            zPos = curZPos;

            // adjusted to parfocal position
            int parzindex = bLensMagnifier ? 6 : 5;

            if (adjParZ == true)
            {
                zPos = zPos - ((_CurrentLens < 0) ? 0 : focusData[_CurrentLens, parzindex]);
            }

            return true;
        }

        /// <summary>
        /// Copies column 8 of the first seven focusData rows, so the table must hold at least seven
        /// objectives.
        /// </summary>
        private bool GetDepthOfField(out float[] zDoF)
        {
            // 8 DOF contain the value of {100x lens, , ..., 2x lens,
            // eyepiece lens [2], PresetX lens[3], PresetY lens[4], ZeroGlass lens[5]
            //
            zDoF = new float[7]; // Objective[7] is Ti AF lens

            for (int i = 0; i < 7; i++)
            {
                zDoF[i] = focusData[i, 8];
            }
            return true;
        }

        /// <summary>
        /// The caller relies on this fixed order of indices 0 to 9.
        /// </summary>
        private bool GetAFParameters(out float[] afParam)
        {
            // 0 - afThreshold
            // 1 - afStartZC
            // 2 - afStartZF
            // 3 - afStepZC
            // 4 - afStepZF
            // 5 - afdofCorse
            // 6 - afdofFine
            // 7 - afDelay
            // 8 - afAbort
            // 9 - afAcceptMin not usedat this moment yet.
            //
            afParam = new float[10];
            afParam[0] = afThreshold;
            afParam[1] = afStartZC;
            afParam[2] = afStartZF;
            afParam[3] = afStepZC;
            afParam[4] = afStepZF;
            afParam[5] = afDofCoarse;
            afParam[6] = afDofFine;
            afParam[7] = afDelay;
            afParam[8] = afAbort;
            afParam[9] = afAcceptMin;

            return true;
        }

        /// <summary>
        /// Without a drive it returns false with a default status. Otherwise two readings 10 ms
        /// apart decide whether the drive is at rest and whether it is at a limit.
        /// </summary>
        private bool GetStatus(out CommonTypesParms.stagefocusStatus fStatus)
        {
            // for Cancel/Busy determination
            fStatus = new CommonTypesParms.stagefocusStatus();

            if (TiFocusIsMounted == false)
            {
                return false;
            }

            int curPosition = TiFocusStepPosition;

            Thread.Sleep(10); // wait 10 ms;

            int curPosition2 = TiFocusStepPosition;

            // The drive counts as on target when two readings 10 ms apart differ by less than one
            // resolution unit. The position in microns is compared with the limits.
            fStatus.targetZ = Math.Abs(curPosition2 - curPosition) < TiFocusStepResolution;
            // Limit flags compare microns with the configured limits. For example, 240000 steps ×
            // 0.025 = 6000 µm.
            fStatus.botlimitZ = (curPosition2 * MicronsPerStep <= minimumZ);
            fStatus.toplimitZ = (curPosition2 * MicronsPerStep >= maximumZ);

            return true;
        }

        /// <summary>
        /// Reports the cached position as the result and leaves the state Ready. It indexes
        /// focusData with _CurrentLens, so a lens must be selected.
        /// </summary>
        private bool MovefocusAFstart(out float zpos)
        {
            // move with AF approaching Z speed.
            zpos = curZPos;
            float zsoft = this.Zero2Stage;
            float zstart = this.focusData[_CurrentLens, 1];
            float zdelta = this.focusData[_CurrentLens, 0];

            zpos = curZPos;

            CurrentState = hardwareState.Ready;

            return true;
        }

        /// <summary>
        /// Moves by a multiple of the current lens's depth of field. Without a drive or with PFS
        /// active it returns success at the cached position. The non-waiting path and moves under
        /// 50 µm use the threaded absolute move; longer ones block in Movefocus.
        /// </summary>
        private bool MovefocusDoF(float dof, out float zpos, bool bNoWait)
        {
            // adv AF isn't supported by Ti

            if ((TiFocusIsMounted == false) ||
                (_TiPFSActive == true))
            {
                zpos = curZPos;
                return true;
            }

            bool bSuccess = true;
            float curz = curZPos;

            // For example, dof 2 with a column-8 value of 1.5 gives 3 µm, then -3 after the sign
            // flip below.
            float zdelta = dof * focusData[_CurrentLens, 8];

            zdelta *= -1; //up and down is different Z direction

            if (bNoWait == true)
            {
                bSuccess = MovefocusSFF(stageMoveType.Move, (curZPos + zdelta), false);
            }
            else
            {
                //move synchronized
                float zdiff = Math.Abs(zdelta);
                if (zdiff < 50) // micro
                {
                    bSuccess = MovefocusSFF(stageMoveType.Move, (curZPos + zdelta), false);
                    zdiff = Math.Abs(curZPos - curz);

                    // MovefocusSFF has already set curZPos to the target, so zdiff is the
                    // commanded distance. For example, 3 µm waits 106 ms for the drive to settle.
                    Thread.Sleep(100 + (int)(zdiff * 2));

                }
                else
                {
                    savinterval = queryInterval;

                    // A shorter interval makes the query thread check more often during the long
                    // blocking move. The previous value is restored right after.
                    queryInterval = 20;
                    zMaxDiff = zdiff / 100;
                    float step = MicronsPerStep;
                    if (zMaxDiff < step)
                    {
                        zMaxDiff = step;
                    }
                    
                    bSuccess = Movefocus(stageMoveType.ZMove, (curZPos + zdelta), false);

                    queryInterval = savinterval;
                }
            }
            zpos = curZPos;

            return bSuccess;
        }

        /// <summary>
        /// Speed-controlled travel. It returns false without a drive or with PFS active. Otherwise
        /// it switches to the Modes profile, clamps the target, caches it in curZPos and the saved
        /// slot, and hands the motion to the stepping thread, returning Ready at once.
        /// </summary>
        private bool MovefocusEx(float z, bool bZSpeed, bool adjParZ)
        {
            if ((TiFocusIsMounted == false) ||
                (_TiPFSActive == true))
            {
                return false;
            }

            tperf.Start();

            movedDeltaZ = 0;

            if ((TiFocusDialSensChanged == true) ||
                (_CurrentMoveType != stageMoveType.Modes))
            {
                SetMoveProfile(stageMoveType.Modes);
            }

            float zsav;
            float zPos = VerifyZTarget(z, out zsav, adjParZ);

            // curZPos holds the target from here, before the drive moves, until position events
            // overwrite it.
            curZPos = zPos;

            if ((savedZindex >= 0) && (savedZindex < 5) && (savedZindex != -1))
            {
                //save either original Z or Z with offset
                savedZpos[savedZindex] = zsav;
            }

            ThreadedFocusMoveEx(curZPos, bZSpeed);

            CurrentState = hardwareState.Ready;
            return true;

        }

        /// <summary>
        /// Configures the stepping thread: direction, distance per move, stop tolerance, a move
        /// count limited by the travel limit, and an optional speed change. It starts
        /// FocusMoveExThr only when no focus thread is running; otherwise the running one picks up
        /// the new values.
        /// </summary>
        public void ThreadedFocusMoveEx(float z, bool ChangeSpeed)
        {
            if ((TiFocusIsMounted == false) ||
                (_TiPFSActive == true))
            {
                return;
            }

            // configure the movement routins from parameters
            bool moveup = (z < 5000);
            thrMicronPerMove = ZSpeed * (moveup ? 1 : -1); // 25 steps in a second = 100 microns
            if (thrMicronPerMove > 100) // measurement wasn't precised
            {
                thrMicronPerMove = 100;
            }
            if (thrMicronPerMove < -100)
            {
                thrMicronPerMove = -100;
            }
            // Stop tolerance is one eighth of a move. For example, ZSpeed 40 gives 40 µm per move
            // and 5 µm tolerance.
            thrMicronDiff = Math.Abs(thrMicronPerMove / 8);
            // Distance left to the limit in the direction of travel, in steps. Example: maximumZ
            // 10000 um (400000 steps) and raw 100000 give maxdiff 300000.
            int maxdiff = (int)((moveup ? maximumZ : minimumZ) / MicronsPerStep) - (int)TiFocusMipPosition.RawValue;
            // Number of fixed-size moves the thread may make before it stops. Example: 300000 steps
            // * 0.025 um / 100 um per move gives 75 moves. A negative maxdiff on the way down
            // divided by a negative step still gives a positive count.
            thrMaxNumberOfMoves = (int)(maxdiff * MicronsPerStep / thrMicronPerMove);
            thrChangeSpeed = ChangeSpeed;
            if (ChangeSpeed == true)
            {
                // Converted only when a speed change is asked for. The thread applies it before
                // its next move.
                thrSpeed = MicronPerSecondToSpeed(ZSpeed);
            }

            if (TiFocusThread == null)
            {
                this.thrKeepMoving = true;
                TiFocusThread = new Thread(FocusMoveExThr);
                TiFocusThread.Start();
            }

        }

        /// <summary>
        /// Steps the drive in fixed moves of thrMicronPerMove from its current raw position. Each
        /// move waits first for a position event, then until the drive is within thrMicronDiff of
        /// the move target or the moveTime budget runs out. It ends when StopNow clears
        /// thrKeepMoving or the move count is reached.
        /// </summary>
        public void FocusMoveExThr()
        {
            int i = 0;

            EnumSpeed currSpeed = this.TiFocusSpeed;
            int curpos = (int)(TiFocusMipPosition.RawValue);
            int targetpos = curpos;
            float targetmicpos = targetpos * MicronsPerStep;

            string msg;

            while (this.thrKeepMoving && (this.thrMaxNumberOfMoves > i))
            {
                // A pending speed is applied once and the request cleared, so it is not reapplied
                // on every pass.
                if (this.thrChangeSpeed && (currSpeed != this.thrSpeed))
                {
                    currSpeed = thrSpeed;
                    this.TiFocusSpeed = currSpeed;
                    this.thrChangeSpeed = false;
                }

                // enter a new position
                targetpos = curpos + Convert.ToInt32(thrMicronPerMove / MicronsPerStep);
                // Each target is relative to the position read after the previous move. For
                // example, 40 µm / 0.025 is 1600 steps added to the raw position.
                targetmicpos = targetpos * MicronsPerStep;
                msg = string.Format("Loop[{0}], to={1}, s={2}, d={3}", i, targetmicpos, thrMicronPerMove, thrMicronDiff);
                // Cleared just before the command so that the wait below reacts only to an event
                // caused by this move.
                TiFocusPosChanged = false;
                ((INikonTi)NikonTi.Ti).ZDrive.MoveAbsolute(targetpos);
                Thread.Sleep(40); // wait at least 20 ms

                // First wait until TI accept the command
                while (TiFocusPosChanged == false)
                {
                    Thread.Sleep(10); // wait 10 ms
                }

                // second wait until move done
                // service only works after move done.
                int j = 0;
                // For example, moveTime 400 allows at most 20 polls of 20 ms before the next move.
                int max = moveTime / 20;
                while (this.thrKeepMoving && (max > j++) &&
                    (Math.Abs(targetmicpos - curZPos) > this.thrMicronDiff))
                {
                    Thread.Sleep(20); // move delays
                    msg = string.Format("cur={0}, to={1}, d={2}", curZPos, targetmicpos, thrMicronDiff);
                }

                msg = string.Format("cur={0}, to={1}, d={2}", curZPos, targetmicpos, thrMicronDiff);

                // Rereading the drive makes the next step start from where it actually stopped,
                // not from the planned target.
                curpos = (int)(TiFocusMipPosition.RawValue);

                i++; // attempted this move once
            }

            // let the thread exists.
            TiFocusThread = null;
        }

        /// <summary>
        /// Stores a micron target and the relative flag, then starts MoveFocusThr. No thread is
        /// started while TiFocusThread is set by either this method or ThreadedFocusMoveEx.
        /// </summary>
        public void ThreadedFocusMove(float z, bool relMove)
        {
            if ((TiFocusIsMounted == false) ||
                (_TiPFSActive == true))
            {
                return;
            }
            // could be both absolute or relative:
            // check value to identify this
            //

            this.thrGotoZmicron = z;
            this.thrMoveRel = relMove;

            if (TiFocusThread == null)
            {
                TiFocusThread = new Thread(MoveFocusThr);
                TiFocusThread.Start();
            }
        }

        /// <summary>
        /// Issues one drive command, absolute or relative, for the stored target rounded to steps,
        /// then frees TiFocusThread. For example, 2000 µm becomes 80000 steps at 0.025 µm per step.
        /// </summary>
        public void MoveFocusThr()
        {
            int steptarget = Convert.ToInt32(this.thrGotoZmicron / MicronsPerStep);

            if (thrMoveRel == true)
            {
                TiMoveRelative(steptarget);
            }
            else
            {
                TiMoveAbsolute(steptarget);
            }

            // let the thread exists.
            TiFocusThread = null;
        }

        /// <summary>
        /// Clamps a target and returns it in microns. With no lens the global limits apply and zsav
        /// equals the result. With a lens, adjParZ first adds the parfocal offset, the result is
        /// clamped to columns 2 and 3, and zsav is the clamped value minus the offset. For example,
        /// z 100 with offset 2500 and range 2000..8000 returns 2600 and zsav 100.
        /// </summary>
        private float VerifyZTarget(float z, out float zsav, bool adjParZ)
        {
            // Verify movement to make sure it doesn't go wrong way.

            float zTarget = z;
            string s, ss;
            int parzindex = bLensMagnifier ? 6 : 5;

            if (_CurrentLens < 0)
            {
                if (zTarget > maximumZ)
                {
                    s = firmwareComm.log.GetLogMessage(msgID.Focus_OutOfRangeZtarget);
                    ss = string.Format(s, zTarget, maximumZ);
                    firmwareComm.log.WriteToLog(ss);
                    zTarget = maximumZ;
                }
                else if (zTarget < minimumZ)
                {
                    s = firmwareComm.log.GetLogMessage(msgID.Focus_OutOfRangeZtargetMin);
                    ss = string.Format(s, zTarget, minimumZ);
                    firmwareComm.log.WriteToLog(ss);
                    zTarget = minimumZ;
                }
                zsav = zTarget;
            }
            else
            {
                if (adjParZ == true)
                {
                    zTarget += focusData[_CurrentLens, parzindex];
                }

                if (zTarget < focusData[_CurrentLens, 2]) // minimum
                {
                    s = firmwareComm.log.GetLogMessage(msgID.Focus_OutOfRangeZtargetMin);
                    ss = string.Format(s, zTarget, focusData[_CurrentLens, 2]);
                    firmwareComm.log.WriteToLog(ss);
                    zTarget = focusData[_CurrentLens, 2];
                }
                else if (zTarget > focusData[_CurrentLens, 3]) // maximum
                {
                    // Clamping at the maximum is not logged, unlike clamping at the minimum.
                    zTarget = focusData[_CurrentLens, 3];
                }

                // save the original Z - these limits are for save only.
                zsav = zTarget - ((_CurrentLens < 0) ? 0 : focusData[_CurrentLens, parzindex]);
            }

            return zTarget;
        }

        // this function is always for magnication change.
        public bool ChangefocusLensMagnifier(bool bMagnifier)
        {
            // Relative move by the difference between the parfocal offsets with and without the
            // magnifier. For example, column 5 = 2500 and column 6 = 2560 move +60 µm when the
            // magnifier is switched on. A zero difference or no change restores the saved state
            // through endOfThread. A current lens is required.
            bool bSuccess = true;
            float zTarget = 0;

            // Acts only when the magnifier state changes. The move is the difference between the
            // parfocal offsets with (column 6) and without (column 5) the magnifier.
            if (bMagnifier != bLensMagnifier)
            {
                // change the magnification, there is a move profie change. 

                if (bMagnifier)
                {
                    zTarget = focusData[_CurrentLens, 6] - focusData[_CurrentLens, 5];
                }
                else
                {
                    zTarget = focusData[_CurrentLens, 5] - focusData[_CurrentLens, 6];
                }
                if (zTarget == 0)
                {
                    endOfThread(_savedState);
                }
                else
                {
                    bSuccess = MovefocusRel(stageMoveType.ZMove, zTarget, false);
                }
                // The flag follows the request even if the relative move failed, so later parfocal
                // lookups use the new column.
                bLensMagnifier = bMagnifier;
            }
            else
            {
                endOfThread(_savedState);
            }
            return bSuccess;
        }

        /// <summary>
        /// Relative move by the parfocal difference between two objectives in the current magnifier
        /// column. For example, 2500 to 2700 moves +200 µm. Same lens or a missing objective only
        /// restores the saved state. _CurrentLens becomes newobj afterwards, even when the move
        /// fails.
        /// </summary>
        public bool MovefocusParZ(int curobj, int newobj)
        {
            bool bSuccess = true;
            float zTarget = 0;

            if ((newobj == _CurrentLens) || (curobj < 0) || (newobj < 0))
            {
                endOfThread(_savedState);
                return true;
            }

            // usually the mag doesn't changed.

            if (bLensMagnifier)
            {
                zTarget = focusData[newobj, 6] - focusData[curobj, 6];
            }
            else
            {
                zTarget = focusData[newobj, 5] - focusData[curobj, 5];
            }

            if (zTarget == 0)
            {
                endOfThread(_savedState);
            }
            else
            {
                bSuccess = MovefocusRel(stageMoveType.ZMove, zTarget, false);
            }
            _CurrentLens = newobj;
            return bSuccess;
        }

        /// <summary>
        /// Blocking absolute move. It returns false without a drive, with PFS active, when the
        /// drive refuses the target, or after a timeout or send error, and in that last case the
        /// state is Error. Only after success are curZPos and the saved slot updated.
        /// </summary>
        private bool Movefocus(stageMoveType typeMove, float z, bool adjParZ)
        {
            // this version will be only used immediately set up, ignore the delta.
            // this function will set move profiles since by default there is not move profile.
            // this function could be also used by AF moves as well.
            // there is no "fine" control in TI.

            if ((TiFocusIsMounted == false) ||
                (_TiPFSActive == true))
            {
                return false;
            }

            // The profile is reapplied when the dial moved, the move type differs, or the
            // objective changed since the last profile.
            if ((TiFocusDialSensChanged == true) ||
                (typeMove != _CurrentMoveType) ||
                (curmoveLens != _CurrentLens))
            {
                SetMoveProfile(typeMove);
            }

            float zsav;
            float zPos = VerifyZTarget(z, out zsav, adjParZ);
            zMicronTarget = zPos;
            // Tolerance is 2% of the distance, for example 20 µm when moving from 1000 to 2000.
            zMaxDiff = Math.Abs((zMicronTarget - curZPos) / 50);

            int val = Convert.ToInt32(zPos / MicronsPerStep);

            // A Z-escape, an out-of-range target or a drive exception lands here; the saved state
            // is restored instead of staying in Executing.
            if (TiMoveAbsolute(val) == false)
            {
                _currentState = _savedState;
                return false;
            }
            // The query thread only watches for completion; the drive was already commanded above.
            SendCommandToFirmware("", "", "", moveTime);
            if (Instrument.commandThread != null)
            {
                // Polls at queryDelay until the query thread has finished, so this method blocks
                // the caller for the whole move.
                while (Instrument.commandThread.ThreadState != System.Threading.ThreadState.Stopped)
                {
                    Thread.Sleep(queryDelay);
                }
            }

            if (Instrument.timeoutFlag || Instrument.commandSendError)
            {
                _currentState = hardwareState.Error;
                return false;
            }
            else
            {
                _currentState = hardwareState.Ready;
            }

            curZPos = zPos;

            if ((savedZindex >= 0) && (savedZindex < 5) && (savedZindex != -1))
            {
                //save either original Z or Z with offset
                savedZpos[savedZindex] = zsav;
            }


            return true;
        }

        /// <summary>
        /// Same checks, profile handling and clamping as Movefocus, but the motion runs on the
        /// focus thread. The state is Ready immediately, and curZPos and the saved slot take the
        /// target before the drive gets there.
        /// </summary>
        private bool MovefocusSFF(stageMoveType typeMove, float z, bool adjParZ)
        {
            // this version will be only used for set ParZ
            // now set Z execute directly without responding.
            if ((TiFocusIsMounted == false) ||
                (_TiPFSActive == true))
            {
                return false;
            }
            if ((TiFocusDialSensChanged == true) ||
                (typeMove != _CurrentMoveType) ||
                (curmoveLens != _CurrentLens))
            {
                SetMoveProfile(typeMove);
            }

            float zsav;
            float zPos = VerifyZTarget(z, out zsav, adjParZ);
            int val = Convert.ToInt32(zPos / MicronsPerStep);

            // move wths safe speed
            ThreadedFocusMove(zPos, false);

            _currentState = hardwareState.Ready; // let as remains interactive

            curZPos = zPos;

            if ((savedZindex >= 0) && (savedZindex < 5) && (savedZindex != -1))
            {
                //save either original Z or Z with offset
                savedZpos[savedZindex] = zsav;
            }

            return true;

        }

        /// <summary>
        /// Relative move in microns rounded to steps, for example 60 µm to 2400 steps. There is no
        /// clamping and no curZPos or saved-slot update; the position event keeps curZPos current.
        /// The state is set Ready before the command.
        /// </summary>
        private bool MovefocusRel(stageMoveType moveType, float z, bool adjParZ)
        {
            if ((TiFocusIsMounted == false) ||
               (_TiPFSActive == true))
            {
                return false;
            }
            // this version will be only used for set ParZ
            int steptarget = Convert.ToInt32(z / MicronsPerStep);

            _currentState = hardwareState.Ready; // let as remains interactive

            return TiMoveRelative(steptarget);
        }

        private void MovefocusFromSwitch()
        {
            CommonTypesParms.stagefocusStatus fstatus;
            GetStatus(out fstatus);
        }

        /// <summary>
        /// Relative move whose distance comes from column 4 of the two objectives, the larger one,
        /// or SafePositionZ without objectives. A positive mult subtracts movedDeltaZ; otherwise
        /// the distance is scaled by mult. The drive moves by the negated distance. With mult -1
        /// and a FocusParZ record pending, it then moves absolutely to that Z plus the parfocal
        /// difference.
        /// </summary>
        private bool MovefocusDelta(int curobj, int newobj, int mult)
        {
            // all delta moving are relative, no need to set move profile.
            if ((TiFocusIsMounted == false) ||
                (_TiPFSActive == true))
            {
                return false;
            }

            bool bSuccess = false;
            MovefocusFromSwitch();

            // relative move so the lastknownobject will 
            // always be the same as curobj
            string s = "FocusNikonTi: delta move ({0}, {1}, {2}), current Z = {3}";
            string logmsg = string.Format(s, curobj, newobj, mult, curZPos);
            firmwareComm.log.WriteToLog(logmsg);

            float zTarget = 0;
            float addDelta = 0;
            if ((curobj < 0) || (newobj < 0))
            {
                zTarget = this.SafePositionZ;
            }
            else
            {
                // default move has been performed.
                zTarget = (focusData[newobj, 4] > focusData[curobj, 4]) ?
                    focusData[newobj, 4] : focusData[curobj, 4];
            }
            // For example, column-4 values 500 and 800 with movedDeltaZ 0 give 800. mult 1 moves
            // -800 µm and sets movedDeltaZ to 800; mult -1 gives -800 and moves +800 µm.
            if (mult > 0)
            {
                zTarget -= movedDeltaZ;
            }
            else
            {
                zTarget *= mult;
            }

            // hide the same microns, must also consider sequential _move.
            if (zTarget == 0)
            {
                if ((mult == -1) && (lastknownObj >= 0))
                {
                    if (bLensMagnifier)
                    {
                        addDelta = focusData[newobj, 6] - focusData[lastknownObj, 6];
                    }
                    else
                    {
                        addDelta = focusData[newobj, 5] - focusData[lastknownObj, 5];
                    }
                    // last LastknownObject and the new objclte are performed at next command cycle.
                    lastknownObj = -1;

                    s = string.Format("Focus: delta move to {0}.", (lastknownZ + addDelta));
                    firmwareComm.log.WriteToLog(s);
                    return Movefocus(stageMoveType.ZMove, (lastknownZ + addDelta), false);
                }
                
                _currentState = _savedState;
                return true;
            }
            
            stageMoveType moveType = (mult == 1) ? stageMoveType.Move : stageMoveType.ZMove;
            bSuccess = MovefocusRel(moveType, -1 * zTarget, true);
            if (bSuccess)
            {
                // Only successful moves count toward the total that a later positive-multiplier
                // move subtracts.
                movedDeltaZ = movedDeltaZ + zTarget;
            }

            if ((mult == -1) && (lastknownObj >= 0))
            {
                if (bLensMagnifier)
                {
                    addDelta = focusData[newobj, 6] - focusData[lastknownObj, 6];
                }
                else
                {
                    addDelta = focusData[newobj, 5] - focusData[lastknownObj, 5];
                }

                // last LastknownObject and the new objclte are performed at next command cycle.
                lastknownObj = -1;

                s = string.Format("Focus: delta move to {0}..", (lastknownZ + addDelta));
                firmwareComm.log.WriteToLog(s);

                bSuccess = Movefocus(stageMoveType.ZMove, (lastknownZ + addDelta), false);
            }
            return bSuccess;
        }

        /// <summary>
        /// Relative move of mult times column 7 of the objective. For example, 12 µm with mult -1
        /// moves -12 µm, which is -480 steps at 0.025. A missing objective returns false, and a
        /// zero column value only restores the saved state.
        /// </summary>
        private bool MovefocusParZUV(int curobj, int mult)
        {
            if (curobj < 0)
            {
                // for all zeros (no object condition), don't need to perform.
                return false;
            }
            // for none curZ to zero condition
            if (focusData[curobj, 7] == 0) // no need to refocus
            {
                _currentState = _savedState;
                return true;
            }

            // this move usually is small and here we use current move profile
            float zPos = mult * focusData[curobj, 7];
            return MovefocusRel(stageMoveType.ZMove, zPos, false);
        }

        /// <summary>
        /// Any value is stored. Only 0 to 4 make moves and GetPosition write a slot, and -1 turns
        /// that off.
        /// </summary>
        private bool FocusSetSavedIndex(int savindex)
        {
            savedZindex = savindex;
            return true;
        }

        private bool Homefocus()
        {
            if ((TiFocusIsMounted == false) ||
                (_TiPFSActive == true))
            {
                // Unlike the move methods, this returns true when the drive is absent or PFS is
                // active.
                return true;
            }

            firmwareComm.log.WriteToLog(msgID.Focus_Homing);

            firmwareComm.log.WriteToLog(msgID.Focus_HomingResult);

            _currentState = hardwareState.Ready;

            return true;
        }

        /// <summary>
        /// Maps microns per second to the drive's speed table by thresholds. For example, 12 falls
        /// in 10..15 and gives SlowMulti, and anything from 30 up gives Gross.
        /// </summary>
        private EnumSpeed MicronPerSecondToSpeed(float mspeed)
        {
            EnumSpeed tispeed = (EnumSpeed)(-1);

            if (mspeed < 0.1f)
            {
                tispeed = EnumSpeed.Table9_Speed_Z_Minute;
            }
            else if (mspeed < 1.0f)
            {
                tispeed = EnumSpeed.Table8_Speed_Z_ExtraSlow;
            }
            else if (mspeed < 5.0f)
            {
                tispeed = EnumSpeed.Table7_Speed_Z_Fine;
            }
            else if (mspeed < 10.0f)
            {
                tispeed = EnumSpeed.Table6_Speed_Z_SlowStandard;
            }
            else if (mspeed < 15.0f)
            {
                tispeed = EnumSpeed.Table5_Speed_Z_SlowMulti;
            }
            else if (mspeed < 20.0f)
            {
                tispeed = EnumSpeed.Table4_Speed_Z_Slow;
            }
            else if (mspeed < 25.0f)
            {
                tispeed = EnumSpeed.Table3_Speed_Z_Standard;
            }
            else if (mspeed < 30.0f)
            {
                tispeed = EnumSpeed.Table2_Speed_Z_Multi;
            }
            else
            {
                tispeed = EnumSpeed.Table1_Speed_Z_Gross;
            }

            return tispeed;
        }

        /// <summary>
        /// Configuration codes 1 to 9 map to the matching table speed. Any other code gives
        /// SlowMulti.
        /// </summary>
        private EnumSpeed IntToSpeed(int ispeed)
        {
            EnumSpeed tispeed = (EnumSpeed)(-1);

            switch (ispeed)
            {
                case 1:
                    tispeed = EnumSpeed.Table1_Speed_Z_Gross;
                    break;
                case 2:
                    tispeed = EnumSpeed.Table2_Speed_Z_Multi;
                    break;
                case 3:
                    tispeed = EnumSpeed.Table3_Speed_Z_Standard;
                    break;
                case 4:
                    tispeed = EnumSpeed.Table4_Speed_Z_Slow;
                    break;
                case 5:
                    tispeed = EnumSpeed.Table5_Speed_Z_SlowMulti;
                    break;
                case 6:
                    tispeed = EnumSpeed.Table6_Speed_Z_SlowStandard;
                    break;
                case 7:
                    tispeed = EnumSpeed.Table7_Speed_Z_Fine;
                    break;
                case 8:
                    tispeed = EnumSpeed.Table8_Speed_Z_ExtraSlow;
                    break;
                case 9:
                    tispeed = EnumSpeed.Table9_Speed_Z_Minute;
                    break;
                default:
                    tispeed = EnumSpeed.Table5_Speed_Z_SlowMulti;
                    break;

            }
            return tispeed;
        }

        /// <summary>
        /// Codes 1 to 9 map to the matching tolerance. Any other code gives Dull.
        /// </summary>
        private EnumTolerance IntToTolerance(int itol)
        {
            EnumTolerance titol = (EnumTolerance)(-1);

            switch (itol)
            {
                case 1:
                    titol = EnumTolerance.Table1_Tolerance_Z_Delta_Sharp;
                    break;
                case 2:
                    titol = EnumTolerance.Table2_Tolerance_Z_Delta_Recheck;
                    break;
                case 3:
                    titol = EnumTolerance.Table3_Tolerance_Z_Delta_High;
                    break;
                case 4:
                    titol = EnumTolerance.Table4_Tolerance_Z_Delta_Standard;
                    break;
                case 5:
                    titol = EnumTolerance.Table5_Tolerance_Z_Delta_Dull;
                    break;
                case 6:
                    titol = EnumTolerance.Table6_Tolerance_Z_Delta_Sloppy;
                    break;
                case 7:
                    titol = EnumTolerance.Table7_Tolerance_Z_Delta_VeryLow;
                    break;
                case 8:
                    titol = EnumTolerance.Table8_Tolerance_Z_Delta_Low;
                    break;
                case 9:
                    titol = EnumTolerance.Table9_Tolerance_Z_Delta_Minimal;
                    break;
                default:
                    titol = EnumTolerance.Table5_Tolerance_Z_Delta_Dull;
                    break;
            }
            return titol;
        }
        /// <summary>
        /// Runs on the drive's event thread. The flag is set first so that the stepping loop
        /// waiting for command acceptance wakes.
        /// </summary>
        private void TiFocusMipPosition_OnValueChanged()
        {
            TiFocusPosChanged = true;

            // should update curZPos
            float zpos = TiFocusStepPosition * MicronsPerStep;
            // Readings of 0 or below are not taken as a position; GetPosition treats 0 the same
            // way.
            if (zpos > 0)
            {
                curZPos = zpos;
            }
            // normal query loop will get current position
            return;
        }

        private void TiFocusMipZEscape_OnValueChanged()
        {
            // Recomputed from the drive on every change, so the flag also clears when Z-escape
            // ends.
            TiFocusZEscaped = (EnumStatus)TiFocusMipZEscape.RawValue == EnumStatus.StateZEscapeYes;
            return;
        }

        private void TiFocusMipDialSens_OnValueChanged()
        {
            TiFocusDialSensChanged = true;
            return;
        }

        /// <summary>
        /// Absolute drive command in steps. It refuses during Z-escape and refuses targets outside
        /// the micron limits, for example 400000 steps = 10000 µm against maximumZ. Drive
        /// exceptions are logged and returned as false.
        /// </summary>
        private bool TiMoveAbsolute(int zTarget)
        {
            if (TiFocusZEscaped)
            {
                return false;
            }

            float newvalue = zTarget * MicronsPerStep;
            try
            {
                // The target in microns is checked against the limits in microns.
                if ((newvalue < minimumZ) || (newvalue > maximumZ))
                {
                    return false;
                }

                ((INikonTi)NikonTi.Ti).ZDrive.MoveAbsolute(zTarget);
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi Focus Move-Abs: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Relative drive command in steps with no range check. It refuses during Z-escape, and
        /// exceptions are logged and returned as false.
        /// </summary>
        private bool TiMoveRelative(int zRel)
        {
            if (TiFocusZEscaped)
            {
                return false;
            }

            float newvalue = zRel * MicronsPerStep;
            try
            {
                ((INikonTi)NikonTi.Ti).ZDrive.MoveRelative(zRel);
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi Focus Move-Rel: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Drive exceptions are logged and returned as false rather than thrown.
        /// </summary>
        private bool TiRefocus()
        {
            try
            {
                ((INikonTi)NikonTi.Ti).ZDrive.Refocus();
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi Focus Refocus: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// As with TiRefocus, a failure is logged and reported as false.
        /// </summary>
        private bool TiZEscape()
        {
            try
            {
                ((INikonTi)NikonTi.Ti).ZDrive.ZEscape();
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi Focus ZEscape: " + e.Message);
                return false;
            }
            return true;
        }

        #region Ti Focus hardware properties
        /// <summary>
        /// False when there is no Ti object or the mounted state cannot be read. Every move and
        /// read method checks this first.
        /// </summary>
        public bool TiFocusIsMounted
        {
            get
            {
                if (NikonTi.Ti == null)
                {
                    return false;
                }

                try
                {
                    MipParameter bMounted = (MipParameter)((INikonTi)NikonTi.Ti).ZDrive.IsMounted;
                    return ((EnumStatus)bMounted.RawValue == EnumStatus.StateMountedYes);
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi Focus IsMounted: " + e.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Raw steps from the cached parameter. If the read throws, it falls back to the cached
        /// micron position in steps, for example 1000 µm to 40000.
        /// </summary>
        public int TiFocusStepPosition
        {
            get
            {
                try
                {
                    return (int)TiFocusMipPosition.RawValue;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi Focus Position: " + e.Message);
                }
                return Convert.ToInt32(curZPos / MicronsPerStep);
            }
        }

        /// <summary>
        /// Same fallback as TiFocusStepPosition, but the parameter is fetched again from the ZDrive
        /// on each read.
        /// </summary>
        public int TiFocusStepValue
        {
            get
            {
                try
                {
                    MipParameter zValue = (MipParameter)((INikonTi)NikonTi.Ti).ZDrive.Value;
                    return (int)zValue.RawValue;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi Focus Value: " + e.Message);
                }
                return Convert.ToInt32(curZPos / MicronsPerStep);
            }
        }

        /// <summary>
        /// The setter logs drive errors and does not throw; the getter has no such handling.
        /// </summary>
        public EnumSpeed TiFocusSpeed
        {
            get { return ((INikonTi)NikonTi.Ti).ZDrive._Speed; }
            set
            {
                try
                {
                    ((INikonTi)NikonTi.Ti).ZDrive._Speed = value;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi Focus Speed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Falls back to 25 when the drive cannot be read. MicronsPerStep is derived from it.
        /// </summary>
        public int TiFocusStepResolution
        {
            get
            {
                try
                {
                    MipParameter zValue = (MipParameter)((INikonTi)NikonTi.Ti).ZDrive.Resolution;
                    return (int)zValue.RawValue;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi Focus Resolution: " + e.Message);
                }
                return 25;
            }
        }

        public EnumTolerance TiFocusTolerance
        {
            get { return ((INikonTi)NikonTi.Ti).ZDrive._Tolerance; }
            set
            {
                try
                {
                    ((INikonTi)NikonTi.Ti).ZDrive._Tolerance = value;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi Focus Tolreance: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Raw step values from the drive, with fixed fallbacks when the read fails.
        /// </summary>
        public int TiFocusUpperLimit
        {
            get
            {
                try
                {
                    MipParameter zValue = (MipParameter)((INikonTi)NikonTi.Ti).ZDrive.UpperLimit;
                    return (int)zValue.RawValue;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi Focus UpperLimit: " + e.Message);
                }
                return 400000;
            }
        }

        public int TiFocusLowerLimit
        {
            get
            {
                try
                {
                    MipParameter zValue = (MipParameter)((INikonTi)NikonTi.Ti).ZDrive.LowerLimit;
                    return (int)zValue.RawValue;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi Focus LowerLimit: " + e.Message);
                }
                return 10;
            }
        }

        public EnumDialSensitivity TiFocusDialSensitivity
        {
            get
            {
                try
                {
                    MipParameter zValue = (MipParameter)((INikonTi)NikonTi.Ti).ZDrive.DialSensitivity;
                    return (EnumDialSensitivity)zValue.RawValue;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi Focus LowerLimit: " + e.Message);
                }
                return EnumDialSensitivity.Coarse;
            }
        }

        /// <summary>
        /// Asks the drive directly, while TiFocusZEscaped is the copy kept by the change event.
        /// </summary>
        public bool TiFocusIsZEscape
        {
            get {
                if (NikonTi.Ti == null)
                {
                    return false;
                }

                try
                {
                    MipParameter bZEscape = (MipParameter)((INikonTi)NikonTi.Ti).ZDrive.IsZEscape;
                    return ((EnumStatus)bZEscape.RawValue == EnumStatus.StateZEscapeYes);
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi Focus IsZEscape: " + e.Message);
                }
                return false;
            }
        }
        #endregion

    }
}
