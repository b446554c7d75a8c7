// Stand-in for the serial devices: the UV laser, with its standby input, emission power and the
// safety flags of the tower (tilt, cap in view, hardware interlock bypass).
using System;

namespace Devices
{
    /// <summary>
    /// Commands are "&amp;" + code + value:
    ///   &amp;pn     set the emission power (three or four digits), reply &amp;p + power
    ///   &amp;s0, &amp;s1 the standby input: going from 1 back to 0 (the 0-1-0 pulse) toggles standby;
    ///           while it is 1 the laser emits (the enhanced laser gates emission with it)
    ///   &amp;q      status: &amp;q + flags at fixed places from the echo's start: [2] 'T' tower tilted,
    ///           [3] 'C' cap in view, [4] 'B' hardware interlock bypass, [5] 'U' out of standby
    ///           or emitting ('S' in standby), [6] the standby input, then the power as four digits
    ///   &amp;r      read: &amp;r + power, pulse frequency and light threshold, four digits each
    ///   &amp;i1n    set the light threshold   &amp;fn  set the pulse frequency   &amp;d  stop the pulses
    /// A flag that is not set reads '-'. The laser starts in standby.
    /// </summary>
    public class UVLaser : Device
    {
        private int power = 0;
        private int input = 0;
        private bool standby = true;
        private int frequency = 0;
        private int threshold = 0;
        private bool tilted = false;
        private bool cap = true;
        private bool bypass = false;

        public override string Name { get { return "uv"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("&");
        }

        public override string Reply(string command)
        {
            string body = command.Substring(1);
            int value;
            switch (body.Length > 0 ? body[0] : ' ')
            {
                case 'p':
                    if (int.TryParse(body.Substring(1), out value))
                        power = value;
                    return "&p" + power;
                case 's':
                    if (int.TryParse(body.Substring(1), out value))
                    {
                        if (input == 1 && value == 0)
                            standby = !standby;
                        input = value;
                    }
                    return "&s" + input;
                case 'q':
                    return "&q" + (tilted ? 'T' : '-') + (cap ? 'C' : '-') + (bypass ? 'B' : '-')
                        + (standby && input == 0 ? 'S' : 'U') + input + power.ToString("0000");
                case 'r':
                    return "&r" + power.ToString("0000") + frequency.ToString("0000") + threshold.ToString("0000");
                case 'i':
                    if (body.StartsWith("i1") && int.TryParse(body.Substring(2), out value))
                        threshold = value;
                    return "&i1" + threshold;
                case 'f':
                    if (int.TryParse(body.Substring(1), out value))
                        frequency = value;
                    return "&f" + frequency;
                case 'd':
                    frequency = 0;
                    return "&d";
                default:
                    return "?";
            }
        }

        /// <summary>
        /// Keys: tilt, cap, bypass (1 or 0).
        /// </summary>
        public override void Set(string key, string value)
        {
            bool on = value == "1";
            if (key == "tilt")
                tilted = on;
            else if (key == "cap")
                cap = on;
            else if (key == "bypass")
                bypass = on;
        }
    }
}
