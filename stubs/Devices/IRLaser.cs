// Stand-in for the serial devices: the ir (to be written).
namespace Devices
{
    public class IRLaser : Device
    {
        public override string Name { get { return "ir"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("%");
        }

        public override string Reply(string command)
        {
            return "?";
        }
    }
}
