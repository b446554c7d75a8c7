/*
 * Base class for a stepper motor driver card. It runs in hybrid mode and sends the Stepper initial
 * commands from hardwareoperations.xml. GetStepperStatus turns the firmware status and switch bit
 * masks into idle, busy or error. CheckQueryStatusCommand recognises the one "APGG?" status query
 * and splits off its mask.
 */
namespace Hardware
{
    using System;
    using System.IO;

    using CommonTypesParms;
    using JH.CommBase;

    using HardwareBase;

	public class StepperCard : Instrument, ICloneable
    {
        /// <summary>
        /// Fixed at ten; InitStepper does not resize it, so the matching XML entries must supply at
        /// most ten strings in total.
        /// </summary>
        public string[] initCommands = new string[10];

        public int transmitDelay = 50;
        /// <summary>
        /// Reply marker for this card, different from the "/" that CaptureDevice uses.
        /// </summary>
        public string expectedAnswer = "*A";

        public comPort.enmCOMMode modeStepper = comPort.enmCOMMode.HYBRID_MODE;

        public int MaxSteps = 20000000;
        public int MinSteps = 1000;
        public static bool StepperInitialized = false;

        protected stepperStatus CurrentStepperStatus = default(stepperStatus);
        protected bool stepperHoming = false;

        public StepperCard() : base()
        {
            mode = comPort.enmCOMMode.HYBRID_MODE;
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public object Clone()
        {
            return null;
        }

        /// <summary>
        /// This function translates the bit mask status from the firmware into a stepper status.
        /// </summary>
        public virtual bool GetStepperStatus(int status1, int switch1, out stepperStatus StatusS)
        {
            // Returns true only when none of bits 2, 8 or 32 is set in status1.
            bool ret = true;

            StatusS = stepperStatus.idle;

            // For example, status1 2 with switch1 0 gives busy and false, and switch1 8 would give
            // error; status1 1 gives idle and true.
            if ((status1 & 2) == 2 ||
                (status1 & 8) == 8 ||
                (status1 & 32) == 32)
            {
                ret = false;
                if ((switch1 & 2) == 2 ||
                   (switch1 & 8) == 8 ||
                   (switch1 & 32) == 32)
                {
                    StatusS = stepperStatus.error;
                }
                else
                    StatusS = stepperStatus.busy;
            }
            return ret;
        }

        /// <summary>
        /// This function initializes the stepper motor driver card.
        /// </summary>
        public bool InitStepper()
        {
            string initFile, errMsg;
            string exeMessage;


            initFile = "hardwareoperations.xml";
            FileStream fs = new FileStream(initFile, FileMode.Open, FileAccess.Read);

            FileManager.HardwareOperations serial;
            System.Xml.Serialization.XmlSerializer serializer;

            try
            {
                serializer = new System.Xml.Serialization.XmlSerializer(typeof(FileManager.HardwareOperations));
                serial = (FileManager.HardwareOperations)serializer.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                errMsg = firmwareComm.log.GetMessage(FileManager.msgID.Gnr_Init_Cfg_Fail);
                throw (new System.Exception(string.Format(errMsg, "Stepper", initFile)));
            }

            int n = 0;

            // Entries are appended in file order across all matching records, and n counts the
            // strings to send.
            for (int m = 0; m < serial.Commands.Length; m++)
            {
                if ((serial.Commands[m].HardwareType ==
                        (int)HardwareTypes.Hardware.Stepper) &&
                    (serial.Commands[m].CommandID ==
                        (int)HardwareConfiguration.Configure.InitialCommands))
                {
                    for (int i = 0; i < serial.Commands[m].Commandstrings.Length; i++)
                    {
                        initCommands[n++] = serial.Commands[m].Commandstrings[i];
                    }
                }
            }

            // Start and stop log messages bracket the send loop, so the stop message is written
            // even after a failure.
            firmwareComm.log.WriteToLog(FileManager.msgID.Ser_Exe_Move);
            string reply = null;
            bool ret = true;
            try
            {
                // Send initial commands

                for (int i = 0; i < n; i++)
                {
                    // Every command is sent; a send error makes InitStepper return false.
                    if (firmwareComm.SendCommand(initCommands[i], modeStepper, false, ref reply) != COMErrorCode.Success)
                        ret = false;
                }

            }
            catch (System.Exception ex)
            {
                errMsg = firmwareComm.log.GetLogMessage(FileManager.msgID.Ser_Exe_Fail);
                exeMessage = string.Format(errMsg, "stepper initialization", ex.Message);
                firmwareComm.log.WriteToLog(exeMessage);
                ret = false;
            }

            firmwareComm.log.WriteToLog(FileManager.msgID.Ser_Exe_Stop);
            return ret;
        }

        /// <summary>
        /// This functions shuts down the stepper motor driver card
        /// </summary>
        public bool ShutdownStepper()
        {
            return true;
        }

        /// <summary>
        /// This functions the commands to check on the status of the last operation
        /// </summary>
        protected bool CheckQueryStatusCommand(string s, out string bitmask, out string actualcommand)
        {
            bool ret = false;
            bitmask = "0";
            actualcommand = s;
            // Anything shorter than six characters cannot hold a prefix character plus "APGG?" and
            // is returned unchanged as a plain command.
            if (s.Length < 6)
                return false;
            // The first character is ignored and the command sent is always "#APGG"; for example,
            // "#APGG?12" gives mask "12", and "#APGG?" alone keeps mask "0".
            if (s.Substring(1, 5) == "APGG?")
            {
                ret = true;
                actualcommand = "#APGG";
                if (s.Length > 6)
                {
                    bitmask = s.Substring(6, s.Length - 6);
                }
            }
            return ret;
        }
    }
}
