namespace HardwareBase
{
    using CommonTypesParms;

    /// <summary>
    /// Input and output values of Instrument.Execute. Each command reads and fills only the
    /// members it names.
    /// </summary>
    public class HardwareParameters
    {
        public int intValue1 = 0;
        public int intValue2 = 0;
        public float singleValue1 = 0;
        public float singleValue2 = 0;
        public bool boolValue = false;
        public string stringValue = "";
        public string stringError = "";
        public float PositionX = 0;
        public float PositionY = 0;
        public float PositionZ = 0;
        public int StatusX = 0;
        public int StatusY = 0;
        public int Objective = 0;
        public int Power = 0;
        public int OnOff = 0;
        public stageMoveType typeMove = stageMoveType.Speed;
        public object O = null;
    }
}
