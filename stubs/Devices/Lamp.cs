// Stand-in for the serial devices: the lamp (to be written).
namespace Devices
{
    public class Lamp : Device
    {
        public override string Name { get { return "lamp"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("$");
        }

        public override string Reply(string command)
        {
            return "?";
        }
    }
}
