/*
 * Drives the XY stage against a simulated stepper card, sending each job through Execute and
 * checking two things: the command strings the card received, and the position the card reports
 * afterwards. xUnit builds a new class instance for every test, so the constructor starts the
 * bench and the calls list starts empty each time. NewStage makes an initialized stage, and
 * Bench.Received captures every command sent while an action runs. Device reads the card's step
 * counters and converts them to microns at 0.625 a step, so 20000 microns is sent as 32000 steps.
 * Tests that change bench controls or config files put them back in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CommonTypesParms;
using HardwareBase;
using JH.CommBase;
using Xunit;
using C = CommonTypesParms.hardwareCommands;

namespace Hardware.Tests
{
    /// <summary>
    /// The XY stage on the stepper card stand-in (0.625 microns a step), each job through Execute.
    /// </summary>
    public class StageTests
    {
        /// <summary>
        /// Short aliases for the three actions, so each Execute call reads as one line.
        /// </summary>
        private const hardwareAction Set = hardwareAction.Set, SetDirect = hardwareAction.SetDirect, Get = hardwareAction.Get;
        /// <summary>
        /// Each stage callback is recorded here as "action value1 value2". Tests compare the whole
        /// list, so order and count both matter.
        /// </summary>
        private readonly List<string> calls = new List<string>();

        public StageTests()
        {
            // Runs before every test, because xUnit constructs the class anew for each one.
            Bench.Start();
        }

        private Stage NewStage(int lens)
        {
            Stage s = new Stage();
            // The lens is set before Initialize because initialization sends the lens's motion
            // profile; lens 2 yields the 10X values checked in the first test.
            s.CurrentLens = lens;
            Assert.True(s.Initialize());
            // The callback is attached only after Initialize, so calls holds only callbacks raised
            // by later jobs.
            s.actioncallbackMethod = (a, v1, v2) => calls.Add(a + " " + v1 + " " + v2);
            return s;
        }

        private static HardwareParameters At(float x, float y, int lens)
        {
            return new HardwareParameters { PositionX = x, PositionY = y, Objective = lens };
        }

        private static HardwareParameters Run(Stage s, hardwareAction a, hardwareCommands c, HardwareParameters p, bool ok = true)
        {
            HardwareParameters r;
            // ok defaults to true. Passing false checks that Execute reports failure, while the
            // returned parameters can still be inspected.
            Assert.Equal(ok, s.Execute(a, c, p, out r));
            return r;
        }

        private static string Ask(Stage s, string command)
        {
            string r = "";
            // Queries the card directly with a character query, bypassing Execute, so the stage's
            // own caches and state are not involved.
            s.firmwareComm.SendCommand(command, comPort.enmCOMMode.CharQuery, true, ref r);
            return r;
        }

        /// <summary>The position that the stand-in reports, in microns, once the stage stopped.</summary>
        private static float[] Device(Stage s)
        {
            // The pause lets any motion finish before the counters are read.
            Thread.Sleep(300);
            // Replies echo the command, as in "*APVMY400", so Substring(5) drops the
            // five-character "*ACPX" or "*ACPY" prefix. For example, 32000 steps times 0.625 gives
            // 20000 microns.
            return new[] { int.Parse(Ask(s, "#ACPX").Substring(5)) * 0.625f, int.Parse(Ask(s, "#ACPY").Substring(5)) * 0.625f };
        }

        private static float[] Xy(HardwareParameters p)
        {
            return new[] { p.PositionX, p.PositionY };
        }

        /// <summary>
        /// With the default arguments the point has the laser off and no IR shot.
        /// </summary>
        private static MicronPoint P(float x, float y, bool on = false, int power = 0, int duration = 0)
        {
            return new MicronPoint { X = x, Y = y, LaserOn = on, IRPower = power, IRDuration = duration };
        }

        [Fact]
        public void InitializeSendsStepperInitOnceThenInitAndLensProfile()
        {
            // Clearing the shared flag makes the card-level "#ARSA" init go out again, even if
            // another test already ran it.
            StepperCard.StepperInitialized = false;
            Stage s = null;
            string[] got = Bench.Received(() => s = NewStage(2));
            // The expected sequence is the card init, then enabling X and Y, then each of the 12
            // profile parameters for X followed by Y.
            var expected = new List<string> { "#ARSA", "#AENX1", "#AENY1" };
            string[] names = { "PC", "RC", "AC", "HC", "RS", "VM", "VN", "AM", "RD", "PD", "ZO", "EL" };
            int[] speed10X = { 200, 150, 150, 50, 4, 400, 1, 2047, 6, 2, 0, 1 };
            for (int i = 0; i < 12; i++)
                expected.AddRange(new[] { "#AP" + names[i] + "X" + speed10X[i], "#AP" + names[i] + "Y" + speed10X[i] });
            Assert.Equal(expected, got);
            Assert.Equal(hardwareState.Idle, s.CurrentState);
            // Reading the card back confirms it now holds the 10X velocity of 400 for Y.
            Assert.Equal("*APVMY400", Ask(s, "#APVMY"));

            // A second stage finds the flag already set, so only the "#ARSA" card init is left
            // out.
            got = Bench.Received(() => NewStage(2));
            Assert.Equal(expected.Skip(1), got);
        }

        [Fact]
        public void MoveIsVerifiedLensRelativeAndClamped()
        {
            Stage s = NewStage(1);
            // On lens 1, 20000 microns becomes 32000 steps and 10000 becomes 16000.
            string[] got = Bench.Received(() => Run(s, Set, C.Move, At(20000, 10000, 1)));
            // After the X and Y targets and the go command, the stage polls "#ASTX" until motion
            // ends.
            Assert.Equal(new[] { "#AMAX32000", "#AMAY16000", "#APGG", "#ASTX" }, got.Take(4));
            // A verified move ends by reading both positions back.
            Assert.Equal(new[] { "#ASTX", "#ACPX", "#ACPY" }, got.Skip(got.Length - 3));
            Assert.Equal(new[] { 20000f, 10000f }, Device(s));
            Assert.Equal(hardwareState.Idle, s.CurrentState);

            HardwareParameters p = At(20000, 10000, 1);
            // boolValue makes the target lens-relative.
            p.boolValue = true;
            Run(s, Set, C.Move, p);
            Assert.Equal(new[] { 20010f, 10020f }, Device(s));   // 4X parcentric offset added

            // An out-of-range target still moves, clamped to the stage limits, but Execute returns
            // false.
            Run(s, Set, C.Move, At(200000, -100, 1), false);
            Assert.Equal(new[] { 160000f, 0f }, Device(s));      // stage limits

            // Region 1 is given by its X and Y maxima (50000, 40000) and its width and height
            // (20000 each), so it spans X 30000 to 50000 and Y 20000 to 40000.
            Run(s, SetDirect, C.StageSetSlideRegionInfo,
                new HardwareParameters { intValue1 = 1, PositionX = 50000, singleValue1 = 20000, PositionY = 40000, singleValue2 = 20000, Objective = 1 });
            Run(s, Set, C.Move, At(60000, 10000, 1), false);
            // With the 600 margin the allowed box is 30600..49400 by 20600..39400, so 60000 clamps
            // to 49400 and 10000 clamps to 20600.
            Assert.Equal(new[] { 49400f, 20600f }, Device(s));   // slide region less the 4X margin of 600
        }

        [Fact]
        public void RelativeMoveQueriesFirstAndJogUsesTheCache()
        {
            Stage s = NewStage(0);
            Run(s, Set, C.Move, At(20000, 20000, 0));
            // A relative move reads the current position first.
            string[] got = Bench.Received(() => Run(s, Set, C.StageMoveRel, At(500, -250, 0)));
            // The new targets are 20000+500 = 20500 microns, or 32800 steps, and 20000-250 = 19750
            // microns, or 31600 steps.
            Assert.Equal(new[] { "#ACPX", "#ACPY", "#AMAX32800", "#AMAY31600", "#APGG" }, got.Take(5));
            Assert.Equal(new[] { 20500f, 19750f }, Device(s));

            // StageMoveToPosEx is a jog. It adds to the cached position without querying the card,
            // and loads velocity 200 first.
            got = Bench.Received(() => Run(s, Set, C.StageMoveToPosEx, At(100, 50, 0)));
            // From the cached 20500, 19750 the jog goes to 20600 and 19800 microns, which are
            // 32960 and 31680 steps.
            Assert.Equal(new[] { "#APVMX200", "#APVMY200", "#AMAX32960", "#AMAY31680", "#APGG" }, got);
            // The jog still leaves the stage Idle.
            Assert.Equal(hardwareState.Idle, s.CurrentState);
            HardwareParameters p = null;
            // Without boolValue, GetPosition answers from the cache and sends nothing.
            got = Bench.Received(() => p = Run(s, Get, C.GetPosition, new HardwareParameters()));
            Assert.Empty(got);
            Assert.Equal(new[] { 20600f, 19800f }, Xy(p));
            Assert.Equal(new[] { 20600f, 19800f }, Device(s));
        }

        [Fact]
        public void LoadPositionMovesThereAndReturnsTheRegionAroundIt()
        {
            Stage s = NewStage(0);
            Run(s, Set, C.Move, At(10000, 10000, 0));
            // The load position here is 80000, 60000 microns, regardless of the coordinates passed
            // in.
            HardwareParameters p = Run(s, Set, C.StageMoveToLoadPosition, At(0, 0, 0));
            Assert.Equal(new[] { 80000f, 60000f }, Device(s));
            // 80000 +- 5000 and 60000 +- 5000, less the 2X margin of 500, in steps
            Assert.Equal(new[] { 135200f, 103200f, 120800f, 88800f }, new[] { p.intValue1, p.intValue2, p.singleValue1, p.singleValue2 });
        }

        [Fact]
        public void HomeWaitsForTheReferenceThenResendsParameters()
        {
            Stage s = NewStage(0);
            Run(s, Set, C.Move, At(20000, 20000, 0));
            Run(s, Set, C.StageMoveToPosEx, At(10, 10, 0));   // jog profile loaded
            Ask(s, "#APAMX100");   // as a homing step might
            // Homing starts both axes and polls the status.
            string[] got = Bench.Received(() => Run(s, Set, C.Home, At(0, 0, 0)));
            Assert.Equal(new[] { "#AHMX", "#AHMY", "#APGG", "#ASTX", "#ASTX" }, got.Take(5));
            // The last 26 commands are the two position reads plus 24 profile commands, meaning
            // all 12 parameters for both axes.
            Assert.Equal(new[] { "#ACPX", "#ACPY", "#APPCX200" }, got.Skip(got.Length - 26).Take(3));   // the whole profile
            // Resending the profile replaces the jog velocity of 200 with the lens-0 velocity of
            // 500, and puts back the 2047 overwritten by the direct "#APAMX100".
            Assert.Equal(new[] { "*APVMX500", "*APVMY500", "*APAMX2047" }, new[] { Ask(s, "#APVMX"), Ask(s, "#APVMY"), Ask(s, "#APAMX") });
            Assert.Equal(new[] { 0f, 0f }, Device(s));
            Assert.Equal("*ASTX5,0", Ask(s, "#ASTX"));   // target reached, reference found
        }

        [Fact]
        public void StopsEndMovesAndCuts()
        {
            Stage s = NewStage(0);
            Run(s, Set, C.Move, At(10000, 10000, 0));
            HardwareParameters p = At(150000, 110000, 0);
            // With typeMove set to Move, Execute returns while the stage is still travelling, so
            // StopNow can interrupt it.
            p.typeMove = stageMoveType.Move;   // does not wait
            Run(s, Set, C.Move, p);
            string[] got = Bench.Received(() => Assert.True(s.StopNow()));
            // Only the stop commands are checked, since polling traffic may be interleaved with
            // them.
            Assert.Equal(new[] { "#ASPX", "#ASPY" }, got.Where(c => c.StartsWith("#ASP")));
            float x = Device(s)[0];
            // An X strictly between the start and the target shows the stop took effect mid-move.
            Assert.InRange(x, 10001f, 149999f);
            // Waits for the background command to finish, so the next job does not overlap it.
            while (Instrument.commandThread.IsAlive)
                Thread.Sleep(10);

            // After a hard stop a cut ends after its first point until the flags are reset.
            ArrayList cut = new ArrayList { P(20000, 20000), P(20050, 20000, true), P(20050, 20050, true) };
            // intValue1 reports how many points were done before the cut ended; here it is 1.
            p = Run(s, Set, C.UVLaserlCut, new HardwareParameters { O = cut, intValue1 = 1000 }, false);
            Assert.Equal(1, p.intValue1);
            // Without this reset, every later cut would still end after its first point.
            s.ResetSpecialFlags();

            // A soft stop from the host during a cut ends it after the current point.
            s.actioncallbackMethod = (a, v1, v2) =>
            {
                HardwareParameters r;
                // StopDevice is sent from inside the callback, at the moment the laser turns on
                // for the first cut segment.
                if (a == callbackAction.UVLaserOnOff && v1 == 1f)
                    s.Execute(SetDirect, C.StopDevice, null, out r);
            };
            p = Run(s, Set, C.UVLaserlCut, new HardwareParameters { O = cut, intValue1 = 1000 }, false);
            // The cut ends after the second point, so the stage stays at 20050, 20000 and the
            // third point is never reached.
            Assert.Equal(2, p.intValue1);
            Assert.Equal(new[] { 20050f, 20000f }, Device(s));

            // A plain Stop command sends one stop per axis.
            got = Bench.Received(() => Run(s, Set, C.Stop, At(0, 0, 0)));
            Assert.Equal(new[] { "#ASPX", "#ASPY" }, got);
            Assert.Equal(hardwareState.Idle, s.CurrentState);
        }

        [Fact]
        public void UVCutSendsSegmentSpeedsAndLaserCallbacks()
        {
            Stage s = NewStage(0);
            // The power set directly here is replaced by 70 in the callback once the laser
            // switches on.
            Run(s, SetDirect, C.StageUVLaserPower, new HardwareParameters { Power = 40 });
            s.actioncallbackMethod = (a, v1, v2) =>
            {
                calls.Add(a + " " + v1);
                HardwareParameters r;
                if (a == callbackAction.UVLaserOnOff && v1 == 1f)
                    s.Execute(SetDirect, C.StageUVLaserPower, new HardwareParameters { Power = 70 }, out r);
            };
            // A closed 60 micron square; the 50 micron overcut repeats its first side.
            ArrayList square = new ArrayList { P(30000, 30000), P(30060, 30000, true), P(30060, 30060, true), P(30000, 30060, true), P(30000, 30000, true) };
            HardwareParameters p = null;
            string[] got = Bench.Received(() => p = Run(s, Set, C.UVLaserlCut, new HardwareParameters { O = square, intValue1 = 1000 }));
            // The five points plus the overcut point make six, and the returned list holds the
            // same six.
            Assert.Equal(6, p.intValue1);
            Assert.Equal(6, ((ArrayList)p.O).Count);
            // Drops everything up to the last position read, which ends the move to the first
            // point, leaving only the cutting traffic.
            got = got.Skip(Array.LastIndexOf(got, "#ACPY") + 1).ToArray();   // after the move to the first point
            // At 35.16 microns a second per velocity unit, 1000 is about 28.4 units; 29 is sent on
            // the moving axis and 0 on the other. 30000 microns is 48000 steps and 30060 is 48096.
            Assert.Equal(new[] { "#APVMX300", "#APVMY300",
                "#APVMX29", "#APVMY0", "#AMAX48096", "#AMAY48000", "#APGG",
                "#APVMX0", "#APVMY29", "#AMAX48096", "#AMAY48096", "#APGG",
                "#APVMX29", "#APVMY0", "#AMAX48000", "#AMAY48096", "#APGG",
                "#APVMX0", "#APVMY29", "#AMAX48000", "#AMAY48000", "#APGG",
                "#APVMX29", "#APVMY0", "#AMAX48096", "#AMAY48000", "#APGG" }, got);
            // The laser switches on once and off once for the whole path, not for each segment.
            Assert.Equal(new[] { "UVLaserOnOff 1", "UVLaserPower 70", "UVLaserOnOff 0" }, calls);
            // The cut ends where the overcut stops, at the end of the first side.
            Assert.Equal(new[] { 30060f, 30000f }, Device(s));

            // A point outside the safe region refuses the whole cut before any motion.
            square.Add(P(500, 30000, true));
            got = Bench.Received(() => p = Run(s, Set, C.UVLaserlCut, new HardwareParameters { O = square, intValue1 = 1000 }, false));
            // No command at all is sent, and the returned count is 0.
            Assert.Empty(got);
            Assert.Equal(0, p.intValue1);
            Assert.Equal(hardwareState.Idle, s.CurrentState);
        }

        [Fact]
        public void IRCaptureShootsEachPointLessTheIROffset()
        {
            Stage s = NewStage(0);   // IR offset 100, 50 (stage.xml)
            MicronPoint done = P(30400, 30300);
            done.Status = drawingItemStatus.Complete;
            // The second point is already Complete, and the others carry IR power and duration
            // values that the shots must pass on.
            ArrayList shots = new ArrayList { P(30000, 30000, false, 10, 5), done, P(30800, 30600, false, 20, 6), P(40000, 40000, false, 30, 7) };
            HardwareParameters p = null;
            string[] got = Bench.Received(() => p = Run(s, Set, C.StageCaptureIRshots, new HardwareParameters { O = shots }));
            // intValue1 equals the four points in the list, including the one already Complete.
            Assert.Equal(4, p.intValue1);
            // Each target is the point less the IR offset: 30000-100 = 29900 microns, or 47840
            // steps, and 40000-100 = 39900, or 63840. The first target is sent twice, and the
            // Complete point gets no move.
            Assert.Equal(new[] { "#AMAX47840", "#AMAX47840", "#AMAX49120", "#AMAX63840" }, got.Where(c => c.StartsWith("#AMAX")));
            Assert.Equal(new[] { "#AMAY47920", "#AMAY47920", "#AMAY48880", "#AMAY63920" }, got.Where(c => c.StartsWith("#AMAY")));
            // Only the three points not yet Complete fire a shot, each with its own power and
            // duration.
            Assert.Equal(new[] { "IRLaserShot 10 5", "IRLaserShot 20 6", "IRLaserShot 30 7" }, calls);
            Assert.Equal(drawingItemStatus.Complete, done.Status);
            // A shot point is marked Success, while the Complete point keeps its status.
            Assert.Equal(drawingItemStatus.Success, ((MicronPoint)shots[3]).Status);
            Assert.Equal(new[] { 39900f, 39950f }, Device(s));
        }

        [Fact]
        public void LensChangeAndMagnifierMoveByTheParcentricDifference()
        {
            Stage s = NewStage(1);
            Run(s, Set, C.Move, At(20000, 20000, 1));
            HardwareParameters p = At(20000, 20000, 1);
            // The move is the difference between the two offsets, (30-10, 60-20) = (20, 40).
            p.intValue1 = 3;   // 4X (10, 20) to 20X (30, 60)
            p = Run(s, Set, C.StageParcent, p);
            Assert.Equal(new[] { 20020f, 20040f }, Device(s));
            // 256000 steps times 0.625 is 160000 microns, the same X limit that clamps moves.
            Assert.Equal(256000, p.intValue1);   // safe region in steps
            Assert.Equal(new[] { 30f, 60f }, Xy(Run(s, Get, C.StageParcent, null)));

            // Turning the magnifier on for 20X moves by (35-30, 65-60) = (5, 5).
            p = new HardwareParameters { Objective = 3, boolValue = true };
            Run(s, Set, C.StageMagnifier, p);
            Assert.Equal(new[] { 20025f, 20045f }, Device(s));   // 20X with magnifier (35, 65)
            Assert.Equal(new[] { 35f, 65f }, Xy(Run(s, Get, C.StageParcent, null)));

            string[] got = Bench.Received(() => Run(s, Set, C.StageMagnifier, new HardwareParameters { Objective = 3, boolValue = true }));
            // Asking for the magnifier state the stage already has sends nothing.
            Assert.Empty(got);   // no change: no move, and the stage stays idle
            Assert.Equal(hardwareState.Idle, s.CurrentState);
            // Turning the magnifier off returns to the plain 20X offset.
            Run(s, Set, C.StageMagnifier, new HardwareParameters { Objective = 3 });
            Assert.Equal(new[] { 20020f, 20040f }, Device(s));
        }

        [Fact]
        public void SettingsTakeEffect()
        {
            Stage s = NewStage(1);   // 4X: parcentric (10, 20)
            HardwareParameters p = null;
            // Mode 0 stores the given IR offset as is.
            Run(s, SetDirect, C.StageIROffSet, new HardwareParameters { intValue1 = 0, PositionX = 300, PositionY = 200 });
            Assert.Equal(new[] { 300f, 200f }, Xy(Run(s, Get, C.StageIROffSet, null)));
            Run(s, Set, C.Move, At(20000, 20000, 1));
            // Mode 1 reads the card to record where the shot was taken.
            string[] got = Bench.Received(() => Run(s, SetDirect, C.StageIROffSet, new HardwareParameters { intValue1 = 1 }));
            Assert.Equal(new[] { "#ACPX", "#ACPY" }, got);   // shot position saved
            // The stage moves by (100, 50) after the shot.
            Run(s, Set, C.Move, At(20100, 20050, 1));
            Run(s, SetDirect, C.StageIROffSet, new HardwareParameters { intValue1 = 2, PositionX = 10, PositionY = 10 });
            // Mode 2 adds that motion to the given (10, 10), giving (110, 60).
            Assert.Equal(new[] { 110f, 60f }, Xy(Run(s, Get, C.StageIROffSet, null)));   // plus the motion since the shot
            Run(s, SetDirect, C.StageIROffSet, new HardwareParameters { intValue1 = 2, PositionX = 10, PositionY = 10 });
            // Repeated with no new shot recorded, mode 2 yields just the given offset.
            Assert.Equal(new[] { 10f, 10f }, Xy(Run(s, Get, C.StageIROffSet, null)));

            Run(s, SetDirect, C.StageUVOffSet, new HardwareParameters { PositionX = 100, PositionY = 100 });
            // 100 less the 4X parcentric offset of (10, 20) gives (90, 80).
            Assert.Equal(new[] { 90f, 80f }, Xy(Run(s, Get, C.StageUVOffSet, null)));   // kept relative to the parcentric offset

            // SetDirect on GetPosition with boolValue overwrites the cached position without
            // moving.
            Run(s, SetDirect, C.GetPosition, new HardwareParameters { PositionX = 10000, PositionY = 10000, boolValue = true });
            got = Bench.Received(() => p = Run(s, Get, C.StageMoveToPosEx, new HardwareParameters { intValue1 = 1 }));
            Assert.Empty(got);
            // The cached 10000, 10000 plus the 4X offset of (10, 20) is returned, with no card
            // traffic.
            Assert.Equal(new[] { 10010f, 10020f }, Xy(p));

            Run(s, SetDirect, C.StageUVLaserMoveSpeed, new HardwareParameters { intValue1 = 2500 });
            // A speed of 0 is ignored, and 2500 stays in force.
            Run(s, SetDirect, C.StageUVLaserMoveSpeed, new HardwareParameters { intValue1 = 0 });
            Assert.Equal(2500f, Run(s, Get, C.StageUVLaserMoveSpeed, null).PositionX);

            // The table is indexed by lens in the first dimension, so row 1 columns 0 and 1 become
            // lens 1's parcentric offset.
            float[,] par = new float[7, 8];
            par[1, 0] = 7;
            par[1, 1] = 9;
            Run(s, SetDirect, C.StageMoveRel, new HardwareParameters { O = par });
            Assert.Equal(new[] { 7f, 9f }, Xy(Run(s, Get, C.StageParcent, null)));

            // For the check below, 12000-10003 = 1997 and 10011-10000 = 11, both within 3000.
            Run(s, SetDirect, C.StageCapPosition, new HardwareParameters { PositionX = 12000, PositionY = 10000 });
            Assert.True(Run(s, Get, C.StageCapPosition, null).boolValue);   // 10003, 10011 is within 3000

            // Objective 2 gives X 30000+700 to 50000-700 and Y 20000+700 to 40000-700, returned in
            // steps, for example 49300 / 0.625 = 78880.
            p = Run(s, SetDirect, C.StageSetSlideRegionInfo,
                new HardwareParameters { intValue1 = 1, PositionX = 50000, singleValue1 = 20000, PositionY = 40000, singleValue2 = 20000, Objective = 2 });
            Assert.Equal(new[] { 78880f, 62880f, 49120f, 33120f }, new[] { p.intValue1, p.intValue2, p.singleValue1, p.singleValue2 });   // less the 10X margin of 700
        }

        [Fact]
        public void ReadsReturnPositionStatusAndSettings()
        {
            Stage s = NewStage(2);   // 10X: parcentric (20, 40)
            Run(s, Set, C.Move, At(20000, 0, 2));
            HardwareParameters p = null;
            // With boolValue the position is read from the card, and the 10X offset (20, 40) is
            // subtracted from it.
            string[] got = Bench.Received(() => p = Run(s, Get, C.GetPosition, new HardwareParameters { boolValue = true }));
            Assert.Equal(new[] { "#ACPX", "#ACPY" }, got);
            Assert.Equal(new[] { 19980f, -40f }, Xy(p));
            // StageMoveToPosEx with Get and no intValue1 also reads the card, but returns the raw
            // position.
            got = Bench.Received(() => p = Run(s, Get, C.StageMoveToPosEx, new HardwareParameters()));
            Assert.Equal(new[] { "#ACPX", "#ACPY" }, got);
            Assert.Equal(new[] { 20000f, 0f }, Xy(p));

            p = Run(s, Get, C.GetStatus, null);
            Assert.Equal(new[] { 1, 1, 0, 0x12 }, new[] { p.StatusX, p.StatusY, p.intValue1, p.intValue2 });   // Y on its low switch

            // Velocity 1 corresponds to 35.16 microns a second.
            p = Run(s, Get, C.StageUVLaserMoveSpeedMin, new HardwareParameters());
            Assert.Equal(1000f, p.PositionX);
            Assert.Equal(35.16f, p.PositionY, 2);   // velocity 1 in microns a second
            Assert.Equal(1000f, Run(s, Get, C.StageUVLaserMoveSpeed, null).PositionY);
            Assert.Equal(new[] { 1f, 2f }, Xy(Run(s, Get, C.StageUVOffSet, null)));
            Assert.Equal(new[] { 120f, 90f }, Xy(Run(s, Get, C.StageIROffSet, null)));
            Assert.Equal(new[] { 20f, 40f }, Xy(Run(s, Get, C.StageParcent, null)));
            Assert.Equal(0.625f, Run(s, Get, C.GetStageResolution, null).PositionX);
            Assert.Equal(new[] { 1200f, 800f }, Xy(Run(s, Get, C.FilterOffset, null)));
            Assert.Equal(40f, Run(s, Get, C.StagePixelKeyMove, null).PositionX);

            HardwareParameters r;
            // With no cap position stored, Get returns false and boolValue is false.
            Assert.False(s.Execute(Get, C.StageCapPosition, null, out r));   // no cap position set
            Assert.False(r.boolValue);
            // Home has no Get form, and asking for one throws.
            Exception e = Assert.Throws<Exception>(() => s.Execute(Get, C.Home, null, out r));
            Assert.Equal("Invalid command in Stage-Get.", e.Message);
        }

        [Fact]
        public void ShutdownSendsItsCommandsAndSavesOffsets()
        {
            // Both files are captured first so the finally block can restore them after Shutdown
            // writes to them.
            string stageXml = File.ReadAllText("stage.xml"), lensXml = File.ReadAllText("lensturret.xml");
            try
            {
                Stage s = NewStage(1);
                Run(s, SetDirect, C.StageIROffSet, new HardwareParameters { PositionX = 300, PositionY = 200 });
                Run(s, SetDirect, C.StageUVOffSet, new HardwareParameters { PositionX = 100, PositionY = 100 });
                // Shutdown stops both axes, zeroes their hold current and disables them.
                string[] got = Bench.Received(() => Assert.True(s.Shutdown()));
                Assert.Equal(new[] { "#ASPX", "#ASPY", "#APHCX0", "#APHCY0", "#AENX0", "#AENY0" }, got);
                Assert.Equal("*AENY0", Ask(s, "#AENY"));
                // The 300 just set is saved as 290, which is 300 less the 4X X offset of 10.
                Assert.Contains("<IROffsetX>290</IROffsetX>", File.ReadAllText("stage.xml"));

                s = NewStage(1);
                // A new stage reading the saved file returns the same IR offset that was set
                // before.
                Assert.Equal(new[] { 300f, 200f }, Xy(Run(s, Get, C.StageIROffSet, null)));
                Assert.Equal(new[] { 90f, 80f }, Xy(Run(s, Get, C.StageUVOffSet, null)));
                // Another device that reads the lens file still initializes.
                Assert.True(new Turret40X().Initialize());   // the rest of the lens file still reads
            }
            finally
            {
                File.WriteAllText("stage.xml", stageXml);
                File.WriteAllText("lensturret.xml", lensXml);
            }
        }

        [Fact]
        public void TimeoutGivesErrorStateThatRefusesSet()
        {
            // For the duration of this test, the config entry that follows "#AMAY" is replaced.
            string stageMove = "<string>#AMAY</string>\n        <string>#APGG?1</string>";
            Bench.WithConfig("hardwareoperations.xml", stageMove, stageMove.Replace("?1", "?16"), () =>
            {
                Stage s = NewStage(0);
                // A 400 ms move limit makes the wait run out.
                s.moveTime = 400;
                HardwareParameters r;
                string[] got = Bench.Received(() =>
                {
                    Exception e = Assert.Throws<Exception>(() => s.Execute(Set, C.Move, At(25000, 25000, 0), out r));
                    Assert.Equal("Stage move timed out.", e.Message);
                });
                // Status was polled a few times before the limit ran out, and no position read
                // followed.
                Assert.InRange(got.Count(c => c == "#ASTX"), 2, 8);   // polled until the 400 ms ran out
                Assert.DoesNotContain("#ACPX", got);
                Assert.Equal(hardwareState.Error, s.CurrentState);

                // The Error state refuses every later Set.
                Exception refused = Assert.Throws<Exception>(() => s.Execute(Set, C.Move, At(0, 0, 0), out r));
                Assert.Equal("Stage is in use; Execute command refused.", refused.Message);
            });
        }

        [Fact]
        public void FailedStepperInitFailsInitializeAndIsRetried()
        {
            StepperCard.StepperInitialized = false;
            // Muting "#ARSA" leaves the card init unanswered.
            Bench.Control("stepper.mute", "#ARSA");
            try
            {
                Assert.Throws<Exception>(() => new Stage().Initialize());
            }
            finally
            {
                Bench.Control("stepper.mute", "");
            }
            // The flag stayed unset, so the next stage sends the card init first.
            Assert.Equal("#ARSA", Bench.Received(() => NewStage(0))[0]);
        }

        [Fact]
        public void BlockingMoveNotifiesItsCallerOnce()
        {
            Stage s = NewStage(0);
            List<hardwareState> states = new List<hardwareState>();
            s.commandEndMethod = st => states.Add(st);
            Run(s, Set, C.Move, At(15000, 15000, 0));
            // The end callback fires exactly once for a blocking move, with Idle.
            Assert.Equal(hardwareState.Idle, Assert.Single(states));
        }

        [Fact]
        public void AfterAFailedHomeALimitSwitchHitStillEndsTheWait()
        {
            Stage s = NewStage(0);
            // With status replies muted, the homing wait fails and Home returns false.
            Bench.Control("stepper.mute", "#ASTX");   // the homing wait fails
            try
            {
                Run(s, Set, C.Home, At(0, 0, 0), false);
            }
            finally
            {
                Bench.Control("stepper.mute", "");
            }
            // The stop and the 2000 ms limit set up a move that would time out if the switch were
            // missed.
            s.StopNow();
            s.moveTime = 2000;
            // 16000 steps puts the right limit at 10000 microns.
            Bench.Control("stepper.X.max", "16000");
            try
            {
                // A timeout would throw; returning false shows the limit switch ended the wait.
                Run(s, Set, C.Move, At(20000, 5000, 0), false);   // not a timeout
            }
            finally
            {
                Bench.Control("stepper.X.max", "2000000");
                // Restores a plain move, which must itself succeed.
                Run(s, Set, C.Move, At(5000, 5000, 0));
            }
        }

        [Fact]
        public void LimitSwitchHitEndsTheWait()
        {
            Stage s = NewStage(0);
            Run(s, Set, C.Move, At(5000, 5000, 0));
            Bench.Control("stepper.X.max", "16000");   // 10000 microns
            try
            {
                Stopwatch w = Stopwatch.StartNew();
                string[] got = Bench.Received(() => Run(s, Set, C.Move, At(20000, 5000, 0), false));
                Assert.InRange(w.ElapsedMilliseconds, 0, 10000);   // the timeout is 45 s
                // Three go commands in total: the move was sent again after each stop at the
                // switch.
                Assert.Equal(3, got.Count(c => c == "#APGG"));     // each retry ended at the switch
                Assert.Equal(new[] { 10000f, 5000f }, Device(s));
                Assert.Equal("*ASTX8,32", Ask(s, "#ASTX"));
                // Stopping at the limit is written to the hardware log.
                Assert.Contains("XYStage: unexpected stepper status at right limit.", File.ReadAllText("hardware.log"));
                Assert.Equal(hardwareState.Idle, s.CurrentState);
            }
            finally
            {
                Bench.Control("stepper.X.max", "2000000");
                // Moves back inside the restored range, which also checks the stage still works.
                Run(s, Set, C.Move, At(5000, 5000, 0));
            }
        }
    }
}
