/*
 * Exercises a CapRobot through InitCaptureDevice, Initialize, Execute and StopNow, checking two
 * things: the command strings the device gets, as captured by Bench.Received, and the step counter
 * read straight from the port. NewRobot hands most tests a robot that has run both inits and a
 * home, so it starts at step -53. Tests that need another start build the robot themselves.
 * Bench.Control changes device behaviour such as muted replies, and each test that changes it
 * resets it in a finally block so later tests see the default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommonTypesParms;
using JH.CommBase;
using Xunit;
using P = HardwareBase.HardwareParameters;

namespace Hardware.Tests
{
    /// <summary>
    /// The cap robot and its capture device as a host runs them, against the device stand-in.
    /// caprobot.xml: up -500, middle -10000, down -20000 um, 9.3135 um a step, so up is step -53,
    /// middle -1073, down -2147; the home switch is at step 0.
    /// </summary>
    public class CapRobotTests
    {
        private const int Up = -53, Middle = -1073, Down = -2147;

        /// <summary>
        /// xUnit builds a new instance for every test, so Bench.Start runs before each one.
        /// </summary>
        public CapRobotTests()
        {
            Bench.Start();
        }

        /// <summary>A started robot, homed and at the up position.</summary>
        private static CapRobot NewRobot()
        {
            CapRobot r = new CapRobot();
            Assert.True(r.InitCaptureDevice());
            Assert.True(r.Initialize());
            // Home ends at the up position (see the home test), so every robot from here starts at
            // step -53, the point the move traces below count from.
            Set(r, hardwareCommands.CMD_HOME, null);
            return r;
        }

        private static P Run(CapRobot r, hardwareAction a, hardwareCommands c, P p)
        {
            P o;
            // Every call through Run must succeed; tests that expect a failure call Execute
            // directly.
            Assert.True(r.Execute(a, c, p, out o));
            return o;
        }

        private static P Set(CapRobot r, hardwareCommands c, P p) { return Run(r, hardwareAction.actionSET, c, p); }
        private static P Get(CapRobot r, hardwareCommands c) { return Run(r, hardwareAction.actionGET, c, null); }

        /// <summary>The position the robot reports, in steps.</summary>
        private static int DeviceSteps(CapRobot r)
        {
            string reply = null;
            // The query goes straight to the port and not through Execute, so it leaves the
            // robot's own position and state untouched and can run inside a cap callback.
            r.firmwareComm.SendCommand("/Q", comPort.enmCOMMode.COMMAND_MODE, true, ref reply);
            Assert.StartsWith("/s0", reply);   // stopped
            // Everything after the fourth character is read as the step count, which may be
            // negative.
            return int.Parse(reply.Substring(4));
        }

        private static P Position(CapRobot r)
        {
            return Get(r, hardwareCommands.CMD_GET_POSITION);
        }

        [Fact]
        public void InitCaptureDeviceSendsItsInitialCommandsWhichEnergizeTheDrive()
        {
            CapRobot r = new CapRobot();
            r.Initialize();
            // The drive starts unpowered here, so the move below only counts if InitCaptureDevice
            // powered it.
            Bench.Control("caprobot.energized", "0");
            try
            {
                Assert.Equal(new[] { "/E1" }, Bench.Received(() => Assert.True(r.InitCaptureDevice())));
                int before = DeviceSteps(r);
                Set(r, hardwareCommands.CMD_MOVE, new P { PositionZ = -1000 });
                // -1000 um is step -107 (-1000 / 9.3135, truncated toward zero); the counter
                // falling by exactly 107 from wherever it stood shows the powered drive made the
                // whole move.
                Assert.Equal(before - 107, DeviceSteps(r));
            }
            finally
            {
                Bench.Control("caprobot.energized", "1");
            }
        }

        [Fact]
        public void InitializeSendsSpeedHoldAndDriveCurrent()
        {
            CapRobot r = null;
            // The robot is built inside the capture, so any command sent while constructing would
            // also appear and break the exact match.
            Assert.Equal(new[] { "/V0300", "/I050", "/C100" }, Bench.Received(() =>
            {
                r = new CapRobot();
                Assert.True(r.Initialize());
            }));
            Assert.Equal(hardwareState.Idle, r.CurrentState);
        }

        [Fact]
        public void MovesGoByRelativeStepsToAZOrANamedPosition()
        {
            CapRobot r = NewRobot();
            string[] got = Bench.Received(() => Set(r, hardwareCommands.CMD_MOVE, new P { PositionZ = -1000 }));
            // From step -53 the target step -107 is a relative move of -54, sent as a sign and
            // five digits.
            Assert.Equal("/M-00054", got[0]);
            Assert.Equal("/Q", got.Last());
            Assert.Equal(-107, DeviceSteps(r));
            // The position report multiplies the counted steps by MicronsPerStep, so it gives the
            // truncated -107 steps and not the -1000 asked for.
            Assert.Equal(-107 * r.MicronsPerStep, Position(r).PositionZ);
            // Named position 2 is down; from -107 that is a relative move of -2040.
            Set(r, hardwareCommands.CMD_MOVEEX, new P { intValue1 = 2 });
            Assert.Equal(Down, DeviceSteps(r));
            Assert.Equal(2, Position(r).intValue1);
            got = Bench.Received(() => Set(r, hardwareCommands.CMD_MOVEEX, new P { intValue1 = 0 }));
            // Back to named position 0, up, from down: -53 - (-2147) = 2094 steps, zero-padded to
            // six digits.
            Assert.Equal("/M002094", got[0]);
            Assert.Equal(Up, DeviceSteps(r));
            Assert.Equal(0, Position(r).intValue1);
        }

        [Fact]
        public void HomeRunsToTheHomeSwitchThenGoesUp()
        {
            CapRobot r = NewRobot();
            Set(r, hardwareCommands.CMD_MOVEEX, new P { intValue1 = 1 });
            string[] got = Bench.Received(() => Set(r, hardwareCommands.CMD_HOME, null));
            // Homing switches to speed 100 and sends a +32000-step move toward the switch at step
            // 0, more than any travel from down, then queries with /Q.
            Assert.Equal(new[] { "/V0100", "/M032000", "/Q" }, got.Take(3));
            // After the switch the three Initialize settings go out again, restoring speed 300,
            // and the robot moves from step 0 to up with -53.
            Assert.Equal(new[] { "/V0300", "/I050", "/C100", "/M-00053" }, got.SkipWhile(c => c != "/V0300").Take(4));
            Assert.Equal(Up, DeviceSteps(r));
            Assert.Equal(Up * r.MicronsPerStep, Position(r).PositionZ);
        }

        /// <summary>Runs a cap command and returns the device positions at each fork callback.</summary>
        private static List<string> Cap(CapRobot r, hardwareCommands c, bool onSlide, int weight)
        {
            List<string> calls = new List<string>();
            // The callback reads the device counter directly, so each entry records where the arm
            // stood when the action fired.
            r.actioncallbackMethod = (a, v1, v2) => calls.Add(a + " " + v1 + " " + v2 + " at " + DeviceSteps(r));
            Run(r, hardwareAction.actionSET, c, new P { boolValue = onSlide, intValue1 = weight });
            // Every cap command must return the arm to up.
            Assert.Equal(Up, DeviceSteps(r));
            return calls;
        }

        [Fact]
        public void InsertCapPicksALightCapAtTheMiddleAndAHeavyOneAtTheBottom()
        {
            CapRobot r = NewRobot();
            Assert.Equal(new[] { "cbaCapInsert -12000 0 at " + Middle }, Cap(r, hardwareCommands.CMD_CR_INSERT, false, 1));
            Assert.Equal(new[] { "cbaCapInsert -12000 0 at " + Down }, Cap(r, hardwareCommands.CMD_CR_INSERT, false, 2));
        }

        [Fact]
        public void RemoveCapDropsOnASlideAtTheMiddleAndElseAtTheBottom()
        {
            CapRobot r = NewRobot();
            // A remove reports +12000 in the callback's first value where an insert reports
            // -12000.
            Assert.Equal(new[] { "cbaCapInsert 12000 0 at " + Middle }, Cap(r, hardwareCommands.CMD_CR_REMOVE, true, 2));
            // a heavy cap left on a slide is picked up again at the middle
            Assert.Equal(new[] { "cbaCapInsert -12000 0 at " + Middle }, Cap(r, hardwareCommands.CMD_CR_INSERT, false, 2));
            Assert.Equal(new[] { "cbaCapInsert 12000 0 at " + Down }, Cap(r, hardwareCommands.CMD_CR_REMOVE, false, 2));
        }

        [Fact]
        public void StopHaltsAMoveAndCorrectsThePositionByTheStepsNotTravelled()
        {
            CapRobot r = NewRobot();
            bool moved = false;
            // The move to down runs on its own thread so StopNow can be sent mid-move; moved
            // becomes true only if Set returns a result.
            Thread move = new Thread(() => moved = Set(r, hardwareCommands.CMD_MOVEEX, new P { intValue1 = 2 }) != null);
            move.Start();
            // 120 ms is well inside the 300 ms the move to down takes, so the stop lands partway.
            Thread.Sleep(120);
            Assert.Contains("/T", Bench.Received(() => Assert.True(r.StopNow())));
            move.Join();
            Assert.True(moved);
            int at = DeviceSteps(r);
            // The counter lies strictly between down and up, and the position report equals it, so
            // the robot subtracted the steps not travelled.
            Assert.InRange(at, Down + 1, Up - 1);
            Assert.Equal(at * r.MicronsPerStep, Position(r).PositionZ);
            // a stop with nothing moving changes nothing, and the robot takes the next command
            Assert.Equal(new[] { "/T" }, Bench.Received(() => Set(r, hardwareCommands.CMD_STOP, null)));
            Assert.Equal(at * r.MicronsPerStep, Position(r).PositionZ);
            // Reaching exactly up from the stopped point shows the corrected count drives later
            // relative moves.
            Set(r, hardwareCommands.CMD_MOVEEX, new P { intValue1 = 0 });
            Assert.Equal(Up, DeviceSteps(r));
        }

        [Fact]
        public void SetsThatDoNothingLeaveTheRobotIdle()
        {
            CapRobot r = NewRobot();
            Set(r, hardwareCommands.CMD_GETSTATUS, null);
            Assert.Equal(hardwareState.Idle, r.CurrentState);
            // Named positions run 0 to 2 in these tests; a null parameter set and position 3 still
            // report success through Set.
            Set(r, hardwareCommands.CMD_MOVEEX, null);
            Assert.Equal(hardwareState.Idle, r.CurrentState);
            Set(r, hardwareCommands.CMD_MOVEEX, new P { intValue1 = 3 });
            Assert.Equal(hardwareState.Idle, r.CurrentState);
        }

        [Fact]
        public void AFailedMoveOrHomeIsReported()
        {
            P o;
            CapRobot r = NewRobot();
            r.moveTime = 100;   // the move down takes 300 ms on the stand-in
            // The move outlasts moveTime, so Execute reports failure.
            Assert.False(r.Execute(hardwareAction.actionSET, hardwareCommands.CMD_MOVEEX, new P { intValue1 = 2 }, out o));
            // The second robot is built and homed before the mute, since NewRobot homes and would
            // fail once /Q went unanswered.
            r = NewRobot();
            Bench.Control("caprobot.mute", "/Q");   // homing never hears the home switch
            try
            {
                Assert.False(r.Execute(hardwareAction.actionSET, hardwareCommands.CMD_HOME, null, out o));
            }
            finally
            {
                Bench.Control("caprobot.mute", "");
            }
        }

        [Fact]
        public void ReadsGiveStatusDigitsCaptureOffsetsAndPosition()
        {
            CapRobot r = NewRobot();
            P o = Get(r, hardwareCommands.CMD_GETSTATUS);
            Assert.Equal(new[] { 0, 0 }, new[] { o.intValue1, o.intValue2 });
            Set(r, hardwareCommands.CMD_MOVE, new P { PositionZ = 0 });
            o = Get(r, hardwareCommands.CMD_GETSTATUS);
            Assert.Equal(new[] { 0, 1 }, new[] { o.intValue1, o.intValue2 });   // on the home switch
            o = Get(r, hardwareCommands.CMD_GET_OFFSET);
            Assert.Equal(new[] { 1500f, -2500f, 12000f }, new[] { o.PositionX, o.PositionY, o.singleValue1 });
            Assert.Equal(0f, Position(r).PositionZ);
        }

        // The capture device (CaptureDevice, the base of CapRobot).

        [Fact]
        public void InitCaptureDeviceSendsMoreThanSevenInitialCommandsAndFailsOnOneUnanswered()
        {
            // The robot is built before the config swap, so the list of initial commands is read
            // when InitCaptureDevice runs, and all eight go out.
            CapRobot r = new CapRobot();
            string eight = string.Concat(Enumerable.Repeat("<string>/E1</string>", 8));
            Bench.WithConfig("hardwareoperations.xml", "<string>/E1</string>", eight, () =>
                Assert.Equal(Enumerable.Repeat("/E1", 8), Bench.Received(() => Assert.True(r.InitCaptureDevice()))));
            // With /E replies muted, the unanswered /E1 makes InitCaptureDevice return false.
            Bench.Control("caprobot.mute", "/E");
            try
            {
                Assert.Equal(new[] { "/E1" }, Bench.Received(() => Assert.False(r.InitCaptureDevice())));
            }
            finally
            {
                Bench.Control("caprobot.mute", "");
            }
        }
    }
}
