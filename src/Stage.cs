/*
 * Drives a two-axis XY stepper stage over a shared firmware link, working in microns and
 * converting to motor steps through MicronsPerStep. Initialize loads command strings, delays,
 * per-lens motion profiles and parcentric offsets from XML, then sends the init and axis
 * configuration commands. Execute dispatches Set, SetDirect and Get requests to private helpers
 * for blocking moves, fast jogs, homing, IR shot capture, UV laser cutting and position or status
 * queries. Shared fields curXPos/curYPos track the last known position, curParams caches parameter
 * values already on the card, and region and safe-zone bounds clamp moves. Blocking moves start a
 * polling thread and wait for it to stop; cut and capture loops send targets without status
 * queries and pace themselves with computed move times.
 */
using System;
using System.Collections;
using System.Resources;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Threading;

using CommonTypesParms;
using HardwareBase;
using FileManager;
using JH.CommBase;


namespace Hardware
{
    public class Stage : StepperCard
    {
        /// <summary>
        /// Microns -> base unit of measurement of all commands and responses.
        /// </summary>

        instrumentDelegate commandEndMethodEOT;

        /// <summary>
        /// Fixed-size buffers filled by Initialize from the HardwareOperations XML; each size is
        /// the most strings that group can hold, and a group with more entries would throw
        /// IndexOutOfRangeException while loading.
        /// </summary>
        public string[] initializeCommands = new string[4];
        public string[] getPositionCommands = new string[2];
        public string[] getStatusCommands = new string[2];

        public string [] stopCommands = new string[2];
        /// <summary>
        /// HomeStage runs these in order and stops at the first null slot, so unused slots end the
        /// homing sequence.
        /// </summary>
        public string[] homeCommands = new string[45];
        public string[] moveCommands = new string[4];
        public string[] shutdownCommands = new string[6];
        /// <summary>
        /// Indices into moveCommands: the first two are the X and Y target prefixes a step count is
        /// appended to, the third is the start command carrying a status-query suffix that
        /// CheckQueryStatusCommand splits off, and the fourth starts motion without any query and
        /// is used by the fast paths.
        /// </summary>
        public enum moveCommandIndex
        {
            MoveXPos = 0,
            MoveYPos = 1,
            APGGWithQuery = 2,
            APGGWoutQuery = 3
        }

        /// <summary>
        /// Index of the last home command that carries a query suffix; HomeStage hands the caller's
        /// end delegate back only at that step so the caller is notified once, at the end of
        /// homing. Initialize overwrites it with the last matching index found.
        /// </summary>
        private int lastHomeAPGG = 41;

        /// <summary>
        /// Prefixes for axis parameter commands, X axis at 0..11 and Y axis at 13..24 (offset 13);
        /// the value is appended to the prefix. axisConfigurations below uses the same layout for
        /// the values read from the stage XML.
        /// </summary>
        public string[] axisConfigurationCommands = new string[40];
        public int[] axisConfigurations = new int[40];

        public int moveTime = 45000;     // millisecond time of full span stage move
        public int expectedBitFlag = 0;

        string cutString1;
        string cutString2;

        private int micronDiff = 3;  // number of microns that the stage needs to be within target after move
        private int Retries = 3;    // number of retries trying to get the stage position correct after a move

        /// <summary>
        /// sleeptime is the poll interval while MoveStage waits for the command thread, queryDelay
        /// is the same for HomeStage, and cmdDelay is the pause after each sent command; Initialize
        /// replaces the last two from the firmware configuration file when it parses.
        /// </summary>
        private int sleeptime = 50;
        private int queryDelay = 50;
        private int cmdDelay = 50;

        /// <summary>
        /// Whole-stage travel limits in microns, replaced from the stage XML; moves clamp to these
        /// when curRegion is 0.
        /// </summary>
        private float minStageX = 0.0f;
        private float maxStageX = 160000.0f;

        private float minStageY = 0.0f;
        private float maxStageY = 120000.0f;

        /// <summary>
        /// Slide region number; when it is above 0, MoveStage and MoveStageAsync clamp targets to
        /// the safe region bounds instead of the whole stage.
        /// </summary>
        private int curRegion = 0;

        /// <summary>
        /// Region bounds and the safe bounds derived from them: each safe edge is the region edge
        /// pulled inward by SafeXYZone for the current lens and floored at 0. unknownSafeLen is the
        /// half-width of the box built around a point when the region size is not given.
        /// </summary>
        private float minRegionX = 0.0f;
        private float maxRegionX = 160000.0f;
        private float minRegionY = 0.0f;
        private float maxRegionY = 120000.0f;
        private float minRegSafeX = 1000.0f;
        private float maxRegSafeX = 160000.0f;
        private float minRegSafeY = 1000.0f;
        private float maxRegSafeY = 120000.0f;
        private float unknownSafeLen = 5000.0f;

        // parcentric data
        private float[,] ParXY = new float[7, 8]; // objectives and magnifier
        /// <summary>
        /// Motion profile table: per lens, per base move type (0..3 after GetBaseMoveType), the 12
        /// axis parameter values in axisConfigurationCommands order, read by config364CmdIndex for
        /// accel, velocity and divisor values.
        /// </summary>
        private int[,,] moveProf = new int[7, 4, 12];
        /// <summary>
        /// Lens whose profile was last sent to the card; a mismatch with _CurrentLens forces
        /// SetMoveProfile to resend even when the move type is unchanged.
        /// </summary>
        protected int curmoveLens = 0;

        /// <summary>
        /// Per-lens margin in microns that shrinks the region into its safe bounds.
        /// </summary>
        private float[] SafeXYZone = new float[7];

        /// <summary>
        /// Values last sent for each of the 12 parameters; -1 means unknown, so the next profile
        /// load sends every value. Homing resets it because the card may no longer hold these
        /// values.
        /// </summary>
        private int[] curParams = new int[12] { -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1 };

        /// <summary>
        /// Selects the parcentric columns: 2/3 of ParXY when set, 0/1 when clear, and 6/7 versus
        /// 4/5 for UV calibration.
        /// </summary>
        private bool bLensMagnifier = false;

        /// <summary>
        /// Card clock and divisors used by CalcSpeedMult and CalcAccelMult; stepResolution is an
        /// exponent, 2^stepResolution microsteps per full step, so the default 4 gives 16.
        /// </summary>
        private int clkFrequency = 14745600;
        private int stepResolution = 4;
        private int pulseDivisor = 2;
        private int rampDivisor = 6;
        private int Vmax = 500;
        private int Vmin = 1;
        private int Amax = 2047;
        private float speedToVmax = 0.0f;
        private float accelToAmax = 0.0f;

        /// <summary>
        /// Returned unchanged by Get FilterOffset; loaded from the stage XML.
        /// </summary>
        private float lensOffsetX = 1000.0f;
        private float lensOffsetY = 1000.0f;

        /// <summary>
        /// Load position used by StageMoveToLoadPosition; loaded from the stage XML.
        /// </summary>
        private float xload = 0.0f;
        private float yload = 0.0f;

        private float PixelMoveByKey = 50.0f;

        /// <summary>
        /// stopStageOps is checked before each point of a cut or capture; Execute clears it when
        /// one starts and StopNow or SetDirect StopDevice sets it. forcedStopCut is set only by
        /// StopNow and cleared only by ResetSpecialFlags, so after a stop every cut aborts at its
        /// first segment until the flag is reset.
        /// </summary>
        private bool stopStageOps = true;
        private bool forcedStopCut = false;

        // Points calc data
        private float curXPos = 0.0f;
        /// <summary>
        /// Together with curXPos, the last known or commanded stage position in microns without
        /// parcentric offset; moves, GetPosition and SetDirect GetPosition update it, and the
        /// timing maths in CalcAsyncMoveTime and SendMoveTargets measure distances from it.
        /// </summary>
        private float curYPos = 0.0f;
        /// <summary>
        /// Scratch values shared by CalcAsyncMoveTime and SendMoveTargets: per-axis distances,
        /// speeds, accelerations, times and step targets; they hold only the last segment's values.
        /// </summary>
        private float dX = 0.0f;
        private float dY = 0.0f;
        private float vX = 0.0f;
        private float vY = 0.0f;
        private float aX = 0.0f;
        private float aY = 0.0f;
        private float tX = 0.0f;
        private float tY = 0.0f;
        private int Xs = 0;
        private int Ys = 0;
        private int vXs = 0;
        private int vYs = 0;
        /// <summary>
        /// Travel speed in microns per second for cutting and capture pacing; SetDirect sets it, a
        /// positive CutPoints speed overrides it and CapturePoints replaces it with the profile's
        /// top speed.
        /// </summary>
        private float moveSpeed = 0.0f;
        /// <summary>
        /// CutPoints compares this with its own copy before each segment and fires a power callback
        /// when it differs, so a change made while a cut runs takes effect on the next segment.
        /// </summary>
        private int uvPowerRequired = 0;
        /// <summary>
        /// IR offsets are subtracted from each capture target so the IR beam, not the view centre,
        /// lands on the point; the UV offsets are kept as entered and their calibration is stored
        /// in ParXY.
        /// </summary>
        private float irOffsetX = 0.0f;
        private float irOffsetY = 0.0f;
        private float uvOffsetX = 0.0f;
        private float uvOffsetY = 0.0f;

        /// <summary>
        /// Stage position stored by SetDirect StageIROffSet mode 1 and consumed by mode 2 to take
        /// account of stage travel since the shot.
        /// </summary>
        private float irLastShotX = 0.0f;
        private float irLastShotY = 0.0f;
        private bool irFirePosSaved = false;

        private TestTimer tperf = new TestTimer();

        /// <summary>
        /// Cap position in lens coordinates; a negative X means no position is set and
        /// StageCapInView reports nothing. The radius is in microns.
        /// </summary>
        private float capPosX = -1.0f;
        private float capPosY = -1.0f;

        private float capDetectRadius = 3000.0f;

        /// <summary>
        /// Extra path length in microns that AddOverCutPoints retraces past the start of a closed
        /// cut outline.
        /// </summary>
        private float uvLaserOvercut = 0.0f;

        protected float _safePositionX = 20000; // microns
        protected float _safePositionY = 15000; // microns
        protected int _MicronPerRound = 2000; // nominal pitch of stage in microns 
        protected int _FullStepsPerRound = 200; // number of steps per full round for the stepper motors 
        /// <summary>
        /// Recomputed from MicronPerRound, FullStepsPerRound and stepResolution in
        /// GetConfigParameters, SendConfigurationParameters and SetMoveProfile; every
        /// micron-to-step conversion divides by it.
        /// </summary>
        protected float _MicronsPerStep = 1000;

        protected int _MaxPosition = 20000000; // maximum movement command for the stepper (microns)
        protected int _MinPosition = 1000; // minimum movement command for the stepper (microns)

        /// <summary>
        /// Row index into ParXY, moveProf and SafeXYZone; a negative value is treated as invalid,
        /// giving a zero safe margin and no profile change.
        /// </summary>
        protected int _CurrentLens = 0;
        protected stageMoveType _CurrentMoveType = stageMoveType.Speed;

        /// <summary>
        /// queryInterval is the wait between polls handed to each command thread; Execute and
        /// CapturePoints change it temporarily.
        /// </summary>
        public Stage()
        {
            queryInterval = 100;
            this.Type = hardwareType.Stage;
        }

        /// <summary>
        /// The only place forcedStopCut is cleared, so it must be called after StopNow before a new
        /// cut can run.
        /// </summary>
        public override void ResetSpecialFlags()
        {
            forcedStopCut = false;
        }


        /// <summary>
        /// Refuses in a critical state. Both stop flags are set before any command is sent, so cut
        /// and capture loops stop at their next point even while the stop commands are still going
        /// out; the state is then set to Idle through the field.
        /// </summary>
        public override bool StopNow()
        {
            if (_CriticalState != hardwareCriticalState.None)
                return false;

            stopStageOps = true;
            forcedStopCut = true;

            Thread.Sleep(cmdDelay);
            string reply = null, command;
            for(int i = 0; i < stopCommands.Length; i++)
            {
                command = stopCommands[i];
                this.firmwareComm.SendCommand(command, modeStepper, false, ref reply);
                Thread.Sleep(cmdDelay);
            }
            firmwareComm.log.WriteToLog(msgID.HardwareStageStopped);
            Thread.Sleep(cmdDelay);
           _currentState = hardwareState.Idle;
            return true;
        }

        /// <summary>
        /// End handler of the polling thread, also called directly by StageParcent and
        /// StageChangeLensMagnifier when no move is needed so the caller still gets its completion.
        /// Only one handler runs per call and it is cleared afterwards, which keeps a second
        /// notification from firing.
        /// </summary>
        public void endOfThread(hardwareState state)
        {
            this.CurrentState = state;
            // Call the instument class handler first.
            if (commandEndMethodEOT != null)
            {
                commandEndMethodEOT(state);
                commandEndMethodEOT = null;
            }
            // Call the status handler next.
            else if (statuscallbackMethod != null)
            {
                statuscallbackMethod(hardwareType.Stage, state);
                statuscallbackMethod = null;
            }
        }



        /// <summary>
        /// End condition for the polling thread: s is the bitmask from the query suffix, and a
        /// leading minus means wait for the bits to clear. For "12" polling ends once status &amp;
        /// 12 equals 12; for "-4" it ends once bit 4 is clear. Replies of five characters or fewer
        /// keep it polling, and in simulation it ends at once.
        /// </summary>
        public bool threadCondition(string s)
        {
            if (firmwareComm.simulate)
                return true;

            bool waitForClear = false;
            if (s[0] == '-')
                waitForClear = true;

            int testVal = Convert.ToInt32(s);
            testVal = Math.Abs(testVal);

            if (firmwareComm.commandReturnString.Length > 5)
            {
                int status, switches;
                GetReplyDigits(out status, out switches);
                // Outside homing, a limit switch ends polling at once (returns true) after logging
                // which side was hit; during homing limits are expected and this check is skipped.
                if (!stepperHoming && !GetStepperStatus(status, switches, out CurrentStepperStatus))
                {
                    string errS = firmwareComm.log.GetLogMessage(msgID.StepperStatusUnknown);
                    if (CurrentStepperStatus == stepperStatus.AtLeftLimit)
                        firmwareComm.log.WriteToLog(string.Format(errS, "XYStage", "left"));
                    else if (CurrentStepperStatus == stepperStatus.AtRightLimit)
                        firmwareComm.log.WriteToLog(string.Format(errS, "XYStage", "right"));

                    return true;
                }

                if (waitForClear == false)
                    return ((status & testVal) == testVal);
                else
                    return (!((status & testVal) == testVal));
        
            }
            else
                return (false);
        }

        /// <summary>
        /// Status bits 2 or 8 mean a limit was hit and the result is false; switch bits 2 or 8 then
        /// mark the left limit and anything else the right. For status 2 with switches 0 it reports
        /// AtRightLimit and returns false; with neither status bit it reports Moving and returns
        /// true.
        /// </summary>
        public override bool GetStepperStatus(int status1, int switch1, out stepperStatus StatusS)
        {
            bool complete = true;
            StatusS = stepperStatus.Moving;

            if ((status1 & 2) == 2 || (status1 & 8) == 8)
            {
                complete = false;
                if ((switch1 & 2) == 2 || (switch1 & 8) == 8)
                    StatusS = stepperStatus.AtLeftLimit;
                else
                    StatusS = stepperStatus.AtRightLimit;
            }

            return complete;
        }

        public override bool Initialize()
        {
            string s = "";
            string useA = "";
            string useD = "";

            // Delays come from the firmware configuration; if that file does not parse, the field
            // defaults stay and loading goes on.
            string n = files.GetXMLFilename(XMLFile.FirmwareConfig, false);
            FileStream fs = new FileStream(n, FileMode.Open);
            XmlSerializer ser;
            commPortSerializer cps;
            try
            {
                ser = new XmlSerializer(typeof(commPortSerializer));
                cps = (commPortSerializer)ser.Deserialize(fs);
                fs.Close();
                cmdDelay = cps.SendCommandDelay;
                queryDelay = cps.SendQueryDelay;
            }
            catch
            {
                fs.Close();
            }


            // The hardware operations file is required: a parse failure throws with the file name
            // in the message.
            n = files.GetXMLFilename(XMLFile.HardwareOperations, false);
            fs = new FileStream(n, FileMode.Open, FileAccess.Read);
            HardwareOperations ho;
            try
            {
                ser = new XmlSerializer(typeof(HardwareOperations));
                ho = (HardwareOperations)ser.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                s = firmwareComm.log.GetMessage(msgID.NoInstrumentDescriptionFound);
                throw new Exception(string.Format(s, "Stage", n));
            }

            // k counts init strings across every InitializeHardware entry, so several entries
            // append in order; m starts again at 0 for each entry, so every other group is filled
            // from slot 0 by each matching entry.
            int k = 0; int m = 0, h;
            for (int i = 0; i < ho.Commands.Length; i++)
            {
                m = 0;
                if (ho.Commands[i].HardwareType == (int)hardwareType.Stage)
                {
                   if (ho.Commands[i].CommandID == (int)hardwareCommands.InitializeHardware)
                    { 
                        for (h = 0; h < ho.Commands[i].Commandstrings.Length; h++)
                        {
                            initializeCommands[k] = ho.Commands[i].Commandstrings[h];
                            k++;
                        }
                    }
                    else if (ho.Commands[i].CommandID == (int)hardwareCommands.SetParameters)
                    {
                        for (h = 0; h < ho.Commands[i].Commandstrings.Length; h++)
                        {
                            axisConfigurationCommands[m] = ho.Commands[i].Commandstrings[h];
                            m++;
                        }
                    }
                    else if (ho.Commands[i].CommandID == (int)hardwareCommands.GetPosition)
                    {
                        for (h = 0; h < ho.Commands[i].Commandstrings.Length; h++)
                        {
                            getPositionCommands[m] = ho.Commands[i].Commandstrings[h];
                            m++;
                        }
                    }
                    else if (ho.Commands[i].CommandID == (int)hardwareCommands.Move)
                    {
                        for (h = 0; h < ho.Commands[i].Commandstrings.Length; h++)
                        {
                            moveCommands[m] = ho.Commands[i].Commandstrings[h];
                            m++;
                        }
                    }
                    else if (ho.Commands[i].CommandID == (int)hardwareCommands.Home)
                    {
                        for (h = 0; h < ho.Commands[i].Commandstrings.Length; h++)
                        {
                            homeCommands[m] = ho.Commands[i].Commandstrings[h];
                            // h and m rise together from 0 here, so homeCommands[h] is the string
                            // just stored; lastHomeAPGG ends up as the index of the last home
                            // string with a query suffix.
                            if(CheckQueryStatusCommand(homeCommands[h], out useA, out useD) == true)
                                lastHomeAPGG = h;
                            m++;
                        }
                    }
                    else if (ho.Commands[i].CommandID == (int)hardwareCommands.Stop)
                    {
                        for (h = 0; h < ho.Commands[i].Commandstrings.Length; h++)
                        {
                            stopCommands[m] = ho.Commands[i].Commandstrings[h];
                            m++;
                        }
                    }
                    else if (ho.Commands[i].CommandID == (int)hardwareCommands.ShutdownHardware)
                    {
                        for (h = 0; h < ho.Commands[i].Commandstrings.Length; h++)
                        {
                            shutdownCommands[m] = ho.Commands[i].Commandstrings[h];
                            m++;
                        }
                    }
                    else if (ho.Commands[i].CommandID == (int)hardwareCommands.GetStatus)
                    {
                        for (h = 0; h < ho.Commands[i].Commandstrings.Length; h++)
                        {
                            getStatusCommands[m] = ho.Commands[i].Commandstrings[h];
                            m++;
                        }
                    }
                }
            }                   

            // Must run before SendConfigurationParameters, which reads the moveProf table filled
            // there.
            GetConfigParameters();

            this.Type = hardwareType.Stage;
            this.CurrentState = hardwareState.Idle;
            string r="";

            try
            {
                // StepperInitialized is read through the StepperCard type, so when another device
                // has already set it the card initialisation is skipped.
                if (StepperCard.StepperInitialized == false)
                {
                    StepperCard.StepperInitialized = InitStepper();
                    if (StepperCard.StepperInitialized == false)
                    {
                        s = firmwareComm.log.GetMessage(msgID.ErrorStepperCardCommsDown);
                        throw new Exception(s);
                    }
                }

                firmwareComm.log.WriteToLog(msgID.StageInitializeInitCommands);

                // Only the k strings collected above are sent, each followed by cmdDelay.
                for (m = 0; m < k; m++)
                {
                    firmwareComm.SendCommand(initializeCommands[m], modeStepper, false, ref r);
                    Thread.Sleep(cmdDelay);
                }

                firmwareComm.log.WriteToLog(msgID.StageInitializeParamCommands);

                Thread.Sleep(cmdDelay);
                Thread.Sleep(cmdDelay);

                // curParams holds -1 on the first call, so every parameter of the Speed profile is
                // sent to both axes.
                SendConfigurationParameters();

            }
            catch (Exception e)
            {
                useA = firmwareComm.log.GetLogMessage(msgID.HardwareDeviceException);
                useD = string.Format(useA, "stage initialization", e.Message);
                this.firmwareComm.log.WriteToLog(useD);
                throw (e);
            }

            this.CurrentState = hardwareState.Idle;
            return true;
        }

        /// <summary>
        /// Returns false without sending anything or saving files when the state is critical or
        /// ShutdownStepper fails. Exceptions from the shutdown commands are logged and swallowed,
        /// so the XML save below still runs.
        /// </summary>
        public override bool Shutdown()
        {
            if (_CriticalState != hardwareCriticalState.None)
                return false;

            string s;
            string r="";
            int i;
            string msgFormat;

            try
            {
                if (!ShutdownStepper())
                    return false;

                for (i = 0; i < shutdownCommands.Length; i++)
                {
                    this.firmwareComm.SendCommand(shutdownCommands[i], modeStepper, false, ref r);
                    Thread.Sleep(cmdDelay);
                }
        
                Thread.Sleep(cmdDelay);
            }
            catch (Exception e)
            {
                msgFormat = firmwareComm.log.GetLogMessage(msgID.HardwareDeviceException);
                s = string.Format(msgFormat, "stage shutdown", e.Message);
                if(firmwareComm != null)
                   firmwareComm.log.WriteToLog(s);
            }

            if(firmwareComm != null)
               firmwareComm.log.WriteToLog(msgID.StageShutdownBegin);
            // Writes the current IR offsets and the lens profile, parcentric and safe-zone tables
            // back to their XML files.
            saveXMLfiles(false);
            if (firmwareComm != null)
                firmwareComm.log.WriteToLog(msgID.StageShutdownComplete);

            return true;
        }

        /// <summary>
        /// Entry point for all stage requests. Set runs motion commands and needs the Idle state;
        /// SetDirect and Get change or read cached values, or query the card, without state checks.
        /// Exceptions are logged with the action and command and rethrown to the caller.
        /// </summary>
        public override bool Execute(hardwareAction action, hardwareCommands command,
      HardwareParameters parmsIn, out HardwareParameters parms)
        {
            bool bSuccess = true;
            HardwareParameters parmsReturn = new HardwareParameters();
            parms = parmsReturn;

            if (_CriticalState != hardwareCriticalState.None)
                return false;

            // Restores the default polling intervals, since CapturePoints, AsyncFast moves and
            // homing change them.
            Instrument.mode = comPort.enmCOMMode.CharQuery;
            this.queryInterval = 100;
            this.sleeptime = 50;

            string strMsg;
            string s;


            try
            {
                if (action == hardwareAction.Set)
                {
                    // A Set request is accepted only when Idle; otherwise it throws. The previous
                    // state is kept so endOfThread can restore it when a lens change needs no
                    // move.
                    if (this.CurrentState == hardwareState.Idle)
                    {
                        this._savedState = this._currentState;
                        this.CurrentState = hardwareState.Busy;
                        // A lens change recomputes the safe bounds with the new lens's margin. For
                        // region X 10000..60000 and a margin of 2000 the safe X range becomes
                        // 12000..58000.
                        if ((parmsIn != null) && (_CurrentLens != parmsIn.Objective))
                        { 
                            _CurrentLens = parmsIn.Objective;
                            float ssOffset = (_CurrentLens < 0) ? 0 : SafeXYZone[_CurrentLens];
                            minRegSafeX = minRegionX + ssOffset;
                            maxRegSafeX = maxRegionX - ssOffset;
                            minRegSafeY = minRegionY + ssOffset;
                            maxRegSafeY = maxRegionY - ssOffset;
                            if (minRegSafeX < 0) minRegSafeX = 0;
                            if (maxRegSafeX < 0) maxRegSafeX = 0;
                            if (minRegSafeY < 0) minRegSafeY = 0;
                            if (maxRegSafeY < 0) maxRegSafeY = 0;
                            if (_CurrentLens < 0)
                            {
                                strMsg = firmwareComm.log.GetLogMessage(msgID.StageLensInvalid);
                                s = string.Format(strMsg, action, command);
                                firmwareComm.log.WriteToLog(s);
                            }
                        }
                       
                        switch (command)
                        {

                            case hardwareCommands.StageMoveToPosEx:
                                if (parmsIn != null)
                                    bSuccess = MoveStageEx(parmsIn.PositionX, parmsIn.PositionY);
                                break;

                            case hardwareCommands.StageMoveRel:
                                if (parmsIn != null)
                                {
                                    bSuccess = MoveStageRel(parmsIn.typeMove, parmsIn.PositionX, parmsIn.PositionY);
                                }
                                break;
                            case hardwareCommands.Move:
                                if (parmsIn != null)
                                {
                                    // With boolValue set, the target is in lens-view coordinates
                                    // and the active parcentric column is added to get stage
                                    // coordinates; for PositionX 30000 and an offset of 150 the
                                    // stage moves to 30150.
                                    int x_offset_index = (bLensMagnifier) ? 2 : 0;
                                    int y_offset_index = (bLensMagnifier) ? 3 : 1;
                                    float parms_x = parmsIn.PositionX + ((parmsIn.boolValue == true) ? ParXY[_CurrentLens, x_offset_index] : 0.0f);
                                    float parms_y = parmsIn.PositionY + ((parmsIn.boolValue == true) ? ParXY[_CurrentLens, y_offset_index] : 0.0f);
                                    bSuccess = MoveStageVerified(parmsIn.typeMove, parms_x, parms_y, Retries, micronDiff);
                                }
                                break;


                            case hardwareCommands.Home:
                                bSuccess = HomeStage();
                                // Homing can leave the card with other parameters than the cache.
                                for (int i = 0; i < 12; i++)
                                    curParams[i] = -1;
                                SendConfigurationParameters();
                                break;

                            case hardwareCommands.StageMoveToLoadPosition:
                                // Region 0 with zero lengths builds a box of plus or minus
                                // unknownSafeLen around the load point, yet MoveStage clamps to
                                // whole-stage limits because curRegion is 0; the new safe bounds
                                // are returned in steps.
                                SetStageRegionInfo(0, xload, 0, yload, 0);
                                bSuccess = MoveStage(parmsIn.typeMove, xload, yload);
                                parmsReturn.intValue1 = MicronToStep(maxRegSafeX);
                                parmsReturn.intValue2 = MicronToStep(maxRegSafeY);
                                parmsReturn.singleValue1 = MicronToStep(minRegSafeX);
                                parmsReturn.singleValue2 = MicronToStep(minRegSafeY);
                                break;


                            case hardwareCommands.Stop:
                                bSuccess = StopNow();
                                break;

                            case hardwareCommands.UVLaserlCut:
                                if (parmsIn != null)
                                {
                                    // The caller's ArrayList of MicronPoint objects is changed in
                                    // place, with overcut copies added and statuses updated, and
                                    // returned in O; intValue1 carries the count of points passed.
                                    stopStageOps = false;
                                    ArrayList points = (ArrayList)parmsIn.O;
                                    bSuccess = CutPoints(ref points, parmsIn.intValue1, out parmsReturn.intValue1);
                                    parmsReturn.O = points;
                                }
                                break;

                            case hardwareCommands.StageCaptureIRshots:
                                if (parmsIn != null)
                                {
                                    stopStageOps = false;
                                    ArrayList points = (ArrayList)parmsIn.O;
                                    bSuccess = CapturePoints(ref points, out parmsReturn.intValue1);
                                    parmsReturn.O = points;
                                }
                                break;

                            case hardwareCommands.StageParcent:
                                // Returns the safe bounds in steps even when parmsIn is null, as
                                // the load-position case does.
                                if (parmsIn != null)
                                    bSuccess = StageParcent(parmsIn.Objective, parmsIn.intValue1, parmsIn.PositionX, parmsIn.PositionY);
                                parmsReturn.intValue1 = MicronToStep(maxRegSafeX);
                                parmsReturn.intValue2 = MicronToStep(maxRegSafeY);
                                parmsReturn.singleValue1 = MicronToStep(minRegSafeX);
                                parmsReturn.singleValue2 = MicronToStep(minRegSafeY);
                                break;
                            case hardwareCommands.StageMagnifier:
                                if (parmsIn != null)
                                    bSuccess = StageChangeLensMagnifier(parmsIn.boolValue);
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        strMsg = firmwareComm.log.GetMessage(msgID.InstrumentInUse);
                        throw new Exception(string.Format(strMsg, "Stage", "Execute"));
                    } 
                    
                }
                  else if (action == hardwareAction.SetDirect)
                {
                    // SetDirect and Get requests do not notify the caller through the end
                    // delegate.
                    commandEndMethod = null;
                    switch (command)
                    {
                        case hardwareCommands.StageCapPosition:
                            if (parmsIn != null)
                                SetCapPosition(parmsIn.PositionX, parmsIn.PositionY);
                            break;

                        // Sets the lens first so SetStageRegionInfo computes the safe bounds with
                        // the new lens's margin, then returns those bounds in steps.
                        case hardwareCommands.StageSetSlideRegionInfo:
                            if (parmsIn != null)
                            {
                                if (_CurrentLens != parmsIn.Objective)
                                {
                                    _CurrentLens = parmsIn.Objective;
                                }
                                SetStageRegionInfo(parmsIn.intValue1, parmsIn.PositionX, parmsIn.singleValue1, parmsIn.PositionY, parmsIn.singleValue2);
                                parmsReturn.intValue1 = MicronToStep(maxRegSafeX);
                                parmsReturn.intValue2 = MicronToStep(maxRegSafeY);
                                parmsReturn.singleValue1 = MicronToStep(minRegSafeX);
                                parmsReturn.singleValue2 = MicronToStep(minRegSafeY);
                            }
                            break;
                        case hardwareCommands.StageIROffSet:
                            if (parmsIn != null)
                            {
                                int x_offset_index = (bLensMagnifier) ? 2 : 0;
                                int y_offset_index = (bLensMagnifier) ? 3 : 1;
                                // Mode 1 stores the stage position at the IR shot. Mode 2 adds the
                                // stage travel since that shot to the entered offset: entered 200,
                                // shot at 30000, now at 30050, parcentric 100 gives 200 + 30050 -
                                // 30000 - 100 = 150. Without a stored shot, and in any other mode,
                                // only the parcentric column is subtracted.
                                if (parmsIn.intValue1 == 1)
                                {
                                    GetPosition(out irLastShotX, out irLastShotY, true);
                                    irFirePosSaved = true;
                                }
                                else if (parmsIn.intValue1 == 2)
                                {
                                    if (irFirePosSaved == true)
                                    {
                                        float currentPosX, currentPosY;
                                        GetPosition(out currentPosX, out currentPosY, true);
                                        irOffsetX = parmsIn.PositionX + currentPosX - irLastShotX - ParXY[_CurrentLens, x_offset_index];
                                        irOffsetY = parmsIn.PositionY + currentPosY - irLastShotY - ParXY[_CurrentLens, y_offset_index];
                                        irFirePosSaved = false;
                                    }
                                    else
                                    {
                                        irOffsetX = parmsIn.PositionX - ParXY[_CurrentLens, x_offset_index];
                                        irOffsetY = parmsIn.PositionY - ParXY[_CurrentLens, y_offset_index];
                                    }
                                }
                                else
                                {
                                    irOffsetX = parmsIn.PositionX - ParXY[_CurrentLens, x_offset_index];
                                    irOffsetY = parmsIn.PositionY - ParXY[_CurrentLens, y_offset_index];
                                }
                            }
                            break;
                        case hardwareCommands.StageUVOffSet:
                            if (parmsIn != null)
                            {
                                // The UV calibration is stored relative to the active parcentric
                                // column, so Get StageUVOffSet returns the UV offset minus that
                                // column.
                                uvOffsetX = parmsIn.PositionX;
                                uvOffsetY = parmsIn.PositionY;

                                int x_uv_cal_index = (bLensMagnifier) ? 6 : 4;
                                int y_uv_cal_index = (bLensMagnifier) ? 7 : 5;

                                int x_offset_index = (bLensMagnifier) ? 2 : 0;
                                int y_offset_index = (bLensMagnifier) ? 3 : 1;

                                ParXY[_CurrentLens, x_uv_cal_index] = uvOffsetX - ParXY[_CurrentLens, x_offset_index];
                                ParXY[_CurrentLens, y_uv_cal_index] = uvOffsetY - ParXY[_CurrentLens, y_offset_index];
                            }
                            break;
                        case hardwareCommands.GetPosition:
                            if (parmsIn != null)
                            {
                                int x_offset_index = (bLensMagnifier) ? 2 : 0;
                                int y_offset_index = (bLensMagnifier) ? 3 : 1;
                                // Sets the tracked position without moving the stage, adding
                                // parcentric when boolValue is set; the input is echoed back
                                // unchanged.
                                curXPos = parmsIn.PositionX + ((parmsIn.boolValue == true) ? ParXY[_CurrentLens, x_offset_index] : 0.0f);
                                curYPos = parmsIn.PositionY + ((parmsIn.boolValue == true) ? ParXY[_CurrentLens, y_offset_index] : 0.0f);

                                parmsReturn.PositionX = parmsIn.PositionX;
                                parmsReturn.PositionY = parmsIn.PositionY;
                            }
                            break;
                        case hardwareCommands.StageUVLaserMoveSpeed:
                            // Only positive speeds are stored, so a zero or negative value keeps
                            // the previous speed.
                            if ((parmsIn != null) && (parmsIn.intValue1 > 0))
                               moveSpeed = parmsIn.intValue1;
                            break;
                        case hardwareCommands.StageUVLaserPower:
                            if ((parmsIn != null) && (parmsIn.Power != uvPowerRequired))
                                uvPowerRequired = parmsIn.Power;
                            break;
                        case hardwareCommands.StageMoveRel:
                            if (parmsIn != null)
                            {
                                // Replaces the parcentric table with the float[,] passed in O;
                                // Array.Copy copies the elements in row-major order, so its layout
                                // must match ParXY.
                                SetParcentricity((float[,])parmsIn.O);
                            }
                            break;
                        case hardwareCommands.StopDevice:
                            // Sets the flag only; running cut or capture loops stop at their next
                            // point but no stop command goes to the card.
                            stopStageOps = true;
                            break;
                        default:
                            break;
                    }

                }
                else if (action == hardwareAction.Get)
                {
                    commandEndMethod = null;
                    switch (command)
                    {
                        case hardwareCommands.StageCapPosition:
                            bSuccess = StageCapInView(out parmsReturn.boolValue);
                            break;
                        case hardwareCommands.GetPosition:
                            // In jog mode the tracked position is returned without a query,
                            // because MoveStageEx updates only the tracked position and does not
                            // wait for the stage.
                            if (this._CurrentMoveType == stageMoveType.Jog)
                            {
                                int x_offset_index = (bLensMagnifier) ? 2 : 0;
                                int y_offset_index = (bLensMagnifier) ? 3 : 1;
                                parmsReturn.PositionX = curXPos - ((parmsIn.boolValue == true) ? ParXY[_CurrentLens, x_offset_index] : 0.0f);
                                parmsReturn.PositionY = curYPos - ((parmsIn.boolValue == true) ? ParXY[_CurrentLens, y_offset_index] : 0.0f);

                            }
                            else if (parmsIn != null)
                            {
                                float posX, posY;
                                bSuccess = GetPosition(out posX, out posY, parmsIn.boolValue);
                                parmsReturn.PositionX = posX;
                                parmsReturn.PositionY = posY;
                            }
                            break;
                        case hardwareCommands.StageMoveToPosEx:
                            if (parmsIn.intValue1 == 1)
                            {
                                int x_offset_index = (bLensMagnifier) ? 2 : 0;
                                int y_offset_index = (bLensMagnifier) ? 3 : 1;
                                parmsReturn.PositionX = curXPos - ((parmsIn.boolValue == true) ? ParXY[_CurrentLens, x_offset_index] : 0.0f);
                                parmsReturn.PositionY = curYPos - ((parmsIn.boolValue == true) ? ParXY[_CurrentLens, y_offset_index] : 0.0f);

                            }
                            else if (parmsIn != null)
                            {
                                float posX, posY;
                                bSuccess = GetPosition(out posX, out posY, parmsIn.boolValue);
                                parmsReturn.PositionX = posX;
                                parmsReturn.PositionY = posY;
                            }
                            break;
                        case hardwareCommands.GetStatus:
                            {
                                int statusX, statusY;
                                // intValue1 and intValue2 receive the X and Y switch values,
                                // StatusX and StatusY the status words.
                                bSuccess = GetStatus(out statusX, out statusY,
                                    out parmsReturn.intValue1, out parmsReturn.intValue2);
                                parmsReturn.StatusX = statusX;
                                parmsReturn.StatusY = statusY;
                            }
                            break;
                        case hardwareCommands.StageUVLaserMoveSpeedMin:
                            parmsReturn.PositionX = CalcSpeed(moveProf[_CurrentLens, (int)parmsIn.typeMove, (int)config364CmdIndex.velocityMax]);
                            parmsReturn.PositionY = CalcSpeed(moveProf[_CurrentLens, (int)parmsIn.typeMove, (int)config364CmdIndex.velocityMin]);

                            parmsReturn.PositionX = 1000.0f;

                            if (moveSpeed <= 0.0f)
                                moveSpeed = parmsReturn.PositionX;
                            break;
                        case hardwareCommands.StageUVLaserMoveSpeed:
                            parmsReturn.PositionX = moveSpeed;
                            parmsReturn.PositionY = moveSpeed;
                            break;
                        case hardwareCommands.StageUVOffSet:
                            {
                                int x_uv_cal_index = (bLensMagnifier) ? 6 : 4;
                                int y_uv_cal_index = (bLensMagnifier) ? 7 : 5;
                                parmsReturn.PositionX = ParXY[_CurrentLens, x_uv_cal_index];
                                parmsReturn.PositionY = ParXY[_CurrentLens, y_uv_cal_index];
                            }
                            break;
                        case hardwareCommands.StageIROffSet:
                        {
                            int x_ir_offset_index = (bLensMagnifier) ? 2 : 0;
                            int y_ir_offset_index = (bLensMagnifier) ? 3 : 1;
                            // Adds the active parcentric column back, the inverse of what
                            // SetDirect StageIROffSet subtracts.
                            parmsReturn.PositionX = irOffsetX + ParXY[_CurrentLens, x_ir_offset_index];
                            parmsReturn.PositionY = irOffsetY + ParXY[_CurrentLens, y_ir_offset_index];
                        }
                        break;
                        case hardwareCommands.StageParcent:
                            {
                                int x_offset_index = (bLensMagnifier) ? 2 : 0;
                                int y_offset_index = (bLensMagnifier) ? 3 : 1;
                                parmsReturn.PositionX = ParXY[_CurrentLens, x_offset_index];
                                parmsReturn.PositionY = ParXY[_CurrentLens, y_offset_index];
                            }
                        break;
                    case hardwareCommands.GetStageResolution:
                        parmsReturn.PositionX = MicronsPerStep;
                        parmsReturn.PositionY = 0;
                        break;
                        case hardwareCommands.FilterOffset:
                            parmsReturn.PositionX = lensOffsetX;
                            parmsReturn.PositionY = lensOffsetY;
                            break;
                        case hardwareCommands.StagePixelKeyMove:
                            parmsReturn.PositionX = PixelMoveByKey;
                            parmsReturn.PositionY = PixelMoveByKey;
                            break;
                        // Any Get command not listed throws, which the catch below logs and
                        // rethrows.
                        default:
                            parms = parmsReturn;
                            bSuccess = false;
                            throw new Exception(string.Format(firmwareComm.log.GetMessage(msgID.InstrumentCommandInvalid), "Stage-Get"));
                    }
                }
            }
            catch (Exception e)
            {
                bSuccess = false;
                strMsg = firmwareComm.log.GetLogMessage(msgID.ErrorStageInstrumentException);
                firmwareComm.log.WriteToLog(string.Format(strMsg, "Stage", action, command));
                firmwareComm.log.WriteToLog(e.Message);
                parms = parmsReturn;
                throw e;
            }

            parms = parmsReturn;
            return bSuccess;
        }

        public override bool GetConfigParameters()
        {
            bool bSuccess = true;
            string n;
            string s = files.GetXMLFilename(XMLFile.Stage, false);
            FileStream fs = new FileStream(s, FileMode.Open);
            XmlSerializer ser;
            stageSerializer os;
            try
            {
                ser = new XmlSerializer(typeof(stageSerializer));
                os = (stageSerializer)ser.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                n = firmwareComm.log.GetMessage(msgID.NoInstrumentDescriptionFound);
                throw new Exception(string.Format(n, "Stage", s));
            }

            // Indices 0..11 hold X axis values in axisConfigurationCommands order, with ZeroOffset
            // at 10 and StopLeft at 11; the Y axis repeats them 13 slots higher.
            axisConfigurations[0] = os.PhaseCurrent;
            axisConfigurations[1] = os.RunCurrent;
            axisConfigurations[2] = os.AccelCurrent;
            axisConfigurations[3] = os.HoldCurrent;
            axisConfigurations[4] = os.StepResolution;
            axisConfigurations[5] = os.VelocityMax;
            axisConfigurations[6] = os.VelocityMin;
            axisConfigurations[7] = os.AccelMax;
            axisConfigurations[8] = os.RampDivisor;
            axisConfigurations[9] = os.PulseDivisor;
            axisConfigurations[11] = os.StopLeft;
            axisConfigurations[10] = os.ZeroOffset;

            int secondAxisOffset = 13;
            axisConfigurations[secondAxisOffset] = os.PhaseCurrent;
            axisConfigurations[1 + secondAxisOffset] = os.RunCurrent;
            axisConfigurations[2 + secondAxisOffset] = os.AccelCurrent;
            axisConfigurations[3 + secondAxisOffset] = os.HoldCurrent;
            axisConfigurations[4 + secondAxisOffset] = os.StepResolution;
            axisConfigurations[5 + secondAxisOffset] = os.VelocityMax;
            axisConfigurations[6 + secondAxisOffset] = os.VelocityMin;
            axisConfigurations[7 + secondAxisOffset] = os.AccelMax;
            axisConfigurations[8 + secondAxisOffset] = os.RampDivisor;
            axisConfigurations[9 + secondAxisOffset] = os.PulseDivisor;
            axisConfigurations[11 + secondAxisOffset] = os.StopLeft;
            axisConfigurations[10 + secondAxisOffset] = os.ZeroOffset;

            // Slots 26..31 hold pairs of right stop, soft stop and right reference values, one of
            // each per axis.
            axisConfigurations[26] = os.StopRight;
            axisConfigurations[27] = os.StopRight;
            axisConfigurations[28] = os.SoftStop;
            axisConfigurations[29] = os.SoftStop;
            axisConfigurations[30] = os.RefRight;
            axisConfigurations[31] = os.RefRight;

            minStageX = os.MinPositionX;
            maxStageX = os.MaxPositionX;
            minStageY = os.MinPositionY;
            maxStageY = os.MaxPositionY;

            xload = os.LoadX;
            yload = os.LoadY;

            PixelMoveByKey = os.PixelMoveByKey;

            irOffsetX = os.IROffsetX;
            irOffsetY = os.IROffsetY;

            lensOffsetX = os.StageLensOffsetX;
            lensOffsetY = os.StageLensOffsetY;

            uvLaserOvercut = os.UVOvercutLength;

            _MicronPerRound = os.MicronPerRound;
            _FullStepsPerRound = os.FullStepsPerRound;
            // Uses the current stepResolution field, which is 4 until a profile is loaded: 2000 µm
            // per round over 200 × 16 microsteps gives 0.625 µm per step.
            _MicronsPerStep = _MicronPerRound / (float)(_FullStepsPerRound * Math.Pow(2, stepResolution));

            n = files.GetXMLFilename(XMLFile.LensTurretMove, false);
            fs = new FileStream(n, FileMode.Open);
            turretSerializer ts;
            try
            {
                ser = new XmlSerializer(typeof(turretSerializer));
                ts = (turretSerializer)ser.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                s = firmwareComm.log.GetMessage(msgID.NoInstrumentDescriptionFound);
                throw new Exception(string.Format(s, "Stage", n));
            }

            try
            {
                // The turret data fills moveProf, ParXY and SafeXYZone; a failure is logged and
                // rethrown as a missing-description error naming the file.
                ts.GetObjStageInfo(ref moveProf, ref ParXY, ref SafeXYZone);
            }
            catch (Exception e)
            {
                s = firmwareComm.log.GetMessage(msgID.NoInstrumentDescriptionFound);
                string errMsg = string.Format(s, "Stage", n);
                firmwareComm.log.WriteToLog(errMsg);
                firmwareComm.log.WriteToLog(e.Message);
                bSuccess = false;
                throw new Exception(errMsg);
            }

            return bSuccess;
        }

        /// <summary>
        /// Starts a polling thread that sends the status query (c1/c2) every queryInterval ms for
        /// up to timerperiod ms, stopping when threadCondition accepts the reply against the
        /// bitmask exp. The caller's delegate is moved into commandEndMethodEOT so endOfThread can
        /// notify it; callers wait on Instrument.commandThread. It returns true unconditionally.
        /// </summary>
        public override bool SendCommandToFirmware(string c1, string c2, string exp, int timerperiod)
        {
            Instrument.mode = comPort.enmCOMMode.CharQuery;
            Instrument.FirmwareThreadCommunication fct = new Instrument.FirmwareThreadCommunication(c1, c2, exp, this.firmwareComm, 0);
            fct.timerPeriod = timerperiod;
            fct.waitBetweenCommandsPeriod = queryInterval;

            if (commandEndMethod != null)
                commandEndMethodEOT = commandEndMethod;

            fct.commandEndMethod = new instrumentDelegate(endOfThread);
            fct.threadEndCondition = new conditionDelegate(threadCondition);

            Instrument.commandThread = new Thread(new ThreadStart(fct.FirmwareCommandThread));
            Instrument.commandThread.Start();

            return true;
        }




        public float SafePositionX
        {
            get { return _safePositionX; }
            set { _safePositionX = value; }
        }
        public float SafePositionY
        {
            get { return _safePositionY; }
            set { _safePositionY = value; }
        }




        public int MicronPerRound
        {
            get { return _MicronPerRound; }
            set { _MicronPerRound = value; }
        }
        public int FullStepsPerRound
        {
            get { return _FullStepsPerRound; }
            set { _FullStepsPerRound = value; }
        }

        /// <summary>
        /// Setting this directly changes every micron-to-step conversion until the next profile
        /// load recomputes it.
        /// </summary>
        public float MicronsPerStep
        {
            get { return _MicronsPerStep; }
            set { _MicronsPerStep = value; }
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

        /// <summary>
        /// Loads the Speed profile for the current lens. Only values that differ from curParams are
        /// sent, each to X at index i and to Y at i + 13, with the value appended to the prefix; if
        /// velocityMax is 500 on the card and in the profile, nothing is sent for it. The profile's
        /// accel, velocity and divisor values are then cached and the step size and speed and accel
        /// multipliers recomputed.
        /// </summary>
        public void SendConfigurationParameters()
        {
            string command;
            string replyMsg = null;
            int secondAxisOffset = 13;

            _CurrentMoveType = stageMoveType.Speed;
            curmoveLens = _CurrentLens;

            int obj = _CurrentLens;
            int mvt = (int)_CurrentMoveType;

            firmwareComm.log.WriteToLog(msgID.StageMoveParametersStart);
            for (int i = 0; i < 12; i++)
            {
                if (curParams[i] != moveProf[obj, mvt, i])
                {
                    curParams[i] = moveProf[obj, mvt, i];
                    command = axisConfigurationCommands[i] + curParams[i].ToString();
                    this.firmwareComm.SendCommand(command, modeStepper, false, ref replyMsg);
                    Thread.Sleep(cmdDelay);

                    command = axisConfigurationCommands[i + secondAxisOffset] + curParams[i].ToString();
                    this.firmwareComm.SendCommand(command, modeStepper, false, ref replyMsg);
                    Thread.Sleep(cmdDelay);
                }
            }
            firmwareComm.log.WriteToLog(msgID.StageMoveParametersDone);
            Thread.Sleep(cmdDelay);


            Amax = moveProf[obj, mvt, (int)config364CmdIndex.accelMax];
            Vmax = moveProf[obj, mvt, (int)config364CmdIndex.velocityMax];
            Vmin = moveProf[obj, mvt, (int)config364CmdIndex.velocityMin];
            stepResolution = moveProf[obj, mvt, (int)config364CmdIndex.stepResolution];
            pulseDivisor = moveProf[obj, mvt, (int)config364CmdIndex.pulseDivisor];
            rampDivisor = moveProf[obj, mvt, (int)config364CmdIndex.rampDivisor];

            _MicronsPerStep = _MicronPerRound / (float)(_FullStepsPerRound * Math.Pow(2, stepResolution));

            CalcAccelMult();
            CalcSpeedMult(); 
        }






        /// <summary>
        /// Finds expectedAnswer in the last reply and takes the text from 5 characters after the
        /// match, split at the comma, as two integers; with the match at index 0 and "4,2" from
        /// index 5, x is 4 and y is 2. A short reply or no match returns "" with both values 0, a
        /// single field leaves them 0, and non-numeric text throws.
        /// </summary>
        public string GetReplyDigits(out int x, out int y)
        {
            x = 0;
            y = 0;

            string dig = "";

            if (firmwareComm.commandReturnString.Length > 5)
            {
                int k = firmwareComm.commandReturnString.IndexOf(expectedAnswer);

                if (k < 0)
                    return dig;

                dig = firmwareComm.commandReturnString.Substring(k + 5, firmwareComm.commandReturnString.Length - (k + 5));
                string[] arg = new string[2];
                arg = dig.Split(',');

                if (arg.Length > 1)
                {
                    x = Convert.ToInt32(arg[0]);
                    y = Convert.ToInt32(arg[1]);
                }
            }

            return dig;
        }


        /// <summary>
        /// Fires the IR laser at each point not yet Complete, offsetting every target by the IR
        /// offset. Hops under 2000 µm use the unqueried MoveStageAsync plus a computed wait; longer
        /// hops use a verified blocking move. Each visited point is marked Success and the
        /// IRLaserShot callback gets its power and duration. pointsDone counts every point reached,
        /// including skipped ones.
        /// </summary>
        private bool CapturePoints(ref ArrayList points, out int pointsDone)
        {
            bool bSuccess = true;
            MicronPoint mp2, mp1;
            int i = 0;
            pointsDone = 0;

            if (points.Count == 0)
            {
                _currentState = hardwareState.Idle;
                return true;
            }

            float hopX, hopY;

            TestTimer t = new TestTimer();
            t.Start();
            float moveTime = 0.0f;
            double stp = 0;
            double stm = 0;

            queryInterval = 25;
            sleeptime = 10;

            mp2 = (MicronPoint)points[0];
            // A verified move to the first point puts the stage in a known position, so the first
            // hop measured below from points[0] is zero.
            MoveStageVerified(stageMoveType.Async, mp2.X - irOffsetX, mp2.Y - irOffsetY, Retries, micronDiff);
            mp1 = (MicronPoint)points[0];

            CalcAccelMult();
            CalcSpeedMult();
            // Speed and acceleration come from the loaded profile's Vmax and Amax; with the
            // defaults Vmax 500 gives about 17578 µm/s.
            aX = aY = CalcAccel(Amax);
            moveSpeed = CalcSpeed(Vmax);

            for (i = 0; i < points.Count; i++)
            {
                if (this.stopStageOps == true)
                    break;

                mp2 = (MicronPoint)points[i];
                pointsDone++;

                if (mp2.Status != drawingItemStatus.Complete)
                {
                    hopX = mp2.X - mp1.X;
                    hopY = mp2.Y - mp1.Y;

                    // Distances are compared squared to avoid a square root: 2000, 800 and 200 µm
                    // thresholds. For a 500 µm hop the move time gets an extra 0.075 s to settle,
                    // for a 1000 µm hop 0.15 s.
                    if (hopX * hopX + hopY * hopY < 2000 * 2000)
                    {
                        // Must run before MoveStageAsync, which overwrites curXPos and curYPos
                        // with the new target.
                        moveTime = CalcAsyncMoveTime(mp2.X - irOffsetX, mp2.Y - irOffsetY);

                        if(hopX*hopX + hopY*hopY > 800*800)
                            moveTime += 0.15f;
                        else if(hopX*hopX + hopY*hopY > 200*200)
                            moveTime += 0.075f;

                        MoveStageAsync(mp2.X - irOffsetX, mp2.Y - irOffsetY);
                        
                        stm = t.GetElapsedTime();

                        if (moveTime > 0)
                        {
                            stp = stm + moveTime;
                            // Sleeps for all but the last 10 ms and then spins to the deadline,
                            // pumping window messages so the UI stays live and a stop can be seen;
                            // moves of 15 ms or less only spin.
                            if (moveTime > 0.015f)
                            {
                                System.Windows.Forms.Application.DoEvents();
                                Thread.Sleep((int)(moveTime * 1000) - 10);
                            }

                            while (t.GetElapsedTime() < stp)
                            { 
                               System.Windows.Forms.Application.DoEvents();
                            }
                        }
                    }
                    else
                    {
                        MoveStageVerified(stageMoveType.Async, mp2.X - irOffsetX, mp2.Y - irOffsetY, Retries, micronDiff);
                    }

                    mp1 = (MicronPoint)points[i];
                    mp2.Status = drawingItemStatus.Success;
                    if (actioncallbackMethod != null)
                       actioncallbackMethod(callbackAction.IRLaserShot, (float)mp2.IRPower, (float)mp2.IRDuration);
                    System.Windows.Forms.Application.DoEvents();
                }
            }

            _currentState = hardwareState.Idle;
            queryInterval = 100;
            sleeptime = 50;
           return bSuccess;
        }

        /// <summary>
        /// Estimates move time along the longer axis, both axes at moveSpeed and acceleration
        /// aX/aY. Past the distance v²/a the time is d/v + v/a, otherwise 2√(d/a), plus 10 ms. At
        /// 17578 µm/s and about 2.02e6 µm/s² that distance is about 153 µm, so 1000 µm takes about
        /// 0.076 s and 100 µm about 0.024 s.
        /// </summary>
        private float CalcAsyncMoveTime(float targetX, float targetY)
        {
            dX = Math.Abs(targetX - curXPos);
            dY = Math.Abs(targetY - curYPos);

            if (dX == 0.0f && dY == 0.0f)
                return 0.0f;

            vX = vY = moveSpeed;

            float t;
            if (dX > dY)
                t = (dX > (vX*vX/aX)) ? dX / vX + vX / aX : 2 * (float)Math.Sqrt(dX / aX);
            else
                t = (dY > (vY*vY/aY)) ? dY / vY + vY / aY : 2 * (float)Math.Sqrt(dY / aY);
            t += 0.01f;

            return t;
        }

        /// <summary>
        /// Cuts along the points with the UV laser. It needs a positive speed argument or stored
        /// speed, returns true for an empty list, and returns false before moving if any point from
        /// index 1 on lies outside the safe region. Each segment goes through SendMoveTargets;
        /// laser power and on/off changes are reported through actioncallbackMethod before the
        /// segment that needs them.
        /// </summary>
        private bool CutPoints(ref ArrayList points, int speed, out int pointsDone)
        {
            pointsDone = 0;

            int curPowerLevel = uvPowerRequired;

            if ((speed <= 0) && (moveSpeed <= 0.0f))
            {
                _currentState = hardwareState.Idle;
                return false;
            }

            if (points.Count == 0)
            {
                _currentState = hardwareState.Idle;
                return true;
            }

            string s = firmwareComm.log.GetLogMessage(msgID.UVLaserCutStarted);
            firmwareComm.log.WriteToLog(string.Format(s, points.Count));

            int i = 0;
            MicronPoint mp;

            float moveTime = 0.0f;
            double stp = 0;
            double stm = 0;

            bool curLaser = false;

            for (i = 1; i < points.Count; i++)
            {
               mp = (MicronPoint)points[i];
               if((mp.X < minRegSafeX) || (mp.X > maxRegSafeX) || (mp.Y < minRegSafeY) || (mp.Y > maxRegSafeY))
               {
                   _currentState = hardwareState.Idle;
                   return false;
               }
            }

            mp = (MicronPoint)points[0];
            pointsDone++;
            mp.Status = drawingItemStatus.Perform;
            // Point 0 is reached by a verified blocking move, with the laser still off since
            // curLaser starts false.
            MoveStageVerified(stageMoveType.Async, mp.X, mp.Y, Retries, micronDiff);

            // Switches to the SyncX profile and derives both axis accelerations from its Amax;
            // SetMoveProfile does not recompute the multipliers, so they are recomputed here.
            SetMoveProfile(stageMoveType.SyncX);
            CalcAccelMult();
            CalcSpeedMult();
            aX = CalcAccel(Amax);
            aY = CalcAccel(Amax);

            CommonTypesParms.TestTimer tmr = new TestTimer();

            tmr.Start();

            if (speed > 0)
                moveSpeed = speed;
            // Seeds the tracked position at point 0 so the first segment's distance is measured
            // from there.
            SetInitialValues(mp.X, mp.Y, moveSpeed);

            // Must run after the move to point 0, since it may insert points after the first
            // outline.
            AddOverCutPoints(ref points, uvLaserOvercut);

            bool retVal = true;
            for (i = 1; i < points.Count; i++)
            {
                // Checked once per segment; Application.DoEvents in this loop lets UI-thread
                // handlers run and set these flags mid-cut.
                if (this.stopStageOps == true || forcedStopCut == true)
                {
                    retVal = false;
                    break;
                }

                stm = tmr.GetElapsedTime();

                mp = (MicronPoint)points[i];
                pointsDone++;

                if (mp.Status != drawingItemStatus.Complete)
                {
                    mp.Status = drawingItemStatus.Perform;

                    if(curPowerLevel != uvPowerRequired)
                    {
                        curPowerLevel = uvPowerRequired;
                        if (actioncallbackMethod != null)
                           actioncallbackMethod(callbackAction.UVLaserPower, (float)curPowerLevel, 0f);
                    }

                    if (curLaser != mp.LaserOn)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        curLaser = mp.LaserOn;
                        if(actioncallbackMethod != null)
                           actioncallbackMethod(callbackAction.UVLaserOnOff, (curLaser==true) ? 1f : 0f, 0f);

                        // The clock is read again after a laser toggle so time spent on the
                        // callback is not taken from the segment's wait.
                        stm = tmr.GetElapsedTime();
                    }


                    SendMoveTargets(mp.X, mp.Y, out moveTime, curLaser);


                    // SendMoveTargets measures from the tracked position, so it is advanced to
                    // each target whether the segment was streamed or moved with verification.
                    curXPos = mp.X;
                    curYPos = mp.Y;

                    if (moveTime > 0)
                    {
                        stp = stm + moveTime;

                        if (moveTime > 0.015f)
                        {
                            System.Windows.Forms.Application.DoEvents();
                            Thread.Sleep((int)(moveTime * 1000) - 10);
                        }

                        while (tmr.GetElapsedTime() < stp)
                        {
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                }
            }


            _currentState = hardwareState.Idle;

            // Call the end of cut method here
            firmwareComm.log.WriteToLog(msgID.UVLaserCutStopping);
            if (actioncallbackMethod != null)
               actioncallbackMethod(callbackAction.UVLaserOnOff, 0f, 0f);  // extra call just to make sure it is off...
            firmwareComm.log.WriteToLog(msgID.UVLaserCutStopped);

            return retVal;
        }


        /// <summary>
        /// Finds the first outline, the run of points sharing point 0's captureGroupIndex and
        /// itemsIndex, ending before index j. If that outline closes on itself, copies of points
        /// 1..k-1 are inserted after it, where k is one past the first point whose path length from
        /// the start exceeds overcutLength. For a closed 100 µm square of 5 points and 150 µm
        /// overcut, k is 3 and copies of points 1 and 2 go in at indices 5 and 6.
        /// </summary>
        private void AddOverCutPoints(ref ArrayList points, float overcutLength)
        {
            int i;
            int j = 0;
            int k = 0;
            int groupIndex = (points[0] as MicronPoint).captureGroupIndex;
            int itemIndex = (points[0] as MicronPoint).itemsIndex;

            int j2 = 1;
            float accumulatedDistance = 0.0f;
            for (j2 = 1; j2 < points.Count; j2++)
            {
                MicronPoint mp = points[j2] as MicronPoint;
                if (k == 0)
                {
                    accumulatedDistance += DistanceBetweenPoints((MicronPoint)points[j2 - 1], mp);
                    if (accumulatedDistance > overcutLength)
                    {
                        k = j2 + 1;
                    }
                }
                if (groupIndex != mp.captureGroupIndex || itemIndex != mp.itemsIndex)
                {
                    j = j2;
                    break;
                }
            }

            // If no point passed the overcut length, k becomes the loop's end index, so the whole
            // outline up to there is repeated.
            if(k == 0)
            { 
                k = j2;
            }

            // No change of group was found, so the outline runs to the end of the list.
            if (j == 0)
            {
                j = j2;
            }

            MicronPoint mpStart = points[0] as MicronPoint;
            MicronPoint mpEnd = points[j - 1] as MicronPoint;
            if ((mpStart.X == mpEnd.X) && (mpStart.Y == mpEnd.Y))
            {
                for (i = 1; i < k; i++)
                {
                    points.Insert(j++, (points[i] as MicronPoint).Copy());
                }
            }
        }

        private float DistanceBetweenPoints(MicronPoint p1, MicronPoint p2)
        {
            float dX = p1.X - p2.X;
            float dY = p1.Y - p2.Y;
            return (float)Math.Sqrt((dX * dX) + (dY * dY));
        }

        /// <summary>
        /// Starting point and speed for SendMoveTargets, which measures every segment from
        /// curXPos/curYPos.
        /// </summary>
        private void SetInitialValues(float currentX, float currentY, float movespeed)
        {
            curXPos = currentX;
            curYPos = currentY;
            moveSpeed = movespeed;
        }



        /// <summary>
        /// Streams one cut segment. Zero length returns a time of 0 and sends nothing. Segments
        /// over 200 µm, or over 100 µm with the laser off, become a verified blocking move with the
        /// laser switched off around it and return 0 so the caller does not wait again. Otherwise
        /// both axes get speeds chosen to finish together, the targets are sent with the unqueried
        /// start, and the time is estimated per axis.
        /// </summary>
        private void SendMoveTargets(float targetX, float targetY, out float movetime, bool curLaser)
        {
            dX = Math.Abs(targetX - curXPos);
            dY = Math.Abs(targetY - curYPos);

            float target_distance = (float)Math.Sqrt((dX * dX) + (dY * dY));
            movetime = target_distance / moveSpeed;

            if (movetime == 0.0f)
                return;

            if (target_distance > 100)
            {
                if (curLaser != true || (target_distance > 200))
                {
                    if (curLaser == true)
                        actioncallbackMethod(callbackAction.UVLaserOnOff, 0f, 0f);

                    MoveStageVerified(stageMoveType.Async, targetX, targetY, Retries, micronDiff);
                    // The verified move may switch profiles, so SyncX is reloaded before streaming
                    // resumes.
                    SetMoveProfile(stageMoveType.SyncX);

                    if (curLaser == true)
                        actioncallbackMethod(callbackAction.UVLaserOnOff, 1f, 0f);
                    movetime = 0.0f;
                    return;
                }
            }


            // Splitting the time over each axis makes the path straight: a (30, 40) µm segment at
            // 100 µm/s takes 0.5 s, giving 60 and 80 µm/s, which CalcVmax turns into 2 and 3 with
            // the default multipliers.
            vX = dX / movetime;
            vY = dY / movetime;

            vXs = CalcVmax(vX);
            // An axis that must move but rounds to speed 0 is given 1, so it still reaches its
            // target. Index 5 is the X velocityMax prefix and 18 the same for Y.
            if (vXs == 0 && dX > 0.0f)
                cutString1 = axisConfigurationCommands[5] + "1";
            else
                cutString1 = axisConfigurationCommands[5] + vXs.ToString();

            firmwareComm.SendFast(cutString1, false);

            vYs = CalcVmax(vY);
            if (vYs == 0 && dY > 0.0f)
                cutString2 = axisConfigurationCommands[18] + "1";
            else
                cutString2 = axisConfigurationCommands[18] + vYs.ToString();

            firmwareComm.SendFast(cutString2, false);


            Xs = MicronToStep(targetX);
            cutString1 = moveCommands[(int)moveCommandIndex.MoveXPos] + Xs.ToString();
            Ys = MicronToStep(targetY);
            cutString2 = moveCommands[(int)moveCommandIndex.MoveYPos] + Ys.ToString();

            firmwareComm.SendFast(cutString1, cutString2, moveCommands[(int)moveCommandIndex.APGGWoutQuery]);


            // Same profile model as CalcAsyncMoveTime but per axis; the slower axis sets the wait,
            // and times of 5 ms or less get 5 ms added.
            tX = (float)((dX > (vX * vX / aX)) ? (dX / vX + vX / aX) : (2 * Math.Sqrt(dX / aX)));
            tY = (float)((dY > (vY * vY / aY)) ? (dY / vY + vY / aY) : (2 * Math.Sqrt(dY / aY)));
            movetime = (tX > tY) ? tX : tY;
            movetime = (movetime > 0.005f) ? movetime : (movetime + 0.005f);
        }

        /// <summary>
        /// Move types are grouped in tens that share one profile row: 13 maps to 3 and 21 to 1.
        /// Types 10..19 are also the ones MoveStage and MoveStageVerified treat as unverified.
        /// </summary>
        private int GetBaseMoveType(stageMoveType movetype)
        {
            int bmt;
            if ((int)movetype >= 20)
                bmt = (int)movetype - 20;
            else if ((int)movetype >= 10)
                bmt = (int)movetype - 10;
            else
                bmt = (int)movetype;

            return bmt;
        }

        /// <summary>
        /// Loads the profile row for newType on the current lens. Nothing is sent when the type and
        /// lens are unchanged; a type with the same base row just relabels the current type. When
        /// the step resolution changes, the step counters are read before the change and rescaled
        /// after so the physical position holds; only indices 0..9 are compared and sent.
        /// </summary>
        private void SetMoveProfile(stageMoveType newType)
        {
            if(newType == stageMoveType.Current || newType == _CurrentMoveType)
            { 
                if(curmoveLens == _CurrentLens)
                    return;
            }

            int cbmt = GetBaseMoveType(_CurrentMoveType);
            int nbmt = GetBaseMoveType(newType);
            if ((cbmt == nbmt) && (curmoveLens == _CurrentLens))
            {
                _CurrentMoveType = newType;
                return;
            }
            if (_CurrentLens < 0)
                return;
            string command;
            string replyMsg = null;
            int x = 0;
            int y = 0;
            int secondAxisOffset = 13;
            int sres = stepResolution;

            stepResolution = moveProf[_CurrentLens, nbmt, (int)config364CmdIndex.stepResolution];
            if (sres != stepResolution)
            {
                // Read before any parameter is sent, because the counts are in the old
                // resolution's units.
                GetStepPosition(out x, out y);
            }
            firmwareComm.log.WriteToLog("Stage move parameters - start");
            for (int i = 0; i < 10; i++)
            {
                if (curParams[i] != moveProf[_CurrentLens, nbmt, i])
                {
                    curParams[i] = moveProf[_CurrentLens, nbmt, i];
                    command = axisConfigurationCommands[i] + curParams[i].ToString();
                    this.firmwareComm.SendCommand(command, modeStepper, false, ref replyMsg);
                    Thread.Sleep(cmdDelay);

                    command = axisConfigurationCommands[i + secondAxisOffset] + curParams[i].ToString();
                    this.firmwareComm.SendCommand(command, modeStepper, false, ref replyMsg);
                    Thread.Sleep(cmdDelay);
                }
            }
            firmwareComm.log.WriteToLog("Stage move parameters - completed");
            _CurrentMoveType = newType;
            curmoveLens = _CurrentLens;
            Thread.Sleep(cmdDelay);

            Amax = moveProf[_CurrentLens, nbmt, (int)config364CmdIndex.accelMax];
            Vmax = moveProf[_CurrentLens, nbmt, (int)config364CmdIndex.velocityMax];
            Vmin = moveProf[_CurrentLens, nbmt, (int)config364CmdIndex.velocityMin];
            pulseDivisor = moveProf[_CurrentLens, nbmt, (int)config364CmdIndex.pulseDivisor];
            rampDivisor = moveProf[_CurrentLens, nbmt, (int)config364CmdIndex.rampDivisor];
            if (sres != stepResolution)
            {
                // Scales the counts by 2 to the power of the resolution change: 16000 steps going
                // from 4 to 3 becomes 8000, the same distance in microns.
                int px = Convert.ToInt32((float)x * Math.Pow(2, stepResolution - sres));
                int py = Convert.ToInt32((float)y * Math.Pow(2, stepResolution - sres));
                SetStepPosition(px, py);
                _MicronsPerStep = _MicronPerRound / (float)(_FullStepsPerRound * Math.Pow(2, stepResolution));
            }
        }

        private void SetParcentricity(float[,] xymicrons)
        {
            System.Array.Copy(xymicrons, 0, ParXY, 0, xymicrons.Length);
        }

        /// <summary>
        /// Writes step counts by appending them to each axis's position command, X first, then Y.
        /// </summary>
        private void SetStepPosition(int xSteps, int ySteps)
        {
            string s = "";
            int p = 0;
            string r = null;
           firmwareComm.log.WriteToLog("new steps = " + xSteps + "/" + ySteps);
            s = getPositionCommands[p++] + xSteps.ToString();
            this.firmwareComm.SendCommand(s, modeStepper, true, ref r);
            s = getPositionCommands[p] + ySteps.ToString();
            this.firmwareComm.SendCommand(s, modeStepper, true, ref r);
        }

        /// <summary>
        /// Reads raw step counts, trying each axis up to Retries + 1 times; the count is parsed
        /// from 5 characters past "*ACP", and an axis with no matching reply stays 0.
        /// </summary>
        private void GetStepPosition(out int xSteps, out int ySteps)
        {
            string s = "";
            string r = "";
            int p = 0;
            int k;
            int m = 0;

            xSteps = 0;
            ySteps = 0;

            s = getPositionCommands[p++];
            for (m = 0; m <= Retries; m++)
            {
                this.firmwareComm.SendCommand(s, modeStepper, true, ref r);
                if (firmwareComm.commandReturnString.Length > 5)
                {
                    k = r.IndexOf("*ACP");
                    if (k > -1)
                    {
                        xSteps = (Convert.ToInt32(r.Substring(k + 5)));
                        break;
                    }
                }
            }

          s = getPositionCommands[p];
          for (m = 0; m <= Retries; m++)
          {
            this.firmwareComm.SendCommand(s, modeStepper, true, ref r);
            if(firmwareComm.commandReturnString.Length > 5)
            {
                k = r.IndexOf("*ACP");
                if (k > -1)
                {
                    ySteps = (Convert.ToInt32(r.Substring(k + 5)));
                    break;
                }
                }
            }
        }







        /// <summary>
        /// Reads both axes, up to Retries + 1 tries each, parsing the step count after the
        /// 5-character "*ACPX"/"*ACPY" tag and scaling by MicronsPerStep: "*ACPX16000" at 0.625
        /// gives 10000 µm. An axis with no valid reply keeps the tracked value. A negative result
        /// returns false and leaves tracking unchanged; otherwise tracking is updated and, with
        /// adjParXY, the active parcentric offset is subtracted to give lens coordinates.
        /// </summary>
        private bool GetPosition(out float xPos, out float yPos, bool adjParXY)
        {
            bool bSuccess = true;
            string r="";
            string s = "";
            int p = 0;
            int k;
            int m = 0;

            xPos = curXPos;
            yPos = curYPos;

            s = getPositionCommands[p++];
            for (m = 0; m <= Retries; m++)
            {
                this.firmwareComm.SendCommand(s, modeStepper, true, ref r);
                if (firmwareComm.commandReturnString.Length > 5)
                {
                    k = r.IndexOf("*ACPX");
                    if (k >= 0)
                    {
                        xPos = (Convert.ToSingle(r.Substring(k + 5))) * MicronsPerStep;
                        break;
                    }
                }
            }

            s = getPositionCommands[p];
            for (m = 0; m <= Retries; m++)
            {
                this.firmwareComm.SendCommand(s, modeStepper, true, ref r);
                if (firmwareComm.commandReturnString.Length > 5)
                {
                    k = r.IndexOf("*ACPY");
                    if (k >= 0)
                    {
                        yPos = (Convert.ToSingle(r.Substring(k + 5))) * MicronsPerStep;
                        break;
                    }
                }
            }


            if (xPos < 0.0f || yPos < 0.0f)
            {
                bSuccess = false;
            }
            else
            {
                curXPos = xPos;
                curYPos = yPos;
                if (adjParXY)
                {
                    if (bLensMagnifier)
                    {
                        xPos = xPos - ParXY[_CurrentLens, 2];
                        yPos = yPos - ParXY[_CurrentLens, 3];
                    }
                    else
                    {
                        xPos = xPos - ParXY[_CurrentLens, 0];
                        yPos = yPos - ParXY[_CurrentLens, 1];
                    }
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// Sends one status query per axis and splits each reply into status and switch values via
        /// GetReplyDigits; values stay 0 for short replies, and the result is true regardless.
        /// </summary>
        private bool GetStatus(out int xstat, out int ystat, out int xswitch, out int yswitch)
        {
            string r ="";

            string s = "";
            int p = 0;
            xstat = 0;
            ystat = 0;
            xswitch = 0;
            yswitch = 0;

            s = getStatusCommands[p];
            p++;
            this.firmwareComm.SendCommand(s, modeStepper, true, ref r);
            if (firmwareComm.commandReturnString.Length > 5)
            {
                r = GetReplyDigits(out xstat, out xswitch);
            }

            s = getStatusCommands[p];
            this.firmwareComm.SendCommand(s, modeStepper, true, ref r);
            if (firmwareComm.commandReturnString.Length > 5)
            {
                r = GetReplyDigits(out ystat, out yswitch);
            }

            return true;
        }

        /// <summary>
        /// A region is given by its maximum corner and lengths. Both lengths zero builds a box of
        /// plus or minus unknownSafeLen around the corner point; otherwise the region runs from max
        /// - len to max, so Xmax 80000 and lenX 25000 give 55000..80000 and, with a 2000 margin,
        /// safe X 57000..78000. Safe edges below 0 are set to 0.
        /// </summary>
        private void SetStageRegionInfo(int slide, float Xmax, float lenX, float Ymax, float lenY)
        {
            curRegion = slide;

            if (lenX == 0 && lenY == 0)
            {
                maxRegionX = Xmax + unknownSafeLen;
                maxRegionY = Ymax + unknownSafeLen;
                minRegionX = Xmax - unknownSafeLen;
                minRegionY = Ymax - unknownSafeLen;
            }
            else
            {
                maxRegionX = Xmax;
                maxRegionY = Ymax;
                minRegionX = maxRegionX - lenX;
                minRegionY = maxRegionY - lenY;
            }

            float ssOffset = (_CurrentLens < 0) ? 0 : SafeXYZone[_CurrentLens];
            minRegSafeX = minRegionX + ssOffset;
            maxRegSafeX = maxRegionX - ssOffset;
            minRegSafeY = minRegionY + ssOffset;
            maxRegSafeY = maxRegionY - ssOffset;
            if (minRegSafeX < 0) minRegSafeX = 0;
            if (maxRegSafeX < 0) maxRegSafeX = 0;
            if (minRegSafeY < 0) minRegSafeY = 0;
            if (maxRegSafeY < 0) maxRegSafeY = 0;
        }

        private void SetCapPosition(float posX, float posY)
        {
            capPosX = posX;
            capPosY = posY;
        }

        /// <summary>
        /// Converts the tracked position to lens coordinates and reports whether the cap lies
        /// within capDetectRadius. A cap at (10000, 10000) seen from (12000, 11000) is √5e6 ≈ 2236
        /// µm away, inside 3000, so true. The out value and result are the same; an unset cap gives
        /// false.
        /// </summary>
        private bool StageCapInView(out bool capweightDetected)
        {
            capweightDetected = false;


            if (capPosX < 0)
                return false;

            float curX = curXPos - ((bLensMagnifier) ? ParXY[_CurrentLens, 2] : ParXY[_CurrentLens, 0]);
            float curY = curYPos - ((bLensMagnifier) ? ParXY[_CurrentLens, 3] : ParXY[_CurrentLens, 1]);

            float dX = capPosX - curX;
            float dY = capPosY - curY;

            capweightDetected = (capDetectRadius * capDetectRadius) > (dX * dX + dY * dY);

            return capweightDetected;
        }







        /// <summary>
        /// Jogs relative to the tracked position with the Jog profile and no wait or verification.
        /// A target past a safe edge is put 50 µm inside it: tracked X 57990 plus 100 against a
        /// 58000 edge gives 57950. These bounds apply whatever curRegion is.
        /// </summary>
        private bool MoveStageEx(float x, float y)
        {
            tperf.Start();
            
            if(_CurrentMoveType != stageMoveType.Jog)
               SetMoveProfile(stageMoveType.Jog);

            curXPos += x;
            curYPos += y;

            curXPos = (curXPos < minRegSafeX) ? minRegSafeX + 50 : (curXPos > maxRegSafeX) ? maxRegSafeX - 50 : curXPos;
            curYPos = (curYPos < minRegSafeY) ? minRegSafeY + 50 : (curYPos > maxRegSafeY) ? maxRegSafeY - 50 : curYPos;

            int Xstp;
            int Ystp;
            string cutString1;
            string cutString2;

            Xstp = Convert.ToInt32(curXPos / MicronsPerStep);
            cutString1 = moveCommands[(int)moveCommandIndex.MoveXPos] + Xstp.ToString();
            Ystp = Convert.ToInt32(curYPos / MicronsPerStep);
            cutString2 = moveCommands[(int)moveCommandIndex.MoveYPos] + Ystp.ToString();

            firmwareComm.SendFast(cutString1, cutString2, moveCommands[(int)moveCommandIndex.APGGWoutQuery]);

            this.CurrentState = hardwareState.Idle;
            
            return true;
        }

        /// <summary>
        /// Shifts the stage by the parcentric difference between two lenses so the same sample
        /// point stays in view: offsets 120 for the old lens and 80 for the new one with xlast
        /// 30000 target 29960. When no move is needed the caller is notified at once through
        /// endOfThread with the saved state.
        /// </summary>
        private bool StageParcent(int curobj, int newobj, float xlast, float ylast)
        {
            bool bSuccess = true;
            float dX = 0.0f;
            float dY = 0.0f;

            if (newobj == _CurrentLens || curobj < 0)
            {
                endOfThread(_savedState);
                return true;
            }

            if(bLensMagnifier)
            {
                dX = ParXY[newobj,2] - ParXY[curobj,2];
                dY = ParXY[newobj,3] - ParXY[curobj,3];
            }
            else
            {
                dX = ParXY[newobj,0] - ParXY[curobj,0];
                dY = ParXY[newobj,1] - ParXY[curobj,1];
            }

            if (dX == 0 && dY == 0)
            {
                endOfThread(_savedState);
            }
            else
            {
                bSuccess = MoveStage(stageMoveType.Async, xlast + dX, ylast + dY);
            }
            _CurrentLens = newobj;

            return bSuccess;
        }

        /// <summary>
        /// Moves by the difference between the magnifier and objective parcentric columns of the
        /// current lens, then records the new magnifier state; with no difference, or no change
        /// requested, the caller is notified at once.
        /// </summary>
        private bool StageChangeLensMagnifier(bool bMagnifier)
        {
            bool bSuccess = true;
            float dX = 0.0f;
            float dY = 0.0f;

            if (bMagnifier != bLensMagnifier)
            {
                if (bMagnifier)
                {
                    dX = ParXY[_CurrentLens, 2] - ParXY[_CurrentLens, 0];
                    dY = ParXY[_CurrentLens, 3] - ParXY[_CurrentLens, 1];
                }
                else
                {
                    dX = ParXY[_CurrentLens, 0] - ParXY[_CurrentLens, 2];
                    dY = ParXY[_CurrentLens, 1] - ParXY[_CurrentLens, 3];
                }
                if (dX == 0 && dY == 0)
                {
                    endOfThread(_savedState);
                }
                else
                {
                    bSuccess = MoveStageRel(stageMoveType.Async, dX, dY);
                }
                bLensMagnifier = bMagnifier;
            }
            else
                endOfThread(_savedState);
            return bSuccess;
        }

        /// <summary>
        /// Types 10..19 build on the tracked position without a query; others read the stage and
        /// read again when either axis comes back 0.
        /// </summary>
        private bool MoveStageRel(stageMoveType typeMove, float x, float y)
        {
            float curX, curY;

            if((int)typeMove >= 10 && (int)typeMove<20)
            {
                curX = curXPos;
                curY = curYPos;
            }
            else
            {
                GetPosition(out curX, out curY, false);
                if (curX == 0 || curY == 0)
                    GetPosition(out curX, out curY, false);
            }

            return MoveStageVerified(typeMove, curX + x, curY + y, Retries, micronDiff);
        }

        /// <summary>
        /// Moves up to moveRetries times and accepts the first attempt whose read-back is within
        /// delta on both axes: target 10000 and reading 10002.5 pass with delta 3. With moveRetries
        /// 0 it returns false without moving; types 10..19 return after the first move.
        /// </summary>
        private bool MoveStageVerified(stageMoveType typeMove, float x, float y, int moveRetries, float delta)
        {
            bool bSuccess = false;

            for (int i = 0; i < moveRetries; i++)
            {
                bSuccess = MoveStage(typeMove, x, y);
                if (bSuccess == false)
                    break;
                if ((int)typeMove >= 10 && (int)typeMove < 20)
                    break; // No verification...

                float newX;
                float newY;
                GetPosition(out newX, out newY, false);
                if (Compare2Pos(x, newX, delta) && Compare2Pos(y, newY, delta))
                    break;

                bSuccess = false;
            }

            return bSuccess;
        }

        private bool Compare2Pos(float p1, float p2, float delta)
        {
            bool bSuccess = true;
            float p = p1 - p2;

            if (Math.Abs(p) > delta)
                bSuccess = false;

            return bSuccess;
        }

        /// <summary>
        /// Clamps the target to the safe region when a region is set, otherwise to the stage
        /// limits, logging any change. It sends X and Y step targets (10000 µm at 0.625 is 16000
        /// steps) and the start command stripped of its query suffix, then polls status until the
        /// suffix's bitmask is met. Types 10..19 return once polling starts; others block until the
        /// thread stops and throw on timeout.
        /// </summary>
        private bool MoveStage(stageMoveType typeMove, float x, float y)
        {
            bool bSuccess = true;
            string bitmask = "";
            string actualCommand = "";
            string command = "";
            string lastresult = null;

             // SendCommandToFirmware hands commandEndMethod to the thread's end handler, which
             // notifies the caller once.
          
            if (typeMove != this._CurrentMoveType || curmoveLens != _CurrentLens)
                SetMoveProfile(typeMove);

            float moveX, moveY;
            if (curRegion > 0)
            {
                moveX = (x < minRegSafeX) ? minRegSafeX : (x > maxRegSafeX) ? maxRegSafeX : x;
                moveY = (y < minRegSafeY) ? minRegSafeY : (y > maxRegSafeY) ? maxRegSafeY : y;
            }
            else
            {
                moveX = (x < minStageX) ? minStageX : (x > maxStageX) ? maxStageX : x;
                moveY = (y < minStageY) ? minStageY : (y > maxStageY) ? maxStageY : y;
            }

            if (moveX != x || moveY != y)
            {
                string limitMsg = "Stage move limited by region... target: [{0}, {1}] actual: [{2}, {3}]";
                firmwareComm.log.WriteToLog(string.Format(limitMsg, x, y, moveX, moveY));
                limitMsg = "Current Region: {0}, Min:[{1}, {2}] Max: [{3}, {4}]";
                firmwareComm.log.WriteToLog(string.Format(limitMsg, curRegion, minRegSafeX, minRegSafeY, maxRegSafeX, maxRegSafeY));
            }

            int steps;
            steps = Convert.ToInt32(moveX / MicronsPerStep);
            command = moveCommands[(int)moveCommandIndex.MoveXPos] + steps.ToString();
            this.firmwareComm.SendCommand(command, modeStepper, false, ref lastresult);

            steps = Convert.ToInt32(moveY / MicronsPerStep);
            command = moveCommands[(int)moveCommandIndex.MoveYPos] + steps.ToString();
            this.firmwareComm.SendCommand(command, modeStepper, false, ref lastresult);

            command = moveCommands[(int)moveCommandIndex.APGGWithQuery];

            // Splits the start command into the string actually sent and the status bitmask that
            // threadCondition waits for.
            CheckQueryStatusCommand(command, out bitmask, out actualCommand);
            this.firmwareComm.SendCommand(actualCommand, modeStepper, false, ref lastresult);

            actualCommand = getStatusCommands[0];
            command = actualCommand;

          
            if (typeMove == stageMoveType.AsyncFast)
            {
                queryInterval = 25;
                sleeptime = 25;
            }

            if (!SendCommandToFirmware(command, actualCommand, bitmask, moveTime))
            {
                this.CurrentState = hardwareState.Error;
                bSuccess = false;
            }

            if((int)typeMove >= 10 && (int)typeMove < 20)
            {
                curXPos = moveX;
                curYPos = moveY;
                return bSuccess;
            }

            // Blocks the calling thread until the polling thread stops, checking every sleeptime
            // ms.
            if (Instrument.commandThread != null)
            {
                while (Instrument.commandThread.ThreadState != ThreadState.Stopped)
                {
                    System.Threading.Thread.Sleep(sleeptime);
                }
            }

            if (Instrument.timeoutFlag)
            {
                bSuccess = false;
                _currentState = hardwareState.Error;
                throw new Exception(firmwareComm.log.GetMessage(msgID.ErrorStageTimeout));
            }

            _currentState = hardwareState.Idle;
            curXPos = moveX;
            curYPos = moveY;

            return bSuccess;
        }

        /// <summary>
        /// Same clamping and step conversion as MoveStage but unlogged, sent without a status query
        /// and with no wait; the tracked position is updated at once, so callers must wait out the
        /// move themselves.
        /// </summary>
        private bool MoveStageAsync(float x, float y)
        {
            string command = "";
            string lastresult = null;

            float moveX, moveY;
            if (curRegion > 0)
            {
                moveX = (x < minRegSafeX) ? minRegSafeX : (x > maxRegSafeX) ? maxRegSafeX : x;
                moveY = (y < minRegSafeY) ? minRegSafeY : (y > maxRegSafeY) ? maxRegSafeY : y;
            }
            else
            {
                moveX = (x < minStageX) ? minStageX : (x > maxStageX) ? maxStageX : x;
                moveY = (y < minStageY) ? minStageY : (y > maxStageY) ? maxStageY : y;
            }

            int steps;
            steps = Convert.ToInt32(moveX / MicronsPerStep);
            command = moveCommands[(int)moveCommandIndex.MoveXPos] + steps.ToString();
            this.firmwareComm.SendCommand(command, comPort.enmCOMMode.CharNoQuery, false, ref lastresult);

            steps = Convert.ToInt32(moveY / MicronsPerStep);
            command = moveCommands[(int)moveCommandIndex.MoveYPos] + steps.ToString();
            this.firmwareComm.SendCommand(command, comPort.enmCOMMode.CharNoQuery, false, ref lastresult);

            command = moveCommands[(int)moveCommandIndex.APGGWoutQuery];
            this.firmwareComm.SendCommand(command, comPort.enmCOMMode.CharNoQuery, false, ref lastresult);

            curXPos = moveX;
            curYPos = moveY;

            this._currentState = hardwareState.Idle;

            return true;
        }

        /// <summary>
        /// Runs the homing command list until the first null slot. Commands with a query suffix
        /// start a polling thread and block until it stops; stepperHoming keeps threadCondition
        /// from ending on limit switches. The caller's end delegate is held back until the
        /// lastHomeAPGG step so it fires once. Any timeout or send error restores the delegate and
        /// returns false.
        /// </summary>
        private bool HomeStage()
        {
            bool bSuccess = true;
            bool CheckQuery = false;
            
            string CurrentCommand = "";
            string APGG_command = "";
            string QueryStatus = "";
            string EntireCommand = "";
            string Reply = null;
            
            int pps;

            // Homing polls every 500 ms; the value is not put back here, and the next Execute call
            // resets it to 100.
            queryInterval = 500;
            instrumentDelegate realendmethod = commandEndMethod;
            commandEndMethod = null;
            stepperHoming = true;
            firmwareComm.log.WriteToLog(msgID.StageManualHomingBegin);
            for (pps = 0; pps < (homeCommands.Length); pps++)
            {
                CurrentCommand = homeCommands[pps];
                if (CurrentCommand == null)
                    break;

                CheckQuery = CheckQueryStatusCommand(CurrentCommand, out QueryStatus, out EntireCommand);
                firmwareComm.SendCommand(EntireCommand, modeStepper, false, ref Reply);
                Thread.Sleep(cmdDelay);
                if (CheckQuery == true)
                {
                    if (pps == lastHomeAPGG)
                        commandEndMethod = realendmethod;

                    APGG_command = getStatusCommands[0];
                    CurrentCommand = APGG_command;
                    
                    if (!SendCommandToFirmware(CurrentCommand, APGG_command, QueryStatus, 25000))
                    {
                        this.CurrentState = hardwareState.Error;
                        bSuccess = false;

                        return bSuccess;
                    }
                    if (Instrument.commandThread != null)
                    {
                        while (Instrument.commandThread.ThreadState != ThreadState.Stopped)
                        {
                            System.Threading.Thread.Sleep(queryDelay);
                        }
                    }
                    
                    // A failed step ends homing: stepperHoming is cleared and the delegate restored.
                    if (Instrument.timeoutFlag || Instrument.commandSendError)
                    {
                        _currentState = hardwareState.Error;
                        stepperHoming = false;
                        commandEndMethod = realendmethod;
                        return false;
                    }
                }
            }
            stepperHoming = false;
            firmwareComm.log.WriteToLog(msgID.StageManualHomingEnd);
            _currentState = hardwareState.Idle;
            // Reads the position after homing so the tracked position matches the card's counters.
            GetPosition(out curXPos, out curYPos, false);
            commandEndMethod = realendmethod;
            return bSuccess;
        }


        /// <summary>
        /// Microns-per-second to card velocity units: 2^(2+4+16) / 14745600 is 0.2844, times
        /// 200/2000 gives about 0.02844 with the defaults, so 1000 µm/s is about 28.4 units.
        /// </summary>
        private void CalcSpeedMult()
        {
            float speedScale = (float)(Math.Pow(2, (pulseDivisor + stepResolution + 16)) / clkFrequency);
            speedToVmax = speedScale * _FullStepsPerRound / _MicronPerRound;
        }
        
        /// <summary>
        /// Adds 0.49 before Convert.ToInt32 rounds to nearest, so most fractions round up: 1.7
        /// becomes 2 and 2.3 becomes 3.
        /// </summary>
        private int CalcVmax(float speed)
        {
            return Convert.ToInt32((speed * speedToVmax) + 0.49f);
        }
    
        /// <summary>
        /// Inverse of CalcVmax without rounding: 500 units over 0.02844 is about 17578 µm/s.
        /// </summary>
        private float CalcSpeed(int Vel)
        {
            return Vel / speedToVmax;
        }

        /// <summary>
        /// Card acceleration units per µm/s²: 2^(2+4+6+29) over the clock squared is 512/50625,
        /// times 0.1 is about 0.00101 with the defaults, so Amax 2047 is about 2.02e6 µm/s².
        /// </summary>
        private void CalcAccelMult()
        {
            float accelScale = (float)(Math.Pow(2, (pulseDivisor + stepResolution + rampDivisor + 29)) / clkFrequency);
            accelScale /= clkFrequency;
            accelToAmax = accelScale * _FullStepsPerRound / _MicronPerRound;
        }
        
        private int CalcAmax(float accel)
        {
          return Convert.ToInt32(accel * accelToAmax);
        }

        private float CalcAccel(int Amax)
        {
          return Amax / accelToAmax;
        }



        private float StepToMicron(int steps)
        {
            return steps * MicronsPerStep;
        }
        
        /// <summary>
        /// Rounds to the nearest step through Convert.ToInt32; the step size depends on the loaded
        /// profile's resolution.
        /// </summary>
        private int MicronToStep(float microns)
        {
            return Convert.ToInt32(microns / MicronsPerStep);
        }


        
        /// <summary>
        /// Rereads the stage XML, replaces its IR offsets with the current values and writes it
        /// back; then rereads the turret XML and writes it back only when SetObjStageInfo accepts
        /// the current profile, parcentric and safe-zone tables. With bRead true the files are only
        /// read. Read or write failures are logged and thrown with the file name.
        /// </summary>
        private void saveXMLfiles(bool bRead)
        {
             string r = files.GetXMLFilename(XMLFile.Stage, false);
             FileStream fs = new FileStream(r, FileMode.Open);
             XmlSerializer ser;
             stageSerializer os;
           
             string errMsg;
             string msgFormat;

            try
            {
                ser = new XmlSerializer(typeof(stageSerializer));
                os = (stageSerializer)ser.Deserialize(fs);
                fs.Close();
            }
            catch (Exception e)
            {
                fs.Close();
                msgFormat = firmwareComm.log.GetMessage(msgID.NoInstrumentDescriptionFound);
                errMsg = string.Format(msgFormat, "Stage", r);
                firmwareComm.log.WriteToLog(errMsg);
                firmwareComm.log.WriteToLog(e.Message);
                throw new Exception(errMsg);
            }

            try
            {
                if (!bRead)
                {
                    var writer = new StreamWriter(r);
                    os.IROffsetX = irOffsetX;
                    os.IROffsetY = irOffsetY;
                    ser.Serialize(writer, os);
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                msgFormat = firmwareComm.log.GetMessage(msgID.ErrorWritingXMLFile);
                errMsg = string.Format(msgFormat, "Stage", r);
                firmwareComm.log.WriteToLog(errMsg);
                firmwareComm.log.WriteToLog(e.Message);
                throw new Exception(errMsg);
            }

            r = files.GetXMLFilename(XMLFile.LensTurretMove, false);
            fs = new FileStream(r, FileMode.Open);
            turretSerializer ts;
            try
            {
                ser = new XmlSerializer(typeof(turretSerializer));
                ts = (turretSerializer)ser.Deserialize(fs);
                fs.Close();
            }
            catch (Exception e)
            {
                fs.Close();
                msgFormat = firmwareComm.log.GetMessage(msgID.NoInstrumentDescriptionFound);
                errMsg = string.Format(msgFormat, "Stage", r);
                firmwareComm.log.WriteToLog(errMsg);
                firmwareComm.log.WriteToLog(e.Message);
                throw new Exception(errMsg);
            }
            try
            {
                if (!bRead)
                {
                    if (ts.SetObjStageInfo(moveProf, ParXY, SafeXYZone))
                    {
                        var writer = new StreamWriter(r);
                        ser.Serialize(writer, ts);
                        writer.Close();
                    }
                }
            }
            catch (Exception e)
            {
                msgFormat = firmwareComm.log.GetMessage(msgID.ErrorWritingXMLFile);
                errMsg = string.Format(msgFormat, "Stage", r);
                firmwareComm.log.WriteToLog(errMsg);
                firmwareComm.log.WriteToLog(e.Message);
                throw new Exception(errMsg);
            }
        }
    }
}
