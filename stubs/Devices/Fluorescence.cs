// Stand-in for the serial devices: the fluorescence illumination unit (lamp, shutter, front panel).
// On the shared link its commands start with "+"; alone on its own port they come without it.
using System;
using System.Diagnostics;

namespace Devices
{
    /// <summary>
    /// Commands, with or without the "+" before them:
    ///   CN connect (remote mode)       LN / LF lamp on / off       OS / CS shutter open / close
    ///   TE timed exposure: the shutter opens for the exposure time, in hundredths of a second
    ///   PL / PU front panel lock / unlock                          CA clear the alarm
    ///   SIn intensity 0..4             SEnnnn exposure time 2..9999
    ///   QH lamp hours, QS status, QI intensity, QE exposure time, QV version
    /// Queries answer a decimal number or the version text; the other commands answer "OK". Status
    /// bits: 0x01 alarm, 0x02 lamp on, 0x04 shutter open, 0x08 shutter home, 0x10 lamp ready, 0x20
    /// front panel locked. The unit answers "e" to a command it cannot read, and "d" to every
    /// command but CN until it is connected. No reply on success holds an "e" or a "d".
    /// </summary>
    public class Fluorescence : Device
    {
        private const string Version = "FLUOR 1.4";

        private bool remote = false;
        private bool alarm = false;
        private bool lampOn = false;
        private bool shutterOpen = false;
        private bool locked = false;
        private int intensity = 0;
        private int exposureTime = 100;
        private double hours = 0;
        private int errors = 0;
        private Stopwatch lampTime = new Stopwatch();
        private Stopwatch exposure = new Stopwatch();
        private double exposureSeconds = 0;     // the length the running exposure started with

        public override string Name { get { return "fluorescence"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("+");
        }

        private bool ShutterOpen
        {
            get { return shutterOpen || (exposure.IsRunning && exposure.Elapsed.TotalSeconds < exposureSeconds); }
        }

        private int Status
        {
            get
            {
                bool open = ShutterOpen;
                return (alarm ? 0x01 : 0) | (lampOn ? 0x02 | 0x10 : 0) | (open ? 0x04 : 0x08) | (locked ? 0x20 : 0);
            }
        }

        public override string Reply(string command)
        {
            string body = command.StartsWith("+") ? command.Substring(1) : command;
            if (errors > 0)
            {
                errors--;
                return "e";
            }
            if (body.Length < 2)
                return "e";
            string code = body.Substring(0, 2);
            string arg = body.Substring(2);
            if (!remote && code != "CN")
                return "d";
            int value;
            bool hasValue = int.TryParse(arg, out value);
            if (arg != "" && code != "SI" && code != "SE")
                return "e";

            switch (code)
            {
                case "CN":
                    remote = true;
                    break;
                case "LN":
                    if (!lampOn)
                        lampTime.Start();
                    lampOn = true;
                    break;
                case "LF":
                    lampOn = false;
                    lampTime.Stop();
                    break;
                case "OS":
                    shutterOpen = true;
                    break;
                case "CS":
                    shutterOpen = false;
                    exposure.Reset();
                    break;
                case "TE":
                    shutterOpen = false;
                    exposureSeconds = exposureTime / 100.0;
                    exposure.Restart();
                    break;
                case "PL":
                    locked = true;
                    break;
                case "PU":
                    locked = false;
                    break;
                case "CA":
                    alarm = false;
                    break;
                case "SI":
                    if (!hasValue || value < 0 || value > 4)
                        return "e";
                    intensity = value;
                    break;
                case "SE":
                    if (!hasValue || value < 2 || value > 9999)
                        return "e";
                    exposureTime = value;
                    break;
                case "QH":
                    return ((int)(hours + lampTime.Elapsed.TotalHours)).ToString();
                case "QS":
                    return Status.ToString();
                case "QI":
                    return intensity.ToString();
                case "QE":
                    return exposureTime.ToString();
                case "QV":
                    return Version;
                default:
                    return "e";
            }
            return "OK";
        }

        /// <summary>
        /// Keys: alarm (1 raises it, 0 clears it), remote (0 drops the connection, as a power cycle
        /// does), hours (the lamp hours so far), errors (how many coming commands are garbled on the
        /// line and answered "e").
        /// </summary>
        public override void Set(string key, string value)
        {
            switch (key)
            {
                case "alarm":
                    alarm = value == "1";
                    break;
                case "remote":
                    remote = value == "1";
                    break;
                case "hours":
                    hours = double.Parse(value);
                    lampTime.Reset();
                    if (lampOn)
                        lampTime.Restart();
                    break;
                case "errors":
                    errors = int.Parse(value);
                    break;
            }
        }
    }
}
