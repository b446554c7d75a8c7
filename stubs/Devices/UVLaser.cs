// Stand-in for the serial devices: the uv (to be written).
namespace Devices
{
    public class UVLaser : Device
    {
        public override string Name { get { return "uv"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("&");
        }

        public override string Reply(string command)
        {
            return "?";
        }
    }
}
