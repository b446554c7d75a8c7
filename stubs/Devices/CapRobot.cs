// Stand-in for the serial devices: the caprobot (to be written).
namespace Devices
{
    public class CapRobot : Device
    {
        public override string Name { get { return "caprobot"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("/");
        }

        public override string Reply(string command)
        {
            return "?";
        }
    }
}
