/*
 * Base class for capture devices on the firmware link. It holds the capture X/Y offsets and the
 * reply marker, and sends the CaptureDevice initial commands from hardwareoperations.xml.
 * CheckQueryStatusCommand splits a "command?mask" string so that subclasses such as the cap robot
 * know which steps need a status poll and what mask ends it.
 */
namespace Hardware
{
    using System;
    using System.Runtime;
    using System.Timers;
    using System.IO;
    using System.Xml.Serialization;
    using CommonTypesParms;
    using JH.CommBase;

    using HardwareBase;


	public class CaptureDevice : Instrument, ICloneable
    {
        /// <summary>
        /// Holds the initial commands across all matching XML entries; InitCaptureDevice grows it
        /// to fit them.
        /// </summary>
        public string[] initCommands = new string[7];

        /// <summary>
        /// Stored here but not read by any code shown.
        /// </summary>
        public int transmitDelay = 50;

        public int MaxSteps = 32000;
        public int MinSteps = -32000;
        protected float _CaptureOffsetX = 0.0f;
        protected float _CaptureOffsetY = 0.0f;

        public comPort.enmCOMMode modeCaptureDevice = comPort.enmCOMMode.COMMAND_MODE;

        /// <summary>
        /// Searched for by CapRobot.GetReplyDigits to accept a reply as a status answer.
        /// </summary>
        public string expectedAnswer = "/";

        public CaptureDevice() : base()
        {
            mode = comPort.enmCOMMode.COMMAND_MODE;
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public object Clone()
        {
            return null;
        }

        public float CaptureOffsetX
        {
            get
            {
                return _CaptureOffsetX;
            }
            set
            {
                _CaptureOffsetX = value;
            }
        }

        public float CaptureOffsetY
        {
            get
            {
                return _CaptureOffsetY;
            }
            set
            {
                _CaptureOffsetY = value;
            }
        }

        /// <summary>
        /// This functions initializes the capture device hardware
        /// </summary>
        public bool InitCaptureDevice()
        {
            string initFile, errMsg;
            string exeMessage;
            string reply = null;

            initFile = "hardwareoperations.xml";
            FileStream fs = new FileStream(initFile, FileMode.Open, FileAccess.Read);

            FileManager.HardwareOperations serial;
            XmlSerializer serializer;

            try
            {
                serializer = new XmlSerializer(typeof(FileManager.HardwareOperations));
                serial = (FileManager.HardwareOperations)serializer.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                errMsg = firmwareComm.log.GetMessage(FileManager.msgID.Gnr_Init_Cfg_Fail);
                throw (new System.Exception(string.Format(errMsg, "CaptureDevices", initFile)));
            }

            int n = 0;

            // Strings from every matching entry are appended in file order; for example, entries
            // with 3 and then 2 strings resize the array to 3 and then to 5.
            for (int m = 0; m < serial.Commands.Length; m++)
            {
                if ((serial.Commands[m].HardwareType ==
                    (int)HardwareTypes.Hardware.CaptureDevice) &&
                    (serial.Commands[m].CommandID ==
                    (int)HardwareConfiguration.Configure.InitialCommands))
                {
                    // The resize shrinks the default size of 7 to the exact count; when no entry
                    // matches, the array keeps 7 null slots and n stays 0, so nothing is sent.
                    Array.Resize(ref initCommands, n + serial.Commands[m].Commandstrings.Length);
                    for (int i = 0; i < serial.Commands[m].Commandstrings.Length; i++)
                    {
                        initCommands[n++] = serial.Commands[m].Commandstrings[i];
                    }
                }
            }

            try
            {
                // Send initial commands

                for (int i = 0; i < n; i++)
                {
                    // A send failure stops the remaining commands and the method returns false.
                    if (firmwareComm.SendCommand(initCommands[i], modeCaptureDevice, false, ref reply) != COMErrorCode.Success)
                        return false;
                }

            }
            catch (System.Exception ex)
            {
                errMsg = firmwareComm.log.GetLogMessage(FileManager.msgID.Ser_Exe_Fail);
                exeMessage = string.Format(errMsg, "capture device initialization", ex.Message);
                firmwareComm.log.WriteToLog(exeMessage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This functions shuts down the capture device hardware
        /// </summary>
        public bool ShutdownCaptureDevice()
        {
            return true;
        }

        /// <summary>
        /// This functions the commands to check on the status of the last operation
        /// </summary>
        protected bool CheckQueryStatusCommand(string s, out string bitmask, out string actualcommand)
        {
            bool ret = false;
            int i;
            // For example, "ABC?4" yields command "ABC", mask "4", and returns true; a string
            // without '?' is returned whole with mask "0" and false.
            i = s.IndexOf("?");
            bitmask = "0";
            if (i > -1)
            {
                ret = true;
                actualcommand = s.Substring(0, i);
                // The mask is taken only when text follows the '?'; a bare "CMD?" keeps the
                // default mask "0".
                if (s.Length > i + 1)
                {
                    bitmask = s.Substring(i + 1);
                }
            }
            else
            {
                actualcommand = s;
            }
            return ret;
        }

    }
}
