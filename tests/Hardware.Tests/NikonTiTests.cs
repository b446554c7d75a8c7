/*
 * Drives the focus, light path, condenser and fluorescence turret drivers through Execute and
 * checks the outcome on NikonTi.Ti, the microscope object those drivers share. It reads positions,
 * speed and tolerance from its drives, or sets drive flags such as ZEscaped, Mounted and Jammed.
 * The constructor clears NikonTi's static connection state and Instrument's static error flags, so
 * each test begins with no microscope object and no error flag set. Run asserts Execute's result
 * against an expected flag and returns the output block, WaitFor polls for moves that run on
 * threads, and NewFocus gives a focus driver initialized on a chosen lens. Focus heights are
 * checked in raw drive steps at 40 per micrometre, so 1500 um is 60000 steps.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CommonTypesParms;
using HardwareBase;
using Xunit;
using HP = HardwareBase.HardwareParameters;

namespace Hardware.Tests
{
    /// <summary>
    /// The motorized microscope's drivers against the microscope stand-in (stubs/TiScope). Every
    /// test starts a fresh microscope object, as a new host process would.
    /// </summary>
    public class NikonTiTests
    {
        /// <summary>
        /// NikonTi keeps its microscope object, component count and initialized flag in static
        /// fields, and a second driver reuses Ti. Clearing them here makes the first driver of each
        /// test connect afresh.
        /// </summary>
        public NikonTiTests()
        {
            Bench.Start();
            NikonTi.Ti = null;
            NikonTi.ComponentsCount = 0;
            NikonTi.NikonTiInitialized = false;
            // These flags are static on Instrument, so they are cleared here to keep one test's
            // failed command from reaching the next.
            Instrument.timeoutFlag = false;
            Instrument.commandSendError = false;
        }

        private static TISCOPELib.ZDrive ZDrive
        {
            // Read through NikonTi.Ti on each access, so it always follows the current test's
            // microscope object.
            get { return NikonTi.Ti.ZDrive; }
        }

        private static int Z
        {
            // Raw step count, 40 per micrometre.
            get { return ZDrive.Value.RawValue; }
        }

        /// <summary>
        /// expected defaults to true, and refusal checks pass false. The output block comes back
        /// even when Execute fails, so its error text can be checked.
        /// </summary>
        private static HP Run(Instrument d, hardwareAction a, hardwareCommands c, HP p, bool expected = true)
        {
            HP o;
            Assert.Equal(expected, d.Execute(a, c, p, out o));
            return o;
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 10 ms for up to 3 s, then asserts once more, so a condition that never
            // came true fails the test.
            while (!condition() && sw.ElapsedMilliseconds < 3000)
                Thread.Sleep(10);
            Assert.True(condition());
        }

        /// <summary>
        /// A focus on the given lens, initialized: it has gone to 1500 um (60000 steps).
        /// </summary>
        private static NikonTiFocus NewFocus(int lens)
        {
            NikonTiFocus f = new NikonTiFocus();
            // The lens is set before Initialize, so the driver starts on it; with lens 2, that
            // lens's Z move profile is on the drive afterwards.
            f.CurrentLens = lens;
            Assert.True(f.Initialize());
            Assert.Equal(60000, Z);
            return f;
        }

        [Fact]
        public void MicroscopeConnectsOnFirstComponentReadsItsFileAndDisconnectsOnLastShutdown()
        {
            NikonTi a = new NikonTi();
            TISCOPELib.NikonTi ti = NikonTi.Ti;
            // Constructing the driver already connects, before any Initialize.
            Assert.Equal(1, ti.Devices[1].Connected);
            NikonTi b = new NikonTi();
            // A second driver shares the same microscope object instead of making its own.
            Assert.Same(ti, NikonTi.Ti);
            Assert.True(a.Initialize());
            Assert.True(a.TiMainControllerMounted);
            ti.MainController.Mounted = false;
            // TiMainControllerMounted reads the controller on each access rather than a value kept
            // from Initialize.
            Assert.False(a.TiMainControllerMounted);

            // The connection stays while the other driver is still open, and drops to 0 only with
            // the last shutdown.
            a.Shutdown();
            Assert.Equal(1, ti.Device.Connected);
            b.Shutdown();
            Assert.Equal(0, ti.Device.Connected);
            // Once disconnected, Initialize fails, yet it succeeds with <simulate> set to 1 in
            // nikonti.xml, so Initialize depends on that file.
            Assert.False(b.Initialize());
            Bench.WithConfig("nikonti.xml", "<simulate>0</simulate>", "<simulate>1</simulate>", () => Assert.True(b.Initialize()));
        }

        [Fact]
        public void FocusMovesBlockingThreadedByDepthOfFieldToSavedSlotAndHome()
        {
            NikonTiFocus f = NewFocus(2);
            // lens 2: magnifier profile speed 3 tolerance 4, Z move profile speed 1 tolerance 6
            Assert.Equal(TISCOPELib.EnumSpeed.Table1_Speed_Z_Gross, ZDrive._Speed);
            Assert.Equal(TISCOPELib.EnumTolerance.Table6_Tolerance_Z_Delta_Sloppy, ZDrive._Tolerance);

            // boolValue true adds the lens's parfocal offset to the target, 3020 um times 40.
            // Moves without it go to the target as given.
            Run(f, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = 2, PositionZ = 3000, boolValue = true });
            Assert.Equal(120800, Z);    // 3000 + parfocal 20 um
            // Changing the speed here lets the next assertion show whether the move writes the
            // profile again.
            ZDrive._Speed = TISCOPELib.EnumSpeed.Table9_Speed_Z_Minute;
            ZDrive.DialSensitivity.RawValue = 4;    // the dial turned: the next move sets its profile again
            Run(f, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = 2, PositionZ = 3000, boolValue = true });
            Assert.Equal(TISCOPELib.EnumSpeed.Table1_Speed_Z_Gross, ZDrive._Speed);
            ZDrive.DialSensitivity.RawValue = 5;    // and again before a move with no objective, which has no profile
            Run(f, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = -1, PositionZ = 2000 });
            // With no objective there is no parfocal: 2000 um is 80000 steps.
            Assert.Equal(80000, Z);

            // FocusReady returns before the move ends, so Z is polled. The 2500 um target is
            // 100000 steps, with no parfocal added.
            Run(f, hardwareAction.Set, hardwareCommands.FocusReady, new HP { Objective = 2, PositionZ = 2500 });
            WaitFor(() => Z == 100000);
            Thread.Sleep(100);          // the move thread ends just after the drive reports

            // 4 x depth of field 1.5 um is a small move; 40 x is a large one
            HP p = Run(f, hardwareAction.Set, hardwareCommands.FocusMoveDepthOfField, new HP { Objective = 2, singleValue1 = 4 });
            Assert.Equal(2494f, p.singleValue1);
            WaitFor(() => Z == 99760);
            // 40 x 1.5 = 60 um, and 2494 - 60 = 2434 um = 97360 steps; this large move has
            // finished when Execute returns.
            p = Run(f, hardwareAction.Set, hardwareCommands.FocusMoveDepthOfField, new HP { Objective = 2, singleValue1 = 40 });
            Assert.Equal(2434f, p.singleValue1);
            Assert.Equal(97360, Z);

            // SetI with a value stores 1000 um in slot 3.
            Run(f, hardwareAction.SetI, hardwareCommands.FocusMoveSaved, new HP { intValue1 = 3, singleValue1 = 1000 });
            // Moving to slot 3 on lens 2 adds the 20 um parfocal: 1020 um, 40800 steps.
            p = Run(f, hardwareAction.Set, hardwareCommands.FocusMoveSaved, new HP { Objective = 2, intValue1 = 3 });
            Assert.Equal(1020f, p.PositionZ);
            Assert.Equal(40800, Z);

            // AutoFocusStart reports the current position, still 1020 um.
            p = Run(f, hardwareAction.Set, hardwareCommands.AutoFocusStart, new HP { Objective = 2 });
            Assert.Equal(1020f, p.PositionZ);
            Run(f, hardwareAction.Set, hardwareCommands.AutoFocusMove, new HP { Objective = 2 });   // does nothing, and leaves it ready
            // FocusHome leaves Z at 40800 but switches the drive to speed 3 and tolerance 4.
            Run(f, hardwareAction.Set, hardwareCommands.FocusHome, new HP { Objective = 2 });
            Assert.Equal(40800, Z);
            Assert.Equal(TISCOPELib.EnumSpeed.Table3_Speed_Z_Standard, ZDrive._Speed);
            Assert.Equal(TISCOPELib.EnumTolerance.Table4_Tolerance_Z_Delta_Standard, ZDrive._Tolerance);
        }

        [Fact]
        public void FocusRelativeMovesLiftParfocalUVAndMagnifier()
        {
            NikonTiFocus f = NewFocus(1);
            // lenses 1 and 4: the larger escape lift is 1400 um, down and back up
            Run(f, hardwareAction.Set, hardwareCommands.FocusDeltaMove, new HP { Objective = 1, intValue1 = 4, Power = 1 });
            Assert.Equal(4000, Z);
            Run(f, hardwareAction.Set, hardwareCommands.FocusDeltaMove, new HP { Objective = 1, intValue1 = 4, Power = -1 });
            Assert.Equal(60000, Z);

            // The 30 um difference is added to the 1500 um given: 1530 um, 61200 steps.
            Run(f, hardwareAction.Set, hardwareCommands.FocusParZ, new HP { Objective = 1, intValue1 = 4, intValue2 = 1, PositionZ = 1500 });
            Assert.Equal(61200, Z);     // parfocal 10 -> 40 um
            // lift and return to the remembered 1500 um of lens 1, plus its parfocal change to lens 4
            Run(f, hardwareAction.Set, hardwareCommands.FocusDeltaMove, new HP { Objective = 4, intValue1 = 4, Power = -1 });
            Assert.Equal(61200, Z);
            Run(f, hardwareAction.Set, hardwareCommands.FocusParZUV, new HP { Objective = 3, Power = 1 });
            Assert.Equal(61320, Z);     // UV offset of lens 3: 3 um
            Run(f, hardwareAction.Set, hardwareCommands.FocusParZLensChange, new HP { Objective = 3, boolValue = true });
            Assert.Equal(61920, Z);     // with magnifier 45, without 30: 15 um
            Run(f, hardwareAction.Set, hardwareCommands.FocusParZLensChange, new HP { Objective = 3, boolValue = true });
            Assert.Equal(61920, Z);     // no change: stays, and ready for the next
            // Taking the magnifier out again removes the same 600 steps.
            Run(f, hardwareAction.Set, hardwareCommands.FocusParZLensChange, new HP { Objective = 3, boolValue = false });
            Assert.Equal(61320, Z);
        }

        [Fact]
        public void FocusTravelsStepByStepAtItsSpeedUntilStopNowOrTheLimit()
        {
            NikonTiFocus f = NewFocus(2);
            // a target below 5000 um travels toward the upper limit, 8 um (320 steps) a move, at the speed for 8 um/s
            Run(f, hardwareAction.Set, hardwareCommands.FocusTravel, new HP { Objective = 2, PositionZ = 1000, singleValue1 = 8 });
            // The travel runs in the background: Execute returns at once with the driver Ready.
            Assert.Equal(hardwareState.Ready, f.CurrentState);
            Thread.Sleep(300);
            f.StopNow();
            // Gives the move thread time to halt before the position is sampled.
            Thread.Sleep(50);
            int stopped = Z;
            // At least one 320-step move was made and the position lies on a whole number of them;
            // 400000 steps is the 10000 um upper bound.
            Assert.InRange(stopped, 60000 + 320, 400000);
            Assert.Equal(0, (stopped - 60000) % 320);
            Assert.Equal(TISCOPELib.EnumSpeed.Table6_Speed_Z_SlowStandard, ZDrive._Speed);
            Thread.Sleep(200);
            // After StopNow no further moves arrive.
            Assert.Equal(stopped, Z);

            // at or above 5000 um it travels down and ends at the lower limit; the next travel starts again
            ZDrive.MoveAbsolute(640);
            Run(f, hardwareAction.Set, hardwareCommands.FocusTravel, new HP { Objective = 2, PositionZ = 6000, singleValue1 = 8 });
            // The downward travel ends at 0 by itself.
            WaitFor(() => Z == 0);
            Thread.Sleep(200);
            // A finished travel does not block a new one, which moves up again.
            Run(f, hardwareAction.Set, hardwareCommands.FocusTravel, new HP { Objective = 2, PositionZ = 1000, singleValue1 = 8 });
            WaitFor(() => Z > 0);
            // Stopped so its thread does not keep moving into the next test.
            f.StopNow();
        }

        [Fact]
        public void FocusSetIEscapesRefocusesFillsSavedSlotsAndReadsThePositionRegister()
        {
            NikonTiFocus f = NewFocus(2);
            // These SetI commands take null parameters; ZEscape drops the drive to 0 and marks it
            // escaped.
            Run(f, hardwareAction.SetI, hardwareCommands.FocusZEscape, null);
            Assert.True(ZDrive.ZEscaped);
            Assert.Equal(0, Z);
            // Refocus clears the escape and returns to 1500 um, where the drive was before.
            Run(f, hardwareAction.SetI, hardwareCommands.AutoFocusRefocus, null);
            Assert.False(ZDrive.ZEscaped);
            Assert.Equal(60000, Z);

            // slot 1 chosen: a move saves its par-focal target there
            Run(f, hardwareAction.SetI, hardwareCommands.FocusMoveSaved, new HP { intValue1 = 1, singleValue1 = -1 });
            // The move goes to 2020 um, 80800 steps, while slot 1 receives the 2000 um asked for.
            Run(f, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = 2, PositionZ = 2000, boolValue = true });
            Assert.Equal(80800, Z);
            Assert.Equal(2000f, Run(f, hardwareAction.Get, hardwareCommands.FocusMoveSaved, new HP { intValue1 = 1 }).PositionZ);
            Run(f, hardwareAction.SetI, hardwareCommands.FocusMoveSaved, new HP { intValue1 = 2, singleValue1 = 750 });
            Assert.Equal(750f, Run(f, hardwareAction.Get, hardwareCommands.FocusMoveSaved, new HP { intValue1 = 2 }).PositionZ);

            // the drive has no register to set: it stays, and the driver reads it into the chosen slot
            ZDrive.MoveAbsolute(40000);
            // The 500 given appears in neither result: Z stays, and slot 1 receives 40000 / 40 =
            // 1000 um less the 20 um parfocal, which is 980.
            Run(f, hardwareAction.SetI, hardwareCommands.FocusSetPosZ, new HP { singleValue1 = 500 });
            Assert.Equal(40000, Z);
            Assert.Equal(980f, Run(f, hardwareAction.Get, hardwareCommands.FocusMoveSaved, new HP { intValue1 = 1 }).PositionZ);
        }

        [Fact]
        public void FocusGetReportsPositionStatusLimitsAFParametersAndDepthOfFieldThenShutsDown()
        {
            NikonTiFocus f = NewFocus(2);
            HP p = Run(f, hardwareAction.Get, hardwareCommands.FocusPosZ, new HP { boolValue = true });
            Assert.Equal(1480f, p.PositionZ);       // 1500 less parfocal 20 um
            ZDrive.MoveAbsolute(80000);             // moved on the microscope: the cached position follows
            // Without boolValue nothing is taken off: 80000 / 40 = 2000 um.
            Assert.Equal(2000f, Run(f, hardwareAction.Get, hardwareCommands.FocusPosZ, new HP { intValue1 = 1 }).PositionZ);

            // The drive is at its target and at neither limit.
            stagefocusStatus st = (stagefocusStatus)Run(f, hardwareAction.Get, hardwareCommands.FocusStatus, null).O;
            Assert.True(st.targetZ);
            Assert.False(st.botlimitZ);
            Assert.False(st.toplimitZ);

            // Lens 2 gives its range, 100 to 9000 um; with no lens the range is 0 to 10000 um.
            p = Run(f, hardwareAction.Get, hardwareCommands.FocusParZ, new HP { Objective = 2 });
            Assert.Equal(new[] { 100f, 9000f }, new[] { p.PositionZ, p.singleValue1 });
            p = Run(f, hardwareAction.Get, hardwareCommands.FocusParZ, new HP { Objective = -1 });
            Assert.Equal(new[] { 0f, 10000f }, new[] { p.PositionZ, p.singleValue1 });
            Assert.Equal(1200f, Run(f, hardwareAction.Get, hardwareCommands.FocusParZUV, new HP { Objective = 2 }).PositionZ);
            Assert.Equal(1000f, Run(f, hardwareAction.Get, hardwareCommands.FocusParZUV, new HP { Objective = -1 }).PositionZ);

            // The autofocus parameters come back in O as ten floats.
            float[] af = (float[])Run(f, hardwareAction.Get, hardwareCommands.AutoFocusStart, null).O;
            Assert.Equal(new float[] { 1.1f, -32, -2, 5, 10, 8, 0.8f, 10, 3, 1 }, af);
            // Depth of field per lens comes back as seven floats; the entry at index 2 is the 1.5
            // um used for lens 2's depth-of-field moves.
            float[] dof = (float[])Run(f, hardwareAction.Get, hardwareCommands.FocusDepthOfField, null).O;
            Assert.Equal(new float[] { 0.5f, 1, 1.5f, 2, 2.5f, 3, 3.5f }, dof);
            // A slot never stored reads 0.
            Assert.Equal(0f, Run(f, hardwareAction.Get, hardwareCommands.FocusMoveSaved, new HP { intValue1 = 4 }).PositionZ);

            TISCOPELib.NikonTi ti = NikonTi.Ti;
            // This focus is the only driver, so its shutdown ends the connection.
            f.Shutdown();
            Assert.Equal(0, ti.Device.Connected);
        }

        [Fact]
        public void FocusTargetOutsideTheRangeIsClamped()
        {
            NikonTiFocus f = NewFocus(2);
            // There is no boolValue and so no parfocal: 50 um rises to lens 2's 100 um, 4000
            // steps, and 12500 falls to 9000 um, 360000 steps.
            Run(f, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = 2, PositionZ = 50 });
            Assert.Equal(4000, Z);      // lens 2 minimum 100 um
            Run(f, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = 2, PositionZ = 12500 });
            Assert.Equal(360000, Z);    // lens 2 maximum 9000 um
            Run(f, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = -1, PositionZ = 20000 });
            Assert.Equal(400000, Z);    // no lens: MaximumZ 10000 um
        }

        [Fact]
        public void FocusMoveIsRefusedInZEscapeAndWhenTheDriveIsNotMounted()
        {
            NikonTiFocus f = NewFocus(2);
            ZDrive.ZEscaped = true;
            // The drive's escape flag refuses the move, puts the reason in stringError and leaves
            // Z where it was.
            HP p = Run(f, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = 2, PositionZ = 3000 }, false);
            Assert.Contains("ZEscape", p.stringError);
            Assert.Equal(60000, Z);
            ZDrive.ZEscaped = false;
            // An unmounted drive is refused too.
            ZDrive.Mounted = false;
            Run(f, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = 2, PositionZ = 3000 }, false);
            Assert.Equal(60000, Z);
        }

        [Fact]
        public void FocusStartsWithNoObjectiveAndFailsTheMovesTheDriveRefuses()
        {
            // Initialize works with no lens. The first move on lens 2 then applies that lens's
            // profile and, without boolValue, lands on exactly 3000 um, 120000 steps.
            NikonTiFocus f = NewFocus(-1);
            Run(f, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = 2, PositionZ = 3000 });
            Assert.Equal(120000, Z);
            Assert.Equal(TISCOPELib.EnumSpeed.Table1_Speed_Z_Gross, ZDrive._Speed);  // lens 2's Z move profile

            // escaped on the microscope before the next driver starts: only the drive refuses its moves
            ZDrive.ZEscape();
            NikonTiFocus g = new NikonTiFocus();
            g.CurrentLens = 2;
            // Initialize still succeeds while the drive is escaped.
            Assert.True(g.Initialize());
            Run(g, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = 2, PositionZ = 2000 }, false);
            // Both the absolute move and the depth-of-field move fail while escaped.
            Run(g, hardwareAction.Set, hardwareCommands.FocusMoveDepthOfField, new HP { Objective = 2, singleValue1 = 40 }, false);
            Assert.Equal(0, Z);
            // Refocus through the driver clears the escape, after which the same move succeeds.
            Run(g, hardwareAction.SetI, hardwareCommands.AutoFocusRefocus, null);
            Run(g, hardwareAction.Set, hardwareCommands.FocusSetPosZ, new HP { Objective = 2, PositionZ = 2000 });
            Assert.Equal(80000, Z);
        }

        [Fact]
        public void LightPathMovesByPathAndByIndexAndReportsIt()
        {
            NikonTiLightPath lp = new NikonTiLightPath();
            Assert.True(lp.Initialize());
            TISCOPELib.LightPathDrive d = NikonTi.Ti.LightPathDrive;

            // Paths go in as a LightPathSelection in O and come back the same way from Get.
            Run(lp, hardwareAction.Set, hardwareCommands.LightPathPosition, new HP { O = LightPathSelection.TI });
            Assert.Equal(TISCOPELib.EnumLightPath.TI_eLP, d.Position);
            Assert.Equal(LightPathSelection.TI, Run(lp, hardwareAction.Get, hardwareCommands.LightPathPosition, null).O);
            // intValue1 selects the path by index, and negative values are accepted.
            Run(lp, hardwareAction.Set, hardwareCommands.SetLightPathIndex, new HP { intValue1 = -3 });
            Assert.Equal(TISCOPELib.EnumLightPath.IL_eLP, d.Position);
            // the driver follows the drive, so the same path again moves back to it
            Run(lp, hardwareAction.Set, hardwareCommands.LightPathPosition, new HP { O = LightPathSelection.TI });
            Assert.Equal(TISCOPELib.EnumLightPath.TI_eLP, d.Position);
            Run(lp, hardwareAction.Set, hardwareCommands.SetLightPathIndex, new HP { intValue1 = 3 });
            Assert.Equal(TISCOPELib.EnumLightPath.TR_eLP, d.Position);

            // The selection reported for TR_eLP is TL.
            Assert.Equal(LightPathSelection.TL, Run(lp, hardwareAction.Get, hardwareCommands.LightPathPosition, null).O);
            Run(lp, hardwareAction.Get, hardwareCommands.Status, null);
        }

        [Fact]
        public void LightPathDriveCallsReachTheDrive()
        {
            NikonTiLightPath lp = new NikonTiLightPath();
            Assert.True(lp.Initialize());
            TISCOPELib.LightPathDrive d = NikonTi.Ti.LightPathDrive;

            Assert.True(lp.TiLightPathIsMounted);
            // The position property writes to the drive and reads back from it.
            lp.TiLightPathPosition = TISCOPELib.EnumLightPath.TR_eLP;
            Assert.Equal(TISCOPELib.EnumLightPath.TR_eLP, lp.TiLightPathPosition);
            lp.ChangeLightPath(TISCOPELib.EnumLightPath.DT_eLP);
            Assert.Equal(TISCOPELib.EnumLightPath.DT_eLP, d.Position);
            // Forward from DT_eLP goes to TR_eLP, and two reverses from there reach IL_eLP.
            lp.MoveLightPathForward();
            Assert.Equal(TISCOPELib.EnumLightPath.TR_eLP, d.Position);
            lp.ReverseLightPath();
            lp.ReverseLightPath();
            Assert.Equal(TISCOPELib.EnumLightPath.IL_eLP, d.Position);
            // Port 2 takes the first path given and port 4 the second.
            lp.DefineLightPathPort(TISCOPELib.EnumLightPath.TI_eLP, TISCOPELib.EnumLightPath.DT_eLP);
            Assert.Equal(TISCOPELib.EnumLightPath.TI_eLP, lp.ReadLightPathPort(2));
            Assert.Equal(TISCOPELib.EnumLightPath.DT_eLP, lp.ReadLightPathPort(4));

            d.Mounted = false;
            Assert.False(lp.TiLightPathIsMounted);
            // With the drive unmounted, forward leaves the position at IL_eLP.
            lp.MoveLightPathForward();
            Assert.Equal(TISCOPELib.EnumLightPath.IL_eLP, d.Position);
        }

        [Fact]
        public void CondenserMovesByTypeByObjectiveByPositionAndStepsThenStops()
        {
            NikonTiCondenser c = new NikonTiCondenser();
            Assert.True(c.Initialize());
            TISCOPELib.CondenserCassette cc = NikonTi.Ti.CondenserCassette;

            // SET_CONDENSER_TYPE goes to the slot holding that type: 22 is third in the slot list
            // that GET_CONDENSER_POSITIONS reports, so position 3.
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.SET_CONDENSER_TYPE, new HP { intValue1 = 22 });
            Assert.Equal(3, cc.Position);
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.SET_CONDENSER_TYPE, new HP { intValue1 = 0, Objective = 4 });
            Assert.Equal(5, cc.Position);   // type 0 on lens 4: DIC
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.SET_CONDENSER_TYPE, new HP { intValue1 = 0, Objective = 1 }, false);
            Assert.Equal(5, cc.Position);   // type 0 on lens 1: the regular condenser is not offered

            // MOVE_CONDENSER_TURRET goes straight to the slot number given.
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.MOVE_CONDENSER_TURRET, new HP { intValue1 = 7 });
            Assert.Equal(7, cc.Position);
            // From slot 7, intValue1 1 gives slot 1 and -1 returns to 7, wrapping around the seven
            // slots.
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.SET_CONDENSERTURRET_POSITION, new HP { intValue1 = 1 });
            Assert.Equal(1, cc.Position);
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.SET_CONDENSERTURRET_POSITION, new HP { intValue1 = -1 });
            Assert.Equal(7, cc.Position);

            // STOP leaves the turret where it is.
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.STOP, null);
            Assert.Equal(7, Run(c, hardwareAction.GetParmsVal, hardwareCommands.GET_CONDENSER_POSITION, null).intValue1);
        }

        [Fact]
        public void CondenserReportsSlotTypesPositionAndCondensers()
        {
            NikonTiCondenser c = new NikonTiCondenser();
            Assert.True(c.Initialize());

            // O lists the type held in each of the seven slots, slot 1 first.
            HP p = Run(c, hardwareAction.GetParmsVal, hardwareCommands.GET_CONDENSER_POSITIONS, null);
            Assert.Equal(new[] { 10, 21, 22, 23, 1, 2, 30 }, (int[])p.O);
            Assert.Equal(1, p.intValue1);
            Assert.Equal(1, p.intValue2);

            p = Run(c, hardwareAction.GetParmsVal, hardwareCommands.GET_CONDENSER_POSITION, null);
            Assert.Equal(1, p.intValue1);
            // O carries the ComponentInfo for the current slot.
            Assert.Equal(101, ((ComponentInfo)p.O).Code);
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.MOVE_CONDENSER_TURRET, new HP { intValue1 = 6 });
            p = Run(c, hardwareAction.GetParmsVal, hardwareCommands.GET_CONDENSER_POSITION, null);
            Assert.Equal(6, p.intValue1);
            Assert.False(p.boolValue);
            Assert.Equal("DIC 2", ((ComponentInfo)p.O).Name);

            // The turret list has one entry per slot, and the database list is separate, eight
            // entries against seven.
            ArrayList turret = (ArrayList)Run(c, hardwareAction.GetParmsVal, hardwareCommands.GET_TURRET_CONDENSERS, null).O;
            Assert.Equal(7, turret.Count);
            Assert.Equal(104, ((ComponentInfo)turret[3]).Code);
            ArrayList db = (ArrayList)Run(c, hardwareAction.GetParmsVal, hardwareCommands.GET_DATABASE_CONDENSERS, null).O;
            Assert.Equal(8, db.Count);
            Assert.Equal("DIC 3", ((ComponentInfo)db[7]).Name);
            // Entries from the database are marked with ComponentSource.Database.
            Assert.Equal(ComponentSource.Database, ((ComponentInfo)db[7]).ListedFrom);
        }

        [Fact]
        public void CondenserTypeThatNoSlotHoldsIsRefused()
        {
            NikonTiCondenser c = new NikonTiCondenser();
            Assert.True(c.Initialize());
            // A type no slot holds is refused without moving, and the driver stays Idle.
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.SET_CONDENSER_TYPE, new HP { intValue1 = 99 }, false);
            Assert.Equal(1, NikonTi.Ti.CondenserCassette.Position);
            Assert.Equal(hardwareState.Idle, c.CurrentState);
        }

        [Fact]
        public void CondenserCommandThatIsRefusedFailsOrMovesNothingLeavesItIdle()
        {
            NikonTiCondenser c = new NikonTiCondenser();
            Assert.True(c.Initialize());
            TISCOPELib.CondenserCassette cc = NikonTi.Ti.CondenserCassette;

            // Slot 8 is past the seven slots and is refused.
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.MOVE_CONDENSER_TURRET, new HP { intValue1 = 8 }, false);
            // Null parameters and NothingSpecific both return true without moving.
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.MOVE_CONDENSER_TURRET, null);
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.NothingSpecific, null);
            cc.Mounted = false;
            // An unmounted cassette refuses the step.
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.SET_CONDENSERTURRET_POSITION, new HP { intValue1 = 1 }, false);
            cc.Mounted = true;
            // None of these calls moved the turret off slot 1.
            Assert.Equal(1, Run(c, hardwareAction.GetParmsVal, hardwareCommands.GET_CONDENSER_POSITION, null).intValue1);
        }

        [Fact]
        public void CondenserMoveThatNeverArrivesReportsErrorToTheStatusCallbackAndLeavesItIdle()
        {
            NikonTiCondenser c = new NikonTiCondenser();
            Assert.True(c.Initialize());
            TISCOPELib.CondenserCassette cc = NikonTi.Ti.CondenserCassette;
            hardwareState? end = null;
            // The status callback records the last state it is given.
            c.statuscallbackMethod = (t, s) => end = s;

            // A jammed cassette never reaches the slot, so Execute throws.
            cc.Jammed = true;
            HP p;
            Assert.Throws<Exception>(() => c.Execute(hardwareAction.SetParmsVal, hardwareCommands.MOVE_CONDENSER_TURRET, new HP { intValue1 = 3 }, out p));
            // Joining the static command thread waits for it to finish before checking what the
            // callback received.
            Instrument.commandThread.Join();
            Assert.Equal(hardwareState.Error, end);
            Assert.Equal(hardwareState.Idle, c.CurrentState);
            cc.Jammed = false;
            // Once freed, the same move succeeds, so the failure left nothing stuck.
            Run(c, hardwareAction.SetParmsVal, hardwareCommands.MOVE_CONDENSER_TURRET, new HP { intValue1 = 3 });
            Assert.Equal(3, cc.Position);
        }

        [Fact]
        public void FluoTurretMovesBySlotByFilterAndStepsThenStops()
        {
            NikonTiFluoTurret t = new NikonTiFluoTurret();
            Assert.True(t.Initialize());
            TISCOPELib.FilterBlockCassette fc = NikonTi.Ti.FilterBlockCassette1;

            Run(t, hardwareAction.Execute, hardwareCommands.SetPosition, new HP { intValue1 = 4 });
            Assert.Equal(4, fc.Position);
            // MoveToFluoFilter goes to the slot holding filter 12, second in the Description list,
            // so position 2.
            Run(t, hardwareAction.Execute, hardwareCommands.MoveToFluoFilter, new HP { intValue1 = 12 });
            Assert.Equal(2, fc.Position);
            // A filter no slot holds is refused.
            Run(t, hardwareAction.Execute, hardwareCommands.MoveToFluoFilter, new HP { intValue1 = 99 }, false);
            Assert.Equal(2, fc.Position);
            // From slot 2, two -1 steps give 1 and then 6, and +1 gives 1 again, wrapping around
            // the six slots.
            Run(t, hardwareAction.Execute, hardwareCommands.SetZDir, new HP { intValue1 = -1 });
            Run(t, hardwareAction.Execute, hardwareCommands.SetZDir, new HP { intValue1 = -1 });
            Assert.Equal(6, fc.Position);
            Run(t, hardwareAction.Execute, hardwareCommands.SetZDir, new HP { intValue1 = 1 });
            Assert.Equal(1, fc.Position);
            Run(t, hardwareAction.Execute, hardwareCommands.Stop, null);
            Assert.Equal(1, Run(t, hardwareAction.Get, hardwareCommands.Position, null).intValue1);
        }

        [Fact]
        public void FluoTurretReportsFiltersPositionAndFilterBlocks()
        {
            NikonTiFluoTurret t = new NikonTiFluoTurret();
            Assert.True(t.Initialize());

            // Description lists the filter held in each of the six slots, slot 1 first.
            Assert.Equal(new[] { 11, 12, 13, 14, 15, 16 }, (int[])Run(t, hardwareAction.Get, hardwareCommands.Description, null).O);
            HP p = Run(t, hardwareAction.Get, hardwareCommands.Position, null);
            Assert.Equal(1, p.intValue1);
            Assert.Equal("DAPI", ((ComponentInfo)p.O).Name);
            Run(t, hardwareAction.Execute, hardwareCommands.SetPosition, new HP { intValue1 = 5 });
            p = Run(t, hardwareAction.Get, hardwareCommands.Position, null);
            Assert.Equal(5, p.intValue1);
            Assert.False(p.boolValue);
            Assert.Equal(205, ((ComponentInfo)p.O).Code);

            ArrayList turret = (ArrayList)Run(t, hardwareAction.Get, hardwareCommands.GetTurretFilterBlocks, null).O;
            Assert.Equal(6, turret.Count);
            Assert.Equal("GFP", ((ComponentInfo)turret[2]).Name);
            // The database list has seven blocks against six slots, and its entries are marked as
            // from the database.
            ArrayList db = (ArrayList)Run(t, hardwareAction.Get, hardwareCommands.GetDatabaseFilterBlocks, null).O;
            Assert.Equal(7, db.Count);
            Assert.Equal(207, ((ComponentInfo)db[6]).Code);
            Assert.Equal(ComponentSource.Database, ((ComponentInfo)db[6]).ListedFrom);
        }

        [Fact]
        public void FluoTurretCommandThatIsRefusedOrMovesNothingLeavesItIdle()
        {
            NikonTiFluoTurret t = new NikonTiFluoTurret();
            Assert.True(t.Initialize());

            // Slot 7 is past the six slots and is refused. Null parameters, NothingSpecific and
            // Description under Execute all return true without moving.
            Run(t, hardwareAction.Execute, hardwareCommands.SetPosition, new HP { intValue1 = 7 }, false);
            Run(t, hardwareAction.Execute, hardwareCommands.SetPosition, null);
            Run(t, hardwareAction.Execute, hardwareCommands.NothingSpecific, null);
            Run(t, hardwareAction.Execute, hardwareCommands.Description, null);
            Assert.Equal(1, Run(t, hardwareAction.Get, hardwareCommands.Position, null).intValue1);
        }

        [Fact]
        public void FluoTurretMoveIsRetriedUntilItArrivesOrThrowsAfterThreeTries()
        {
            NikonTiFluoTurret t = new NikonTiFluoTurret();
            Assert.True(t.Initialize());
            TISCOPELib.FilterBlockCassette fc = NikonTi.Ti.FilterBlockCassette1;
            int moves = 0;
            // Counts each change of the cassette's value, one per move sent.
            fc.Value.OnValueChanged += () => moves++;
            // freed during the first wait: the second move arrives
            fc.Jammed = true;
            // Another thread frees the cassette after one second; the driver's second move then
            // arrives, so two moves are counted.
            new Thread(() => { Thread.Sleep(1000); fc.Jammed = false; }).Start();
            Run(t, hardwareAction.Execute, hardwareCommands.SetPosition, new HP { intValue1 = 4 });
            Assert.Equal(2, moves);
            Assert.Equal(4, fc.Position);

            moves = 0;
            fc.Jammed = true;
            HP p;
            // Left jammed, the driver sends three moves and then throws.
            Assert.Throws<Exception>(() => t.Execute(hardwareAction.Execute, hardwareCommands.SetPosition, new HP { intValue1 = 3 }, out p));
            Assert.Equal(3, moves);
            Assert.Equal(0, fc.Value.RawValue);     // still on its way
            // the last query threads run out their time before the next test
            Instrument.commandThread.Join();
            Thread.Sleep(200);
        }
    }
}
