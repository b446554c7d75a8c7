/*
 * Controls an enhanced UV laser variant that starts and stops emission with the standby command,
 * and sends power, pulse frequency and light threshold as separate commands, logging each send and
 * its return code. Initialize loads the command table plus a threshold file and sends nothing.
 * Standby queries always report on, and standby requests do nothing. A cut is bracketed by
 * PreCutCommanding, which sends threshold and frequency, waits, forces standby off and sets
 * uvCutting, and by PostCutCommanding, which clears uvCutting and stops the pulses. While
 * uvCutting is set, power changes are sent immediately. FireSingleLaserShot and
 * TurnOnLaser/TurnOffLaser build on these steps.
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
    public class UVLaserEnhanced : UVLaser
    {
        /// <summary>
        /// Threshold in tenths. Initialize always overwrites it from the threshold object, even
        /// when the file cannot be read.
        /// </summary>
        int uvEmitthreshold = 330;
        /// <summary>
        /// Set by PreCutCommanding and cleared by PostCutCommanding. It decides whether UVSetPower
        /// sends power right away.
        /// </summary>
        bool uvCutting = false;
        /// <summary>
        /// Sent as four digits by UVSendPulseFrequencyCmd.
        /// </summary>
        int pulseFrequency = 1000;

        public UVLaserEnhanced()
            : base()
        {
        }

        public override bool Shutdown()
        {
            // Unlike the base class, sends no shutdown commands and only reports whether the state
            // is safe.
            if (_CriticalState != hardwareCriticalState.heSafe)
                return false;

            return true;
        }

        /// <summary>
        /// Loads the command table and configuration, then the threshold, but sends no standby or
        /// shot commands.
        /// </summary>
        public override bool Initialize()
        {
            //get laser light threshold from file
            this.InitialCmdSetup();
            FileManager.ehLaserThresholdSerializer laserThreshold = new ehLaserThresholdSerializer();
            FileManager.fileManager filemgr = new fileManager();
            string filename = filemgr.GetXMLFilename(XMLFile.eh_laser_threshold_enhanced, false);
            FileStream fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Open);
                XmlSerializer formatter = new XmlSerializer(typeof(FileManager.ehLaserThresholdSerializer));
                laserThreshold = (FileManager.ehLaserThresholdSerializer)formatter.Deserialize(fs);
                fs.Close();
            }
            catch
            {
                // Read and parse errors are swallowed, and the freshly constructed serializer
                // object supplies the value instead.
                if (fs != null) fs.Close();
            }
            // Scaled to tenths with truncation, so 33.0 gives 330 and 33.05 gives 330.
            this.uvEmitthreshold = (int)(laserThreshold.uvEmitThreshold * 10f);

            return true;
        }

        bool UVSetLaserLightThreshold()
        {
            string command = "";

            // Pads to three digits, giving "&i1330" for 330. Values above 999 are sent with more
            // digits.
            command = commandPrefix+"i1" + uvEmitthreshold.ToString("000");
            this.firmwareComm.log.WriteToLog("Sending UV Command: " + command);
            string reply = null;
            JH.CommBase.COMErrorCode comm = this.firmwareComm.SendCommand(command, comPort.enmCOMMode.modeTrap, true, ref reply);
            
            this.firmwareComm.log.WriteToLog("Command return code: " + comm.ToString());
            // Only comNoError counts as success, and PreCutCommanding depends on that result.
            if (JH.CommBase.COMErrorCode.comNoError==comm)
                return true;
            return false;
        }
        
        protected override bool GetUVStandby(out int OnOff)
        {
            // Always reports standby on without asking the device.
            OnOff = 1;
            return true;
        }


        /// <summary>
        /// Same retry and echo search as the base class, but it logs each attempt and requires only
        /// that the reply holds at least 4 characters from the echo onward.
        /// </summary>
        protected override bool GetStatusString(out string sstring, bool bQuery)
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
                this.firmwareComm.log.WriteToLog("Sending UV Command: " + command);
                JH.CommBase.COMErrorCode comm=firmwareComm.SendCommand(command, comPort.enmCOMMode.modeTrap, true, ref sIn);
                this.firmwareComm.log.WriteToLog("Command return code: " + comm.ToString()+" "+ sIn);
                int loc = sIn.IndexOf(command);
                if ((loc >= 0) && sIn.Length >= (loc + 4))
                {
                    sstring = sIn.Substring(loc);
                    returnValue = true;
                    break;
                }
            }
            return returnValue;
        }

        protected override bool CheckUVStatus(bool capInView)
        {
            laserStatus apistatus;
            bool status;
            string message;
            return this.CheckUVStatus(capInView, out status, out apistatus, out message);
        }

        /// <summary>
        /// Same flag positions and interlock rules as the base class, but the reply comes from this
        /// class's GetStatusString.
        /// </summary>
        protected override bool CheckUVStatus(bool capInView, out bool uvstatus, out CommonTypesParms.laserStatus lstatus, out string errormsg)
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
                    lstatus.bypassInterlock = this.hwInterlockBypass;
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
                    lstatus.laserOn = (actualUVPower > 0) && (statusString[5] == 'U');
                    lstatus.swInterlockBypass = this.swInterlockBypass;
                }
            }
            uvstatus = uvgood;

            return uvgood;
        }

        protected override void UVSetPower(int uvpower, bool capInView)
        {
            // No clamping or scaling here, so 40 stays 40 in both fields.
            this.uvLaserPower = this.uvPowerPct = uvpower;
            //if we are on send the pulsed command
            if (this.uvCutting)
                UVSendPowerCmd(uvpower);
        }
        /// <summary>
        /// Pads to four digits, so 40 becomes "0040". On failure a modal message box blocks the
        /// calling thread until it is dismissed.
        /// </summary>
        void UVSendPowerCmd(int uvpower)
        {
            string command = "";
            string buf = "";
            command = commandPrefix + this.uvExecutionCommands[(int)uvExeCommandIndex.SetPower] + uvpower.ToString("0000");
            this.firmwareComm.log.WriteToLog("Sending UV Command: " + command);
            JH.CommBase.COMErrorCode comm = firmwareComm.SendCommand(command, comPort.enmCOMMode.modeTrap, true, ref buf);
            this.firmwareComm.log.WriteToLog("Command return code: " + comm.ToString() + " " + buf);
            if (comm== JH.CommBase.COMErrorCode.comNoError)
                this.uvLaserPower = uvpower;
            else
                MessageBox.Show("Failed to set UV power at "+uvpower, "Enhanced UV Laser Setting Power");
        }

        /// <summary>
        /// Does nothing, so heLaserStandby requests and UVSetSoftwareInterlock leave the device
        /// unchanged.
        /// </summary>
        protected override bool UVStandbyOn(int OnOff, bool capInView)
        {
            return true;
        }

        /// <summary>
        /// True only on comNoError. This is the command that starts and stops emission in this
        /// variant.
        /// </summary>
        protected override bool UVSendStandbyCmd(int OnOff)
        {
            string command = "";

            command = commandPrefix + uvExecutionCommands[(int)uvExeCommandIndex.StandbyOn] + OnOff.ToString();
            this.firmwareComm.log.WriteToLog("Sending UV Command: " + command);
            string reply = null;
            JH.CommBase.COMErrorCode comm=firmwareComm.SendCommand(command, comPort.enmCOMMode.modeTrap, true, ref reply);
            this.firmwareComm.log.WriteToLog("Command return code: " + comm.ToString());
            
            return (comm == JH.CommBase.COMErrorCode.comNoError);
        }

        /// <summary>
        /// uvpower decides only on or off and what actualUVPower records. The actual level is
        /// whatever was last sent by UVSendPowerCmd. Unlike the base class, turning off does not
        /// restart idleTimer.
        /// </summary>
        protected override bool UVShotOn(int uvpower, bool capInView)
        {
            if ((uvpower > 0) && !CheckUVStatus(capInView))
                return false;
            this.actualUVPower = uvpower;
            if (uvpower > 0)
                firstTimeOn = false;
            return this.UVSendStandbyCmd(uvpower > 0 ? 1 : 0);
        }

        /// <summary>
        /// The duration is in milliseconds and blocks the calling thread. A failed pre-cut setup
        /// returns false with nothing fired; the other send results are ignored.
        /// </summary>
        public bool FireSingleLaserShot(int durationInMiniSec)
        {
            if (!this.PreCutCommanding())
                return false;
            // PreCutCommanding has left standby at 0 with uvCutting set, so the power goes out
            // before emission starts.
            this.UVSendPowerCmd(this.uvLaserPower);
            this.UVSendStandbyCmd(1);
            System.Threading.Thread.Sleep(durationInMiniSec);
            this.UVSendStandbyCmd(0);
            this.PostCutCommanding();
            return true;
        }

        /// <summary>
        /// The send result is discarded, so the stored frequency changes even if the device rejects
        /// it.
        /// </summary>
        public void SetPulseFrequency(int freq)
        {
            this.pulseFrequency = freq;
            this.UVSendPulseFrequencyCmd();
        }
        private bool UVSendPulseFrequencyCmd()
        {
            string command = "";
            string buf = "";
            // For example, 1000 is sent as "&f1000".
            command = commandPrefix + "f" + this.pulseFrequency.ToString("0000");
            this.firmwareComm.log.WriteToLog("Sending UV Command: " + command);
            JH.CommBase.COMErrorCode comm = firmwareComm.SendCommand(command, comPort.enmCOMMode.modeTrap, true, ref buf);
            this.firmwareComm.log.WriteToLog("Command return code: " + comm.ToString() + " " + buf);
            return (comm == JH.CommBase.COMErrorCode.comNoError);
        }

        /// <summary>
        /// Leaves the laser emitting with uvCutting still set, so power changes are sent live until
        /// TurnOffLaser.
        /// </summary>
        public bool TurnOnLaser()
        {
            if (!this.PreCutCommanding())
                return false;
            this.UVSendPowerCmd(this.uvLaserPower);
            this.UVSendStandbyCmd(1);
            return true;
        }
        public bool TurnOffLaser()
        {
            // Sends standby off and ends the cut whatever state the laser is in. The send results
            // are ignored and true is returned.
            this.UVSendStandbyCmd(0);
            this.PostCutCommanding();
            return true;
        }

        public override bool PreCutCommanding()
        {
            // If the threshold is rejected, nothing else is sent and uvCutting keeps its previous
            // value.
            if(this.UVSetLaserLightThreshold())
            {
                this.UVSendPulseFrequencyCmd();
                // Blocks the calling thread for 3 seconds after the frequency command, and then
                // forces emission off.
                Thread.Sleep(3000);
                this.UVSendStandbyCmd(0);

                uvCutting = true;
                return true;
            }
            return false;
        }

        public override bool PostCutCommanding()
        {
            // Cleared before the stop command, so later power changes are no longer sent, even if
            // that command fails. Exceptions return false.
            this.uvCutting = false;
            try
            {
                string command = "";
                string buf = null;
                //stop laser pulses first
                command = commandPrefix + "d";
                this.firmwareComm.log.WriteToLog("Sending UV Command: " + command);
                JH.CommBase.COMErrorCode comm = this.firmwareComm.SendCommand(command, comPort.enmCOMMode.modeTrap, true, ref buf);
                this.firmwareComm.log.WriteToLog("Command return code: " + comm.ToString());
                return (comm == JH.CommBase.COMErrorCode.comNoError);
            }
            catch { }
            return false;
        }
    }
}
