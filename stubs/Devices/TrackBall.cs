// Stand-in for the serial devices: the trackball with its objective keys.
namespace Devices
{
    /// <summary>
    /// Commands, each echoed except the poll:
    ///   @n   switch on         @f   switch off
    ///   @er + minY maxY minX maxX, 7 digits each: switch on with these registration limits
    ///   @t   poll: while on, reply @t + code + X + Y, where code is the character '0' + current
    ///        objective position * 10 + target position, and X, Y are the counts (7 digits each)
    ///        kept within the registration limits, then the number of polls since switch-on
    ///        (3 digits, modulo 1000, unless the key count is 0), which the driver logs but does
    ///        not read; while off, reply @t alone.
    /// </summary>
    public class TrackBall : Device
    {
        private bool on = false;
        private int polls = 0;
        private int x = 0, y = 0;
        private int current = 0, target = 0;
        private bool count = true;
        private int minX = 0, maxX = 9999999, minY = 0, maxY = 9999999;

        public override string Name { get { return "trackball"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("@");
        }

        private static int Clamp(int v, int min, int max)
        {
            return v < min ? min : v > max ? max : v;
        }

        public override string Reply(string command)
        {
            if (command == "@t")
            {
                if (!on)
                    return "@t";
                polls = (polls + 1) % 1000;
                return "@t" + (char)('0' + current * 10 + target) + Clamp(x, minX, maxX).ToString("0000000")
                    + Clamp(y, minY, maxY).ToString("0000000") + (count ? polls.ToString("000") : "");
            }
            if (command == "@n" || command == "@f")
            {
                on = command == "@n";
                polls = 0;
            }
            else if (command.StartsWith("@er") && command.Length == 3 + 4 * 7)
            {
                minY = int.Parse(command.Substring(3, 7));
                maxY = int.Parse(command.Substring(10, 7));
                minX = int.Parse(command.Substring(17, 7));
                maxX = int.Parse(command.Substring(24, 7));
                on = true;
                polls = 0;
            }
            else
                return "?";
            return command;
        }

        /// <summary>
        /// Keys: x, y (counts), current, target (objective positions 0-6, 0 for none), count (0: the
        /// poll reply ends after Y).
        /// </summary>
        public override void Set(string key, string value)
        {
            int v;
            if (!int.TryParse(value, out v))
                return;
            if (key == "x")
                x = v;
            else if (key == "y")
                y = v;
            else if (key == "current")
                current = v;
            else if (key == "target")
                target = v;
            else if (key == "count")
                count = v != 0;
        }
    }
}
