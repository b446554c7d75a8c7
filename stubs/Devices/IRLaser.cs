// Stand-in for the serial devices: the IR laser, with its bias, power and pulse duration and the
// safety flags of the tower (tilt, cap in view, hardware interlock bypass).
namespace Devices
{
    /// <summary>
    /// Commands are "%" + code + value:
    ///   %Bnn    set the bias         %Pnn    set the power       %Dnnnn  set the pulse duration
    ///   %F      fire one shot, reply %F + shots fired so far
    ///   %Q      status: %Q + flags at fixed places from the echo's start: [2] 'T' tower tilted,
    ///           [3] 'C' cap in view, [4] 'B' hardware interlock bypass, then the shots fired
    ///   %R      read: %R + bias (2 digits), power (2), duration (4), then the shots fired
    /// A flag that is not set reads '-'. Each setting is echoed with the value it now holds.
    /// </summary>
    public class IRLaser : Device
    {
        private int bias = 0;
        private int power = 0;
        private int duration = 0;
        private int shots = 0;
        private bool tilted = false;
        private bool cap = true;
        private bool bypass = false;

        public override string Name { get { return "ir"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("%");
        }

        public override string Reply(string command)
        {
            string body = command.Substring(1);
            int value;
            bool hasValue = int.TryParse(body.Length > 1 ? body.Substring(1) : "", out value);
            switch (body.Length > 0 ? body[0] : ' ')
            {
                case 'B':
                    if (hasValue)
                        bias = value;
                    return "%B" + bias.ToString("00");
                case 'P':
                    if (hasValue)
                        power = value;
                    return "%P" + power.ToString("00");
                case 'D':
                    if (hasValue)
                        duration = value;
                    return "%D" + duration.ToString("0000");
                case 'F':
                    shots++;
                    return "%F" + shots;
                case 'Q':
                    return "%Q" + (tilted ? 'T' : '-') + (cap ? 'C' : '-') + (bypass ? 'B' : '-') + shots;
                case 'R':
                    return "%R" + bias.ToString("00") + power.ToString("00") + duration.ToString("0000") + shots;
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
