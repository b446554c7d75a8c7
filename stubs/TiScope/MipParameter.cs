// Stand-in for the microscope and its vendor SDK: the parameter objects (MIPPARAMLib) that the
// microscope's drives hand out. In-process only; there is no hardware behind it.

namespace MIPPARAMLib
{
    /// <summary>
    /// Signature of OnValueChanged. The drivers' *_OnValueChanged handlers take no arguments.
    /// </summary>
    public delegate void MipValueChangedHandler();

    /// <summary>
    /// One value of a drive (position, limit, mounted status, ...). The drive keeps the same
    /// object for its whole life, so a handler added to OnValueChanged stays attached.
    /// </summary>
    public class MipParameter
    {
        // volatile: drivers poll RawValue from other threads while a move writes it.
        private volatile int rawValue;

        public MipParameter()
        {
        }

        public MipParameter(int rawValue)
        {
            this.rawValue = rawValue;
        }

        /// <summary>
        /// Raised after every write of RawValue, including a write of the value it already
        /// holds (a move that ends where it started still reports).
        /// </summary>
        public event MipValueChangedHandler OnValueChanged;

        /// <summary>
        /// The drives write it when they move or change state. A test may write it too, to act
        /// as the microscope would (for example a turned sensitivity dial).
        /// </summary>
        public int RawValue
        {
            get { return rawValue; }
            set
            {
                rawValue = value;

                MipValueChangedHandler handler = OnValueChanged;
                if (handler != null)
                {
                    handler();
                }
            }
        }
    }
}
