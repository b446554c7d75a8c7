/*
 * Drives a motorized condenser cassette on a Ti microscope through the Ti automation object, and
 * reports what is mounted on it. Execute dispatches set commands to a move, a step or a stop, and
 * get commands to readers of the turret layout, the current slot or the condenser lists. Each move
 * sets the cassette position, starts a NikonTiQueryClass thread, and polls until the position
 * parameter reaches the target or Instrument.timeoutFlag is set. A change handler on the
 * cassette's position parameter keeps TurretMoving and CurrentTurretPosition up to date, and the
 * query thread's threadCondition reads them. Initialize must run first, because the move and get
 * paths need the parameter subscription and the slot table it loads.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Threading;
using CommonTypesParms;
using HardwareBase;
using FileManager;
using MIPPARAMLib;

namespace Hardware
{
    /// <summary>
    /// Condenser-cassette device on top of the NikonTi base, which provides Ti, firmwareComm, the
    /// command thread and the state fields.
    /// </summary>
    public class NikonTiCondenser : NikonTi
    {
        /// <summary>
        /// Set by the position change handler: true while the cassette reports raw position 0, and
        /// false once a real slot is reported.
        /// </summary>
        bool TurretMoving = false;
        /// <summary>
        /// Last nonzero slot reported by the cassette (1-based). It is kept while the turret moves
        /// and is used as the index into Ti.CondenserCassette.Condensers.
        /// </summary>
        int CurrentTurretPosition = 0;
        /// <summary>
        /// Condenser type code per slot, with index = slot - 1. A value of 0 means no type was
        /// configured for that slot.
        /// </summary>
        int[] CondensersOnTurret;
        int MaxTurretPos;
        bool DICEnabled = false;
        bool PhEnabled = false;
        /// <summary>
        /// Passed as the timer period to each NikonTiQueryClass run started by a move.
        /// </summary>
        int moveTime = 8000;
        /// <summary>
        /// Slot a move is heading to. threadCondition compares it with the live position for the
        /// StopAt exit condition.
        /// </summary>
        int TargetPosition = 0;
        /// <summary>
        /// Limit on move attempts. The loop runs while retryCount &lt; 3, so a move gets three
        /// timed-out tries before it throws.
        /// </summary>
        int MaxRetries = 3;
        MipParameter TiCondenserMipPosition;
        private object thisLock = new object();   // to restrict one user from messing others sensitive data
        hardwareAction lastAction;
        hardwareCommands lastCommand;

        #region stop & exit conditions
        /// <summary>
        /// Ends any running query thread and writes the state field directly, so the device accepts
        /// a new command.
        /// </summary>
        public override bool StopNow()
        {
            KillCommandThread();
            _currentState = hardwareState.Idle;
            return true;
        }
        /// <summary>
        /// Default end callback for query threads. The status callback is cleared after it is
        /// called, so a registered callback fires only for the first thread end that follows.
        /// </summary>
        public void endOfThread(hardwareState state)
        {
            CurrentState = state;
            if (statuscallbackMethod != null)
            {
                statuscallbackMethod((hardwareType)1, state);
                statuscallbackMethod = null;
            }
        }
        /// <summary>
        /// Exit test polled by the query thread. In simulation it is met at once. StopAt is met
        /// when the live position equals TargetPosition, and StoppedMoving when TurretMoving is
        /// false. Any other string returns false.
        /// </summary>
        public bool threadCondition(string s)
        {
            bool conditionMet = false;
            if (firmwareComm.simulate)
                return true;
            // Takes thisLock so that this check is serialized with any other code that also locks
            // on thisLock.
            lock (this.thisLock)
            {
                if (s == ExitCondition.StopAt.ToString())
                {
                    if (TiCondenserPosition == TargetPosition)
                        conditionMet = true;
                }
                else if (s == ExitCondition.StoppedMoving.ToString())
                {
                    if ((!TurretMoving))
                    {
                        conditionMet = true;
                    }
                }
            }
            return conditionMet;
        }
        #endregion

        #region initialization
        /// <summary>
        /// Order matters: the base must connect to Ti first, and the handler is subscribed and then
        /// called once to seed TurretMoving and CurrentTurretPosition from the present value.
        /// </summary>
        public override bool Initialize()
        {
            if (!base.Initialize())
            { return false; }
            TiCondenserMipPosition = (MipParameter)Ti.CondenserCassette.Value;
            TiCondenserMipPosition.OnValueChanged += TiCondenserMipPosition_OnValueChanged;
            TiCondenserMipPosition_OnValueChanged();
            // Its result is not checked. If the config file is missing, CondensersOnTurret stays
            // unset and MaxTurretPos stays 0, so MoveCondenserTurret then refuses every position.
            GetConfigParameters();
            CurrentState = hardwareState.Idle;
            return true;
        }

        public override bool Shutdown()
        {
            base.Shutdown();
            firmwareComm.log.WriteToLog(msgID.I9508);// "NikonTiTurret");
            // Waits cmdDelay after the base shutdown before returning.
            Thread.Sleep(cmdDelay);
            return true;
        }
        #endregion

        #region Execute/Get prototype
        /// <summary>
        /// Returns false without doing anything when the critical state is not Normal. A call made
        /// while the device is not Idle throws. The local catch logs that error, as it does any
        /// other exception, and rethrows it.
        /// </summary>
        public override bool Execute(hardwareAction action, hardwareCommands command,
            HardwareParameters parmsIn, out HardwareParameters parms)
        {
            bool retVal = true;
            HardwareParameters parmsOut = new HardwareParameters();
            parms = parmsOut;
            string sMsg;
            if (_CriticalState != hardwareCriticalState.Normal)
                return false;
            try
            {
                switch (action)
                {
                    case hardwareAction.SetParmsVal:
                        if (CurrentState == hardwareState.Idle)
                        {
                            // Set to Action before dispatch, so a second Execute during a move is
                            // refused. Every path resets it to Idle.
                            CurrentState = hardwareState.Action;   // method is non-query type
                            switch (command)
                            {
                                case hardwareCommands.SET_CONDENSER_TYPE:
                                    {
                                        // A null parmsIn skips the command, returns the state to
                                        // Idle and returns true.
                                        if (parmsIn == null)
                                        { _currentState = hardwareState.Idle; break; }

                                        int condtype = parmsIn.intValue1;
                                        int currentObj = parmsIn.Objective;
                                        retVal = MoveToCondenser(condtype, currentObj);
                                        _currentState = hardwareState.Idle;
                                        break;
                                    }
                                // MoveCondenserTurret puts the state back to Idle on all of its
                                // return and throw paths.
                                case hardwareCommands.MOVE_CONDENSER_TURRET:
                                    {
                                        if (parmsIn == null)
                                        { _currentState = hardwareState.Idle; break; }
                                        int newPos = parmsIn.intValue1;
                                        retVal = MoveCondenserTurret(newPos);
                                        
                                        break;
                                    }

                                // Steps one slot at a time: a positive intValue1 moves forward,
                                // and zero or a negative value moves in reverse. Neither call
                                // waits for the cassette to arrive.
                                case hardwareCommands.SET_CONDENSERTURRET_POSITION:
                                    {
                                        if (parmsIn == null)
                                        { _currentState = hardwareState.Idle; break; }
                                        if(parmsIn.intValue1 > 0)
                                           retVal = TiCondenserForward();
                                        else
                                            retVal = TiCondenserReverse();
                                        break;
                                    }

                                case hardwareCommands.STOP:
                                    StopNow();
                                    break;


                                default:
                                    _currentState = hardwareState.Idle;
                                    break;

                            }
                        }
                        else
                        {
                            sMsg = firmwareComm.log.GetMessage(msgID.I4035); // ID #4035: "{0} Execute -> Instrument is not in idle state!"
                            throw new Exception(string.Format(sMsg, "TiCondenserTurret", "Execute"));
                        }
                        break;

                    // Get commands leave the state unchanged. commandEndMethod is cleared, so a
                    // later SendCommandToFirmware falls back to endOfThread.
                    case hardwareAction.GetParmsVal:
                        if (CurrentState == hardwareState.Idle)
                        {
                            commandEndMethod = null;
                            switch (command)
                            {
                                case hardwareCommands.GET_CONDENSER_POSITIONS:
                                    // Hands out the internal slot array itself, not a copy, with
                                    // the DIC and phase-contrast flags encoded as 1 or 0.
                                    parmsOut.O = CondensersOnTurret;
                                    parmsOut.intValue1 = DICEnabled ? 1 : 0;
                                    parmsOut.intValue2 = PhEnabled ? 1 : 0;
                                    retVal = true;
                                    break;
                                case hardwareCommands.GET_CONDENSER_POSITION:
                                    {
                                        ComponentInfo ci;
                                        // GetCondenserPosition always returns true, so this path
                                        // always fills the outputs.
                                        if (!(retVal = GetCondenserPosition(out ci)))
                                            break;
                                        parmsOut.intValue1 = ci.Position;
                                        parmsOut.boolValue = ci.Moving;
                                        parmsOut.O = ci;
                                        break;
                                    }

                                case hardwareCommands.GET_TURRET_CONDENSERS:
                                    {
                                        ArrayList condensers;
                                        if (!(retVal = GetTurretCondensers(out condensers)))
                                            break;
                                        parmsOut.O = condensers;
                                        break;
                                    }
                                case hardwareCommands.GET_DATABASE_CONDENSERS:
                                    {
                                        ArrayList dbCondensers;
                                        if (!(retVal = GetDatabaseCondensers(out dbCondensers)))
                                            break;
                                        parmsOut.O = dbCondensers;
                                        break;
                                    }

                                // An unknown get command returns true with an empty parms.
                                default:
                                    break;
                            }
                        }
                        else
                        {
                            sMsg = firmwareComm.log.GetMessage(msgID.I4035); // ID #4035: "{0} Execute -> Instrument is not in idle state!"
                            throw new Exception(string.Format(sMsg, "TiCondenserTurret", "Get"));
                        }
                        break;
                }
            }
            catch (Exception exc)
            {
                sMsg = firmwareComm.log.GetLogMessage(msgID.I4041);// ID #4041:  "{0} {1}({2}) -> Error"
                firmwareComm.log.WriteToLog(string.Format(sMsg,"TiCondenserTurret", action, command));
                firmwareComm.log.WriteToLog(exc.Message);
                parms = parmsOut;
                throw exc;
            }
            // Recorded only when no exception was thrown.
            lastAction = action;
            lastCommand = command;
            parms = parmsOut;
            return retVal;
        }

        /// <summary>
        /// Reads the DIC and phase flags and the slot table from the Nikon motorization XML file.
        /// It returns false if the file is missing, and throws message 2011 if the file cannot be
        /// deserialized.
        /// </summary>
        public override bool GetConfigParameters()
        {
            string sCfgFile = files.GetXMLFilename(XMLFile.ConfigNikonMotorization, false);
            if (!File.Exists(sCfgFile))
                return false;

            XmlSerializer mySerializer = new XmlSerializer(typeof(NikonMotorizationSerializer));
            FileStream myFileStream = new FileStream(sCfgFile, FileMode.Open);
            //Calls the Deserialize method and casts to the object type.
            NikonMotorizationSerializer nikMotor;

            try
            {
                nikMotor = (NikonMotorizationSerializer)mySerializer.Deserialize(myFileStream);
                myFileStream.Close();
            }
            catch
            {
                // The stream is closed on both paths before the exception is thrown.
                myFileStream.Close();
                string sMsg2 = firmwareComm.log.GetMessage(msgID.I2011);// ID #2011: {0} Configuration File {1} not found
                throw new System.Exception(string.Format(sMsg2, "NikonTiCondenserTurret", sCfgFile));
            }
            DICEnabled = (nikMotor.CondenserTurret.DIC == 1);
            PhEnabled = (nikMotor.CondenserTurret.PhaseContrast == 1);
            // One slot per cassette position.
            MaxTurretPos = TiCondenserUpperLimit;
            CondensersOnTurret = new int[MaxTurretPos];
            // Example: upper limit 6 and an item with TurretPosition 3 and Type 1 set
            // CondensersOnTurret[2] = 1. Items outside 1..6 are skipped, and a repeated position
            // keeps the last item's type.
            foreach (TurretItem tItem in nikMotor.CondenserTurret.Condensers)
            {
                if (tItem.TurretPosition > 0 && tItem.TurretPosition <= CondensersOnTurret.Length)
                {
                    CondensersOnTurret[tItem.TurretPosition - 1] = tItem.Type;
                }
            }

            return true;
        }
        /// <summary>
        /// Starts one background query run and returns at once. c1 and c2 are not used here. The
        /// exit string is handed to the query as its end condition, and threadCondition is what
        /// evaluates it.
        /// </summary>
        public override bool SendCommandToFirmware(string c1, string c2, string exp, int timerperiod)
        {

            NikonTiQueryClass query = new NikonTiQueryClass(exp, firmwareComm, timerperiod);
            query.WaitBetweenCommandsPeriod = queryInterval;
            if (commandEndMethod != null)
            {
                query.CommandEndMethod = commandEndMethod;
            }
            else
            {

                // The default end callback, used when the caller registered none.
                query.CommandEndMethod = new instrumentDelegate(endOfThread);
            }
            query.ThreadEndCondition = new conditionDelegate(threadCondition);
            commandThread = new Thread(new ThreadStart(query.NikonTiQueryThread));
            // Cleared before the thread starts, so the polling loops in the move methods react
            // only to a timeout from this run.
            Instrument.timeoutFlag = false;
            commandThread.Start();
            return true;
        }
        #endregion




        #region Methods
        /// <summary>
        /// Chooses a slot by condenser type and moves to it. The return is false for a type with no
        /// slot or for phase. The method throws after three timed-out attempts, and the state is
        /// Idle on every exit.
        /// </summary>
        bool MoveToCondenser(int condtype, int currentObj)
        {
            int newTurretPos = 0;
            int turretCondType = condtype;
            int k;
            // A type of 0 means "derive it from the objective". Objectives 0, 1 and 6 map to -2,
            // and 4 and 5 map to 1. Any other objective leaves the type at 0, which then matches
            // the first slot with no configured condenser.
            if (turretCondType == 0)  // hardwarecommands.changedefault we use to set based on current objective generator
            {
                switch (currentObj)
                {
                    case 0:
                    case 1:
                    case 6:
                        turretCondType = -2;   // regular condenser
                        break;
                    case 4:
                    case 5:
                        turretCondType = 1;    // DIC condenser
                        break;
                }
            }
            if (turretCondType == -2)
            {
                _currentState = hardwareState.Idle;
                return false;  // ph not implemented
            }

            // Picks the first slot with a matching type. Example: type 1 with table {0, 1, 0, 0,
            // 0, 0} matches at k = 1, so the target is slot 2.
            for (k = 0; k < CondensersOnTurret.Length; k++)
            {
                if (CondensersOnTurret[k] == turretCondType)
                {
                    newTurretPos = k + 1;
                    break;
                }
            }

            // No match leaves newTurretPos at 0, so the method returns false here.
            if (newTurretPos < 1 || newTurretPos > MaxTurretPos)
            {
                _currentState = hardwareState.Idle;
                return false;  // Out of bounds
            }
            TargetPosition = newTurretPos;
            bool arrived = false;
            int retryCount = 0;
            while (!arrived && retryCount < MaxRetries)
            {
                // If the condenser is not mounted or the call fails, the move ends at once.
                if (!GotoCassettePosition(newTurretPos))
                { _currentState = hardwareState.Idle; return false; }
                // The return value is not used. This call also clears timeoutFlag before the poll
                // below starts.
                SendCommandToFirmware("", "", ExitCondition.StopAt.ToString(), moveTime);
                // Busy-waits in steps of queryDelay. A failed position read returns -1, which
                // never equals a slot, so the loop then ends only on timeout.
                while (!HardwareBase.Instrument.timeoutFlag && TiCondenserPosition != newTurretPos)
                {
                    Thread.Sleep(queryDelay);
                }
                if (HardwareBase.Instrument.timeoutFlag)
                {
                    retryCount++;
                    // Stops the timed-out query thread before the next attempt reissues both the
                    // position and the query.
                    KillCommandThread();
                }
                else
                {
                    arrived = true;
                }
            }
            if (!arrived)
            {
                string sMsg2 = firmwareComm.log.GetMessage(msgID.I4043);// ID #4043: turret not moving
                _currentState = hardwareState.Idle;
                throw new Exception( sMsg2);
            }
            _currentState = hardwareState.Idle;
            return arrived;
        }
        /// <summary>
        /// Same retry loop as MoveToCondenser, but it takes a 1-based slot number directly.
        /// Example: with MaxTurretPos 6, slot 7 or slot 0 returns false without any motion.
        /// </summary>
        bool MoveCondenserTurret(int newTurretPos)
        {
            // Out-of-range positions return false without moving, and Execute returns false.
            if (newTurretPos < 1 || newTurretPos > MaxTurretPos)
            {
                _currentState = hardwareState.Idle;
                return false;  // Out of bounds
            }
            TargetPosition = newTurretPos;
            bool arrived = false;
            int retryCount = 0;
            while (!arrived && retryCount < MaxRetries)
            {
                if (!GotoCassettePosition(newTurretPos))
                { _currentState = hardwareState.Idle; return false; }
                SendCommandToFirmware("", "", ExitCondition.StopAt.ToString(), moveTime);
                while (!HardwareBase.Instrument.timeoutFlag && TiCondenserPosition != newTurretPos)
                {
                    Thread.Sleep(queryDelay);
                }
                if (HardwareBase.Instrument.timeoutFlag)
                {
                    retryCount++;
                    KillCommandThread();
                }
                else
                {
                    arrived = true;
                }
            }
            if (!arrived)
            {
                string sMsg2 = firmwareComm.log.GetMessage(msgID.I4043);// ID #4043: turret not moving
                _currentState = hardwareState.Idle;
                throw new Exception(sMsg2);
            }
            _currentState = hardwareState.Idle;
            return arrived;
        }
        /// <summary>
        /// Always returns true. While the turret moves, the cassette lookup yields null, so ci
        /// holds only Position (raw 0 during motion) and Moving = true. Otherwise the looked-up
        /// Position is overwritten with the live value.
        /// </summary>
        private bool GetCondenserPosition(out ComponentInfo ci)
        {
            GetCurrentCondenserInfo(out ci);
            if (ci == null)
                ci = new ComponentInfo();
            ci.Position = TiCondenserPosition;
            ci.Moving = TurretMoving;
            return true;
        }

        //////// Ti stuff
        void TiCondenserMipPosition_OnValueChanged()
        {
            int position = (int)TiCondenserMipPosition.RawValue;
            if (position == 0)
            {
                TurretMoving = true;
                return;
            }
            CurrentTurretPosition = position;
            TurretMoving = false;
        }

        /// <summary>
        /// Returns false with ci null while the turret moves. Otherwise it describes the condenser
        /// in the current slot. Desc copies Name because nothing else fills it here.
        /// </summary>
        bool GetCurrentCondenserInfo(out ComponentInfo ci)
        {
            ci = null;
            if (TurretMoving)
                return false;
            TISCOPELib.Condenser Condenser = Ti.CondenserCassette.Condensers[CurrentTurretPosition];
            ci = new ComponentInfo();
            ci.Name = Condenser.Name;
            ci.Code = Condenser.Code;
            ci.Desc = Condenser.Name;
            ci.Position = Condenser.Position;
            ci.FirmwareVer = Condenser.SupportFirmVersion;
            return true;
        }
        /// <summary>
        /// Lists every cassette slot in order, using indices 1..Count. ListedFrom is left at its
        /// default.
        /// </summary>
        bool GetTurretCondensers(out ArrayList condensers)
        {
            condensers = new ArrayList();
            for (int i = 1; i <= Ti.CondenserCassette.Condensers.Count; i++)
            {
                TISCOPELib.Condenser Condenser = Ti.CondenserCassette.Condensers[i];
                ComponentInfo ci = new ComponentInfo();
                ci.Name = Condenser.Name;
                ci.Code = Condenser.Code;
                ci.Desc = Condenser.Name;
                ci.Position = Condenser.Position;
                ci.FirmwareVer = Condenser.SupportFirmVersion;
                condensers.Add(ci);
            }
            return true;
        }
        /// <summary>
        /// Same shape as GetTurretCondensers, over the Ti condenser database, with each entry
        /// marked as coming from the database.
        /// </summary>
        bool GetDatabaseCondensers(out ArrayList condensers)
        {
            condensers = new ArrayList();
            for (int i = 1; i <= Ti.Database.Condensers.Count; i++)
            {
                TISCOPELib.DbCondenser Condenser = Ti.Database.Condensers[i];
                ComponentInfo ci = new ComponentInfo();
                ci.Name = Condenser.Name;
                ci.Code = Condenser.Code;
                ci.Desc = Condenser.Name;
                ci.Position = Condenser.Position;
                ci.FirmwareVer = Condenser.SupportFirmVersion;
                ci.ListedFrom = ComponentSource.Database;
                condensers.Add(ci);
            }
            return true;
        }

        /// <summary>
        /// Assigns a database condenser code to cassette slot conPos. A Ti exception is logged and
        /// turned into false.
        /// </summary>
        bool DefineCondenserOnCassette(int dbCondenser, int conPos)
        {

            try
            {
                Ti.CondenserCassette.Condensers[conPos].Code = (dbCondenser);
            }
            catch (Exception exc)
            {
                this.firmwareComm.log.WriteToLog("NikonTi Condenser DefineCondenser: " + exc.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Starts motion only: it writes the target slot and returns without waiting. It returns
        /// false when no cassette is mounted or when Ti rejects the position.
        /// </summary>
        bool GotoCassettePosition(int conPos)
        {

            if (!TiCondenserIsMounted)
                return false;
            try
            {
                Ti.CondenserCassette.Position = (conPos);
            }
            catch (Exception exc)
            {
                this.firmwareComm.log.WriteToLog("NikonTi Condenser GoTo: " + exc.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Single-step commands. On both success and failure the state goes back to Idle here,
        /// because Execute does not reset it for this command.
        /// </summary>
        bool TiCondenserForward()
        {
            try
            {
                Ti.CondenserCassette.Forward();
                _currentState = hardwareState.Idle;
            }
            catch (Exception exc)
            {
                this.firmwareComm.log.WriteToLog("NikonTi Condenser Forward: " + exc.Message);
                _currentState = hardwareState.Idle;
                return false;
            }
            return true;
        }
        bool TiCondenserReverse()
        {
            try
            {
                Ti.CondenserCassette.Reverse();
                _currentState = hardwareState.Idle;
            }
            catch (Exception exc)
            {
                this.firmwareComm.log.WriteToLog("NikonTi Condenser Reverse: " + exc.Message);
                _currentState = hardwareState.Idle;
                return false;
            }
            return true;
        }



        #endregion

        #region Properties
        /// <summary>
        /// True only when Ti exists and the mount parameter reads statusIsMounted. A failed read is
        /// logged and counts as not mounted.
        /// </summary>
        public bool TiCondenserIsMounted
        {
            get
            {
                if (Ti == null)
                    return false;
                try
                {
                    MipParameter p = (MipParameter)(Ti.CondenserCassette.IsMounted);
                    return ((TISCOPELib.EnumStatus)p.RawValue == TISCOPELib.EnumStatus.statusIsMounted);
                }
                catch (Exception exc)
                {
                    this.firmwareComm.log.WriteToLog("NikonTi Condenser IsMounted: " + exc.Message);
                    return false;
                }
            }

        }
        /// <summary>
        /// Raw value of the same parameter the change handler watches, so it reads 0 during motion.
        /// It reads -1 if the read throws.
        /// </summary>
        public int TiCondenserPosition
        {
            get
            {

                try
                {
                    return (int)TiCondenserMipPosition.RawValue;
                }
                catch (Exception exc)
                {
                    this.firmwareComm.log.WriteToLog("NikonTi Condenser Position: " + exc.Message);
                    return -1;
                }
            }
        }
        /// <summary>
        /// Reads the position parameter afresh from Ti rather than from the stored field. It gives
        /// -1 on error.
        /// </summary>
        public int TiCondenserValue
        {
            get
            {
                try
                {
                    MipParameter p = (MipParameter)(Ti.CondenserCassette.Value);
                    return (int)p.RawValue;
                }
                catch (Exception exc)
                {
                    this.firmwareComm.log.WriteToLog("NikonTi Condenser Value: " + exc.Message);
                    return -1;
                }
            }
        }
        /// <summary>
        /// Highest cassette slot, used to size the slot table. It gives 0 on error.
        /// </summary>
        public int TiCondenserUpperLimit
        {
            get
            {
                try
                {
                    MipParameter p = (MipParameter)(Ti.CondenserCassette.UpperLimit);
                    return (int)p.RawValue;
                }
                catch (Exception exc)
                {
                    this.firmwareComm.log.WriteToLog("NikonTi Condenser UpperLimit: " + exc.Message);
                }
                return 0;
            }
        }
        /// <summary>
        /// Gives 0 when the read fails, the same as UpperLimit.
        /// </summary>
        public int TiCondenserLowerLimit
        {

            get
            {

                try
                {
                    MipParameter p = (MipParameter)(Ti.CondenserCassette.LowerLimit);
                    return (int)p.RawValue;
                }
                catch (Exception exc)
                {
                    this.firmwareComm.log.WriteToLog("NikonTi Condenser LowerLimit: " + exc.Message);
                }
                return 0;
            }
        }
        /// <summary>
        /// Gives -1 when Ti is null and 0 when the read throws, so the two failures can be told
        /// apart.
        /// </summary>
        public int TiCondenserResolution
        {
            get
            {
                if (Ti == null)
                    return -1;
                try
                {
                    MipParameter p = (MipParameter)(Ti.CondenserCassette.Resolution);
                    return (int)p.RawValue;
                }
                catch (Exception exc)
                {
                    this.firmwareComm.log.WriteToLog("NikonTi Condenser Resolution: " + exc.Message);
                }
                return 0;
            }
        }

        #endregion
    }
}
