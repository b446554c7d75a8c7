/*
 * Drives an infrared laser through firmwareComm by sending command strings that are loaded at
 * start-up. Initialize must run first: it reads hardwareoperations.xml and copies the OpticalIR
 * configuration and execution strings into two arrays, and every later send indexes those arrays
 * by enum. Execute dispatches on action and command in one of three ways: it sends power, duration
 * and bias settings, fires a shot after a status check, or returns cached settings and a parsed
 * status record. curPower, curDuration and curBias cache the last values sent so that an unchanged
 * value is not resent. swInterlockBypass is set through a debug command and is consulted on every
 * status check.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using JH.CommBase;
using CommonTypesParms;
using FileManager;
using HardwareBase;

namespace Hardware
{
    public class IRLaser : Instrument, ICloneable
    {
        /// <summary>
        /// Upper bound for power, and in the send paths also for bias. The lower bound is 0 in
        /// LimitPower but 1 in SendConfigurationParameters and IRShotOn.
        /// </summary>
        const int MaxPower = 99;
        /// <summary>
        /// Upper bound for shot duration. Durations are sent with the four-digit "0000" format, so
        /// 1024 fits without widening the string.
        /// </summary>
        const int MaxDuration = 1024;

        /// <summary>
        /// Filled by Initialize from the irLaserSet command strings and indexed by
        /// irExeCommandIndex: 0 is shot, 1 is query, 2 is read. A record with more than three
        /// strings overflows the array with IndexOutOfRangeException.
        /// </summary>
        string[] irExecutionCommands = new string[3];

        /// <summary>
        /// Configuration command prefixes from the irLaserConfigurationSet record, indexed by
        /// irConfigCommandIndex. SendConfigParameter appends the zero-padded value to the prefix.
        /// </summary>
        string[] irConfigurationCommands = new string[3];

        /// <summary>
        /// Per-spot table written by SetSpotParameters. The row is the spot size truncated to int
        /// (0 to 2) and the column is an irConfigCommandIndex value.
        /// </summary>
        int[,] irConfigurations = new int[3, 3];

        // Index values for irConfigurationCommands array
        private enum irConfigCommandIndex
        {
            BiasSetting,
            PowerSetting,
            DurationSetting
        }

        // Index values for irExecutionCommands array
        private enum irExeCommandIndex
        {
            LaserShot,
            Query,
            Read
        }

        /// <summary>
        /// Last bias, power and duration sent to the device, or read back by ReadIRSettings.
        /// Requests are compared against these so only changed values are sent. Because they start
        /// at 0, a first request of 0 is never sent.
        /// </summary>
        int curBias = 0;
        int curPower = 0;
        int curDuration = 0;

        /// <summary>
        /// swInterlockBypass changes only through the irLaserBypassSwInterlock debug command.
        /// hwInterlockBypass is refreshed from the fifth character of each status reply.
        /// </summary>
        bool swInterlockBypass = false;
        bool hwInterlockBypass = false;

        /// <summary>
        /// Each retry in GetStatusString sends the command again rather than just rereading.
        /// </summary>
        int MaxRetries = 3; // Max nummber of retries when querying the IR.

        public IRLaser()
            : base()
        { }

        /// <summary>
        /// Clamps power in place to 0..MaxPower; for example, -5 becomes 0 and 120 becomes 99.
        /// </summary>
        public static void LimitPower(ref int power)
        {
            power = (power < 0) ? 0 : (power > MaxPower) ? MaxPower : power;
        }

        /// <summary>
        /// Clamps duration in place to 0..MaxDuration; for example, 2000 becomes 1024 and -1
        /// becomes 0.
        /// </summary>
        public static void LimitDuration(ref int duration)
        {
            duration = (duration < 0) ? 0 : (duration > MaxDuration) ? MaxDuration : duration;
        }

        /// <summary>
        /// A missing file throws from the FileStream constructor before the try block. A
        /// deserialisation failure closes the stream and throws a formatted XMLDataException
        /// message. Success sets the state to Idle, which Execute requires before it accepts set
        /// commands.
        /// </summary>
        public override bool Initialize()
        {
            string hardwareFilename = "hardwareoperations.xml";

            // Read hardware operations from file.
            FileStream opstream = new FileStream(hardwareFilename, FileMode.Open, FileAccess.Read);
            HardwareOperations hardwareOperations;
            try
            {
                XmlSerializer hardsr = new XmlSerializer(typeof(HardwareOperations));
                hardwareOperations = (HardwareOperations)hardsr.Deserialize(opstream);
                opstream.Close();
            }
            catch
            {
                opstream.Close();
                string message = firmwareComm.log.GetMessage(msgID.XMLDataException);
                throw new Exception(string.Format(message, "IR Laser", hardwareFilename));
            }

            for (int i = 0; i < hardwareOperations.Commands.Length; i++)
            {
                if (hardwareOperations.Commands[i].HardwareType == (int)hardwareType.OpticalIR)
                {
                    // startIndex restarts at 0 for each matching record, so a second record with
                    // the same CommandID overwrites the first record's strings from slot 0.
                    int startIndex = 0;

                    switch (hardwareOperations.Commands[i].CommandID)
                    {
                        case (int)hardwareCommands.irLaserConfigurationSet:
                            for (int j = 0; j < hardwareOperations.Commands[i].Commandstrings.Length; j++)
                            {
                                irConfigurationCommands[startIndex++] = hardwareOperations.Commands[i].Commandstrings[j];
                            }
                            break;

                        case (int)hardwareCommands.irLaserSet:
                            for (int j = 0; j < hardwareOperations.Commands[i].Commandstrings.Length; j++)
                            {
                                irExecutionCommands[startIndex++] = hardwareOperations.Commands[i].Commandstrings[j];
                            }
                            break;
                    }
                }
            }

            CurrentState = hardwareState.Idle;
            Type = hardwareType.OpticalIR;

            return true;
        }

        public override bool Execute(hardwareAction action, hardwareCommands command,
                    HardwareParameters parmsIn, out HardwareParameters parms)
        {
            bool status = true;
            HardwareParameters parmsOut = new HardwareParameters();
            parms = parmsOut;

            // Sets the static Instrument.mode, shared by all instruments, to synchronous before
            // any send.
            Instrument.mode = comPort.enmCOMMode.COMMAND_SYNCHRONOUS;

            try
            {
                if (action == hardwareAction.SetConfigurationElement)
                {
                    // Set commands are refused unless the laser is Idle. The thrown exception
                    // passes through the catch below, so it is logged before reaching the caller.
                    if (CurrentState != hardwareState.Idle)
                    {
                        status = false;
                        string message = firmwareComm.log.GetMessage(msgID.InstrumentCannotExecute);
                        throw new Exception(string.Format(message, "IR Laser", "Execute"));
                    }

                    switch (command)
                    {
                        case hardwareCommands.irLaserConfigurationSet:
                            if (parmsIn != null)
                            {
                                // intValue1 carries bias, Power carries the power and intValue2
                                // carries the duration.
                                SendConfigurationParameters(parmsIn.intValue1,
                                                            parmsIn.Power,
                                                            parmsIn.intValue2);
                            }
                            break;

                        case hardwareCommands.irLaserShot:
                            if (parmsIn != null)
                            {
                                // This method only standardizes the power and duration if they are outside the range.
                                status = IRShotOn(parmsIn.Power, parmsIn.intValue2, parmsIn.boolValue);
                            }
                            break;

                        case hardwareCommands.irLaserSet:
                            // Fires with the currently configured settings, without the status and
                            // interlock check that irLaserShot performs, and only when OnOff is 1.
                            if ((parmsIn != null) && (parmsIn.OnOff == 1))
                            {
                                SendExecutionCommand((int)irExeCommandIndex.LaserShot);
                            }
                            break;
                    }
                }
                else if (action == hardwareAction.GetConfigurationElement)
                {
                    switch (command)
                    {
                        case hardwareCommands.irLaserConfigurationGet:
                            // Returns the cached values, not values read from the device.
                            parmsOut.Power = curPower;
                            parmsOut.intValue2 = curDuration;
                            parmsOut.intValue1 = curBias;
                            break;

                        case hardwareCommands.irLaserRead:
                            if (parmsIn != null)
                            {
                                laserStatus stat;

                                // parmsOut.boolValue receives the same result as status, and
                                // parmsOut.O carries the full laserStatus record.
                                status = CheckIRStatus(parmsIn.boolValue, out parmsOut.boolValue, out stat, out parmsOut.stringValue);

                                parmsOut.O = stat;
                            }
                            break;
                    }
                }
                else if (action == hardwareAction.SetDebugElement)
                {
                    switch (command)
                    {
                        case hardwareCommands.irLaserSpotConfigurationSet:
                            if (parmsIn != null)
                            {
                                // The table row comes from singleValue1 truncated to int; for
                                // example, 1.9 selects row 1.
                                SetSpotParameters(parmsIn.O, parmsIn.singleValue1,
                                                  parmsIn.intValue1, parmsIn.Power, parmsIn.intValue2);
                            }
                            break;

                        case hardwareCommands.irLaserBypassSwInterlock:
                            if (parmsIn != null)
                            {
                                // When true, this allows shots without the cap weight, provided
                                // the hardware bypass is also reported (see CheckIRStatus).
                                swInterlockBypass = parmsIn.boolValue;
                            }
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                // Logs the action, the command and the exception message, then rethrows the same
                // exception object.
                string message = firmwareComm.log.GetLogMessage(msgID.InstrumentExecuteException);
                firmwareComm.log.WriteToLog(string.Format(message, "IR Laser", action, command));
                firmwareComm.log.WriteToLog(exception.Message);

                parms = parmsOut;

                throw exception;
            }

            parms = parmsOut;
            return status;
        }

        public object Clone()
        {
            // Returns null rather than a copy.
            return null;
        }

        /// <summary>
        /// Sends the query command (bQuery true) or the read command up to MaxRetries times. It
        /// succeeds on the first reply that contains the sent command text. sstring then holds the
        /// reply from that echo onward; for example, an echo at offset 3 gives the reply from
        /// offset 3 to the end. After three misses it returns false with sstring empty.
        /// </summary>
        private bool GetStatusString(out string sstring, bool bQuery)
        {
            bool fStatus = false;

            sstring = "";

            string queryCommand;

            if (bQuery)
                queryCommand = irExecutionCommands[(int)irExeCommandIndex.Query];
            else
                queryCommand = irExecutionCommands[(int)irExeCommandIndex.Read];

            string resultString = "";

            for (int iRetry = 0; iRetry < MaxRetries; iRetry++)
            {
                firmwareComm.SendCommand(queryCommand, comPort.enmCOMMode.COMMAND_SYNCHRONOUS, true, ref resultString);

                int iStartIndex = resultString.IndexOf(queryCommand);

                // The length test uses firmwareComm.commandReturnString, which must reach more
                // than five characters past the echo position.
                if ((iStartIndex >= 0) && (firmwareComm.commandReturnString.Length > (iStartIndex + 5)))
                {
                    sstring = resultString.Substring(iStartIndex);

                    fStatus = true;

                    break;
                }
            }

            return fStatus;
        }

        /// <summary>
        /// Overload used by IRShotOn that keeps only the pass or fail result.
        /// </summary>
        private bool CheckIRStatus(bool capInView)
        {
            laserStatus ls;
            bool bstatus;
            string s;

            return CheckIRStatus(capInView, out bstatus, out ls, out s);
        }

        /// <summary>
        /// Parses the status reply: 'T' at index 2 means the tower is tilted, and 'B' at index 4
        /// means the hardware bypass is on. A missing cap passes only if both the hardware and
        /// software bypasses are set. For example, hardware 'B' with the software bypass off
        /// appends IRCapMissingNoSwBypass and fails. A reply of four characters or fewer leaves
        /// goodread false but still returns true.
        /// </summary>
        private bool CheckIRStatus(bool capInView, out bool irstatus, out laserStatus lstatus, out string errormsg)
        {
            bool fStatus = true;

            errormsg = "";

            lstatus = new laserStatus();

            lstatus.goodread = false;

            string laserStatusString;

            // The assignment inside the condition makes a failed query the method's result.
            if (fStatus = GetStatusString(out laserStatusString, true))
            {
                lstatus.status = laserStatusString;

                if (laserStatusString.Length > 4)
                {
                    lstatus.goodread = true;

                    if (lstatus.towerTilted = (laserStatusString[2] == 'T'))
                    {
                        errormsg = firmwareComm.log.GetMessage(msgID.IRTowerTilted);

                        fStatus = false;
                    }

                    lstatus.capweightFound = capInView;

                    hwInterlockBypass = (laserStatusString[4] == 'B');

                    lstatus.bypassInterlock = hwInterlockBypass;

                    if (!lstatus.capweightFound)
                    {
                        if (!lstatus.bypassInterlock)
                        {
                            errormsg += firmwareComm.log.GetMessage(msgID.IRCapMissingNoBypass);

                            fStatus = false;
                        }
                        else if (!swInterlockBypass)
                        {
                            errormsg += firmwareComm.log.GetMessage(msgID.IRCapMissingNoSwBypass);

                            fStatus = false;
                        }
                    }

                    lstatus.swInterlockBypass = swInterlockBypass;
                }
            }

            // laserOn is always reported false.
            lstatus.laserOn = false;

            irstatus = fStatus;

            return fStatus;
        }

        /// <summary>
        /// For read replies longer than ten characters, refreshes the cache from fixed fields. Bias
        /// is at offset 2 and power at offset 4 (two digits each), and duration is at offset 6
        /// (four digits). For example, "xx05500512y" gives bias 5, power 50 and duration 512.
        /// Non-digit fields make Convert.ToInt32 throw FormatException.
        /// </summary>
        private bool ReadIRSettings()
        {
            bool fStatus = false;

            string stringValue;

            if ((fStatus = GetStatusString(out stringValue, false)) && (stringValue.Length > 10))
            {
                curBias = Convert.ToInt32(stringValue.Substring(2, 2));
                curPower = Convert.ToInt32(stringValue.Substring(4, 2));
                curDuration = Convert.ToInt32(stringValue.Substring(6, 4));
                fStatus = true;
            }

            return fStatus;
        }

        /// <summary>
        /// Sends only the settings that differ from the cache, in the order power, duration, bias,
        /// each clamped to 1..maximum. Bias shares MaxPower as its limit. The cache holds the
        /// clamped value, so a request of 0 against a cache of 10 sends "01" and caches 1. Because
        /// 1 differs from 0, repeating the request sends it again.
        /// </summary>
        private void SendConfigurationParameters(int irbias, int irpower, int irduration)
        {
            if (curPower != irpower)
            {
                curPower = irpower;

                curPower = (curPower < 1) ? 1 : (curPower > MaxPower) ? MaxPower : curPower;

                SendConfigParameter(irConfigCommandIndex.PowerSetting, curPower);
            }

            if (curDuration != irduration)
            {
                curDuration = irduration;

                curDuration = (curDuration < 1) ? 1 : (curDuration > MaxDuration) ? MaxDuration : curDuration;

                SendConfigParameter(irConfigCommandIndex.DurationSetting, curDuration);
            }

            if (curBias != irbias)
            {
                curBias = irbias;

                curBias = (curBias < 1) ? 1 : (curBias > MaxPower) ? MaxPower : curBias;

                SendConfigParameter(irConfigCommandIndex.BiasSetting, curBias);
            }
        }

        /// <summary>
        /// Builds the prefix plus the value zero-padded to four digits for duration and two for
        /// bias and power. For example, duration 40 adds "0040" and power 7 adds "07". The device
        /// reply is discarded.
        /// </summary>
        private void SendConfigParameter(irConfigCommandIndex cmd, int value1)
        {
            string sendstring, returnstring = null;

            string formatValue = (cmd == irConfigCommandIndex.DurationSetting) ? "0000" : "00";

            sendstring = irConfigurationCommands[(int)cmd] + value1.ToString(formatValue);

            firmwareComm.SendCommand(sendstring, comPort.enmCOMMode.COMMAND_SYNCHRONOUS, true, ref returnstring);
        }

        /// <summary>
        /// Sends the stored execution string unchanged and ignores the reply.
        /// </summary>
        private void SendExecutionCommand(int executionIndex)
        {
            string sendstring = irExecutionCommands[executionIndex];

            string returnstring = null;

            firmwareComm.SendCommand(sendstring, comPort.enmCOMMode.COMMAND_SYNCHRONOUS, true, ref returnstring);
        }

        /// <summary>
        /// Runs the status check first and returns false without sending anything if it fails.
        /// Otherwise it sends changed power and duration, clamped to 1..maximum, and then fires.
        /// Bias is neither checked nor sent here.
        /// </summary>
        private bool IRShotOn(int irpower, int irduration, bool capInView)
        {
            if (!CheckIRStatus(capInView))
            {
                return false;
            }

            if (curPower != irpower)
            {
                curPower = irpower;

                curPower = (curPower < 1) ? 1 : (curPower > MaxPower) ? MaxPower : curPower;

                SendConfigParameter(irConfigCommandIndex.PowerSetting, curPower);
            }

            if (curDuration != irduration)
            {
                curDuration = irduration;

                curDuration = (curDuration < 1) ? 1 : (curDuration > MaxDuration) ? MaxDuration : curDuration;

                SendConfigParameter(irConfigCommandIndex.DurationSetting, curDuration);
            }

            SendExecutionCommand((int)irExeCommandIndex.LaserShot);

            return true;
        }

        /// <summary>
        /// Only records the values in irConfigurations; nothing is sent to the device. A spotsize
        /// below 0 or of 3 or more throws IndexOutOfRangeException, which Execute logs and
        /// rethrows.
        /// </summary>
        private void SetSpotParameters(object spotindex, float spotsize,
                                       int irbias, int irpower, int irduration)
        {
            int spotsizeindex = (int)spotsize;

            irConfigurations[spotsizeindex, (int)irConfigCommandIndex.BiasSetting] = irbias;

            irConfigurations[spotsizeindex, (int)irConfigCommandIndex.DurationSetting] = irduration;

            irConfigurations[spotsizeindex, (int)irConfigCommandIndex.PowerSetting] = irpower;
        }
    }
}
