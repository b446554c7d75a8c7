// Stand-in for the serial devices: the stepper (to be written).
namespace Devices
{
    public class StepperCard : Device
    {
        public override string Name { get { return "stepper"; } }

        public override bool Handles(string command)
        {
            return command.StartsWith("#");
        }

        public override string Reply(string command)
        {
            return "?";
        }
    }
}
