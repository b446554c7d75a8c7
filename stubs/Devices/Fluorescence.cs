// Stand-in for the serial devices: the fluorescence (to be written).
namespace Devices
{
    public class Fluorescence : Device
    {
        public override string Name { get { return "fluorescence"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("+");
        }

        public override string Reply(string command)
        {
            return "?";
        }
    }
}
