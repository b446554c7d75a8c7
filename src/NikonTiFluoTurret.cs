/*
 * Drives a microscope's motorized fluorescence filter-cube turret. Execute either starts a move or
 * answers a query. A move sets the cassette position and then starts a polling thread through
 * SendCommandToFirmware, whose exit test threadCondition compares the live position with
 * TargetPosition. Meanwhile the calling thread spins until that position matches or
 * Instrument.timeoutFlag is raised, retrying up to MaxRetries times. The position parameter's
 * change handler keeps CurrentTurretPosition and TurretMoving current, reading a raw value of 0 as
 * moving. Initialize has to run before any move, because it hooks that handler and builds the
 * slot-to-filter-type table from the XML config.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using System.Collections;

using MIPPARAMLib;
using TISCOPELib;

using CommonTypesParms;

using FileManager;
using HardwareBase;

namespace Hardware
{
    public class NikonTiFluoTurret: NikonTi
    {
        #region Member Variables

        /// <summary>
        /// Set true by the change handler when the raw position is 0 and false on any other value.
        /// Read by the StoppedMoving exit test and by GetFilterBlockPosition.
        /// </summary>
        private bool TurretMoving;
        /// <summary>
        /// Last nonzero position the change handler saw. It keeps that value while the turret
        /// moves, and it indexes the cassette's FilterBlocks in GetCurrentFilterBlockInfo.
        /// </summary>
        private int CurrentTurretPosition;

        /// <summary>
        /// Filter type for each slot, stored at index position - 1 by GetConfigParameters. An entry
        /// of 0 means no cube was listed for that slot.
        /// </summary>
        private int[] InstalledFiltersOnTurret;
        /// <summary>
        /// Copied from the upper limit when the config is read. If that read fails it is 0, and
        /// MoveFluoTurret then refuses every position.
        /// </summary>
        private int MaxTurretPos;

        /// <summary>
        /// Passed as the timer period of every polling query that a move starts.
        /// </summary>
        private int moveTime = 8000;
        /// <summary>
        /// Set before each move's polling thread starts, so the StopAt test compares against the
        /// position being moved to.
        /// </summary>
        private int TargetPosition;
        /// <summary>
        /// Number of timed-out attempts a move tolerates. With 3, the third timeout ends the loop
        /// and throws.
        /// </summary>
        private int MaxRetries = 3;

        /// <summary>
        /// Cached position parameter of the cassette. Initialize subscribes the change handler to
        /// it, and TiFluoTurretPosition reads it.
        /// </summary>
        private MipParameter TiFluoTurretMipPosition;

        /// <summary>
        /// Taken in threadCondition around its reads of the position, TargetPosition and
        /// TurretMoving.
        /// </summary>
        private Object thisLock = new object();
        /// <summary>
        /// Recorded together with lastCommand at the end of Execute, and only when no exception
        /// left the try block.
        /// </summary>
        private hardwareAction lastAction;
        private hardwareCommands lastCommand;
        #endregion
       #region other
       /// <summary>
       /// Ends any running polling thread and marks the driver Idle. It returns true in every case.
       /// </summary>
       public override bool StopNow()
        {
            KillCommandThread();
            _currentState = hardwareState.Idle;

            return true;
        }
        /// <summary>
        /// Default end-of-thread method, used when no commandEndMethod is set. It reports the final
        /// state through the status callback once and then clears the callback, so a later thread
        /// end does not report again.
        /// </summary>
        public void endOfThread(hardwareState state)
        {
            CurrentState = state;

            if (statuscallbackMethod != null)
            {
                statuscallbackMethod(hardwareType.Hardware, state);
                statuscallbackMethod = null;
            }
        }
        /// <summary>
        /// Polled by the query thread. In simulation it returns true at once, so the thread ends
        /// without hardware. Under StopAt it is true when the live position equals TargetPosition,
        /// for example 4 against 4. Under StoppedMoving it is true once TurretMoving is false. Any
        /// other string gives false.
        /// </summary>
        public bool threadCondition(string s)
        {
            bool returnResult = false;
            if (firmwareComm.simulate)
                return true;

            lock (thisLock)
            {
                if (s == ExitCondition.StopAt.ToString())
                {
                    if (this.TiFluoTurretPosition == this.TargetPosition)
                    {
                        returnResult = true;
                    }
                }
                else if (s == ExitCondition.StoppedMoving.ToString())
                {
                    if (this.TurretMoving == false)
                    {
                        returnResult = true;
                    }
                }
            }
            return returnResult;
        }
        #endregion

        #region init and config
        public override bool Initialize()
        {
            // The base must succeed first, because the lines below read the shared microscope
            // object.
            if (!base.Initialize())
                return false;
            TiFluoTurretMipPosition = (MipParameter)NikonTi.Ti.FilterBlockCassette1.Value;
            TiFluoTurretMipPosition.OnValueChanged += TiFluoTurretMipPosition_OnValueChanged;
            // Runs the handler once by hand, so CurrentTurretPosition and TurretMoving hold the
            // present value before any change arrives.
            TiFluoTurretMipPosition_OnValueChanged();
            // The result is ignored. A missing config file leaves MaxTurretPos at 0, and a file
            // that fails to parse throws out of Initialize.
            GetConfigParameters();

            CurrentState = hardwareState.Idle;
            return true;
        }
        public override bool Shutdown()
        {
            // Shutdown
            base.Shutdown();
            firmwareComm.log.WriteToLog(FileManager.msgID.I9508);

            // The pause of cmdDelay happens after the log write. The method returns true whatever
            // the base shutdown did.
            Thread.Sleep(cmdDelay);

            return true;
        }
        #endregion

        #region Execute and Get/Set

        /// <summary>
        /// Execute and Get are refused unless the state is Idle. Execute marks the driver Busy
        /// before dispatching. The move helpers set it back to Idle, and so do forward and reverse
        /// and every command that moves nothing.
        /// </summary>
        public override bool Execute(hardwareAction action, hardwareCommands command, HardwareParameters parmsIn, out HardwareParameters parms)
        {
            bool status = true;
            HardwareParameters ret = new HardwareParameters();
            parms = ret;

            // Any defined critical state refuses every action with false, before the Busy/Idle
            // check runs.
            if (_CriticalState != hardwareCriticalState.NotDefined)
                return false;

            string s;

            try
            {
                if (action == hardwareAction.Execute)
                {
                    if (CurrentState != hardwareState.Idle)
                    {
                        s = firmwareComm.log.GetMessage(FileManager.msgID.I4035);
                        throw new Exception(string.Format(s, "TiNosepiece", "Execute"));
                    }
                    // Busy is set before dispatch, so a second Execute or Get throws until a
                    // handler sets Idle again.
                    CurrentState = hardwareState.Busy;

                    switch (command)
                    {
                        case hardwareCommands.NothingSpecific:
                            CurrentState = hardwareState.Idle;
                            break;
                        case hardwareCommands.SetPosition:
                            if (parmsIn != null)
                            {
                                // intValue1 is a 1-based turret position here.
                                status = MoveFluoTurret(parmsIn.intValue1);
                            }
                            else
                                CurrentState = hardwareState.Idle;
                            break;
                        case hardwareCommands.SetZDir:
                            if (parmsIn != null)
                            {
                                // A positive intValue1 steps forward, and 0 or a negative value
                                // steps in reverse. For example, 1 goes forward and -1 goes in
                                // reverse.
                                if (parmsIn.intValue1 > 0)
                                    status = TiFluoTurretForward();
                                else
                                    status = TiFluoTurretReverse();
                            }
                            else
                                CurrentState = hardwareState.Idle;
                            break;
                        case hardwareCommands.Stop:
                            // StopNow sets Idle itself, and status stays true.
                            StopNow();
                            break;
                        case hardwareCommands.MoveToFluoFilter:
                            if (parmsIn != null)
                                status = MoveToFluoFilter(parmsIn.intValue1);
                            else
                                CurrentState = hardwareState.Idle;
                            break;
                        default:
                            CurrentState = hardwareState.Idle;
                            break;
                    }
                }
                else if (action == hardwareAction.Get)
                {
                    if (CurrentState != hardwareState.Idle)
                    {
                        s = firmwareComm.log.GetMessage(FileManager.msgID.I4035);
                        throw new Exception(string.Format(s, "TiNosepiece", "Get"));
                    }

                    // Cleared so that any later polling query falls back to endOfThread.
                    commandEndMethod = null;

                    switch (command)
                    {
                        case hardwareCommands.Description:
                            // Returns the config table itself: filter types indexed by position -
                            // 1.
                            ret.O = InstalledFiltersOnTurret;
                            status = true;
                            break;
                        case hardwareCommands.Position:
                            ComponentInfo ci;
                            // GetFilterBlockPosition always returns true, so ret is always filled.
                            status = GetFilterBlockPosition(out ci);
                            if (status)
                            {
                                ret.intValue1 = ci.Position;
                                ret.boolValue = ci.Moving;
                                ret.O = ci;
                            }
                            break;
                        case hardwareCommands.GetTurretFilterBlocks:
                            ArrayList fbs;
                            status = GetTurretFilterBlocks(out fbs);
                            if (status == true)
                                ret.O = fbs;
                            break;
                        case hardwareCommands.GetDatabaseFilterBlocks:
                            status = GetDatabaseFilterBlocks(out fbs);
                            if (status == true)
                                ret.O = fbs;
                            break;
                        default:
                            // Unknown Get commands leave status true and ret empty.
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                s = firmwareComm.log.GetLogMessage(FileManager.msgID.I4041);
                firmwareComm.log.WriteToLog(string.Format(s, "TiNosepiece", action, command));
                firmwareComm.log.WriteToLog(e.Message);
                parms = ret;
                // The exception goes on to the caller after logging. The move helpers have already
                // set Idle before they throw.
                throw e;
            }

            // Reached only when no exception escaped, for both Execute and Get.
            lastAction = action;
            lastCommand = command;

            parms = ret;
            return status;
        }
        public override bool GetConfigParameters()
        {
            string xmlCfgFile = files.GetXMLFilename(XMLFile.ti_nikon_motorization, false);
            // With no file, the method returns false and leaves the table and MaxTurretPos as they
            // were.
            if (!File.Exists(xmlCfgFile))
                return false;

            XmlSerializer xml = new XmlSerializer(typeof(NikonMotorizationSerializer));
            FileStream fs = new FileStream(xmlCfgFile, FileMode.Open);
            NikonMotorizationSerializer nikMotor;
            try
            {
                // The stream is closed on both paths. A parse failure becomes an exception that
                // carries the file name.
                nikMotor = (NikonMotorizationSerializer)xml.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                string msg = firmwareComm.log.GetMessage(FileManager.msgID.I2011);
                throw new Exception(string.Format(msg, "NikonTiFluoTurret", xmlCfgFile));
            }

            // Each cube is written to index TurretPosition - 1. For example, a cube at position 3
            // fills element 2. Positions of 0 or below, or above the array length, are skipped.
            // One slot per cassette position; slots not listed hold 0.
            MaxTurretPos = TiFluoTurretUpperLimit;
            // An upper-limit read that fails returns 0, which gives an empty array, so every cube
            // is skipped.
            InstalledFiltersOnTurret = new int[MaxTurretPos];
            foreach (TurretItem item in nikMotor.FluorescenceTurret.FilterCubes)
            {
                if (item.TurretPosition > 0 && item.TurretPosition <= InstalledFiltersOnTurret.Length)
                    InstalledFiltersOnTurret[item.TurretPosition - 1] = item.Type;
            }

            return true;
        }

        #endregion

        #region Subroutines



        /// <summary>
        /// Starts the polling thread and returns true at once, without waiting. exp names the exit
        /// condition that threadCondition tests.
        /// </summary>
        public override bool SendCommandToFirmware(string c1, string c2, string exp, int timerperiod)
        {
            NikonTiQueryClass query = new NikonTiQueryClass(exp, firmwareComm, timerperiod);

            query.WaitBetweenCommandsPeriod = queryInterval;
            if (commandEndMethod != null)
                query.CommandEndMethod = commandEndMethod;
            else
                query.CommandEndMethod = new instrumentDelegate(endOfThread);
            // The exit test runs on the polling thread, so it reads shared fields under thisLock.
            query.ThreadEndCondition = new conditionDelegate(threadCondition);

            commandThread = new Thread(query.NikonTiQueryThread);
            // Cleared before the thread starts, so the move loops react only to a timeout of this
            // query.
            Instrument.timeoutFlag = false;
            commandThread.Start();
            return true;
        }

        #region FluoTurret

        /// <summary>
        /// Finds the first slot whose configured type equals fluoType and moves there with retries.
        /// For example, with the table {5,0,7} and fluoType 7, the match is at i=2, so the target
        /// is position 3. A fluoType of 0 matches the first unlisted slot.
        /// </summary>
        private bool MoveToFluoFilter(int fluoType)
        {
            int TurretPosition = 0;

            //look for fluo filter type in the turret
            for (int i = 0; i < InstalledFiltersOnTurret.Length;i++)
            {
                if (InstalledFiltersOnTurret[i] == fluoType)
                {
                    TurretPosition = i + 1;
                    break;
                }
            }

            // No match leaves TurretPosition at 0, so the move is refused: the state returns to
            // Idle and the method returns false.
            if (TurretPosition < 1 
                || TurretPosition > MaxTurretPos)
            {
                _currentState = hardwareState.Idle;
                return false;
            }
            
            // Set before the polling thread starts, because its StopAt test reads TargetPosition.
            TargetPosition = TurretPosition;
            bool status = false;
            int retry = 0;

            while (!status && retry < MaxRetries)
            {
                
                // A refused or failed set returns false at once and uses no retry.
                if (!GotoFluoTurretPosition(TurretPosition))
                { _currentState = hardwareState.Idle; return false; }
                SendCommandToFirmware("", "", ExitCondition.StopAt.ToString(), moveTime);
                // Spins on the calling thread until the live position reaches the target or the
                // polling query flags a timeout.
                while (!Instrument.timeoutFlag 
                    && (this.TiFluoTurretPosition != TurretPosition))
                {
                    Thread.Sleep(queryDelay);
                }
                
                if (Instrument.timeoutFlag)
                {
                    retry++;
                    // On timeout the polling thread is ended, and the next pass sends the position
                    // again and starts a fresh query.
                    KillCommandThread();
                }
                else
                    status = true;
            }
            // If every attempt times out, the state goes back to Idle and an exception is thrown.
            if(!status)
            {
                string mesg = firmwareComm.log.GetMessage(FileManager.msgID.I4043);
                _currentState = hardwareState.Idle;
                throw new Exception(mesg);
            }
            _currentState = hardwareState.Idle;
            return status;
        }

        /// <summary>
        /// Same retry loop as MoveToFluoFilter, but with an explicit position. The range is 1 to
        /// MaxTurretPos, so with MaxTurretPos 6, position 7 returns false without moving.
        /// </summary>
        private bool MoveFluoTurret(int newTurretPos)
        {
            if (newTurretPos < 1 || newTurretPos > MaxTurretPos)
            {
                _currentState = hardwareState.Idle;
                return false;
            }

            
            TargetPosition = newTurretPos;
            bool status = false;
            int retry = 0;

            while (!status && retry < MaxRetries)
            {
                if (!GotoFluoTurretPosition(newTurretPos))
                { _currentState = hardwareState.Idle; return false; }
                SendCommandToFirmware("", "", ExitCondition.StopAt.ToString(), moveTime);

                while (!Instrument.timeoutFlag && 
                    (this.TiFluoTurretPosition != newTurretPos))
                {
                    Thread.Sleep(queryDelay);
                }

                if (Instrument.timeoutFlag)
                {
                    retry++;
                    KillCommandThread();
                }
                else
                    status=true;
            }
            // After MaxRetries timeouts, the state returns to Idle and the logged message is
            // thrown.
            if (!status)
            {
                string mesg = firmwareComm.log.GetMessage(FileManager.msgID.I4043);
                _currentState = hardwareState.Idle;
                throw new Exception(mesg);
            }

            _currentState = hardwareState.Idle;
            return status;
        }

        #endregion
        #region filterblocks

        /// <summary>
        /// While the turret moves, this returns an empty ComponentInfo. In every case Position is
        /// overwritten with the live reading (-1 if the read fails) and Moving with TurretMoving.
        /// The result is always true.
        /// </summary>
        private bool GetFilterBlockPosition(out ComponentInfo ci)
        {
            if (!GetCurrentFilterBlockInfo(out ci))
                ci = new ComponentInfo();
            ci.Position = TiFluoTurretPosition;
            ci.Moving = TurretMoving;

            return true;
        }
        /// <summary>
        /// The raw value 0 is taken as "moving". CurrentTurretPosition changes only when a nonzero
        /// position arrives.
        /// </summary>
        private void TiFluoTurretMipPosition_OnValueChanged()
        {
            int position = (int)TiFluoTurretMipPosition.RawValue;
            if (position == 0)
                TurretMoving = true;
            else
            {
                CurrentTurretPosition = position;
                TurretMoving = false;
            }
        }
        private bool GetCurrentFilterBlockInfo(out ComponentInfo ci)
        {
            ci = null;
            if (TurretMoving)
                return false;

            // FilterBlocks is indexed by the 1-based turret position, the same indexing the loops
            // below use.
            FilterBlock fb = NikonTi.Ti.FilterBlockCassette1.FilterBlocks[CurrentTurretPosition];
            ci = new ComponentInfo();
            ci.Name = fb.Name;
            ci.Code = fb.Code;
            ci.Desc = fb.Name;
            ci.Position = fb.Position;
            ci.FirmwareVer = fb.SupportFirmVersion;

            return true;
        }
        private bool GetTurretFilterBlocks(out ArrayList FilterBlocks)
        {
            // Walks the cassette's blocks from 1 to Count inclusive. An empty cassette gives an
            // empty list.
            FilterBlocks = new ArrayList();

            for (int i = 1; i <= NikonTi.Ti.FilterBlockCassette1.FilterBlocks.Count; i++)
            {
                FilterBlock fb;
                fb = NikonTi.Ti.FilterBlockCassette1.FilterBlocks[i];
                ComponentInfo ci = new ComponentInfo();
                ci.Name = fb.Name;
                ci.Code = fb.Code;
                ci.Desc = fb.Name;
                ci.Position = fb.Position;
                ci.FirmwareVer = fb.SupportFirmVersion;
                FilterBlocks.Add(ci);
            }
            return true;
        }
        private bool GetDatabaseFilterBlocks(out  ArrayList FilterBlocks)
        {
            // Same walk over the database blocks, with each entry tagged as listed from the
            // database.
            FilterBlocks = new ArrayList();

            for (int i = 1; i <= NikonTi.Ti.Database.FilterBlocks.Count; i++)
            {
                DbFilterBlock fb;
                fb = NikonTi.Ti.Database.FilterBlocks[i];
                ComponentInfo ci = new ComponentInfo();
                ci.Name = fb.Name;
                ci.Code = fb.Code;
                ci.Desc = fb.Name;
                ci.Position = fb.Position;
                ci.FirmwareVer = fb.SupportFirmVersion;
                ci.ListedFrom = ComponentSource.Database;
                FilterBlocks.Add(ci);
            }
            return true;
        }

        /// <summary>
        /// Writes a database block code into cassette slot fbPos. An exception is logged and gives
        /// false.
        /// </summary>
        private bool DefineFilterBlockOnCassette(int dbFilterBlock, int fbPos)
        {
            try
            {
                NikonTi.Ti.FilterBlockCassette1.FilterBlocks[fbPos].Code = dbFilterBlock;
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi FilterBlock DefineFilterBlock: " + e.Message);
                return false;
            }
            return true;
        }

        #endregion
        #region private repeat filter block commands

        /// <summary>
        /// Returns false without moving when the turret is not mounted or the set fails. The
        /// callers in this file then return false at once.
        /// </summary>
        private bool GotoFluoTurretPosition(int ftPos)
        {
            if (!TiFluoTurretIsMounted)
                return false;

            try
            {
                NikonTi.Ti.FilterBlockCassette1.Position = ftPos;
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi FluoTurret GoTo: " + e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns once the call comes back, with no polling thread. It sets Idle on success and
        /// Error when the call throws.
        /// </summary>
        private bool TiFluoTurretForward()
        {
            try
            {
                NikonTi.Ti.FilterBlockCassette1.Forward();
                _currentState = hardwareState.Idle;
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi FluoTurret Forward: " + e.Message);
                _currentState = hardwareState.Error;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Mirror of the forward step, with the same state handling: Idle on success, Error on
        /// exception.
        /// </summary>
        private bool TiFluoTurretReverse()
        {
            try
            {
                NikonTi.Ti.FilterBlockCassette1.Reverse();
                _currentState = hardwareState.Idle;
            }
            catch (Exception e)
            {
                firmwareComm.log.WriteToLog("NikonTi FluoTurret Reverse: " + e.Message);
                _currentState = hardwareState.Error;
                return false;
            }
            return true;
        }

        #endregion
        #region get turret properties

        /// <summary>
        /// True only when the mount status reads TELESTATUS2_ON. A missing microscope object or a
        /// failed read gives false, so the move helpers refuse to move.
        /// </summary>
        public bool TiFluoTurretIsMounted
        {
            get
            {
                if (NikonTi.Ti == null)
                    return false;
                try
                {
                    MipParameter mip = (MipParameter)NikonTi.Ti.FilterBlockCassette1.IsMounted;
                    EnumStatus mountStatus = (EnumStatus)mip.RawValue;

                    if (mountStatus == EnumStatus.TELESTATUS2_ON)
                        return true;
                    else
                        return false;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi FluoTurret IsMounted: " + e.Message);
                    return false;
                }
            }
        }
        /// <summary>
        /// Reads the cached parameter, which is 0 while the turret moves and -1 when the read
        /// throws. Neither value equals a valid target, so a move loop keeps waiting until a
        /// timeout.
        /// </summary>
        public int TiFluoTurretPosition
        {
            get
            {
                try
                {
                    return (int)TiFluoTurretMipPosition.RawValue;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi FluoTurret Position: " + e.Message);
                    return -1;
                }
            }
        }
        /// <summary>
        /// Same value as the position, but fetched fresh from the cassette on each call. It returns
        /// -1 when the read fails.
        /// </summary>
        public int TiFluoTurretValue
        {
            get
            {
                try
                {
                    MipParameter mip = (MipParameter)NikonTi.Ti.FilterBlockCassette1.Value;
                    return (int)mip.RawValue;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi FluoTurret Value: " + e.Message);
                    return -1;
                }
            }
        }
        /// <summary>
        /// Highest turret position, used as MaxTurretPos. It returns 0 when the read throws.
        /// </summary>
        public int TiFluoTurretUpperLimit
        {
            get
            {
                try
                {
                    MipParameter mip = (MipParameter)NikonTi.Ti.FilterBlockCassette1.UpperLimit;
                    return (int)mip.RawValue;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi FluoTurret UpperLimit: " + e.Message);
                }
                return 0;
            }
        }
        /// <summary>
        /// Returns 0 when the read throws.
        /// </summary>
        public int TiFluoTurretLowerLimit
        {
            get
            {
                try
                {
                    MipParameter mip = (MipParameter)NikonTi.Ti.FilterBlockCassette1.LowerLimit;
                    return (int)mip.RawValue;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi FluoTurret LowerLimit: " + e.Message);
                }
                return 0;
            }
        }
        /// <summary>
        /// Two failure values: -1 when there is no microscope object, and 0 when the read throws.
        /// </summary>
        public int TiFluoTurretResolution
        {
            get
            {
                if (NikonTi.Ti == null)
                    return -1;
                try
                {
                    MipParameter mip = (MipParameter)NikonTi.Ti.FilterBlockCassette1.Resolution;
                    return (int)mip.RawValue;
                }
                catch (Exception e)
                {
                    firmwareComm.log.WriteToLog("NikonTi FluoTurret Resolution: " + e.Message);
                }
                return 0;
            }
        }
        #endregion

        #endregion
    }
}
