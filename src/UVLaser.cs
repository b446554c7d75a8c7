/*
 * Drives a UV laser over the firmware serial link by sending text commands, each built from a
 * prefix and a command string loaded from hardwareoperations.xml. Initialize loads that command
 * table and the configuration, then requests standby on and shot off. Execute passes command,
 * status and set requests to the protected helpers, and refuses everything unless the critical
 * state is heSafe. Before any standby-on or nonzero power is sent, CheckUVStatus queries the
 * device and reads tilt, interlock-bypass and emission flags from fixed character positions in the
 * reply. Shared fields hold the requested power in percent and in device units, the power last
 * sent, and the two interlock bypass flags. InitialCmdSetup must run before any send, because
 * every command is read from uvExecutionCommands.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Xml.Serialization;


using CommonTypesParms;
using FileManager;
using HardwareBase;
using JH.CommBase;
namespace Hardware
{
    public class UVLaser : HardwareBase.Instrument, System.ICloneable
    {
        /// <summary>
        /// Positions in uvExecutionCommands. The command strings are copied in file order, so the
        /// laser entry's string at position N is sent for the member with value N.
        /// </summary>
        protected enum uvExeCommandIndex
        {
            SetPower = 0,
            StandbyOn,
            Query,
            Read,
            NoCmdIdx
        }

        /// <summary>
        /// Stays null until InitialCmdSetup fills it, so any send before setup throws on the array
        /// access.
        /// </summary>
        protected string[] uvExecutionCommands;

        /// <summary>
        /// Prepended to every command that is sent, and also part of the echo that GetStatusString
        /// searches for in replies.
        /// </summary>
        protected string commandPrefix = "&";
        /// <summary>
        /// Requested power after clamping to 0..100; Execute reports it back for the heLaserPower
        /// status.
        /// </summary>
        protected int uvPowerPct = 0;
        /// <summary>
        /// The percentage scaled to device units (1..255) by UVSetPower; used when emission is
        /// enabled.
        /// </summary>
        protected int uvLaserPower = 0;            
        /// <summary>
        /// Last emit-enable request (1 or 0), returned by the power status.
        /// </summary>
        protected int uvLaserOnOff = 0;
        /// <summary>
        /// Power value last passed to UVShotOn; 0 means the shot is off, and both UVSetPower and
        /// the laserOn flag rely on that.
        /// </summary>
        protected int actualUVPower = 0;
        /// <summary>
        /// Set only through the heSet software-interlock command.
        /// </summary>
        protected bool swInterlockBypass = false;
        /// <summary>
        /// Refreshed from character 4 of every successful status read.
        /// </summary>
        protected bool hwInterlockBypass = false;
        /// <summary>
        /// Send attempts per status query.
        /// </summary>
        protected int MaxRetries = 3;
        /// <summary>
        /// StandbyQueries is the number of standby polls, and StandbySleep is the pause in
        /// milliseconds after each poll.
        /// </summary>
        protected int StandbyQueries = 3;
        protected int StandbySleep = 50;

        /// <summary>
        /// True until the first shot with power above zero; heEmitEnable reports it before that
        /// shot clears it.
        /// </summary>
        protected bool firstTimeOn = true;
        
        /// <summary>
        /// Restarted each time the shot is turned off with power 0.
        /// </summary>
        protected CommonTypesParms.TestTimer idleTimer = new TestTimer();

        public UVLaser() : base()
        {
        }

        public override bool StopNow()
        {
            // Power 0 skips the status check in UVShotOn, so the off command goes out whatever the
            // cap and interlock state.
            if (_CriticalState != hardwareCriticalState.heSafe)
                return false;
            UVShotOn(0, true);
            return true;
        }

        public virtual void InitialCmdSetup()
        {
            string filename = "hardwareoperations.xml";
            // The relative path resolves against the process working directory. A missing file
            // throws here, before the try block, so no log message is produced.
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            FileManager.HardwareOperations hardwareOperations;

            try
            {
                XmlSerializer formatter = new XmlSerializer(typeof(FileManager.HardwareOperations));
                hardwareOperations = (FileManager.HardwareOperations)formatter.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                fs.Close();
                // The localized message is filled with the device name and the file name before it
                // is rethrown.
                string message = firmwareComm.log.GetMessage(msgID.FilReadError);
                throw new Exception(String.Format(message, "UV Laser", filename));
            }

            int ndx = 0;

            for (int i = 0; i < hardwareOperations.Commands.Length; i++)
            {
                if (hardwareOperations.Commands[i].HardwareType == (int)hardwareType.heLaser)
                {
                    // The helpers read indexes 0 to 3, so a laser entry with fewer strings only
                    // shows a warning here and then fails with an index error when the missing
                    // command is first sent.
                    if (hardwareOperations.Commands[i].Commandstrings.Length < 4)
                    {
                        MessageBox.Show("Hardwareoperations.xml file is not current, proper operations may be affected.", "Hardwareoperations.xml Error");
                    }
                    this.uvExecutionCommands = new string[hardwareOperations.Commands[i].Commandstrings.Length];
                    for (int j = 0; j < hardwareOperations.Commands[i].Commandstrings.Length; j++)
                    {
                        uvExecutionCommands[ndx++] = hardwareOperations.Commands[i].Commandstrings[j];
                    }
                }
            }

            // Configuration is read only after the command table is in place, and then the device
            // is marked off with the laser type.
            GetConfigParameters();
            CurrentState = hardwareState.hsOff;
            Type = hardwareType.heLaser;
        }

        public override bool Initialize()
        {
            InitialCmdSetup();
            // capInView is passed as true, so the cap-weight rule cannot block this start-up
            // standby request.
            this.UVStandbyOn(1, true);
            // Leaves the laser out of emission: standby is requested on, but the power is 0.
            this.UVShotOn(0, true);
            return true;
        }

        public override bool Shutdown()
        {
            if (_CriticalState != hardwareCriticalState.heSafe)
                return false;

            // Send failures are swallowed, so once the state is safe, Shutdown reports true even
            // if the commands failed.
            try
            {
                this.UVShotOn(0, true);
                this.UVStandbyOn(0, true);
            }
            catch { }

            return true;
        }

        public override bool Execute(CommonTypesParms.hardwareAction action, CommonTypesParms.hardwareCommands command, HardwareBase.HardwareParameters parmsIn, out HardwareBase.HardwareParameters parms)
        {
            bool val = true;
            string message;

            // The output object is assigned before the safety check, so callers get a non-null
            // parms even when false is returned.
            HardwareParameters parmsOut = new HardwareParameters();
            parms = parmsOut;

            if (_CriticalState != hardwareCriticalState.heSafe)
                return false;

            // Every send made below also uses trap mode.
            Instrument.mode = JH.CommBase.comPort.enmCOMMode.modeTrap;

            try
            {
                // COMMAND
                if (action == hardwareAction.heCommand)
                {
                    switch ((int)command)
                    {
                        // Laser Power Parm
                        case (int)hardwareCommands.heLaserPower:
                            UVSetPower(parmsIn.Power, parmsIn.boolValue);
                            break;

                        // turn laser in/out of standby
                        case (int)hardwareCommands.heLaserStandby:
                            this.UVStandbyOn(parmsIn.OnOff, parmsIn.boolValue);
                            break;
                        // Records the request and reports firstTimeOn before the shot can clear
                        // it. Enabling fires at the scaled power last stored by heLaserPower, and
                        // disabling always sends 0 with the cap check bypassed.
                        case (int)hardwareCommands.heEmitEnable:
                            this.uvLaserOnOff = parmsIn.OnOff;
                            parmsOut.boolValue = firstTimeOn;
                            if (parmsIn.OnOff == 1)
                                val = this.UVShotOn(this.uvLaserPower, parmsIn.boolValue);
                            else
                                val = this.UVShotOn(0, true);
                            break;

                        // none of the other commands are valid for this hardware type
                        default:
                            break;
                    }
                }
                // STATUS
                else if (action == hardwareAction.heStatus)
                {
                    switch ((int)command)
                    {
                        // Reports cached values without touching the device, unless
                        // parmsIn.boolValue asks for a fresh standby query.
                        case (int)hardwareCommands.heLaserPower:
                            parmsOut.OnOff = uvLaserOnOff;
                            parmsOut.Power = uvPowerPct;
                            if (parmsIn.boolValue)
                            {
                                int mode;
                                GetUVStandby(out mode);
                                parmsOut.boolValue = (mode == 1);
                            }
                            break;

                        // parmsIn.boolValue is taken as capInView for the interlock evaluation.
                        case (int)hardwareCommands.heLaserStatus:
                            laserStatus apistatus;
                            val = this.CheckUVStatus(parmsIn.boolValue, out parmsOut.boolValue, out apistatus, out parmsOut.stringValue);
                            parmsOut.O = apistatus;
                            break;

                        default:
                            break;
                    }
                }
                else if (action == hardwareAction.heSet)
                {
                    switch (command)
                    {
                        case hardwareCommands.heLaserSWInterlock:
                            if (parmsIn != null)
                            {
                                UVSetSoftwareInterlock(parmsIn.boolValue);
                            }
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the action and command with the exception text, then rethrows so the caller
                // still sees the failure.
                message = firmwareComm.log.GetLogMessage(msgID.exTestFail);
                firmwareComm.log.WriteToLog(String.Format(message, "UV Laser", action, command));
                firmwareComm.log.WriteToLog(ex.Message);
                parms = parmsOut;
                throw ex;
            }

            parms = parmsOut;
            return val;
        }

        public object Clone()
        {
            return null;
        }
        /// <summary>
        /// Polls the Query reply up to StandbyQueries times with StandbySleep ms after each poll.
        /// Character 5 equal to 'U' reads as 1, and any other value ends the loop at once with 0.
        /// For example, three 'U' replies return 1 after about 150 ms. Replies without the "&amp;q"
        /// start or with 5 characters or fewer are skipped, and if no poll succeeds the result is
        /// false with OnOff 0.
        /// </summary>
        protected virtual bool GetUVStandby(out int OnOff)
        {
            bool val = false;
            string statusString = "";
            OnOff = 0;

            for (int i = 0; i < StandbyQueries; i++ )
            { 
                if (GetStatusString(out statusString, true))
                {
                    if (statusString.StartsWith("&q") && statusString.Length > 5)
                    {
                        OnOff = (statusString[5] == 'U') ? 1 : 0;
                        val = true;
                        if (OnOff == 0)
                            break;
                    }
                }
                Thread.Sleep(StandbySleep);
            }

            return val;
        }

        /// <summary>
        /// Chooses the Query or Read command, then sends it up to MaxRetries times. Each time it
        /// looks for the echoed command in the reply and returns the reply from that echo onward,
        /// so the flag positions are counted from the command's first character.
        /// </summary>
        protected virtual bool GetStatusString(out string sstring, bool bQuery)
        {
            bool returnValue = false;
            sstring = "";
            string command;
            if (bQuery)
            {
                command = commandPrefix + this.uvExecutionCommands[(int)uvExeCommandIndex.Query];
            }
            else
            {
                command = commandPrefix + this.uvExecutionCommands[(int)uvExeCommandIndex.Read];
            }

            string sIn = null;

            for (int i = 0; i < MaxRetries; i++)
            {
                firmwareComm.SendCommand(command, comPort.enmCOMMode.modeTrap, true, ref sIn);
                int loc = sIn.IndexOf(command);
                if ((loc >= 0) && (firmwareComm.commandReturnString.Length > loc + 5))
                {
                    sstring = sIn.Substring(loc);
                    returnValue = true;
                    break;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Convenience overload for callers that need only the overall pass or fail result.
        /// </summary>
        protected virtual bool CheckUVStatus(bool capInView)
        {
            laserStatus apistatus;
            bool status;
            string message;
            return CheckUVStatus(capInView, out status, out apistatus, out message);
        }

        /// <summary>
        /// A failed status read returns false with goodread false and no message. Otherwise
        /// character 2 'T' marks a tower tilt, character 4 'B' marks hardware interlock bypass, and
        /// character 5 'U' marks emission. Messages are appended, so several faults can be reported
        /// together.
        /// </summary>
        protected virtual bool CheckUVStatus(bool capInView, out bool uvstatus, out CommonTypesParms.laserStatus lstatus, out string errormsg)
        {
            bool uvgood = true;
            errormsg = "";
            lstatus = new laserStatus();
            lstatus.goodread = false;
            string statusString;

            //Get the latest status because the actual status reading is not very responsive.
            if (uvgood = GetStatusString(out statusString, true))
            {
                lstatus.status = statusString;

                //this may not be perfect but it will stop seeing, but not reporting the Tower Tilt message.
                if (statusString.Length > 5)
                {
                    lstatus.goodread = true;
                    if (lstatus.towerTilted = (statusString[2] == 'T'))
                    {
                        errormsg = firmwareComm.log.GetMessage(msgID.laserOpsTowerTilt);
                        uvgood = false;
                    }

                    lstatus.capweightFound = capInView;

                    this.hwInterlockBypass = (statusString[4] == 'B');
                    lstatus.bypassInterlock = hwInterlockBypass;
                    // With no cap weight in view, the check passes only when both the hardware
                    // bypass and the software bypass are set. For example, cap absent, 'B' present
                    // and software bypass false gives the software-interlock message and false.
                    if (!lstatus.capweightFound)
                    {
                        if (!lstatus.bypassInterlock)
                        {
                            errormsg += firmwareComm.log.GetMessage(msgID.laserOpsNoCapWeight);
                            uvgood = false;
                        }
                        else if(!this.swInterlockBypass)
                        {
                            errormsg += firmwareComm.log.GetMessage(msgID.laserOpsSWInterlockOn);
                            uvgood = false;
                        }
                    }
                    // Emission counts as on only if a nonzero power was last sent, even when the
                    // device reports 'U'.
                    lstatus.laserOn = (actualUVPower > 0) && (statusString[5] == 'U');
                    lstatus.swInterlockBypass = swInterlockBypass;
                }
            }
            uvstatus = uvgood;
            
            return uvgood;
        }

        protected virtual void UVSetSoftwareInterlock(bool bypass)
        {
            this.swInterlockBypass = bypass;
            // hwInterlockBypass holds the result of the latest status read, so a stale value can
            // decide whether standby is requested here.
            if (this.swInterlockBypass && this.hwInterlockBypass)
                UVStandbyOn(1, true);
        }

        protected virtual void UVSetPower(int uvpower, bool capInView)
        {
            // Clamped to 0..100 and then scaled to device units. For example, 40% gives
            // 40*255/100=102, 100% gives 255, and 0% gives 0, which is raised to 1.
            uvPowerPct = (uvpower < 0 ? 0 : (uvpower > 100 ? 100 : uvpower));
            uvLaserPower = uvPowerPct * 255 / 100;
            if (uvLaserPower < 1) uvLaserPower = 1;

            // Power is resent only while firing. actualUVPower is 0 after a shot off.
            if (this.actualUVPower != uvLaserPower && this.actualUVPower > 0)
            {
                // This goes through UVShotOn, so the status check runs again before the new power
                // is sent.
                this.UVShotOn(uvLaserPower, capInView);
            }
        }

        /// <summary>
        /// Returns false only when turning on fails the status check. If the current mode reads
        /// differently from OnOff, the standby command is sent as 0, 1, 0 with 300 ms after each,
        /// whichever way the request goes, and an extra second is added when turning on. If the
        /// mode cannot be read, nothing is sent. The result of the final read is discarded.
        /// </summary>
        protected virtual bool UVStandbyOn(int OnOff, bool capInView)
        {
            int mode = 0;

            // Before turning on, check status
            if (OnOff == 1 && !CheckUVStatus(capInView))
                return false;

            if (GetUVStandby(out mode) && mode != OnOff)
            {
                UVSendStandbyCmd(0);
                Thread.Sleep(300);
                UVSendStandbyCmd(1);
                Thread.Sleep(300);
                UVSendStandbyCmd(0);
                Thread.Sleep(300);

                if (OnOff == 1)
                    Thread.Sleep(1000);
            }

            GetUVStandby(out mode);
            return true;
        }

        /// <summary>
        /// The reply is not checked, so the result is always true.
        /// </summary>
        protected virtual bool UVSendStandbyCmd(int OnOff)
        {
            string command = "";

            command = commandPrefix + uvExecutionCommands[(int)uvExeCommandIndex.StandbyOn] + OnOff.ToString();

            string reply = null;
            firmwareComm.SendCommand(command, comPort.enmCOMMode.modeTrap, true, ref reply);

            return true;
        }

        /// <summary>
        /// Nonzero power must pass the status check first. actualUVPower is updated before the
        /// send. The power is padded to three digits, so 102 is sent as "102" and 1 as "001".
        /// </summary>
        protected virtual bool UVShotOn(int uvpower, bool capInView)
        {
            if ((uvpower > 0) && !CheckUVStatus(capInView))
                return false;

            string command = "";

            this.actualUVPower = uvpower;
            command = commandPrefix + this.uvExecutionCommands[(int)uvExeCommandIndex.SetPower] + uvpower.ToString("000");

            string reply = null;
            firmwareComm.SendCommand(command, comPort.enmCOMMode.modeTrap, true, ref reply);

            if (uvpower > 0)
                firstTimeOn = false;
            else
                idleTimer.Start();

            return true;
        }

        /// <summary>
        /// Base cut setup is only a 50 ms pause and always succeeds. UVLaserEnhanced replaces it.
        /// </summary>
        public virtual bool PreCutCommanding()
        {
            Thread.Sleep(50);
            return true;
        }

        public virtual bool PostCutCommanding()
        {
            return true;
        }
    }
}
