// Stand-in for the microscope and its vendor SDK: the main controller, the Z (focus) drive and
// the light path drive (TISCOPELib). Moves complete at once, inside the call.

using System;
using MIPPARAMLib;

namespace TISCOPELib
{
    /// <summary>
    /// Base of every part that can be mounted. A command (a method call or a Position write) to a
    /// part that is not mounted throws InvalidOperationException; reading its parameters does not.
    /// </summary>
    public abstract class Unit
    {
        private readonly string name;
        private readonly MipParameter isMounted = new MipParameter((int)EnumStatus.StateMountedYes);

        protected Unit(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// RawValue is an EnumStatus: 1 mounted, 0 not mounted.
        /// </summary>
        public MipParameter IsMounted
        {
            get { return isMounted; }
        }

        /// <summary>
        /// Mounted state for a test to set; writes IsMounted.
        /// </summary>
        public bool Mounted
        {
            get { return isMounted.RawValue == (int)EnumStatus.StateMountedYes; }
            set { isMounted.RawValue = (int)(value ? EnumStatus.StateMountedYes : EnumStatus.StateMountedNo); }
        }

        protected void CheckMounted()
        {
            if (!Mounted)
            {
                throw new InvalidOperationException(name + " is not mounted.");
            }
        }
    }

    public class MainController : Unit
    {
        private bool switchEnabled = true;

        public MainController()
            : base("Main controller")
        {
        }

        /// <summary>
        /// Whether the microscope's own switches are enabled (true at start).
        /// </summary>
        public bool SwitchEnabled
        {
            get { return switchEnabled; }
        }

        public void EnableSwitch()
        {
            CheckMounted();
            switchEnabled = true;
        }

        public void DisableSwitch()
        {
            CheckMounted();
            switchEnabled = false;
        }
    }

    /// <summary>
    /// Focus drive. Positions and limits are in steps; Resolution is nanometres per step, so
    /// 25 gives 0.025 um per step. The range is 0 to 400000 steps (0 to 10000 um) and the drive
    /// starts at 80000 steps (2000 um). Value is the position parameter: every move writes it.
    /// </summary>
    public class ZDrive : Unit
    {
        private readonly MipParameter position = new MipParameter(80000);
        private readonly MipParameter lowerLimit = new MipParameter(0);
        private readonly MipParameter upperLimit = new MipParameter(400000);
        private readonly MipParameter resolution = new MipParameter(25);
        private readonly MipParameter dialSensitivity = new MipParameter(1);
        private readonly MipParameter isZEscape = new MipParameter((int)EnumStatus.StateZEscapeNo);
        private EnumSpeed speed = EnumSpeed.Table5_Speed_Z_SlowMulti;
        private EnumTolerance tolerance = EnumTolerance.Table5_Tolerance_Z_Delta_Dull;
        private int positionBeforeEscape;

        public ZDrive()
            : base("Z drive")
        {
        }

        public MipParameter Value
        {
            get { return position; }
        }

        public MipParameter LowerLimit
        {
            get { return lowerLimit; }
        }

        public MipParameter UpperLimit
        {
            get { return upperLimit; }
        }

        public MipParameter Resolution
        {
            get { return resolution; }
        }

        /// <summary>
        /// Focus dial sensitivity: 1 coarse (at start), 4 fine, 7 extra fine.
        /// </summary>
        public MipParameter DialSensitivity
        {
            get { return dialSensitivity; }
        }

        /// <summary>
        /// RawValue is an EnumStatus: 1 in Z escape, 0 not.
        /// </summary>
        public MipParameter IsZEscape
        {
            get { return isZEscape; }
        }

        /// <summary>
        /// Z escape state for a test to set; writes IsZEscape and does not move.
        /// </summary>
        public bool ZEscaped
        {
            get { return isZEscape.RawValue == (int)EnumStatus.StateZEscapeYes; }
            set { isZEscape.RawValue = (int)(value ? EnumStatus.StateZEscapeYes : EnumStatus.StateZEscapeNo); }
        }

        public EnumSpeed _Speed
        {
            get { return speed; }
            set
            {
                if (!Enum.IsDefined(typeof(EnumSpeed), value))
                {
                    throw new ArgumentOutOfRangeException("value", value, "No such speed.");
                }
                speed = value;
            }
        }

        public EnumTolerance _Tolerance
        {
            get { return tolerance; }
            set
            {
                if (!Enum.IsDefined(typeof(EnumTolerance), value))
                {
                    throw new ArgumentOutOfRangeException("value", value, "No such tolerance.");
                }
                tolerance = value;
            }
        }

        /// <summary>
        /// Moves to a position in steps, clamped to the limits. Refused during Z escape.
        /// </summary>
        public void MoveAbsolute(int target)
        {
            CheckMounted();
            CheckNotEscaped();
            MoveTo(target);
        }

        /// <summary>
        /// Moves by a distance in steps, clamped to the limits. Refused during Z escape.
        /// </summary>
        public void MoveRelative(int distance)
        {
            CheckMounted();
            CheckNotEscaped();
            MoveTo((long)position.RawValue + distance);
        }

        /// <summary>
        /// Enters Z escape: remembers the position, then drops to the lower limit. Does nothing if
        /// already escaped.
        /// </summary>
        public void ZEscape()
        {
            CheckMounted();
            if (ZEscaped)
            {
                return;
            }
            positionBeforeEscape = position.RawValue;
            ZEscaped = true;
            MoveTo(lowerLimit.RawValue);
        }

        /// <summary>
        /// Leaves Z escape and goes back to the position held before it. Does nothing if not
        /// escaped.
        /// </summary>
        public void Refocus()
        {
            CheckMounted();
            if (!ZEscaped)
            {
                return;
            }
            ZEscaped = false;
            MoveTo(positionBeforeEscape);
        }

        private void CheckNotEscaped()
        {
            if (ZEscaped)
            {
                throw new InvalidOperationException("Z drive is in Z escape; refocus first.");
            }
        }

        private void MoveTo(long target)
        {
            if (target < lowerLimit.RawValue)
            {
                target = lowerLimit.RawValue;
            }
            if (target > upperLimit.RawValue)
            {
                target = upperLimit.RawValue;
            }
            position.RawValue = (int)target;
        }
    }

    /// <summary>
    /// Light path selector with four ports, numbered 1 to 4. Ports 1 to 4 start as IL, DT, TR and
    /// TI; ports 2 and 4 can be redefined. The drive starts on port 1. Value is the position
    /// parameter: its RawValue is the EnumLightPath of the current port.
    /// </summary>
    public class LightPathDrive : Unit
    {
        private readonly EnumLightPath[] ports =
        {
            EnumLightPath.IL_eLP,
            EnumLightPath.DT_eLP,
            EnumLightPath.TR_eLP,
            EnumLightPath.TI_eLP
        };
        private int port;
        private readonly MipParameter position = new MipParameter((int)EnumLightPath.IL_eLP);

        public LightPathDrive()
            : base("Light path drive")
        {
        }

        public MipParameter Value
        {
            get { return position; }
        }

        /// <summary>
        /// The current light path. Reads give a boxed EnumLightPath; writes take an EnumLightPath
        /// or its int value and move to the port that holds it.
        /// </summary>
        public object Position
        {
            get { return (EnumLightPath)position.RawValue; }
            set { ChangeLightPath((EnumLightPath)Convert.ToInt32(value)); }
        }

        public void ChangeLightPath(EnumLightPath path)
        {
            CheckMounted();
            int index = Array.IndexOf(ports, path);
            if (index < 0)
            {
                throw new ArgumentException("Light path " + path + " is on no port.", "path");
            }
            MoveToPort(index);
        }

        /// <summary>
        /// Next port; after port 4 comes port 1.
        /// </summary>
        public void Forward()
        {
            CheckMounted();
            MoveToPort((port + 1) % ports.Length);
        }

        /// <summary>
        /// Previous port; before port 1 comes port 4.
        /// </summary>
        public void Reverse()
        {
            CheckMounted();
            MoveToPort((port + ports.Length - 1) % ports.Length);
        }

        public EnumLightPath ReadLightPathPort(int iPosition)
        {
            CheckMounted();
            if (iPosition < 1 || iPosition > ports.Length)
            {
                throw new ArgumentOutOfRangeException("iPosition", iPosition, "Ports run from 1 to 4.");
            }
            return ports[iPosition - 1];
        }

        /// <summary>
        /// Sets the light paths of ports 2 and 4. If the drive is on one of them, Value follows.
        /// </summary>
        public void DefineLightPathPort(EnumLightPath eLP2, EnumLightPath eLP4)
        {
            CheckMounted();
            if (!Enum.IsDefined(typeof(EnumLightPath), eLP2))
            {
                throw new ArgumentOutOfRangeException("eLP2", eLP2, "No such light path.");
            }
            if (!Enum.IsDefined(typeof(EnumLightPath), eLP4))
            {
                throw new ArgumentOutOfRangeException("eLP4", eLP4, "No such light path.");
            }
            ports[1] = eLP2;
            ports[3] = eLP4;
            if (port == 1 || port == 3)
            {
                MoveToPort(port);
            }
        }

        private void MoveToPort(int index)
        {
            port = index;
            position.RawValue = (int)ports[index];
        }
    }
}
