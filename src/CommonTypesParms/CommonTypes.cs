/*
 * Holds the vocabulary shared by the instrument drivers and their host: callback delegate types,
 * the action and command enums passed to Execute, small data holders, and a stopwatch wrapper.
 * Many enums give one number several names (hardwareState, hardwareCriticalState, stageMoveType),
 * so code that compares values treats the aliases as equal. Several enums double as numbers in
 * hardwareoperations.xml (hardwareType, commandType, and hardwareCommands for Stage and
 * Fluorescence). Adding or reordering members there changes the numbers matched against that file.
 * comPort uses TestTimer to keep a minimum gap between sends, in milliseconds, by multiplying the
 * elapsed seconds by 1000.
 */
namespace CommonTypesParms
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Delegate types of the instrument callbacks and of the command thread.
    /// </summary>
    public delegate void instrumentDelegate(hardwareState state);
    public delegate bool conditionDelegate(string s);
    public delegate void statusDelegate(hardwareType type, hardwareState state);
    /// <summary>
    /// Program's Report method has this signature (callbackAction, float, float) and is assigned as
    /// the stage, robot and trackball callback.
    /// </summary>
    public delegate void actionDelegate(callbackAction action, float value1, float value2);

    /// <summary>
    /// Five names share 0 and five share 1. A switch can hold only one case label per value, and
    /// printing a value such as Busy may show any of its aliases. The status lambda in Program
    /// prints a hardwareState this way.
    /// </summary>
    public enum hardwareState
    {
        Idle = 0,
        HardwareIdle = Idle,
        hsIDLE = Idle,
        Ready = Idle,
        AVAILABLE = Idle,
        Busy = 1,
        HardwareBusy = Busy,
        hsBUSY = Busy,
        Executing = Busy,
        Action = Busy,
        Error = 2,
        hsERROR = Error,
        /// <summary>
        /// hsOff, at 3, is the only state outside the idle, busy and error values.
        /// </summary>
        hsOff = 3,
    }

    /// <summary>
    /// Every name but HCSFatal is 0, so a test against any of them is the same test.
    /// </summary>
    public enum hardwareCriticalState
    {
        None = 0,
        NoCritical = None,
        hsOK = None,
        HCSNormal = None,
        Normal = None,
        heSafe = None,
        NotDefined = None,
        HCSFatal = 1,
    }

    /// <summary>
    /// The HardwareType numbers of hardwareoperations.xml.
    /// </summary>
    public enum hardwareType
    {
        /// <summary>
        /// Hardware at 0 is not an instrument of its own; the instruments run from 1 to 9.
        /// </summary>
        Hardware = 0,
        Stage = 1,
        Focus = 2,
        hwFOCUS = Focus,
        Turret = 3,
        Trackball = 4,
        CAP_ROBOT = 5,
        heLaser = 6,
        OpticalIR = 7,
        MicroscopeLamp = 8,
        FLUORESCENCE = 9,
    }

    public class HardwareTypes
    {
        /// <summary>
        /// Stepper and CaptureDevice, at 10 and 11, lie above the 0 to 9 range of hardwareType.
        /// </summary>
        public enum Hardware
        {
            Stepper = 10,
            CaptureDevice = 11,
            CapRobot = hardwareType.CAP_ROBOT,
        }
    }

    public class HardwareConfiguration
    {
        public enum Configure
        {
            /// <summary>
            /// These two values equal commandType.initialize (0) and commandType.axisConfigurations
            /// (1).
            /// </summary>
            InitialCommands = 0,
            AxisConfiguration = 1,
        }
    }

    public class HardwareFunctions
    {
        public enum Command
        {
            Move = 2,
            Home = 3,
            Stop = 4,
            Shutdown = 5,
            Status = 6,
        }
    }

    /// <summary>
    /// The Focus CommandID numbers of hardwareoperations.xml.
    /// </summary>
    public enum commandType
    {
        /// <summary>
        /// The values are numbered from 0, so getStatus is 7. Inserting a member would shift every
        /// later CommandID.
        /// </summary>
        initialize = 0,
        axisConfigurations,
        getPosition,
        move,
        home,
        halt,
        shutdown,
        getStatus,
    }

    /// <summary>
    /// Index of a focus axis configuration command, in the order of its configuration list.
    /// </summary>
    public enum config364CmdIndex
    {
        /// <summary>
        /// The 13 indices, 0 to 12, follow the order in which focusSerializer declares PhaseCurrent
        /// through StopRight. stageSerializer puts ZeroOffset after StopRight instead.
        /// </summary>
        phaseCurrent = 0,
        runCurrent,
        accelCurrent,
        holdCurrent,
        stepResolution,
        velocityMax,
        velocityMin,
        accelMax,
        rampDivisor,
        pulseDivisor,
        zeroOffset,
        stopLeft,
        stopRight,
    }

    /// <summary>
    /// Each member is a separate value from 0 to 25, with no aliases. Set (3) and SET (12) are
    /// different members, because C# names are case-sensitive.
    /// </summary>
    public enum hardwareAction
    {
        None = 0,
        Execute,
        Get,
        Set,
        SetDirect,
        SetI,
        SetParmsVal,
        GetParmsVal,
        GetConfigurationElement,
        SetConfigurationElement,
        SetDebugElement,
        RETRIEVEOBJ,
        SET,
        SETVALUE,
        actionGET,
        actionSET,
        haDo,
        haExecute,
        haGet,
        haSet,
        haGetPositions,
        haSetMovePositions,
        haSwitchOnOff,
        heCommand,
        heSet,
        heStatus,
    }

    /// <summary>
    /// Commands of every instrument. Stage and Fluorescence also use them as CommandID numbers in
    /// hardwareoperations.xml.
    /// </summary>
    public enum hardwareCommands
    {
        /// <summary>
        /// The values are numbered by position from none = 0. So GetPosition is 4, Move is 5,
        /// UVLaserlCut is 25, LAMPON is 131 and VERSION is 138. Those are the numbers an XML
        /// CommandID must carry, which is why inserting a member anywhere above a used one breaks
        /// the match. Pairs such as Home and home, GetStatus and getStatus, and Stop and STOP are
        /// distinct values.
        /// </summary>
        none = 0,
        NothingSpecific,
        InitializeHardware,
        SetParameters,
        GetPosition,
        Move,
        Home,
        Stop,
        ShutdownHardware,
        GetStatus,
        StopDevice,
        StageCapPosition,
        StageCaptureIRshots,
        StageIROffSet,
        StageMagnifier,
        StageMoveRel,
        StageMoveToLoadPosition,
        StageMoveToPosEx,
        StageParcent,
        StagePixelKeyMove,
        StageSetSlideRegionInfo,
        StageUVLaserMoveSpeed,
        StageUVLaserMoveSpeedMin,
        StageUVLaserPower,
        StageUVOffSet,
        UVLaserlCut,
        GetStageResolution,
        FilterOffset,
        applyFocusParZ,
        arbitraryMove,
        arbitraryZThreadMove,
        auto_focus,
        auto_focus_dof,
        changeFocusLensMag,
        curObjOffset,
        getStatus,
        home,
        position,
        range,
        setPosition,
        setZByObj,
        zstream,
        AutoFocusEyepiece,
        AutoFocusEyepieceAdj,
        AutoFocusMove,
        AutoFocusRefocus,
        AutoFocusStart,
        AutoFocusStep,
        FocusDeltaMove,
        FocusDepthOfField,
        FocusHome,
        FocusMove,
        FocusMoveDepthOfField,
        FocusMoveSaved,
        FocusParZ,
        FocusParZLensChange,
        FocusParZUV,
        FocusPosZ,
        FocusReady,
        FocusSetPosZ,
        FocusStatus,
        FocusTravel,
        FocusZEscape,
        LightPathPosition,
        SetLightPathIndex,
        Status,
        GET_CONDENSER_POSITION,
        GET_CONDENSER_POSITIONS,
        GET_DATABASE_CONDENSERS,
        GET_TURRET_CONDENSERS,
        MOVE_CONDENSER_TURRET,
        SET_CONDENSERTURRET_POSITION,
        SET_CONDENSER_TYPE,
        STOP,
        Description,
        Position,
        SetPosition,
        SetZDir,
        MoveToFluoFilter,
        GetDatabaseFilterBlocks,
        GetTurretFilterBlocks,
        CMD_CR_INSERT,
        CMD_CR_REMOVE,
        CMD_GETSTATUS,
        CMD_GET_OFFSET,
        CMD_GET_POSITION,
        CMD_HOME,
        CMD_INIT,
        CMD_MOVE,
        CMD_MOVEEX,
        CMD_SHUTDOWN,
        CMD_STOP,
        hcGetMagRatio,
        hcGetNextHighestMag,
        hcGetObjKnockStage,
        hcGetPosXYAbs,
        hcGetPosition,
        hcGetPositionEx,
        hcGetPositionTarget,
        hcMove,
        hcSetMicronPerStep,
        hcStop,
        hcSwitchOnOff,
        heEmitEnable,
        heLaserPower,
        heLaserSWInterlock,
        heLaserStandby,
        heLaserStatus,
        irLaserBypassSwInterlock,
        irLaserConfigurationGet,
        irLaserConfigurationSet,
        irLaserRead,
        irLaserSet,
        irLaserShot,
        irLaserSpotConfigurationSet,
        microscopeLamp,
        microscopeLampBrightnessGet,
        microscopeLampConfigurationGet,
        microscopeLampDiffuserSelect,
        microscopeLampPowerSet,
        microscopeLampSet,
        microscopeLampStart,
        ACTION,
        CLEARALARM,
        COMINIT,
        CONNECT,
        EXPOSURETIME,
        FIRMWAREVERSION,
        FLUORINFO,
        FLUORINFOCASHED,
        INTENSITY,
        LAMPON,
        LOCKFRONTPANEL,
        SET,
        SHUTTEROPEN,
        SOFTWAREVERSION,
        STATUS,
        TIMEDEXPOSURE,
        VERSION,
    }

    /// <summary>
    /// These are numbered 0 to 8 in order and carry no aliases, so printing one shows its own name.
    /// </summary>
    public enum callbackAction
    {
        caSleep = 0,
        caStageRunning,
        caStageMoved,
        caStageStopped,
        caChangeLens,
        cbaCapInsert,
        UVLaserPower,
        UVLaserOnOff,
        IRLaserShot,
    }

    /// <summary>
    /// Move types. Each family above 10 and above 20 shares the profile of its base type (the
    /// value less 10 or 20); types 10 to 19 do not wait for the move to end.
    /// </summary>
    public enum stageMoveType
    {
        /// <summary>
        /// Worked example of the family rule: AsyncFast is 21, and 21 − 20 = 1, which is Async.
        /// Move and zAbsoluteStream are both 11, so they share Async's profile and do not wait.
        /// Current, Recover and zEndofTable are all 9.
        /// </summary>
        Speed = 0,
        Magnifier = Speed,
        zAbsoluteslow = Speed,
        Async = 1,
        ZMove = Async,
        SyncX = 2,
        Jog = 3,
        Current = 9,
        Recover = Current,
        zEndofTable = Current,
        Modes = 10,
        Move = 11,
        zAbsoluteStream = 11,
        ZModes = 20,
        zDeltabackSlow = ZModes,
        AsyncFast = 21,
        zDeltabackNOWAIT = 21,
    }

    /// <summary>
    /// stepperERROR is an alias of error (3), and the two limit states follow at 4 and 5.
    /// </summary>
    public enum stepperStatus
    {
        idle = 0,
        busy,
        Moving,
        error,
        stepperERROR = error,
        AtLeftLimit,
        AtRightLimit,
    }

    /// <summary>
    /// Status bit of a stepper axis stopped at its high limit, which ends a focus wait as an error.
    /// </summary>
    public enum stepperCondition
    {
        /// <summary>
        /// The value 8 is the single bit 1 &lt;&lt; 3, tested against a status word with a bitwise
        /// AND.
        /// </summary>
        wfEndOfMove = 8,
    }

    public enum deltaZDirection
    {
        /// <summary>
        /// The two values are the signs −1 and +1 rather than 0 and 1.
        /// </summary>
        zDOWN = -1,
        zUP = 1,
    }

    public enum crPosition
    {
        /// <summary>
        /// Program sends middle as the integer 1 in intValue1.
        /// </summary>
        up = 0,
        middle = 1,
        down = 2,
    }

    public enum drawingItemStatus
    {
        /// <summary>
        /// Perform is 0, so a new MicronPoint's Status starts as Perform until it is set.
        /// </summary>
        Perform = 0,
        Success,
        Complete,
    }

    public enum fluorGetState
    {
        ALL = 0,
        LAMPHOURS,
        INTENSITY,
        EXPOSTIME,
        UNITSTATUS,
    }

    public enum LightPathSelection
    {
        /// <summary>
        /// Error is 0, so an unset LightPathSelection reads as Error.
        /// </summary>
        Error = 0,
        DT,
        IL,
        TL,
        TI,
    }

    public enum enumOnOffType
    {
        OFF = 0,
        ON = 1,
    }

    public enum brightnessID
    {
        /// <summary>
        /// These are positions 0 to 3 in the float array that lampSerializer.GetBrightnessValues
        /// fills.
        /// </summary>
        bidLow = 0,
        bidMedium,
        bidHigh,
        bidNoDiffuser,
    }

    public enum lampDiffState
    {
        /// <summary>
        /// Program passes lampTopDiffuser, which is 1, as intValue1.
        /// </summary>
        lampNoDiffuser = 0,
        lampTopDiffuser,
        lampBottomDiffuser,
    }

    /// <summary>
    /// A stage target in microns with its cut and shot settings.
    /// </summary>
    public class MicronPoint
    {
        public float X;
        public float Y;
        public bool LaserOn;
        public drawingItemStatus Status;
        public int captureGroupIndex;
        public int itemsIndex;
        public int IRPower;
        public int IRDuration;

        /// <summary>
        /// MemberwiseClone copies each field. All eight fields are value types, so the copy shares
        /// nothing with the original, and changing one point's Status or coordinates leaves the
        /// other unchanged.
        /// </summary>
        public MicronPoint Copy()
        {
            return (MicronPoint)MemberwiseClone();
        }
    }

    public class stagefocusStatus
    {
        public bool targetZ;
        public bool botlimitZ;
        public bool toplimitZ;
    }

    public class laserStatus
    {
        public string status;
        public bool goodread;
        public bool towerTilted;
        public bool capweightFound;
        public bool bypassInterlock;
        public bool swInterlockBypass;
        public bool laserOn;
    }

    public class fluorUnitStatus
    {
        public bool Alarm;
        public bool LampOn;
        public bool Shutter;
        public bool ShutterHome;
        public bool LampReady;
        public bool FrontLocked;
    }

    public class fluorGetValues
    {
        public int lamphours;
        public int intensity;
        public int exposuretime;
        public int unitstatus;
    }

    /// <summary>
    /// Measures elapsed time in seconds from the last Start.
    /// </summary>
    public class TestTimer
    {
        /// <summary>
        /// A new Stopwatch is not running, so GetElapsedTime returns 0 until Start is called; the
        /// parameterless constructor does not start it.
        /// </summary>
        private Stopwatch watch = new Stopwatch();

        public TestTimer()
        {
        }

        /// <summary>
        /// Passing true starts timing at construction; passing false behaves like the parameterless
        /// constructor.
        /// </summary>
        public TestTimer(bool start)
        {
            if (start)
                Start();
        }

        public void Start()
        {
            // Restart zeroes the count and starts it again, so each Start measures from that call
            // and not from the first one.
            watch.Restart();
        }

        /// <summary>
        /// The result is in seconds as a double. For example, 0.05 means 50 ms, which is how
        /// comPort compares it with its millisecond delays.
        /// </summary>
        public double GetElapsedTime()
        {
            return watch.Elapsed.TotalSeconds;
        }
    }
}
