// Stand-in for the serial devices: the turret (to be written).
namespace Devices
{
    public class Turret : Device
    {
        public override string Name { get { return "turret"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("T");
        }

        public override string Reply(string command)
        {
            return "?";
        }
    }
}
