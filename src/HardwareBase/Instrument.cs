/*
 * Provides the base class of the instrument drivers and the loop that runs one firmware command
 * over the serial link they all share. The first Instrument constructed builds that link in
 * SharedLink, under a lock, from SerialComm.XML or, when the file cannot be read, from a default
 * commPortSerializer; later instruments get the same object. FirmwareThreadCommunication sends a
 * start command, polls a status command until its end condition or a timeout, and reports Idle or
 * Error through commandEndMethod. The thread slot, the send mode and the two outcome flags are
 * static, so all instruments read and write the same copies.
 */
namespace HardwareBase
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Xml.Serialization;

    using CommonTypesParms;
    using FileManager;
    using JH.CommBase;

    /// <summary>
    /// The base of every instrument driver. A host creates the driver, sets its callbacks, calls
    /// Initialize, then Execute, StopNow and Shutdown. All instruments share one serial link, built
    /// and opened once per process from SerialComm.XML in the working directory.
    /// </summary>
    public class Instrument
    {
        /// <summary>
        /// Send mode for every FirmwareThreadCommunication run; SharedLink opens the link in
        /// HYBRID_MODE whatever this holds.
        /// </summary>
        public static comPort.enmCOMMode mode = comPort.enmCOMMode.HYBRID_MODE;
        /// <summary>
        /// One slot for the whole process: KillCommandThread on any instrument ends the thread
        /// stored here, whichever instrument started it.
        /// </summary>
        public static Thread commandThread = null;
        /// <summary>
        /// Outcome of the latest command run. Because the flags are static, a run started by one
        /// instrument overwrites the result of another.
        /// </summary>
        public static bool timeoutFlag = false;
        public static bool commandSendError = false;

        /// <summary>
        /// Built once and handed to each instrument as firmwareComm; sharedLock stops two
        /// concurrent first constructions from building two links.
        /// </summary>
        private static comPort sharedComm = null;
        private static object sharedLock = new object();

        public fileManager files;
        public comPort firmwareComm;
        public bool OwnComPort = false;

        public instrumentDelegate commandEndMethod = null;
        public statusDelegate statuscallbackMethod = null;
        public actionDelegate actioncallbackMethod = null;

        public hardwareType Type = hardwareType.Hardware;
        public int ID = 0;
        public string LastMessageString = "";
        public int queryInterval = 100;

        protected hardwareState _currentState = hardwareState.Idle;
        protected hardwareState _savedState = hardwareState.Idle;
        protected hardwareCriticalState _CriticalState = hardwareCriticalState.None;

        public Instrument()
        {
            files = new fileManager();
            firmwareComm = SharedLink();
        }

        public hardwareState CurrentState
        {
            get { return _currentState; }
            set { _currentState = value; }
        }

        /// <summary>
        /// The link is opened on first use. One that cannot be opened is logged, and its sends
        /// return an error code.
        /// </summary>
        private static comPort SharedLink()
        {
            lock (sharedLock)
            {
                if (sharedComm != null)
                    return sharedComm;

                // Starts as a default commPortSerializer, so a missing or unreadable
                // SerialComm.XML still leaves values for the comPort constructor below.
                commPortSerializer cps = new commPortSerializer();
                LogFile log = new LogFile();
                try
                {
                    using (FileStream fs = new FileStream("SerialComm.XML", FileMode.Open, FileAccess.Read))
                    {
                        cps = (commPortSerializer)new XmlSerializer(typeof(commPortSerializer)).Deserialize(fs);
                    }
                }
                catch (Exception ex)
                {
                    // GetLogMessage adds the "#5: " prefix and string.Format fills its two
                    // placeholders; the exception text follows as its own log line.
                    log.WriteToLog(string.Format(log.GetLogMessage(msgID.FILE_NOTFOUNDERR), "Instrument", "SerialComm.XML"));
                    log.WriteToLog(ex.Message);
                }

                // Stored even when the file failed and before Init reports success, so later
                // instruments reuse this link rather than opening another; a simulate value of 1
                // is passed on as true.
                sharedComm = new comPort(cps.baudRate, cps.port, cps.simulate == 1, cps.checksum, cps.StepperDelay, cps.CCUDelay);
                if (!sharedComm.Init(cps.port, comPort.enmCOMMode.HYBRID_MODE))
                    log.WriteToLog("The serial link COM" + cps.port + " cannot be opened.");
                return sharedComm;
            }
        }

        public virtual bool Initialize()
        {
            _currentState = hardwareState.Idle;
            return true;
        }

        public virtual bool Shutdown()
        {
            return true;
        }

        public virtual bool StopNow()
        {
            KillCommandThread();
            _currentState = hardwareState.Idle;
            return true;
        }

        public virtual bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters parmsIn,
            out HardwareParameters parms)
        {
            parms = new HardwareParameters();
            return false;
        }

        public virtual bool GetConfigParameters()
        {
            return true;
        }

        public virtual bool SendCommandToFirmware(string c1, string c2, string exp, int timerperiod)
        {
            return false;
        }

        public virtual void ResetSpecialFlags()
        {
        }

        /// <summary>
        /// Ends the running command thread, if any, and waits for it.
        /// </summary>
        public void KillCommandThread()
        {
            Thread t = commandThread;
            // Skips the calling thread, so a commandEndMethod callback, which runs on the command
            // thread, can call StopNow without aborting itself.
            if (t != null && t.IsAlive && t != Thread.CurrentThread)
            {
                t.Abort();
                t.Join(1000);
            }
        }

        /// <summary>
        /// Runs one command and its status query on the command thread: c1 is sent once, then c2
        /// every waitBetweenCommandsPeriod ms until the end condition holds or timerPeriod ms have
        /// passed.
        /// </summary>
        public class FirmwareThreadCommunication
        {
            public string command1;
            public string command2;
            public string expected;
            public int timerPeriod = 10000;
            public int waitBetweenCommandsPeriod = 100;
            public instrumentDelegate commandEndMethod = null;
            public conditionDelegate threadEndCondition = null;

            private comPort comm;
            private int startDelay;

            public FirmwareThreadCommunication(string c1, string c2, string exp, comPort com, int delay)
            {
                command1 = c1;
                command2 = c2;
                expected = exp;
                comm = com;
                startDelay = delay;
            }

            public void FirmwareCommandThread()
            {
                timeoutFlag = false;
                commandSendError = false;
                string reply = null;
                bool done = false;
                TestTimer timer = new TestTimer();
                timer.Start();

                // The timer is already running, so startDelay counts against timerPeriod.
                if (startDelay > 0)
                    Thread.Sleep(startDelay);

                // If the first command fails, the loop is skipped and the run ends as Error
                // without a single poll.
                if (comm.SendCommand(command1, mode, true, ref reply) != COMErrorCode.Success)
                    commandSendError = true;

                while (!commandSendError && !done)
                {
                    // Checked before each poll. With timerPeriod 10000 and
                    // waitBetweenCommandsPeriod 100, the loop sends at most about 100 polls, fewer
                    // when the sends themselves take time.
                    if (timer.GetElapsedTime() * 1000 >= timerPeriod)
                    {
                        timeoutFlag = true;
                        break;
                    }
                    Thread.Sleep(waitBetweenCommandsPeriod);
                    if (comm.SendCommand(command2, mode, true, ref reply) != COMErrorCode.Success)
                    {
                        commandSendError = true;
                        break;
                    }
                    // The condition is passed expected, not the reply. Without a condition the
                    // reply must equal expected exactly, and a null reply never matches.
                    if (threadEndCondition != null)
                        done = threadEndCondition(expected);
                    else
                        done = (reply == expected);
                }

                // Only a timeout is logged; a send failure reaches the host only as the Error
                // state.
                if (timeoutFlag)
                    comm.log.WriteToLog("Command thread timeout waiting on " + command2);

                if (commandEndMethod != null)
                    commandEndMethod((timeoutFlag || commandSendError) ? hardwareState.Error : hardwareState.Idle);
            }
        }
    }
}
