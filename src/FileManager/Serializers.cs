/*
 * Holds the configuration records for the instruments as plain classes with public fields, one per
 * setting, named like the file elements they hold. Tables with one row per objective are kept as a
 * single string of numbers. The Get and Set helpers on turretSerializer, lampSerializer and
 * NikonTiSerializer turn those strings into multi-dimensional arrays and back through Table. Table
 * reads numbers with the invariant culture, so a decimal point is always a dot whatever the
 * machine's locale. It fills and writes arrays in row order, the last index changing fastest,
 * which fixes the order numbers must appear in the file.
 */
namespace FileManager
{
    using System;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// hardwareoperations.xml: the command strings of every instrument.
    /// </summary>
    public class HardwareOperations
    {
        public HardwareCommand[] Commands;
    }

    public class HardwareCommand
    {
        public int HardwareType;
        public int CommandID;
        public string[] Commandstrings;
    }

    /// <summary>
    /// SerialComm.XML: the shared serial link and its timing. NikonTi reads the same fields from
    /// its own file.
    /// </summary>
    public class commPortSerializer
    {
        /// <summary>
        /// Fields with initializers keep these values until something assigns them; port is a
        /// string that comPort.Init appends to "COM".
        /// </summary>
        public string port = "0";
        public int baudRate = 9600;
        public int simulate = 0;
        public string checksum = "";
        public int StepperDelay = 0;
        public int CCUDelay = 0;
        public int SendCommandDelay = 50;
        public int SendQueryDelay = 50;
        public string exfoPort = "0";
        public int exfoBaudRate = 0;
    }

    public class stageSerializer
    {
        public int PhaseCurrent;
        public int RunCurrent;
        public int AccelCurrent;
        public int HoldCurrent;
        public int StepResolution;
        public int VelocityMax;
        public int VelocityMin;
        public int AccelMax;
        public int RampDivisor;
        public int PulseDivisor;
        public int StopLeft;
        public int StopRight;
        public int ZeroOffset;
        public int SoftStop;
        public int RefRight;
        public float MinPositionX;
        public float MaxPositionX;
        public float MinPositionY;
        public float MaxPositionY;
        public float LoadX;
        public float LoadY;
        public float PixelMoveByKey;
        public float IROffsetX;
        public float IROffsetY;
        public float StageLensOffsetX;
        public float StageLensOffsetY;
        public float UVOvercutLength;
        public int MicronPerRound;
        public int FullStepsPerRound;
    }

    public class focusSerializer
    {
        public int PhaseCurrent;
        public int RunCurrent;
        public int AccelCurrent;
        public int HoldCurrent;
        public int StepResolution;
        public int VelocityMax;
        public int VelocityMin;
        public int AccelMax;
        public int RampDivisor;
        public int PulseDivisor;
        public int ZeroOffset;
        public int StopLeft;
        public int StopRight;
        public int SoftStop;
        public int RefRight;
        public float Z60ToStage;
        public float MinPositionZ;
        public float MaxPositionZ;
        public float OffloadOffsetZ;
        public int MicronPerRound;
        public int FullStepsPerRound;
        public int FocusGearRatio;
        public float AFthreshold;
        public float AFCoarseStart;
        public float AFFineStart;
        public float AFCoarseSteps;
        public float AFFineSteps;
        public float AFdofCoarse;
        public float AFdofFine;
        public float AFDelay;
        public float AFAbort;
        public float AFacceptMin;
    }

    /// <summary>
    /// The objective turret and lens file. The per-objective tables are kept flat, as numbers
    /// separated by spaces, in row order.
    /// </summary>
    public class turretSerializer
    {
        public int objective2X;
        public int objective4X;
        public int objective10X;
        public int objective20X;
        public int objective40X;
        public int objective60X;
        public int objective100X;
        public int ChangeLensTime;
        public float Dist2Stage;
        public float SafePositionZ;
        /// <summary>7 objectives × height, position, magnification.</summary>
        public string TurretData;
        /// <summary>7 objectives × 4 move types × 12 axis parameters.</summary>
        public string StageMoveProfile;
        /// <summary>7 objectives × 8 parcentric and UV offsets.</summary>
        public string ParXY;
        public string SafeXYZone;
        /// <summary>7 objectives × 2 move types × 12 axis parameters.</summary>
        public string FocusMoveProfile;
        /// <summary>7 objectives × 9 focus values.</summary>
        public string FocusData;

        /// <summary>
        /// turretData must already exist with exactly 21 elements (7 × 3), or Fill throws; the
        /// method creates no array.
        /// </summary>
        public void GetObjTurretInfo(ref float[,] turretData)
        {
            Table.Fill(TurretData, turretData);
        }

        /// <summary>
        /// All three arrays must be supplied, with 336 (7 × 4 × 12) and 56 (7 × 8) elements for the
        /// first two; safeXYZone must match however many numbers SafeXYZone holds.
        /// </summary>
        public void GetObjStageInfo(ref int[,,] moveProf, ref float[,] parXY, ref float[] safeXYZone)
        {
            Table.Fill(StageMoveProfile, moveProf);
            Table.Fill(ParXY, parXY);
            Table.Fill(SafeXYZone, safeXYZone);
        }

        /// <summary>
        /// Writes the arrays back in the same row order that GetObjStageInfo reads, so writing and
        /// then reading gives back the same table. It returns true whenever Format returns.
        /// </summary>
        public bool SetObjStageInfo(int[,,] moveProf, float[,] parXY, float[] safeXYZone)
        {
            StageMoveProfile = Table.Format(moveProf);
            ParXY = Table.Format(parXY);
            SafeXYZone = Table.Format(safeXYZone);
            return true;
        }

        /// <summary>
        /// Unlike the turret and stage getters, this one allocates 7 × 2 × 12 (168) and 7 × 9 (63)
        /// arrays when given null, but keeps and checks against any array passed in.
        /// </summary>
        public void GetObjFocusInfo(ref int[,,] moveProf, ref float[,] focusData)
        {
            if (moveProf == null)
                moveProf = new int[7, 2, 12];
            if (focusData == null)
                focusData = new float[7, 9];
            Table.Fill(FocusMoveProfile, moveProf);
            Table.Fill(FocusData, focusData);
        }
    }

    public class caprobotSerializer
    {
        public int Speed;
        public int SwitchRelSpeed;
        public int HoldCurrent;
        public int DriveCurrent;
        public float TopPosition;
        public float MidPosition;
        public float BottomPosition;
        public float CaptureOffsetX;
        public float CaptureOffsetY;
        public float ForkLength;
        public float StepSpinGearRatio;
        public float SpindlePitch;
        public int FullStepsPerRound;
    }

    /// <summary>
    /// The lamp file: diffuser positions and the brightness of each brightnessID.
    /// </summary>
    public class lampSerializer
    {
        public int NoDiffuser;
        public int TopDiffuser;
        public int BottomDiffuser;
        public string Brightness;

        /// <summary>
        /// There is no count check here, unlike Fill. Only as many numbers as both sides hold are
        /// copied, so "1 2 3" into a float[4] leaves element 3 unchanged, and extra numbers are
        /// ignored. brightnessData must not be null.
        /// </summary>
        public void GetBrightnessValues(ref float[] brightnessData)
        {
            float[] values = Table.Parse(Brightness);
            Array.Copy(values, brightnessData, Math.Min(values.Length, brightnessData.Length));
        }
    }

    public class ehLaserThresholdSerializer
    {
        /// <summary>
        /// The threshold defaults to 33.0 until something assigns it.
        /// </summary>
        public float uvEmitThreshold = 33.0f;
    }

    /// <summary>
    /// The common file of the motorized microscope's focus: Z limits, safe Z, and the speed and
    /// tolerance of each move profile per objective.
    /// </summary>
    public class NikonTiSerializer
    {
        public float MinimumZ;
        public float MaximumZ;
        public float SafePositionZ;
        public float DrasazoOffset;
        /// <summary>7 objectives × 2 move types × speed, tolerance.</summary>
        public string FocusProfile;

        /// <summary>
        /// focusProf is always replaced by a new 7 × 2 × 2 array, so FocusProfile must hold exactly
        /// 28 numbers, and any array the caller passed is dropped.
        /// </summary>
        public void GetFocusInfo(ref int[,,] focusProf)
        {
            focusProf = new int[7, 2, 2];
            Table.Fill(FocusProfile, focusProf);
        }
    }

    public class TurretItem
    {
        public int TurretPosition;
        public int Type;
    }

    public class CondenserTurretInfo
    {
        public int DIC;
        public int PhaseContrast;
        public TurretItem[] Condensers;
    }

    public class FluorescenceTurretInfo
    {
        public TurretItem[] FilterCubes;
    }

    public class NikonMotorizationSerializer
    {
        public CondenserTurretInfo CondenserTurret;
        public FluorescenceTurretInfo FluorescenceTurret;
    }

    /// <summary>
    /// Reads and writes the flat number tables of the configuration files.
    /// </summary>
    internal static class Table
    {
        public static float[] Parse(string text)
        {
            // A null string is read as empty, giving an empty array. Runs of spaces, tabs and line
            // breaks count as one separator. A token that is not a number makes float.Parse throw
            // FormatException.
            string[] items = (text ?? "").Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            float[] values = new float[items.Length];
            for (int i = 0; i < items.Length; i++)
                values[i] = float.Parse(items[i], CultureInfo.InvariantCulture);
            return values;
        }

        /// <summary>
        /// Copies the numbers into the array in row order; the count must match its size.
        /// </summary>
        public static void Fill(string text, Array target)
        {
            // A count mismatch throws before any element is written, so the target is left
            // untouched. Each float is converted to the array's element type; for int, Convert
            // rounds to the nearest even integer, so 2.5 becomes 2 and 3.5 becomes 4.
            float[] values = Parse(text);
            if (values.Length != target.Length)
                throw new FormatException(string.Format("{0} numbers where {1} are needed.", values.Length, target.Length));
            int i = 0;
            foreach (int[] index in Indices(target))
                target.SetValue(Convert.ChangeType(values[i++], target.GetType().GetElementType()), index);
        }

        /// <summary>
        /// Numbers are written with the invariant culture, separated by single spaces with no
        /// trailing space; an empty array gives an empty string.
        /// </summary>
        public static string Format(Array source)
        {
            StringBuilder sb = new StringBuilder();
            foreach (int[] index in Indices(source))
                sb.Append(Convert.ToString(source.GetValue(index), CultureInfo.InvariantCulture)).Append(' ');
            return sb.ToString().TrimEnd();
        }

        private static System.Collections.Generic.IEnumerable<int[]> Indices(Array a)
        {
            // One index array is reused and changed in place on every step, so a caller must use
            // each yielded index before asking for the next, as Fill and Format do.
            int[] index = new int[a.Rank];
            for (int n = 0; n < a.Length; n++)
            {
                int rest = n;
                // This turns a flat count into indices, last dimension first. For an int[7,2,12]
                // and n = 13: 13 % 12 = 1 with 1 left, 1 % 2 = 1 with 0 left, and then 0, giving
                // [0,1,1].
                for (int d = a.Rank - 1; d >= 0; d--)
                {
                    index[d] = rest % a.GetLength(d);
                    rest /= a.GetLength(d);
                }
                yield return index;
            }
        }
    }
}
