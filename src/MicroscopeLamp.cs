/*
 * Controls a microscope lamp and its diffuser through firmwareComm, using command strings read at
 * start-up. Initialize loads the MicroscopeLamp execution strings from hardwareoperations.xml,
 * then loads the diffuser positions and brightness table through GetConfigParameters. It then
 * moves to the bottom diffuser, switches the lamp on and sets power 75. Execute maps set commands
 * onto power, on/off and diffuser moves, and maps get commands onto cached state or brightness
 * multipliers. Named diffuser changes go through MoveDiffuserEx, which tracks the logical diffuser
 * state and returns the brightness ratio between the old and new diffusers. Execute and Shutdown
 * both do nothing while the instrument is in a critical state.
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
    public class MicroscopeLamp : Instrument, ICloneable
    {
        /// <summary>
        /// Index into lampExecutionCommands. The order must match the order of the strings in the
        /// microscopeLampSet record.
        /// </summary>
        private enum lampExeCommandIndex
        {
            SwitchOn,
            SwitchOff,
            MoveDiffuser,
            LampPower,
        }
        /// <summary>
        /// Brightness factors indexed by brightnessID and filled by GetConfigParameters.
        /// GetBrightnessMultiplier treats a zero entry specially rather than dividing by it.
        /// </summary>
        private float[] brightnessData = new float[11];

        /// <summary>
        /// Has five slots for the four indexes. More than five strings across matching records
        /// overflow the array.
        /// </summary>
        string[] lampExecutionCommands = new string[5];

        int lampPower = 0;
        int lampDiff = 0;
        /// <summary>
        /// Raw motor positions for each diffuser, loaded from the lamp XML file. MoveDiffuserEx
        /// sends these through MoveDiffuser.
        /// </summary>
        int noDiffuser = 0;
        int topDiffuser = 0;
        int bottomDiffuser = 0;

        /// <summary>
        /// Brightness ID of the last diffuser chosen through MoveDiffuserEx.
        /// </summary>
        brightnessID curBID = brightnessID.bidMedium;

        int lampOnOff = 0;
        /// <summary>
        /// Logical diffuser state as a lampDiffState value. It starts at 0 and only MoveDiffuserEx
        /// changes it.
        /// </summary>
        int curDiffState = 0;

        public MicroscopeLamp()
            : base()
        {
        }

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
                throw new Exception(string.Format(message, "MicroscopeLamp", hardwareFilename));
            }

            // index keeps counting across all matching records, so several microscopeLampSet
            // records fill consecutive slots.
            int index = 0;

            for (int i = 0; i < hardwareOperations.Commands.Length; i++)
            {
                if (hardwareOperations.Commands[i].HardwareType == (int)hardwareType.MicroscopeLamp)
                {
                    switch (hardwareOperations.Commands[i].CommandID)
                    {
                        case (int)hardwareCommands.microscopeLampSet:
                            for (int j = 0; j < hardwareOperations.Commands[i].Commandstrings.Length; j++)
                            {
                                lampExecutionCommands[index++] = hardwareOperations.Commands[i].Commandstrings[j];
                            }
                            break;
                    }
                }
            }

            // Must follow the command load, because the start-up moves below need both the
            // diffuser positions and the command strings.
            GetConfigParameters();
            CurrentState = hardwareState.Idle;
            Type = hardwareType.MicroscopeLamp;

            float mult;
            // The multiplier is discarded for this start-up move. A send failure here propagates
            // out of Initialize.
            MoveDiffuserEx((int)lampDiffState.lampBottomDiffuser, out mult);
            SetLampOnOff(1);
            SetLampPower(75);

            return true;
        }

        public override bool Shutdown()
        {
            // Leaves the lamp untouched in a critical state and reports failure.
            if (_CriticalState != hardwareCriticalState.NoCritical)
            {
                return false;
            }

            try
            {
                // Lowers power to 50 before switching off. Send errors are swallowed, so this path
                // always reports success.
                SetLampPower(50);
                SetLampOnOff(0);
            }
            catch { }

            return true;
        }

        public override bool Execute(hardwareAction action, hardwareCommands command,
                                     HardwareParameters parmsIn, out HardwareParameters parms)
        {
            bool status = true;
            HardwareParameters parmsOut = new HardwareParameters();
            parms = parmsOut;

            // this instrument cannot execute while in a critical state.
            if (_CriticalState != hardwareCriticalState.NoCritical)
            {
                return false;
            }

            Instrument.mode = comPort.enmCOMMode.COMMAND_SYNCHRONOUS;

            try
            {
                if (action == hardwareAction.SetConfigurationElement)
                {
                    if (CurrentState != hardwareState.Idle)
                    {
                        status = false;
                        string message = firmwareComm.log.GetMessage(msgID.InstrumentCannotExecute);
                        throw new Exception(string.Format(message, "Microscope lamp", "Execute"));
                    }

                    switch (command)
                    {
                        case hardwareCommands.microscopeLampStart:
                            break; // No implementation of this feature in microscope lamp.

                        // These set cases read parmsIn without a null check, so a null parmsIn
                        // throws NullReferenceException, which the catch logs and rethrows.
                        case hardwareCommands.microscopeLampPowerSet:
                            SetLampPower(parmsIn.Power);
                            break;

                        case hardwareCommands.microscopeLampSet:
                            SetLampOnOff(parmsIn.OnOff);
                            break;

                        case hardwareCommands.microscopeLamp:
                            // This case moves to a raw motor position and does not update
                            // curDiffState or give a multiplier.
                            MoveDiffuser(parmsIn.intValue1);
                            break;

                        case hardwareCommands.microscopeLampDiffuserSelect:
                            // Moves to a named diffuser and returns the brightness multiplier for
                            // the change in singleValue1.
                            MoveDiffuserEx(parmsIn.intValue1, out parmsOut.singleValue1);
                            break;
                    }
                }
                else if (action == hardwareAction.GetConfigurationElement)
                {
                    switch (command)
                    {
                        case hardwareCommands.microscopeLampConfigurationGet:
                            // Returns cached values; nothing is queried from the lamp.
                            parmsOut.Power = lampPower;
                            parmsOut.OnOff = lampOnOff;
                            parmsOut.intValue1 = curDiffState;
                            break;

                        case hardwareCommands.microscopeLampBrightnessGet:
                            if (parmsIn != null)
                            {
                                // intValue1 and intValue2 are cast to the old and new brightness
                                // IDs.
                                GetBrightnessMultiplier((brightnessID)parmsIn.intValue1,
                                         (brightnessID)parmsIn.intValue2,
                                         out parmsOut.singleValue1);
                            }
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                string message = firmwareComm.log.GetLogMessage(msgID.InstrumentExecuteException);
                firmwareComm.log.WriteToLog(string.Format(message, "Microscope lamp", action, command));
                firmwareComm.log.WriteToLog(exception.Message);

                parms = parmsOut;

                throw exception;
            }

            parms = parmsOut;
            return status;
        }

        /// <summary>
        /// Reads the lamp XML file named by files to get the three diffuser positions and the
        /// brightness table. On a parse failure it closes the stream and throws a formatted
        /// message, leaving the fields unchanged.
        /// </summary>
        public override bool GetConfigParameters()
        {
            string filename = files.GetXMLFilename(XMLFile.Lamp, false);
            FileStream filestream = new FileStream(filename, FileMode.Open);

            lampSerializer ls;

            try
            {
                XmlSerializer sr = new XmlSerializer(typeof(lampSerializer));
                ls = (lampSerializer)sr.Deserialize(filestream);
                filestream.Close();
            }
            catch
            {
                filestream.Close();
                string message = firmwareComm.log.GetMessage(msgID.XMLDataException);
                throw new Exception(string.Format(message, "MicroscopeLamp", filename));
            }

            noDiffuser = ls.NoDiffuser;
            topDiffuser = ls.TopDiffuser;
            bottomDiffuser = ls.BottomDiffuser;
            ls.GetBrightnessValues(ref brightnessData);

            return true;
        }

        public object Clone()
        {
            return null;
        }

        private void SetLampPower(int power)
        {
            string sendstring = "";

            // Clamps power to 0..100 and sends it as three digits; for example, 75 adds "075" and
            // 150 adds "100".
            lampPower = (power < 0) ? 0 : (power > 100) ? 100 : power;

            sendstring = lampExecutionCommands[(int)lampExeCommandIndex.LampPower] + lampPower.ToString("000");

            string returnstring = null;
            firmwareComm.SendCommand(sendstring, comPort.enmCOMMode.COMMAND_SYNCHRONOUS, true, ref returnstring);
        }

        private void SetLampOnOff(int switchOn)
        {
            string sendstring = "";

            // Any value other than 1 sends the off command, but the raw value is stored and
            // reported by microscopeLampConfigurationGet.
            lampOnOff = switchOn;

            if (switchOn == 1) sendstring = lampExecutionCommands[(int)lampExeCommandIndex.SwitchOn];
            else sendstring = lampExecutionCommands[(int)lampExeCommandIndex.SwitchOff];

            string returnstring = null;
            firmwareComm.SendCommand(sendstring, comPort.enmCOMMode.COMMAND_SYNCHRONOUS, true, ref returnstring);
        }

        private bool MoveDiffuser(int idiff)
        {
            string sendstring = "";

            lampDiff = idiff;

            // Pads to at least three digits; 1000 or more gives a longer string, and -5 gives
            // "-005".
            sendstring = lampExecutionCommands[(int)lampExeCommandIndex.MoveDiffuser] + lampDiff.ToString("000");

            string returnstring = null;
            firmwareComm.SendCommand(sendstring, comPort.enmCOMMode.COMMAND_SYNCHRONOUS, true, ref returnstring);

            return true;
        }

        /// <summary>
        /// Maps the current state to a brightness ID (bottom is medium, top is high, none is low),
        /// stores idiff, moves to that diffuser's position and computes the old-to-new multiplier.
        /// An idiff matching no known state sends no move but is still stored, and newID stays
        /// medium. For example, with medium 2 and high 4, going from bottom to top gives 2.
        /// </summary>
        private bool MoveDiffuserEx(int idiff, out float mult)
        {
            brightnessID newID = brightnessID.bidMedium;
            brightnessID oldID = brightnessID.bidMedium;

            // An unknown diffuser state leaves oldID at medium.
            if (curDiffState == (int)lampDiffState.lampBottomDiffuser)
            {
                oldID = brightnessID.bidMedium;
            }
            else if (curDiffState == (int)lampDiffState.lampTopDiffuser)
            {
                oldID = brightnessID.bidHigh;
            }
            else if (curDiffState == (int)lampDiffState.lampNoDiffuser)
            {
                oldID = brightnessID.bidLow;
            }

            curDiffState = idiff;

            if (idiff == (int)lampDiffState.lampNoDiffuser)
            {
                MoveDiffuser(noDiffuser);
                newID = brightnessID.bidLow;
            }
            else if (idiff == (int)lampDiffState.lampTopDiffuser)
            {
                MoveDiffuser(topDiffuser);
                newID = brightnessID.bidHigh;
            }
            else if (idiff == (int)lampDiffState.lampBottomDiffuser)
            {
                MoveDiffuser(bottomDiffuser);
                newID = brightnessID.bidMedium;
            }

            GetBrightnessMultiplier(oldID, newID, out mult);

            curBID = newID;

            return true;
        }

        /// <summary>
        /// Returns new over old brightness, with these exceptions. Negative IDs give 1, and leaving
        /// bidNoDiffuser gives 1 over the old value (or 1 if that value is zero). Entering
        /// bidNoDiffuser, or an old value of zero, gives the new value alone. Any zero result
        /// becomes 1. For example, old 0.5 and new 2.0 give 4.0.
        /// </summary>
        private void GetBrightnessMultiplier(brightnessID oldBID, brightnessID newBID, out float mult)
        {
            mult = 1.0f;

            if ((int)oldBID < 0 || (int)newBID < 0)
            {
                return;
            }

            if (oldBID == brightnessID.bidNoDiffuser)
            {
                if (brightnessData[(int)oldBID] == 0.0) mult = 1.0f;
                else mult = 1.0f / brightnessData[(int)oldBID];
            }
            else if (newBID == brightnessID.bidNoDiffuser)
            {
                mult = brightnessData[(int)newBID];
            }
            else if (brightnessData[(int)oldBID] == 0.0)
            {
                mult = brightnessData[(int)newBID];
            }
            else
            {
                mult = brightnessData[(int)newBID] / brightnessData[(int)oldBID];
            }

            if (mult == 0.0f) mult = 1.0f;
        }
    }
}
