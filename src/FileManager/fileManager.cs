namespace FileManager
{
    using System;
    using System.IO;

    /// <summary>
    /// The configuration files that the instruments read.
    /// </summary>
    public enum XMLFile
    {
        COMM_INITIALIZATION,
        FirmwareConfig,
        HARDWARE_OPERATIONS,
        HardwareOperations,
        Stage,
        FOCUS_CONFIGURATION,
        Focus,
        Turret,
        LensTurretMove,
        ZLENS_INFORMATION,
        Caprobot,
        Lamp,
        eh_laser_threshold_enhanced,
        NikonTi,
        NikonTiCommon,
        ConfigNikonMotorization,
        ti_nikon_motorization,
    }

    /// <summary>
    /// Gives the name of each configuration file in the working directory. Ids that read the same
    /// serializer name one file.
    /// </summary>
    public class fileManager
    {
        public string GetXMLFilename(XMLFile file, bool bDefault)
        {
            switch (file)
            {
                case XMLFile.COMM_INITIALIZATION:
                case XMLFile.FirmwareConfig:
                    return "SerialComm.XML";
                case XMLFile.HARDWARE_OPERATIONS:
                case XMLFile.HardwareOperations:
                    return "hardwareoperations.xml";
                case XMLFile.Stage:
                    return "stage.xml";
                case XMLFile.FOCUS_CONFIGURATION:
                case XMLFile.Focus:
                    return "focus.xml";
                case XMLFile.Turret:
                case XMLFile.LensTurretMove:
                case XMLFile.ZLENS_INFORMATION:
                    return "lensturret.xml";
                case XMLFile.Caprobot:
                    return "caprobot.xml";
                case XMLFile.Lamp:
                    return "lamp.xml";
                case XMLFile.eh_laser_threshold_enhanced:
                    return "ehlaserthreshold.xml";
                case XMLFile.NikonTi:
                    return "nikonti.xml";
                case XMLFile.NikonTiCommon:
                    return "nikonticommon.xml";
                default:
                    return "nikonmotorization.xml";
            }
        }
    }

    /// <summary>
    /// Appends time-stamped lines to hardware.log in the working directory, and gives the text of
    /// each message.
    /// </summary>
    public class LogFile
    {
        private static object fileLock = new object();
        public string fileName = "hardware.log";

        public void WriteToLog(string text)
        {
            lock (fileLock)
            {
                try
                {
                    File.AppendAllText(fileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }

        public void WriteToLog(msgID id)
        {
            WriteToLog(GetLogMessage(id));
        }

        public string GetMessage(msgID id)
        {
            return msgText.Get(id);
        }

        /// <summary>
        /// The text with its message number, as it stands in the log.
        /// </summary>
        public string GetLogMessage(msgID id)
        {
            return string.Format("#{0}: ", (int)id) + msgText.Get(id);
        }
    }
}
