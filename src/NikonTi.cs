/*
 * Wraps a shared TISCOPELib microscope object for instrument classes built on NikonTi. The first
 * constructor call creates the static Ti object and connects Devices[1] when more than one device
 * is listed. A static count of constructed components makes only the last Shutdown disconnect it.
 * Initialize reads simulation and delay settings from an XML file and fails with a user message
 * when the microscope is not connected. NikonTiQueryClass supports asynchronous moves: its polling
 * thread calls an exit condition until it holds or a timer expires, then reports Idle or Error
 * through a completion delegate.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using JH.CommBase;
using CommonTypesParms;
using FileManager;
using HardwareBase;
using TISCOPELib;
using MIPPARAMLib;

namespace Hardware
{
    /// <summary>
    /// Plain field holder with defaults; Position starts at -1.
    /// </summary>
    public class ComponentInfo
    {
        public int Code = 0;
        public string Name = "";
        public string Model = "";
        public string Desc = "";
        public string FirmwareVer = "";
        public int Position = -1;
        public bool Moving = false;
        public ComponentSource ListedFrom = ComponentSource.Turret;
    }

    public class NikonTi : Instrument, ICloneable
    {
        /// <summary>
        /// Set only after a device connects. Initialize and Shutdown both check it before using the
        /// connection.
        /// </summary>
        public static bool NikonTiInitialized = false;

        /// <summary>
        /// Shared by every NikonTi instance; only a constructor that finds it null creates it.
        /// </summary>
        public static TISCOPELib.NikonTi Ti;

        /// <summary>
        /// Incremented by each constructor and decremented by each Shutdown. The disconnect runs
        /// only when the count reaches zero.
        /// </summary>
        public static int ComponentsCount = 0;

        public string[] initCommands = new string[10];

        public int transmitDelay = 50;
        public int MaxSteps = 400000;
        public int MinSteps = 100;
        public int TimeoutDelay = 45000;

        protected bool SimulationMode = false;
        protected int queryDelay = 50;
        protected int cmdDelay = 50;

        protected enum ExitCondition
        {
            StoppedMoving,
            StopAt
        }

        public class NikonTiQueryClass
        {
            public instrumentDelegate CommandEndMethod = null;
            public conditionDelegate ThreadEndCondition = null;
            public string ExitString = "";
            public int TimeoutPeriod = 1000;
            public int WaitBetweenCommandsPeriod = 1000;
            public comPort comm = null;

            /// <summary>
            /// A timep of zero or less keeps the default 1000 ms timeout.
            /// </summary>
            public NikonTiQueryClass(string exitCondition, comPort com, int timep)
            {
                ExitString = exitCondition;
                comm = com;
                if (timep > 0)
                    TimeoutPeriod = timep;
            }

            /// <summary>
            /// Timer callback that signals the event and raises the shared timeout flag, which ends
            /// the polling loop.
            /// </summary>
            public void TimerMethod(Object state)
            {
                AutoResetEvent autoresetevent = (AutoResetEvent)state;

                autoresetevent.Set();

                Instrument.timeoutFlag = true;
            }

            /// <summary>
            /// Reports Error if a timeout or send error was flagged, otherwise Idle, then clears
            /// the delegate inside a lock on it. A second call therefore finds null and does
            /// nothing.
            /// </summary>
            public void InvokeThreadDelegate()
            {
                if (CommandEndMethod != null)
                {
                    lock (CommandEndMethod)
                    {
                        if (Instrument.timeoutFlag ||
                            Instrument.commandSendError)
                        {
                            CommandEndMethod(hardwareState.Error);
                        }
                        else
                        {
                            CommandEndMethod(hardwareState.Idle);
                        }

                        CommandEndMethod = null;
                    }
                }
            }

            /// <summary>
            /// Polls ThreadEndCondition with ExitString until it returns true or the timer fires.
            /// On timeout the timer is disposed, a log line is written and the delegate is invoked.
            /// </summary>
            public void NikonTiQueryThread()
            {
                AutoResetEvent autoEvent = new AutoResetEvent(false);

                // These flags are static on Instrument, so clearing them here affects every
                // instrument that reads them.
                Instrument.timeoutFlag = false;
                Instrument.commandSendError = false;

                // Fires first after TimeoutPeriod and then every TimeoutPeriod until disposed.
                Timer timer = new Timer(
                    new TimerCallback(TimerMethod),
                    autoEvent, TimeoutPeriod, TimeoutPeriod);

                try
                {
                    while (!Instrument.timeoutFlag)
                    {
                        // ThreadEndCondition must be set before the thread starts. A null delegate
                        // throws, and the catch below records that as a send error.
                        if (ThreadEndCondition(ExitString))
                        {
                            timer.Dispose();

                            InvokeThreadDelegate();

                            return;
                        }
                        else
                        {
                            // Sleeps WaitBetweenCommandsPeriod ms (default 1000) between polls, so
                            // the timeout is noticed only after a sleep ends.
                            Thread.Sleep(WaitBetweenCommandsPeriod);
                        }
                    }

                    if (Instrument.timeoutFlag)
                    {
                        timer.Dispose();
                        comm.log.WriteToLog("NikonTiQueryThread: Timeout error.");
                        InvokeThreadDelegate();
                    }
                }
                catch (Exception exception)
                {
                    timer.Dispose();

                    comm.log.WriteToLog("NikonTiQueryThread: Exception in query thread.");

                    comm.log.WriteToLog(exception.Message);

                    Instrument.commandSendError = true;

                    InvokeThreadDelegate();
                }
            }
        }

        public NikonTi()
            : base()
        {
            // Every new component resets the shared mode to asynchronous.
            Instrument.mode = comPort.enmCOMMode.ASYNCHRONOUS;

            ++ComponentsCount;

            // Only the first instance creates the object. A failure is logged when firmwareComm
            // exists and leaves NikonTiInitialized false.
            if (Ti == null)
            {
                try
                {
                    Ti = new NikonTiClass();

                    if (Ti.Devices.Count > 1)
                    {
                        Ti.Devices[1].Connect();

                        NikonTiInitialized = true;
                    }
                }
                catch (Exception exception)
                {
                    if (firmwareComm != null)
                    {
                        firmwareComm.log.WriteToLog("NikonTi: Unable to create microscope object.");
                        firmwareComm.log.WriteToLog("Error message: " + exception.Message);
                    }
                }
            }
        }

        public object Clone()
        {
            return null;
        }

        public override bool Shutdown()
        {
            // Every instance decrements the count; all but the last call return true without
            // touching the device.
            --ComponentsCount;
            if (ComponentsCount > 0)
                return true;

            if (_CriticalState == hardwareCriticalState.NoCritical)
            {
                // Only a microscope that was connected is disconnected.
                if (NikonTiInitialized && (Ti != null))
                {
                    NikonTiInitialized = false;

                    Ti.Device.Disconnect();
                }
            }

            return true;
        }

        public override bool Initialize()
        {
            string filename = files.GetXMLFilename(XMLFile.NikonTi, false);
            FileStream filestream = new FileStream(filename, FileMode.Open);

            try
            {
                XmlSerializer sr = new XmlSerializer(typeof(commPortSerializer));
                commPortSerializer ds = (commPortSerializer)sr.Deserialize(filestream);
                filestream.Close();

                SimulationMode = (ds.simulate == 1);

                // Testing of the NikonTi has mandated the use of a longer send
                // command delay period, which is set here.
                cmdDelay = ds.SendCommandDelay;
                queryDelay = ds.SendQueryDelay;
            }
            catch
            {
                // A bad file is ignored after closing the stream, keeping simulation off and both
                // delays at 50.
                filestream.Close();
            }

            // Simulation skips the connection check entirely.
            if (SimulationMode)
                return true;

            // Fails when the constructor did not connect or the device reports Connected as 0. The
            // text is left in LastMessageString for the caller.
            if (!NikonTiInitialized || Ti.Device.Connected == 0)
            {
                LastMessageString = "\nThe Nikon Ti has not been detected. After closing this dialog,";
                LastMessageString += " power on the Nikon Ti and restart the DrasazoXT operating software.";

                return false;
            }

            return true;
        }

        protected string ReadVersion(int iController)
        {
            return Ti.ReadVersion(iController);
        }

        /// <summary>
        /// Reads IsMounted as a MipParameter and compares its raw value with EnumStatus_Enabled. A
        /// null Ti gives false, and any exception gives false after logging.
        /// </summary>
        public bool TiMainControllerMounted
        {
            get
            {
                if (Ti==null)
                    return false;

                try
                {
                    MipParameter ts = (MipParameter)Ti.MainController.IsMounted;

                    return (EnumStatus)ts.RawValue == EnumStatus.EnumStatus_Enabled;
                }
                catch (Exception ex)
                {
                    firmwareComm.log.WriteToLog("NikonTi MainController IsMounted: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Calls EnableSwitch only when the main controller is mounted and returns whether the call
        /// was made.
        /// </summary>
        protected bool EnableSwitch() 
        {
            bool Flag = false;
            if (TiMainControllerMounted)
            {
                Ti.MainController.EnableSwitch();
                Flag = true;
            }
            return Flag;
        }

        /// <summary>
        /// Calls DisableSwitch only when the main controller is mounted and returns whether the
        /// call was made.
        /// </summary>
        protected bool DisableSwitch() 
        {
            bool Flag = false;
            if (TiMainControllerMounted)
            {
                Ti.MainController.DisableSwitch();
                Flag = true;
            }
            return Flag; 
        }
    }
}
