// Stand-in for the serial devices: the microscope lamp, with its power and its diffuser motor.
namespace Devices
{
    /// <summary>
    /// Commands are "$" + code + value:
    ///   $L1, $L0  switch the lamp on or off   $Pnnn  set the power   $Dnnn  move the diffuser
    /// Every reply is the state the lamp now has: $L + on (1 or 0) + P + power + D + diffuser
    /// position, three digits each.
    /// </summary>
    public class Lamp : Device
    {
        private int on = 0;
        private int power = 0;
        private int diffuser = 0;

        public override string Name { get { return "lamp"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("$");
        }

        public override string Reply(string command)
        {
            string body = command.Substring(1);
            int value;
            if (body.Length < 2 || !int.TryParse(body.Substring(1), out value))
                return "?";
            switch (body[0])
            {
                case 'L':
                    on = value == 1 ? 1 : 0;
                    break;
                case 'P':
                    power = value;
                    break;
                case 'D':
                    diffuser = value;
                    break;
                default:
                    return "?";
            }
            return "$L" + on + "P" + power.ToString("000") + "D" + diffuser.ToString("000");
        }
    }
}
