// Stand-in for the serial devices: the motorized objective turret with six positions.
using System.Diagnostics;

namespace Devices
{
    /// <summary>
    /// Commands are "T" + code + optional target digit 1-6; each is echoed, except "TP":
    ///   TGn  turn to n the short way      TCn  turn to n through increasing positions
    ///   TAn  turn to n through decreasing positions     TN  turn on to the next position
    ///   TP   reply TP + the position (the last one passed while turning)     TS  stop
    /// A turn takes StepTime ms per position passed.
    /// </summary>
    public class Turret : Device
    {
        private const int Positions = 6;
        private const int StepTime = 250;

        private int from = 1;
        private int steps = 0;
        private int direction = 1;
        private Stopwatch moving = new Stopwatch();
        private bool stuck = false;

        public override string Name { get { return "turret"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("T");
        }

        private int Position
        {
            get
            {
                int passed = moving.IsRunning ? (int)(moving.ElapsedMilliseconds / StepTime) : steps;
                if (passed > steps)
                    passed = steps;
                return Wrap(from + direction * passed);
            }
        }

        private static int Wrap(int p)
        {
            return (p - 1 + 2 * Positions) % Positions + 1;
        }

        private void Turn(int target, int dir)
        {
            int here = Position;
            from = here;
            direction = dir;
            steps = stuck ? 0 : Wrap(dir * (target - here)) % Positions;
            moving.Restart();
        }

        public override string Reply(string command)
        {
            string code = command.Substring(0, System.Math.Min(2, command.Length));
            int target = command.Length == 3 ? command[2] - '0' : 0;
            bool hasTarget = target >= 1 && target <= Positions;

            switch (code)
            {
                case "TP":
                    return "TP" + Position;
                case "TS":
                    from = Position;
                    steps = 0;
                    moving.Reset();
                    return "TS";
                case "TN":
                    Turn(Wrap(Position + 1), 1);
                    return "TN";
                case "TG":
                case "TC":
                case "TA":
                    if (!hasTarget)
                        return "?";
                    int dir = code == "TC" ? 1 : code == "TA" ? -1 : (Wrap(target - Position) <= Positions / 2 ? 1 : -1);
                    Turn(target, dir);
                    return command;
                default:
                    return "?";
            }
        }

        /// <summary>
        /// Key: stuck (1: the motor is jammed, a turn never leaves the position).
        /// </summary>
        public override void Set(string key, string value)
        {
            if (key == "stuck")
                stuck = value == "1";
        }
    }
}
