/*
 * Drives the light path selector of a Nikon Ti microscope through the shared NikonTi.Ti object and
 * exposes it to the hardware layer through Execute. Initialize must run first: it runs the base
 * setup, takes the drive's position parameter and subscribes to its change event, whose handler
 * rereads the position into a cached value. Execute's Set path maps a LightPathSelection to the
 * drive's enumeration or steps the selector forward or back. Its Get path reports the mapped
 * position. The public drive wrappers check that the drive is mounted, log any exception instead
 * of throwing, and report failure through a false or -1 result.
 */
using System;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using TISCOPELib;
using HardwareBase;
using CommonTypesParms;
using FileManager;
using MIPPARAMLib;


namespace Hardware
{
    public class NikonTiLightPath : NikonTi
    {
        /// <summary>
        /// Position parameter of the light path drive, taken in Initialize and released in
        /// Shutdown; its change event keeps CurLightPathPosition current.
        /// </summary>
        private MipParameter lpMipPosition = null;
        /// <summary>
        /// Last known drive position in the drive's own enumeration. GetLightPathPosition writes
        /// it, and so does a successful write in SetLightPathPosition. It is compared before
        /// writing so that an unchanged selection is not resent.
        /// </summary>
        private EnumLightPath CurLightPathPosition;
        private TestTimer tperf;                            // Timing

        private object thisLock;
        /// <summary>
        /// Action and command of the last Execute call that finished without an exception.
        /// </summary>
        private hardwareAction lastAction;
        private hardwareCommands lastCommand;

        #region Microscope Overrides.

        /// <summary>
        /// Abandon the current hardware command, no matter what command is executing.  For this
        /// class - just returning true until can confirm the not all commands must be completed.
        /// </summary>
        public override bool StopNow()
        {
            return true;
        }

        public void endOfThread(hardwareState state) { CurrentState = state; }
        public bool threadCondition(string s) { return !SimulationMode || true; }


        public override bool Initialize()
        {
            // The base setup has to succeed before the drive is touched, since everything below
            // reads NikonTi.Ti.
            if (!base.Initialize())
                return false;

            try
            {
                // Subscribing here lets drive changes refresh the cached position through
                // lpMipPosition_OnValueChanged.
                lpMipPosition = (MipParameter)NikonTi.Ti.LightPathDrive.Value;
                lpMipPosition.OnValueChanged += lpMipPosition_OnValueChanged;
                GetConfigParameters();
                SendConfigurationParameters();

                firmwareComm.log.WriteToLog(msgID.TI_LIGHTPATH_INIT);
                System.Threading.Thread.Sleep(cmdDelay);

            }
            catch (Exception e)
            {
                string txt = firmwareComm.log.GetLogMessage(msgID.HW_EXCEPTION);
                firmwareComm.log.WriteToLog(string.Format(txt, "NikonTi Focus initialization", e.Message));
                // The exception is logged and rethrown, so a failed start never reaches the
                // assignment of Idle below.
                throw e;
            }

            CurrentState = hardwareState.Idle;

            return true;

        }   // Initialize

        public override bool Shutdown()
        {
            // Release Mip Objects
            if (lpMipPosition != null) { lpMipPosition = null; }

            // The parameter reference is dropped before the base shutdown runs; the result of the
            // base call does not change this method's true return.
            base.Shutdown();
            firmwareComm.log.WriteToLog(msgID.TI_LIGHTPATH_EXIT);
            System.Threading.Thread.Sleep(cmdDelay);
            return true;
        }


        public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters parmsIn, out HardwareParameters parms)
        {
            parms = new HardwareParameters();

            try
            {
                if (action == hardwareAction.Set)
                {
                    // The state before the command is saved, then Busy is held while the drive
                    // moves. Each case sets Idle again, but if a step throws, that assignment is
                    // skipped and the exception is rethrown from the catch below.
                    _savedState = _currentState;
                    CurrentState = hardwareState.Busy;
                    switch (command)
                    {
                        case hardwareCommands.LightPathPosition:
                            // parmsIn.O must hold a LightPathSelection; a null parmsIn skips the
                            // move but still returns to Idle.
                            if (parmsIn != null) { SetLightPathPosition((LightPathSelection)parmsIn.O); }
                            CurrentState = hardwareState.Idle;
                            break;
                        case hardwareCommands.SetLightPathIndex:
                            if (parmsIn != null)
                            {
                                // The sign of intValue1 picks the direction and its size the
                                // number of single steps: -3 gives three Reverse calls, 2 gives
                                // two Forward calls and 0 none. Each step's false result on
                                // failure is ignored.
                                int steps = Math.Abs(parmsIn.intValue1);
                                for (int i = 0; i < steps; i++)
                                {
                                    if (parmsIn.intValue1 < 0) { ReverseLightPath(); }
                                    else { MoveLightPathForward(); }
                                }
                            }
                            CurrentState = hardwareState.Idle;
                            break;

                        default:
                            CurrentState = hardwareState.Idle;
                            break;
                    }
                }
                else if (action == hardwareAction.Get)
                {
                    // Get is only accepted while Idle; otherwise a mismatch exception is thrown,
                    // then logged and rethrown by the catch below.
                    if (CurrentState == hardwareState.Idle)
                    {
                        commandEndMethod = null;
                        switch (command)
                        {
                            case hardwareCommands.Status:
                                // Status returns the empty parameters created at the top.
                                break;
                            case hardwareCommands.LightPathPosition:
                                // The result is a LightPathSelection boxed into parms.O, and Error
                                // when the drive is not mounted.
                                parms.O = GetLightPathPosition();
                                break;

                            default:
                                throw new Exception(String.Format(firmwareComm.log.GetMessage(msgID.HW_GET_CMD_INVALID), "FocusNikonLightPath-Get"));
                        }   // switch
                    }
                    else
                        throw new Exception(String.Format(firmwareComm.log.GetMessage(msgID.HW_CMD_MISMATCH), "FocusNikonLightPath", "Get"));
                }   // else if

            }
            catch (Exception e)
            {
                string s = firmwareComm.log.GetLogMessage(msgID.HW_DEVICE_ERR);
                firmwareComm.log.WriteToLog(string.Format(s, "FocusNikonLightPath", action, command));
                firmwareComm.log.WriteToLog(e.Message);
                throw e;
            }

            lastAction = action;
            lastCommand = command;

            return true;
        }

        public override bool GetConfigParameters()
        {
            return true;
        }

        public override bool SendCommandToFirmware(string c1, string c2, string exp, int timerperiod)
        {
            return true;
        }

        #endregion

        #region Private Methods

        public void SendConfigurationParameters()
        {

        }

        #endregion

        #region Nikon Ti LightPath

        /// <summary>
        /// Used internally to get the initial unintialized value returned by Nikon.
        /// </summary>
        /// <returns>Light Path value as available from Nikon.</returns>
        private LightPathSelection GetLightPathPosition()
        {
            LightPathSelection Position = LightPathSelection.Error;
            // An unmounted drive leaves the cache untouched and reports Error.
            if (TiLightPathIsMounted == false) { return Position; }

            // Reading also refreshes the cache that SetLightPathPosition compares against; a raw
            // value outside the four cases leaves the result as Error.
            CurLightPathPosition = (EnumLightPath)lpMipPosition.RawValue;
            switch (CurLightPathPosition)  // DT = 2, IL = 1, TR 3, TI = 4
            {
                case EnumLightPath.DT_eLP:
                    Position = LightPathSelection.DT;
                    break;
                case EnumLightPath.IL_eLP:
                    Position = LightPathSelection.IL;
                    break;
                case EnumLightPath.TR_eLP:
                    // The drive's TR position is reported as TL, the reverse of the mapping in
                    // SetLightPathPosition.
                    Position = LightPathSelection.TL;
                    break;
                case EnumLightPath.TI_eLP:
                    Position = LightPathSelection.TI;
                    break;
            }
            return Position;
        }


        /// <summary>
        /// Used to set the Ti's light path position.
        /// </summary>
        /// <param name="lps">Position you would like to set.</param>
        private void SetLightPathPosition(LightPathSelection lps)
        {
            if (TiLightPathIsMounted == false)
            {
                // Without a mounted drive the request is dropped without logging; Execute also
                // sets Idle afterwards.
                CurrentState = hardwareState.Idle;

                return;
            }

            // -1 marks a selection with no drive position, for example Error, for which nothing is
            // written.
            EnumLightPath eLP = (EnumLightPath)(-1);
            switch (lps)
            {
                case LightPathSelection.DT:
                    eLP = EnumLightPath.DT_eLP;
                    break;
                case LightPathSelection.IL:
                    eLP = EnumLightPath.IL_eLP;
                    break;
                case LightPathSelection.TL:
                    eLP = EnumLightPath.TR_eLP;
                    break;
                case LightPathSelection.TI:
                    eLP = EnumLightPath.TI_eLP;
                    break;
            }
            // The write is skipped when the cache already holds the target, so the outcome depends
            // on the cache having been refreshed by a Get or by the change event.
            if (eLP != (EnumLightPath)(-1) && CurLightPathPosition != eLP)
            {
                // The cache is updated only after the drive is written, so a write that throws
                // leaves it unchanged and a retry of the same selection is sent.
                NikonTi.Ti.LightPathDrive.Position = (int)eLP;
                CurLightPathPosition = eLP;
            }
        }


        private void lpMipPosition_OnValueChanged()
        {
            // The returned selection is discarded; the call is made for its side effect of
            // updating CurLightPathPosition.
            GetLightPathPosition();
        }
        #endregion

        #region legacy comment
        
        #region Ti Light Path Drive Member Functions
        /// <summary>
        /// Gets whether or not the LightPathDrive is mounted on the microscope.
        /// </summary>
        public bool TiLightPathIsMounted
        {
            get
            {
                bool isMounted = false;
                // Each read queries the drive. A missing Ti object or a failed read both count as
                // not mounted, and the failed read is logged.
                if (NikonTi.Ti == null) { return isMounted; }

                try
                {
                    MipParameter mip = (MipParameter)NikonTi.Ti.LightPathDrive.IsMounted;
                    isMounted = ((EnumStatus)mip.RawValue == EnumStatus.IsOn);
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi IsMounted: " + e.Message);
                }
                return isMounted;
            }
        }

        /// <summary>
        /// Gets or sets the LightPathDrive's position.
        /// </summary>
        public EnumLightPath TiLightPathPosition
        {
            get
            {
                // -1 is the result when Ti is missing or the read fails.
                EnumLightPath LPP = (EnumLightPath)(-1);
                if (NikonTi.Ti == null) { return LPP; }

                try { LPP = (EnumLightPath)NikonTi.Ti.LightPathDrive.Position; }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi LightPathPosition (get): " + e.Message);
                }
                return LPP;
            }
            set
            {
                // There is no null check here; a missing Ti object surfaces as an exception that
                // is caught and logged like any other.
                try { NikonTi.Ti.LightPathDrive.Position = value; }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi LightPathPosition (set): " + e.Message);
                }
            }
        }
        public bool ChangeLightPath(EnumLightPath eLP)
        {
            // This method and its siblings return true only when the drive call succeeds.
            bool retval = false;
            if (TiLightPathIsMounted == false) { return retval; }
            try
            {
                // Unlike SetLightPathPosition, this neither checks nor updates
                // CurLightPathPosition.
                NikonTi.Ti.LightPathDrive.ChangeLightPath(eLP);
                retval = true;
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi ChangeLightPath: " + e.Message);
            }
            return retval;
        }
        public bool MoveLightPathForward()
        {
            bool retval = false;
            if (TiLightPathIsMounted == false) { return retval; }
            try
            {
                // Moves the selector one position; Execute calls this once per step.
                NikonTi.Ti.LightPathDrive.Forward();
                retval = true;
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi LightPath Forward: " + e.Message);
            }
            return retval;
        }
        public bool ReverseLightPath()
        {
            bool retval = false;
            if (TiLightPathIsMounted == false) { return retval; }
            try
            {
                NikonTi.Ti.LightPathDrive.Reverse();
                retval = true;
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi LightPath Reverse: " + e.Message);
            }
            return retval;
        }
        public EnumLightPath ReadLightPathPort(int iPosition)
        {
            // -1 is returned when the drive is unmounted or the read fails.
            EnumLightPath retval = (EnumLightPath)(-1);
            if (TiLightPathIsMounted == false) { return retval; }
            try
            {
                retval = NikonTi.Ti.LightPathDrive.ReadLightPathPort(iPosition);
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi ReadLightPathPort: " + e.Message);
            }
            return retval;
        }
        public bool DefineLightPathPort(EnumLightPath eLP2,
                                        EnumLightPath eLP4)
        {
            bool retval = false;
            if (TiLightPathIsMounted == false) { return retval; }
            try
            {
                // Both port definitions are passed to the drive as given.
                NikonTi.Ti.LightPathDrive.DefineLightPathPort(eLP2, eLP4);
                retval = true;
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi DefineLightPathPort: " + e.Message);
            }
            return retval;
        }

        #endregion

        #endregion
    }   // class
}       // namespace
