// Stand-in for the serial devices: the trackball (to be written).
namespace Devices
{
    public class TrackBall : Device
    {
        public override string Name { get { return "trackball"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("@");
        }

        public override string Reply(string command)
        {
            return "?";
        }
    }
}
