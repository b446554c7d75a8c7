namespace JH.CommBase
{
    using System;
    using System.IO.Ports;
    using System.Threading;

    using FileManager;

    public enum COMErrorCode
    {
        Success = 0,
        comNoError = Success,
        CommWriteError,
        CommReadError,
    }

    /// <summary>
    /// The serial link to the instruments. A command is one line ending in a carriage return, and
    /// the device answers every command with one line ending in a carriage return, which is read
    /// before the next command goes out. One caller at a time.
    /// </summary>
    public class comPort : IDisposable
    {
        public enum enmCOMMode
        {
            HYBRID_MODE = 0,
            COMMAND_MODE,
            COMMAND_SYNCHRONOUS,
            SEND_CMD_ONLY,
            ASYNCHRONOUS,
            CCU,
            CharQuery,
            CharNoQuery,
            normalMode,
            modeTrap,
        }

        private const string Terminator = "\r";

        public LogFile log = new LogFile();
        public bool simulate = false;
        public string commandReturnString = "";
        private const int ReadTimeout = 1000;

        private SerialPort port = null;
        private int baudRate;
        private int stepperDelay;
        private int ccuDelay;
        private object sendLock = new object();
        private CommonTypesParms.TestTimer lastSend = new CommonTypesParms.TestTimer();

        public comPort(int baud, string portNumber, bool simulateComm, string checksum, int stepperDelayMs, int ccuDelayMs)
        {
            baudRate = baud;
            simulate = simulateComm;
            stepperDelay = stepperDelayMs;
            ccuDelay = ccuDelayMs;
            lastSend.Start();
        }

        public bool IsOpen
        {
            get { return port != null && port.IsOpen; }
        }

        /// <summary>
        /// Opens "COM" + portNumber. In simulation no port is opened.
        /// </summary>
        public bool Init(string portNumber, enmCOMMode initMode)
        {
            if (simulate)
                return true;
            try
            {
                port = new SerialPort("COM" + portNumber, baudRate);
                port.ReadTimeout = ReadTimeout;
                port.WriteTimeout = ReadTimeout;
                port.NewLine = Terminator;
                port.Open();
                log.WriteToLog(msgID.Ser_Init_Success);
                return true;
            }
            catch (Exception ex)
            {
                log.WriteToLog(ex.Message);
                port = null;
                return false;
            }
        }

        /// <summary>
        /// Sends one command and reads its reply line. reply and commandReturnString are always
        /// set, to an empty string when nothing came back.
        /// </summary>
        public COMErrorCode SendCommand(string command, enmCOMMode sendMode, bool getResponse, ref string reply)
        {
            lock (sendLock)
            {
                reply = "";
                commandReturnString = "";
                if (simulate)
                    return COMErrorCode.Success;
                if (!IsOpen)
                    return COMErrorCode.CommWriteError;

                int gap = (sendMode == enmCOMMode.CCU) ? ccuDelay : stepperDelay;
                while (lastSend.GetElapsedTime() * 1000 < gap)
                    Thread.Sleep(1);

                try
                {
                    port.DiscardInBuffer();
                    port.Write(command + Terminator);
                }
                catch (Exception ex)
                {
                    log.WriteToLog(ex.Message);
                    return COMErrorCode.CommWriteError;
                }
                finally
                {
                    lastSend.Start();
                }

                try
                {
                    reply = port.ReadTo(Terminator);
                }
                catch (Exception ex)
                {
                    log.WriteToLog(string.Format("No reply to {0}: {1}", command, ex.Message));
                    return COMErrorCode.CommReadError;
                }
                commandReturnString = reply;
                return COMErrorCode.Success;
            }
        }

        /// <summary>
        /// Sends a command that needs no status query.
        /// </summary>
        public COMErrorCode SendFast(string command, bool getResponse)
        {
            string reply = null;
            return SendCommand(command, enmCOMMode.CharNoQuery, getResponse, ref reply);
        }

        /// <summary>
        /// Sends the X target, the Y target and the start command.
        /// </summary>
        public COMErrorCode SendFast(string commandX, string commandY, string commandStart)
        {
            COMErrorCode ret = SendFast(commandX, false);
            if (ret == COMErrorCode.Success)
                ret = SendFast(commandY, false);
            if (ret == COMErrorCode.Success)
                ret = SendFast(commandStart, false);
            return ret;
        }

        public void Close()
        {
            if (IsOpen)
                port.Close();
        }

        public void Dispose()
        {
            Close();
            if (port != null)
                port.Dispose();
            port = null;
        }
    }
}
