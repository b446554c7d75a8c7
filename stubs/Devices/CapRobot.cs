// Stand-in for the serial devices: the cap robot, a lid-handling arm on one Z axis, with the
// capture device's drive enable.
using System;
using System.Diagnostics;

namespace Devices
{
    /// <summary>
    /// Commands start with "/":
    ///   /E1, /E0   energize or release the drive       /Cnnn  drive current
    ///   /Vnnnn     speed (10 steps a second per unit)   /Innn  hold current (accepted)
    ///   /Mnnnnnn   move by relative steps (/M-nnnnn down)   /Q status   /T stop
    /// Every reply is the state line "/s" + motion digit (0 stopped, 1 moving) + switch digit
    /// (0 none, 1 home switch at step 0 and above, 2 bottom switch at Bottom steps and below) +
    /// the position in steps ("+000000"). The stop reply adds "/e" + the 6-digit count of steps of
    /// the last move not travelled. Only an energized drive with a drive current moves; a move
    /// ends at a switch and takes at most 0.3 s here.
    /// </summary>
    public class CapRobot : Device
    {
        private const int Bottom = -32000;

        private bool energized = false;
        private int speed = 300;
        private int driveCurrent = 0;
        private double from = -1000;
        private int target = -1000;
        private int commanded = -1000;
        private Stopwatch moving = new Stopwatch();
        private double duration;

        public override string Name { get { return "caprobot"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("/");
        }

        private bool Moving
        {
            get { return moving.IsRunning && moving.Elapsed.TotalSeconds < duration; }
        }

        private int Position
        {
            get
            {
                if (!Moving)
                    return target;
                return (int)(from + (target - from) * moving.Elapsed.TotalSeconds / duration);
            }
        }

        public override string Reply(string command)
        {
            string code = command.Length > 1 ? command.Substring(1, 1) : "";
            int value;
            bool hasValue = int.TryParse(command.Length > 2 ? command.Substring(2) : "", out value);
            string extra = "";

            switch (code)
            {
                case "E":
                    energized = hasValue && value == 1;
                    break;
                case "V":
                    if (hasValue && value > 0)
                        speed = value;
                    break;
                case "C":
                    driveCurrent = value;
                    break;
                case "M":
                    if (hasValue && energized && driveCurrent > 0)
                        MoveBy(value);
                    break;
                case "T":
                    target = Position;
                    moving.Reset();
                    extra = "/e" + Math.Abs(commanded - target).ToString("000000");
                    commanded = target;
                    break;
            }
            return State() + extra;
        }

        private void MoveBy(int steps)
        {
            from = Position;
            commanded = (int)from + steps;
            target = Math.Max(Bottom, Math.Min(0, commanded));
            duration = Math.Min(0.3, Math.Abs(target - from) / (speed * 10.0));
            moving.Restart();
        }

        private string State()
        {
            int p = Position;
            int switches = p >= 0 ? 1 : p <= Bottom ? 2 : 0;
            return "/s" + (Moving ? 1 : 0) + switches + p.ToString("+000000;-000000");
        }

        /// <summary>
        /// Key: energized (0 or 1), the drive's enable as at power-up.
        /// </summary>
        public override void Set(string key, string value)
        {
            if (key == "energized")
                energized = value == "1";
        }
    }
}
