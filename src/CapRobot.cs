/*
 * Drives a cap robot's single Z axis over a serial firmware link. Initialize loads the command
 * strings from hardwareoperations.xml and the axis settings from the cap robot XML file, then
 * sends the speed and currents to the firmware. Execute is the entry point: a SET runs a move, a
 * homing run, a stop or an insert/remove sequence, and a GET reports status, offsets or position.
 * Each move sends one relative step command, then starts a background thread that polls status
 * until a bit mask matches, and blocks until that thread stops. The step position curPos is kept
 * on the host and corrected from the stop reply.
 */
namespace Hardware
{
    using System;
    using System.Threading;

    using System.IO;
    using System.Xml.Serialization;
    using CommonTypesParms;
    using JH.CommBase;

    using HardwareBase;

	public class CapRobot : CaptureDevice
    {
        /// <summary>
        /// These command tables are filled by Initialize from the CapRobot entries of
        /// hardwareoperations.xml; the fixed sizes are the most strings each command may supply.
        /// </summary>
        public string[] moveCommands = new string[3];
        public string[] homeCommands = new string[7];
        public string[] stopCommands = new string[2];
        public string[] getStatusCommands = new string[2];
        public string[] shutdownCommands = new string[2];
        /// <summary>
        /// Indexes into axisConfigurations and axisConfigurationCommands;
        /// SendConfigurationParameters sends only the first three (Speed, HoldCurrent,
        /// DriveCurrent).
        /// </summary>
        public enum configCommandIndex
        {
            Speed,
            HoldCurrent,
            DriveCurrent,
            VelocityMax,
            VelocityMin,
            ForkOffsetX,
            ForkOffsetY,
            MicronPerRound,
            FullStepsPerRound
        }
        /// <summary>
        /// Both arrays are indexed by configCommandIndex: a command prefix and the number appended
        /// to it.
        /// </summary>
        public string[] axisConfigurationCommands = new string[40];
        public int[] axisConfigurations = new int[40];
        /// <summary>
        /// Timer period passed to the polling thread for each move.
        /// </summary>
        public int moveTime = 8000;

        /// <summary>
        /// Set by DropContainer when a container is left at the middle position with capWeight
        /// other than 1; the next PickupContainer then stops at the middle as well and clears it.
        /// </summary>
        private bool WeightOnCap = false;
        /// <summary>
        /// Starts true and is cleared by Execute just before an insert or remove sequence;
        /// StopCapRobot sets it, so the sequence skips every step that has not yet begun.
        /// </summary>
        bool stopCaprobotOps = true;

        protected int _Speed = 300;
        protected int _SwitchReleaseSpeed = 300;
        protected float _safePositionZ = 20000.0F;
        protected float _MicronsPerStep = 1.0F;
        protected int _MaxPosition = 32000;
        protected int _MinPosition = -32000;
        protected float _StepSpinGearRatio = 1.4667F;
        protected int _StepResolution = 1;
        protected int _FullStepsPerRound = 200;
        protected float _SpindlePitch = 1270.0F;

        /// <summary>
        /// Axis position in steps, with 0 at the point where HomeCapRobot finished.
        /// </summary>
        private int curPos = 0;

        /// <summary>
        /// Bit values that GetReplyDigits adds together; with noResponse as 0, hasStopped is 1 and
        /// isMoving is 2.
        /// </summary>
        private enum stepperStatus
        {
            noResponse,
            hasStopped,
            isMoving,
            Switch1 = 4,
            Switch2 = 8,
            NotSwitch = 16,
            outofRange = 32
        }


        /// <summary>
        /// Signed step count of the last absolute move; StopCapRobot uses its sign to decide which
        /// way to correct curPos.
        /// </summary>
        private int stepsToMove = 0;

        /// <summary>
        /// Last named position reached by MoveCapRobotEx; it is reported by CMD_GET_POSITION.
        /// </summary>
        private crPosition curExPos = crPosition.up;

        /// <summary>
        /// Target Z in microns for each crPosition, loaded by GetConfigParameters.
        /// </summary>
        private float[] CapRobotPosition = new float[3];
        private float ForkLength = 0.0F;

        public CapRobot() : base()
        {
            // Used by SendCommandToFirmware as the wait between the polling thread's commands.
            queryInterval = 50;
        }

        /// <summary>
        /// Stop any movement of the cap robot.
        /// </summary>
        public override bool StopNow()
        {
            return StopCapRobot();
        }

        /// <summary>
        /// Function specific to the instrument that is called when the instrument is done with its current operation
        /// </summary>
        /// <param name="state"> last state of the instrument</param>
        public void endOfThread(hardwareState state)
        {
            CurrentState = state;
        }

        /// <summary>
        /// Condition checked by the firmware thread to decide whether the current operation has ended.
        /// </summary>
        /// <param name="s"> expected status bit mask; a leading '-' inverts the check</param>
        public bool threadCondition(string s)
        {
            // In simulation the end condition holds at once, so every polling thread ends on its
            // first check.
            if (firmwareComm.simulate)
                return true;
            bool invert = false;
            // A leading '-' survives Convert.ToInt32, so "-8" parses to -8, Math.Abs turns it into
            // 8, and the test then passes while the Switch2 bit is clear.
            if (s[0] == '-')
                invert = true;
            int mask = Convert.ToInt32(s);
            mask = Math.Abs(mask);
            int status = 0;
            // A reply of five characters or fewer counts as not finished, so polling goes on.
            if (firmwareComm.commandReturnString.Length > 5)
            {
                int motionDigit = 0;
                int switchDigit = 0;

                GetReplyDigits(out status, out motionDigit, out switchDigit);

                if (!invert)
                {
                    // With mask "1", a status of 9 (stopped plus Switch2) gives 9 & 1 = 1, which
                    // ends the thread.
                    return ((status & mask) == mask);
                }
                else
                {
                    return ((status & mask) != mask);
                }
            }
            return false;
        }

        /// <summary>
        /// This functions initializes the cap robot hardware
        /// </summary>
        public override bool Initialize()
        {
            mode = comPort.enmCOMMode.COMMAND_MODE;
            string initFile, errMsg;
            initFile = "hardwareoperations.xml";
            FileStream fs = new FileStream(initFile, FileMode.Open, FileAccess.Read);

            FileManager.HardwareOperations serial;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(FileManager.HardwareOperations));
                serial = (FileManager.HardwareOperations)serializer.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                errMsg = firmwareComm.log.GetMessage(FileManager.msgID.Gnr_Init_Cfg_Fail);
                throw (new System.Exception(string.Format(errMsg, "CapRobot", initFile)));
            }

            int n;
            // Each CapRobot entry's strings are copied in order into the table that matches its
            // CommandID. An entry with more strings than its table holds throws, and a later entry
            // with the same ID overwrites from index 0.
            for (int m = 0; m < serial.Commands.Length; m++)
            {
                if (serial.Commands[m].HardwareType ==
                    (int)HardwareTypes.Hardware.CapRobot)
                    switch (serial.Commands[m].CommandID)
                    {
                        case (int)HardwareConfiguration.Configure.AxisConfiguration:
                            n = 0;
                            for (int i = 0; i < serial.Commands[m].Commandstrings.Length; i++)
                            {
                                axisConfigurationCommands[n++] = serial.Commands[m].Commandstrings[i];
                            }
                            break;
                        case (int)HardwareFunctions.Command.Move:
                            n = 0;
                            for (int i = 0; i < serial.Commands[m].Commandstrings.Length; i++)
                            {
                                moveCommands[n++] = serial.Commands[m].Commandstrings[i];
                            }
                            break;
                        case (int)HardwareFunctions.Command.Home:
                            n = 0;
                            for (int i = 0; i < serial.Commands[m].Commandstrings.Length; i++)
                            {
                                homeCommands[n++] = serial.Commands[m].Commandstrings[i];
                            }
                            break;
                        case (int)HardwareFunctions.Command.Stop:
                            n = 0;
                            for (int i = 0; i < serial.Commands[m].Commandstrings.Length; i++)
                            {
                                stopCommands[n++] = serial.Commands[m].Commandstrings[i];
                            }
                            break;
                        case (int)HardwareFunctions.Command.Shutdown:
                            n = 0;
                            for (int i = 0; i < serial.Commands[m].Commandstrings.Length; i++)
                            {
                                shutdownCommands[n++] = serial.Commands[m].Commandstrings[i];
                            }
                            break;
                        case (int)HardwareFunctions.Command.Status:
                            n = 0;
                            for (int i = 0; i < serial.Commands[m].Commandstrings.Length; i++)
                            {
                                getStatusCommands[n++] = serial.Commands[m].Commandstrings[i];
                            }
                            break;
                        default:
                            break;
                    }
            }

            // The axis values must be loaded from the file before SendConfigurationParameters
            // formats them.
            GetConfigParameters();
            SendConfigurationParameters();
            Type = hardwareType.CAP_ROBOT;
            CurrentState = hardwareState.Idle;

            return true;
        }

        /// <summary>
        /// This functions shuts down the cap robot hardware
        /// </summary>
        public override bool Shutdown()
        {
            return true;
        }

        /// <summary>
        /// This functions break down the strings into the required activity
        /// </summary>
        public override bool Execute(hardwareAction action, hardwareCommands command,
            HardwareParameters parmsIn, out HardwareParameters parms)
        {
            bool ret;
            // parms and parmsOut are the same object, so the GET branch writes its results
            // straight into parmsOut.
            HardwareParameters parmsOut = new HardwareParameters();
            string exeMessage;

            ret = true;
            parms = parmsOut;
            mode = comPort.enmCOMMode.COMMAND_MODE;

            try
            {
                if (action == hardwareAction.actionSET)
                {
                    // Only an idle robot accepts an action; the state stays Executing until the
                    // command's code or the thread end callback sets it back.
                    if (CurrentState == hardwareState.Idle)
                    {
                        CurrentState = hardwareState.Executing;
                        float tempZ;
                        switch (command)
                        {
                            // These commands do nothing here, so the robot goes back to Idle.
                            case hardwareCommands.CMD_INIT:
                            case hardwareCommands.CMD_SHUTDOWN:
                            case hardwareCommands.CMD_GETSTATUS:
                            case hardwareCommands.CMD_GET_OFFSET:
                                CurrentState = hardwareState.Idle;
                                break;
                            case hardwareCommands.CMD_MOVE:
                                // With no parameters the target is 0 µm, which MicronToStep turns
                                // into step 0, so the robot goes back to the homed position.
                                tempZ = parmsIn == null ? 0 : parmsIn.PositionZ;
                                ret = MoveCapRobot(tempZ);
                                break;
                            case hardwareCommands.CMD_MOVEEX:
                                if (parmsIn == null)
                                {
                                    CurrentState = hardwareState.Idle;
                                    break;
                                }
                                // intValue1 carries the crPosition number; any other value leaves
                                // the robot Idle without moving.
                                switch (parmsIn.intValue1)
                                {
                                    case (int)crPosition.up:
                                        ret = MoveCapRobotEx(crPosition.up);
                                        break;
                                    case (int)crPosition.middle:
                                        ret = MoveCapRobotEx(crPosition.middle);
                                        break;
                                    case (int)crPosition.down:
                                        ret = MoveCapRobotEx(crPosition.down);
                                        break;
                                    default:
                                        CurrentState = hardwareState.Idle;
                                        break;
                                }

                                break;
                            // After homing the axis configuration is sent again, then the robot
                            // goes to the up position only if homing succeeded.
                            case hardwareCommands.CMD_HOME:
                                ret = HomeCapRobot();
                                SendConfigurationParameters();
                                if (ret)
                                    ret = MoveCapRobotEx(crPosition.up);
                                break;
                            case hardwareCommands.CMD_STOP:
                                ret = StopCapRobot();
                                CurrentState = hardwareState.Idle;
                                break;
                            case hardwareCommands.CMD_CR_INSERT:
                                if (parmsIn == null)
                                {
                                    CurrentState = hardwareState.Idle;
                                    break;
                                }
                                // This clears any earlier stop so the new sequence can run; a
                                // StopNow during the sequence sets the flag again.
                                stopCaprobotOps = false;
                                ret = PickupContainer(parmsIn.boolValue, parmsIn.intValue1);
                                break;
                            case hardwareCommands.CMD_CR_REMOVE:
                                if (parmsIn == null)
                                {
                                    CurrentState = hardwareState.Idle;
                                    break;
                                }
                                stopCaprobotOps = false;
                                ret = DropContainer(parmsIn.boolValue, parmsIn.intValue1);
                                break;
                            default:
                                CurrentState = hardwareState.Idle;
                                break;
                        }   // end switch(command)
                    }
                    else
                    {
                        ret = false;
                        exeMessage = firmwareComm.log.GetMessage(FileManager.msgID.Gnr_Not_Idle);
                        throw (new System.Exception(string.Format(exeMessage, "Cap Robot", "Execute")));
                    }
                }   // end if(action==hardwareAction.actionSET)

                if (action == hardwareAction.actionGET)
                {
                    if (CurrentState == hardwareState.Idle)
                    {
                        // Clears any callback that was set, so a later SendCommandToFirmware falls
                        // back to endOfThread.
                        commandEndMethod = null;
                        switch (command)
                        {
                            case hardwareCommands.CMD_GETSTATUS:
                                ret = GetCapRobotStatus(out parms.intValue1, out parms.intValue2);
                                break;
                            case hardwareCommands.CMD_GET_OFFSET:
                                parms.PositionX = CaptureOffsetX;
                                parms.PositionY = CaptureOffsetY;
                                parms.singleValue1 = ForkLength;
                                break;
                            case hardwareCommands.CMD_GET_POSITION:
                                // The host-side step count converted to microns; it comes from no
                                // firmware query.
                                parms.PositionZ = StepToMicron(curPos);
                                parms.intValue1 = (int)curExPos;
                                break;
                            default:
                                break;
                        }   // end switch(command)
                    }
                    else
                    {
                        ret = false;
                        exeMessage = firmwareComm.log.GetMessage(FileManager.msgID.Gnr_Not_Idle);
                        throw (new System.Exception(string.Format(exeMessage, "Cap Robot", "Get")));
                    }
                }   // end if(action==hardwareAction.actionGET)
            }
            catch (System.Exception ex)
            {
                // Failures are logged with the action and command, then rethrown to the caller,
                // including the not-idle exceptions thrown above.
                exeMessage = firmwareComm.log.GetMessage(FileManager.msgID.Ser_Cmd_Err);
                firmwareComm.log.WriteToLog(string.Format(exeMessage, "CapRobot",
                    action, command));
                firmwareComm.log.WriteToLog(ex.Message);
                parms = parmsOut;
                throw ex;
            }
            parms = parmsOut;
            return ret;
        }

        /// <summary>
        /// This functions get the configuration data that is required for firmware 
        /// from an xml file. 
        /// </summary> 
        public override bool GetConfigParameters()
        {
            // The values read here set the motion scaling, so a change to the file takes effect
            // only on the next call.
            string fileName = files.GetXMLFilename(FileManager.XMLFile.Caprobot, false);

            FileStream fs = new FileStream(fileName, FileMode.Open);

            FileManager.caprobotSerializer param;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(FileManager.caprobotSerializer));
                param = (FileManager.caprobotSerializer)serializer.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                string errMsg;
                errMsg = firmwareComm.log.GetMessage(FileManager.msgID.Gnr_Init_Cfg_Fail);

                throw (new System.Exception(string.Format(errMsg, "CapRobot", fileName)));
            }

            // Speed is stored twice: in the axis table for SendConfigurationParameters and in the
            // Speed property.
            axisConfigurations[(int)configCommandIndex.Speed] = param.Speed;
            axisConfigurations[(int)configCommandIndex.HoldCurrent] = param.HoldCurrent;
            axisConfigurations[(int)configCommandIndex.DriveCurrent] = param.DriveCurrent;
            SwitchReleaseSpeed = param.SwitchRelSpeed;
            Speed = param.Speed;
            CapRobotPosition[(int)crPosition.up] = param.TopPosition;
            CapRobotPosition[(int)crPosition.middle] = param.MidPosition;
            CapRobotPosition[(int)crPosition.down] = param.BottomPosition;
            CaptureOffsetX = param.CaptureOffsetX;
            CaptureOffsetY = param.CaptureOffsetY;
            ForkLength = param.ForkLength;
            StepSpinGearRatio = param.StepSpinGearRatio;
            SpindlePitch = param.SpindlePitch;
            FullStepsPerRound = param.FullStepsPerRound;
            // With the defaults 1270 × 1.4667 / 200 ≈ 9.3135 µm per step. A FullStepsPerRound of 0
            // in the file would make this infinite and every step conversion 0.
            MicronsPerStep = SpindlePitch * StepSpinGearRatio / FullStepsPerRound;

            return true;
        }

        /// <summary>
        /// This functions sends commands to the firmware and actively registers replies 
        /// from the firmware during the movement of the robot.
        /// </summary> 
        public override bool SendCommandToFirmware(string c1, string c2,string exp, int timerperiod)
        {
            mode = comPort.enmCOMMode.COMMAND_MODE;

            // The thread alternates c1 and c2 and tests each reply with threadCondition against
            // exp until it holds or timerperiod runs out.
            FirmwareThreadCommunication thread =
                new FirmwareThreadCommunication(c1, c2, exp, firmwareComm, 0);
            thread.timerPeriod = timerperiod;
            thread.waitBetweenCommandsPeriod = queryInterval;
            // A callback set by the caller takes over from endOfThread, so CurrentState is then
            // not set by this class when the thread ends.
            if (commandEndMethod != null)
            {
                thread.commandEndMethod = commandEndMethod;
            }
            else
            {
                thread.commandEndMethod = endOfThread;
            }
            thread.threadEndCondition = threadCondition;
            commandThread = new
                Thread(new ThreadStart(thread.FirmwareCommandThread));
            commandThread.Start();
            // Returns as soon as the thread starts; callers wait by polling
            // commandThread.ThreadState.
            return true;

        }

        public int Speed
        {
            get
            {
                return _Speed;
            }
            set
            {
                _Speed = value;
            }
        }

        public int SwitchReleaseSpeed
        {
            get
            {
                return _SwitchReleaseSpeed;
            }
            set
            {
                _SwitchReleaseSpeed = value;
            }
        }

        public float SafePositionZ
        {
            get
            {
                return _safePositionZ;
            }
            set
            {
                _safePositionZ = value;
            }
        }

        /// <summary>
        /// Derived from pitch, gear ratio and steps per round in GetConfigParameters; both
        /// StepToMicron and MicronToStep depend on it.
        /// </summary>
        public float MicronsPerStep
        {
            get
            {
                return _MicronsPerStep;
            }
            set
            {
                _MicronsPerStep = value;
            }
        }

        public int MaxPosition
        {
            get
            {
                return _MaxPosition;
            }
            set
            {
                _MaxPosition = value;
            }
        }

        public int MinPosition
        {
            get
            {
                return _MinPosition;
            }
            set
            {
                _MinPosition = value;
            }
        }

        public float StepSpinGearRatio
        {
            get
            {
                return _StepSpinGearRatio;
            }
            set
            {
                _StepSpinGearRatio = value;
            }
        }

        public int StepResolution
        {
            get
            {
                return _StepResolution;
            }
            set
            {
                _StepResolution = value;
            }
        }

        public int FullStepsPerRound
        {
            get
            {
                return _FullStepsPerRound;
            }
            set
            {
                _FullStepsPerRound = value;
            }
        }

        public float SpindlePitch
        {
            get
            {
                return _SpindlePitch;
            }
            set
            {
                _SpindlePitch = value;
            }
        }

        /// <summary>
        /// This functions  sends the required configuration data to the firmware.
        /// </summary> 
        public void SendConfigurationParameters()
        {
            firmwareComm.log.WriteToLog(FileManager.msgID.Ser_Init_Start);
            string command;
            string reply = null;
            // Only indices 0 to 2 are sent; the other configCommandIndex entries are never
            // transmitted.
            for (int i = 0; i < 3; i++)
            {
                if (i == (int)configCommandIndex.Speed)
                {
                    // Speed is padded to four digits and the currents to three, for example 300
                    // gives "0300" and 5 gives "005".
                    command = axisConfigurationCommands[i] +
                        axisConfigurations[i].ToString("0000");
                }
                else
                {
                    command = axisConfigurationCommands[i] +
                        axisConfigurations[i].ToString("000");
                }
                // The reply is not checked, so a rejected setting does not stop initialization.
                firmwareComm.SendCommand(command, comPort.enmCOMMode.COMMAND_MODE, true, ref reply);
            }
            firmwareComm.log.WriteToLog(FileManager.msgID.Ser_Init_Success);
        }

        /// <summary>
        /// This functions  gets the replies sto the specific commands that are bit mask based.
        /// </summary>
        /// <param name="status1">Combined status bit mask of the reply.</param> 
        /// <param name="still0">Motion digit of the reply.</param> 
        /// <param name="switch0">Switch digit of the reply.</param> 
        public string GetReplyDigits(out int status1, out int still0, out int switch0)
        {
            status1 = 0;
            still0 = 0;
            switch0 = 0;

            string reply = "";
            // Returns an empty string with all outputs 0 when the reply is short or lacks
            // expectedAnswer.
            if (firmwareComm.commandReturnString.Length > 5)
            {
                int i = firmwareComm.commandReturnString.IndexOf(expectedAnswer, 0,
                    firmwareComm.commandReturnString.Length);

                if (i < 0)
                    return reply;

                reply = firmwareComm.commandReturnString;
                // The search starts at index 1, and the two characters after the first later 's'
                // are read as the motion digit and the switch digit.
                i = reply.IndexOf("s", 1);

                if (reply.Length > 4)
                {
                    // Subtracting 48, the code of '0', turns the digit characters into numbers.
                    still0 = reply[i + 1] - 48;
                    switch0 = reply[i + 2] - 48;
                    // Motion digit 0 adds hasStopped (1) and digit 1 adds isMoving (2); other
                    // digits add nothing.
                    switch (still0)
                    {
                        case ((int)stepperStatus.hasStopped / 2):
                            status1 += ((int)stepperStatus.hasStopped);
                            break;
                        case ((int)stepperStatus.isMoving / 2):
                            status1 += ((int)stepperStatus.isMoving);
                            break;
                    }
                    // For example, switch digit 3 adds both switch bits (4 + 8 = 12), so "s03"
                    // yields status 13.
                    switch (switch0)
                    {
                        case 1:
                            status1 += ((int)stepperStatus.Switch1);
                            break;

                        case 2:
                            status1 += ((int)stepperStatus.Switch2);
                            break;

                        case 0:
                            status1 += ((int)stepperStatus.NotSwitch);
                            break;

                        case 3:
                            status1 += ((int)stepperStatus.Switch1);
                            status1 += ((int)stepperStatus.Switch2);
                            break;
                    }
                }
            }
            return reply;
        }


        /// <summary>
        /// This functions moves the cap robot to one of its predefined positions
        /// </summary> 
        private bool MoveCapRobotEx(crPosition pos)
        {
            // Any value past down has no entry in CapRobotPosition and is refused.
            if ((int)pos > (int)crPosition.down)
                return false;
            bool ret = MoveCapRobot(CapRobotPosition[(int)pos]);
            // The named position is recorded only when the move reports success.
            if (ret)
                curExPos = pos;
            return ret;
        }

        /// <summary>
        /// This functions moves the cap robot to an absolute z position
        /// </summary> 
        private bool MoveCapRobot(float z)
        {
            bool ret = true;

            string command = "", query = "", bitmask = "";

            int cmdindex = 0, pos;
            command = moveCommands[cmdindex++];
            // Only zero or negative targets move the robot; a positive z returns true without
            // moving.
            if (z > 0)
            {
                CurrentState = hardwareState.Idle;
                return ret;
            }

            // The division truncates toward zero: -20000 µm at 9.3135 µm/step gives -2147.4, so
            // the result is -2147.
            pos = MicronToStep(z);
            stepsToMove = pos - curPos;
            if (stepsToMove == 0)
            {
                CurrentState = hardwareState.Idle;
                return ret;
            }
            // Both formats give six characters: -123 becomes "-00123" and 123 becomes "000123".
            command += stepsToMove < 0 ? stepsToMove.ToString("00000") : stepsToMove.ToString("000000");
            string reply = null;
            firmwareComm.SendCommand(command, comPort.enmCOMMode.COMMAND_MODE, true, ref reply);
            // The target is recorded once the move is sent, even if the thread reports an error or
            // a timeout; a stop during the move corrects it by the steps not travelled.
            curPos = pos;

            // Mask "1" makes the thread poll until the hasStopped bit is set.
            query = getStatusCommands[0];
            command = query;
            bitmask = "1";

            if (!SendCommandToFirmware(command, query, bitmask, moveTime))
            {
                CurrentState = hardwareState.Error;
                ret = false;
            }
            if (commandThread != null)
            {	
                // This blocks the calling thread, checking every 100 ms, until polling ends.
                while (commandThread.ThreadState != ThreadState.Stopped)
                {

                    Thread.Sleep(100);
                }
            }
            // A move that timed out or whose status query failed reports failure.
            if (timeoutFlag || commandSendError)
                ret = false;
            return ret;
        }


        /// <summary>
        /// This functions moves the cap robot by a relative z distance
        /// </summary> 
        private bool MoveCapRobotRel(float z)
        {
            bool ret = true;
            string command, query, bitmask;
            int cmdindex = 0, pos;
            // Takes a relative distance in microns and adds the resulting steps to curPos after
            // the move.
            command = moveCommands[cmdindex++];

            if (z == 0)
            {
                CurrentState = hardwareState.Idle;
                return ret;
            }
            pos = MicronToStep(z);

            // When curPos is greater than -pos the call returns without moving; for example, from
            // curPos 0 a step of +500 is skipped, but -500 is sent.
            if (curPos > -pos)
            {
                CurrentState = hardwareState.Idle;
                return true;
            }
            command += pos < 0 ? pos.ToString("00000") : pos.ToString("000000");
            string reply = null;
            firmwareComm.SendCommand(command, comPort.enmCOMMode.COMMAND_MODE, true, ref reply);
            query = getStatusCommands[0];
            command = query;
            bitmask = "1";

            if (!SendCommandToFirmware(command, query, bitmask, moveTime))
            {
                CurrentState = hardwareState.Error;
                ret = false;
            }
            if (commandThread != null)
            {
                while (commandThread.ThreadState != ThreadState.Stopped)
                {

                    Thread.Sleep(100);
                }
            }
            if (timeoutFlag || commandSendError)
                ret = false;
            // curPos is updated after the wait whether or not the move reported failure.
            curPos += pos;
            return ret;
        }

        /// <summary>
        /// This functions homes the cap robot.
        /// </summary> 
        private bool HomeCapRobot()
        {
            // Sends each home command in table order; a command with a '?' suffix is sent without
            // it, and the text after the '?' is the mask that the polling thread waits for.
            bool needquery = false;

            string command, query, bitmask, actualcommand;
            string status = null;

            // 45 seconds is allowed for each homing step to finish.
            int index, timerperiod = 45000;
            // The caller's callback is held back for the first step, so that step ends through
            // endOfThread; it is restored from index 1 on.
            instrumentDelegate savedEndMethod = commandEndMethod;
            commandEndMethod = null;
            firmwareComm.log.WriteToLog(FileManager.msgID.Caprobot_Homing_Start);
            for (index = 0; index < homeCommands.Length; index++)
            {
                command = homeCommands[index];
                // A null slot marks the end of the list in a table shorter than seven.
                if (command == null)
                    break;
                needquery = CheckQueryStatusCommand(command, out bitmask, out actualcommand);
                firmwareComm.SendCommand(actualcommand, comPort.enmCOMMode.COMMAND_MODE, true, ref status);
                if (needquery)
                {
                    if (index == 1)
                    {
                        commandEndMethod = savedEndMethod;
                    }

                    query = getStatusCommands[0];
                    command = query;
                    if (!SendCommandToFirmware(command, query, bitmask, timerperiod))
                    {
                        CurrentState = hardwareState.Error;
                        return false;
                    }
                    if (commandThread != null)
                    {
                        while (commandThread.ThreadState != ThreadState.Stopped)
                        {

                            Thread.Sleep(100);
                        }
                    }

                    // A failed step ends homing at once, leaving curPos unchanged; the saved
                    // callback is restored.
                    if (timeoutFlag || commandSendError)
                    {
                        commandEndMethod = savedEndMethod;
                        return false;
                    }
                }
            }
            firmwareComm.log.WriteToLog(FileManager.msgID.Caprobot_Homing);
            commandEndMethod = savedEndMethod;
            // The finished homing run defines step 0 for all later moves.
            curPos = 0;
            return true;
        }


        /// <summary>
        /// This functions stops the movement of the cap robot.
        /// </summary> 
        private bool StopCapRobot()
        {
            string command;
            string reply = "";
            // Setting this first stops any insert or remove sequence before its next step.
            stopCaprobotOps = true;
            int index;

            // All stop commands are sent in order; only the reply to the last one is parsed.
            for (index = 0; index < stopCommands.Length; index++)
            {
                command = stopCommands[index];
                if (command == null)
                    break;
                firmwareComm.SendCommand(command, comPort.enmCOMMode.COMMAND_MODE, true, ref reply);
            }

            // Replies of ten characters or fewer leave curPos at the move target.
            if (reply.Length > 10)
            {
                index = reply.IndexOf("/e");
                if (index >= 0)
                {
                    // Reads the 6 digits after "/e" in the last reply as the steps that were not
                    // travelled. curPos holds the target: with stepsToMove 500 and 120 left, it goes
                    // back by 120.
                    int stepsLeft = Convert.ToInt32(reply.Substring(index + 2, 6));
                    if (stepsToMove > 0)
                    {
                        curPos -= stepsLeft;
                    }
                    else
                    {
                        curPos += stepsLeft;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Sends the first status command and returns the raw motion and switch digits; the
        /// combined mask is discarded, and the method always returns true.
        /// </summary>
        private bool GetCapRobotStatus(out int still0, out int switch0)
        {
            string reply = "";
            string command;
            int index = 0;

            still0 = 0;
            switch0 = 0;
            command = getStatusCommands[index++];
            firmwareComm.SendCommand(command, comPort.enmCOMMode.COMMAND_MODE, true, ref reply);

            // If the reply is too short, both outputs stay 0.
            if (firmwareComm.commandReturnString.Length > 5)
            {
                int status1;
                reply = GetReplyDigits(out status1, out still0, out switch0);
            }
            return true;
        }

        /// <summary>
        /// Goes up, then down to the middle (capWeight 1, or WeightOnCap left by a drop) or to the
        /// bottom, signals the insert through the callback with -ForkLength, then goes back up.
        /// </summary>
        private bool PickupContainer(bool bOnslide, int capWeight)
        {
            bool ret = true;
            // Each step checks stopCaprobotOps so that a stop from another thread ends the
            // sequence between moves.
            if (!stopCaprobotOps)
                ret = MoveCapRobotEx(crPosition.up);

            if (!stopCaprobotOps)
            {
                // The lower move runs only if the first up move succeeded; the final up move runs
                // either way.
                if (ret)
                {
                    if (capWeight == 1 || WeightOnCap)
                    {
                        ret = MoveCapRobotEx(crPosition.middle);
                    }
                    else
                    {
                        ret = MoveCapRobotEx(crPosition.down);

                    }
                }
            }

            if (!stopCaprobotOps && actioncallbackMethod != null)
            {
                actioncallbackMethod(callbackAction.cbaCapInsert, -ForkLength, 0);
            }

            if (!stopCaprobotOps)
            {
                ret = MoveCapRobotEx(crPosition.up);
            }
            // Cleared even when the sequence was stopped.
            WeightOnCap = false;
            return ret;
        }

        /// <summary>
        /// Same sequence as PickupContainer, but the middle position is used when the container is
        /// on the slide or capWeight is 1, and the callback gets +ForkLength.
        /// </summary>
        private bool DropContainer(bool bOnslide, int capWeight)
        {
            bool ret = true;
            if (!stopCaprobotOps)
                ret = MoveCapRobotEx(crPosition.up);

            if (!stopCaprobotOps)
            {
                if (ret)
                {
                    if (bOnslide || capWeight == 1)
                    {
                        ret = MoveCapRobotEx(crPosition.middle);
                        // A slide drop with capWeight other than 1 leaves WeightOnCap set, so the
                        // following pickup also stops at the middle.
                        WeightOnCap = capWeight != 1;
                    }
                    else
                    {
                        ret = MoveCapRobotEx(crPosition.down);
                        WeightOnCap = false;
                    }
                }
            }

            if (!stopCaprobotOps && actioncallbackMethod != null)
            {
                actioncallbackMethod(callbackAction.cbaCapInsert, ForkLength, 0);
            }
            if (!stopCaprobotOps)
            {
                ret = MoveCapRobotEx(crPosition.up);
            }
            return ret;
        }

        /// <summary>
        /// Steps times MicronsPerStep; for example, -2147 steps at 9.3135 gives about -19996 µm.
        /// </summary>
        private float StepToMicron(int stepz)
        {
            return stepz * MicronsPerStep;
        }

        /// <summary>
        /// Truncates, so converting microns to steps and back can lose up to one step.
        /// </summary>
        private int MicronToStep(float micronz)
        {
            return (int)(micronz / MicronsPerStep);
        }

    }

}
