// Stand-in for the microscope and its vendor SDK: the enumerations (TISCOPELib) the drivers
// compare against. Only the members the drivers use, plus the "no" values the stand-in reports.

namespace TISCOPELib
{
    /// <summary>
    /// Status read from the RawValue of IsMounted and IsZEscape. Every status here is a yes/no
    /// value: 0 is no, 1 is yes. The drivers use a different name for "mounted" on each drive,
    /// so those names all share the value 1.
    /// </summary>
    public enum EnumStatus
    {
        StateMountedNo = 0,
        StateZEscapeNo = 0,

        StateMountedYes = 1,
        StateZEscapeYes = 1,
        EnumStatus_Enabled = 1,
        IsOn = 1,
        statusIsMounted = 1,
        TELESTATUS2_ON = 1
    }

    /// <summary>
    /// Light path, as written to and read from the light path drive's Position.
    /// </summary>
    public enum EnumLightPath
    {
        IL_eLP = 1,
        DT_eLP = 2,
        TR_eLP = 3,
        TI_eLP = 4
    }

    /// <summary>
    /// Z drive speed table, fastest (1) to slowest (9).
    /// </summary>
    public enum EnumSpeed
    {
        Table1_Speed_Z_Gross = 1,
        Table2_Speed_Z_Multi = 2,
        Table3_Speed_Z_Standard = 3,
        Table4_Speed_Z_Slow = 4,
        Table5_Speed_Z_SlowMulti = 5,
        Table6_Speed_Z_SlowStandard = 6,
        Table7_Speed_Z_Fine = 7,
        Table8_Speed_Z_ExtraSlow = 8,
        Table9_Speed_Z_Minute = 9
    }

    /// <summary>
    /// Z drive position tolerance table, tightest (1) to loosest (9).
    /// </summary>
    public enum EnumTolerance
    {
        Table1_Tolerance_Z_Delta_Sharp = 1,
        Table2_Tolerance_Z_Delta_Recheck = 2,
        Table3_Tolerance_Z_Delta_High = 3,
        Table4_Tolerance_Z_Delta_Standard = 4,
        Table5_Tolerance_Z_Delta_Dull = 5,
        Table6_Tolerance_Z_Delta_Sloppy = 6,
        Table7_Tolerance_Z_Delta_VeryLow = 7,
        Table8_Tolerance_Z_Delta_Low = 8,
        Table9_Tolerance_Z_Delta_Minimal = 9
    }
}
