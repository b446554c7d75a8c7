/*
 * Runs a Focus driver through Execute with haExecute, haGet and haSet actions, then checks where Z
 * ended up by reading the step counter straight from the port and converting it with Step. At
 * 0.0390625 um a step, 1 um is 25.6 steps, so 500 um is sent as #AMGZ12800. NewFocus sets the lens
 * before Initialize, which homes Z, so each test starts at step 0 with a known lens. The lens-file
 * values in the class summary give every expected target, and each Bench.Control limit change is
 * reset in a finally block.
 */
using System;
using System.Linq;
using System.Threading;
using CommonTypesParms;
using JH.CommBase;
using Xunit;
using P = HardwareBase.HardwareParameters;

namespace Hardware.Tests
{
    /// <summary>
    /// The focus drive (Z axis of the stepper card) as a host runs it, against the device
    /// stand-in. Lens file columns used: 2-3 range 100-9000, 4 escape lift 1000 + 100 per lens,
    /// 5 parfocal 10 per lens, 6 parfocal with magnifier 15 + 10 per lens, 7 UV offset = lens,
    /// 8 depth of field 0.5 per lens step.
    /// </summary>
    public class FocusTests
    {
        /// <summary>
        /// 40 * 200 * 16 is 128000 steps per 5000 um, so one step is 0.0390625 um and 1 um is 25.6
        /// steps.
        /// </summary>
        private const float Step = 5000f / (40 * 200 * 16);   // microns per step at resolution 4

        public FocusTests()
        {
            Bench.Start();
        }

        /// <summary>A started focus; Initialize homes Z to step 0.</summary>
        private static Focus NewFocus(int lens)
        {
            Focus f = new Focus();
            f.CurrentLens = lens;
            Assert.True(f.Initialize());
            return f;
        }

        private static P Run(Focus f, hardwareAction a, hardwareCommands c, P p, bool ok = true)
        {
            P o;
            // ok lets a test expect failure from Execute; any other result fails the assert.
            Assert.Equal(ok, f.Execute(a, c, p, out o));
            return o;
        }

        private static P Exec(Focus f, hardwareCommands c, P p, bool ok = true) { return Run(f, hardwareAction.haExecute, c, p, ok); }
        private static P Get(Focus f, hardwareCommands c, P p) { return Run(f, hardwareAction.haGet, c, p); }
        private static P Set(Focus f, hardwareCommands c, P p) { return Run(f, hardwareAction.haSet, c, p); }

        private static void Move(Focus f, int lens, float z, hardwareCommands c = hardwareCommands.arbitraryMove)
        {
            // Objective -1 marks a move with no lens, which is clamped to the focus limits instead
            // of a lens range.
            Run(f, hardwareAction.haExecute, c, new P { Objective = lens, PositionZ = z });
        }

        /// <summary>The position counter the device reports, in steps.</summary>
        private static int DeviceSteps(Focus f)
        {
            string r = null;
            // Sent straight to the port, so this read does not update the driver's own position
            // memory.
            f.firmwareComm.SendCommand("#ACPZ", comPort.enmCOMMode.normalMode, true, ref r);
            // The reply is read from its sixth character on.
            return int.Parse(r.Substring(5));
        }

        private static void AssertAt(float z, Focus f)
        {
            // Converting z to steps can round either way, so one step either side is allowed.
            Assert.InRange(DeviceSteps(f) * Step, z - Step, z + Step);
        }

        private static stagefocusStatus Status(Focus f)
        {
            return (stagefocusStatus)Get(f, hardwareCommands.getStatus, null).O;
        }

        [Fact]
        public void InitializeRunsTheStepperInitOnceThenTheInitSequenceAndTheProfile()
        {
            // Clearing the static flag makes this Initialize send the stepper-card init (#ARSA);
            // the later NewFocus shows the flag stays set afterwards.
            StepperCard.StepperInitialized = false;
            Focus f = null;
            string[] got = null;
            // The SafePositionZ change is in place only while NewFocus runs, so the constructor or
            // Initialize reads it.
            Bench.WithConfig("lensturret.xml", "<SafePositionZ>3000<", "<SafePositionZ>2500<",
                () => got = Bench.Received(() => f = NewFocus(2)));
            // The stepper init and the Z homing come first, and the twelve profile registers are
            // written last.
            Assert.Equal(new[] { "#ARSA", "#AENZ1", "#AHMZ", "#APGG", "#ASTZ" }, got.Take(5));
            Assert.Equal(new[] { "#APPCZ200", "#APRCZ150", "#APACZ150", "#APHCZ50", "#APRSZ4", "#APVMZ300",
                "#APVNZ1", "#APAMZ2047", "#APRDZ6", "#APPDZ2", "#APZOZ0", "#APELZ1" }, got.Skip(got.Length - 12));
            Assert.Equal(2500f, f.SafePositionZ);
            Assert.Equal(hardwareState.hsIDLE, f.CurrentState);
            Assert.Equal(0, DeviceSteps(f));
            Assert.DoesNotContain("#ARSA", Bench.Received(() => NewFocus(2)));
        }

        [Fact]
        public void ArbitraryMoveGoesToTheAbsoluteTargetAndPollsUntilReached()
        {
            Focus f = NewFocus(1);
            string[] got = Bench.Received(() => Move(f, 1, 500));
            // 500 um is 500 * 25.6 = 12800 steps, an absolute target, and the driver polls with
            // #ASTZ until it is reached.
            Assert.Contains("#AMGZ12800", got);
            Assert.Contains("#ASTZ", got);
            Assert.Equal(12800, DeviceSteps(f));
            // parfocal-relative target: lens 1 adds 10
            Exec(f, hardwareCommands.arbitraryMove, new P { Objective = 1, PositionZ = 500, boolValue = true });
            AssertAt(510, f);
            Assert.Equal(hardwareState.hsIDLE, f.CurrentState);
        }

        [Fact]
        public void ThreadMoveSendsTheTargetWithoutQuery()
        {
            Focus f = NewFocus(1);
            // 800 um is 20480 steps; the call returns idle while the device is still moving, so
            // the test waits before reading the counter.
            string[] got = Bench.Received(() => Move(f, 1, 800, hardwareCommands.arbitraryZThreadMove));
            Assert.Contains("#AMGZ20480", got);
            Assert.DoesNotContain("#ASTZ", got);
            Assert.Equal(hardwareState.hsIDLE, f.CurrentState);
            Thread.Sleep(300);
            Assert.Equal(20480, DeviceSteps(f));
        }

        [Fact]
        public void DepthOfFieldMovesByMultiplesOfTheLensDepthWithAndWithoutWaiting()
        {
            Focus f = NewFocus(6);   // depth of field 3.5
            Move(f, 6, 1000);
            // dof moves by n depths of field and checks the target returned in singleValue1; with
            // boolValue set the call returns without waiting.
            Func<float, bool, float, string[]> dof = (n, noWait, z) => Bench.Received(() =>
                Assert.Equal(z, Exec(f, hardwareCommands.auto_focus_dof,
                    new P { Objective = 6, singleValue1 = n, boolValue = noWait }).singleValue1));
            // 2 * 3.5 = 7 um up, to 1007.
            Assert.DoesNotContain("#ASTZ", dof(2, true, 1007));
            Thread.Sleep(300);
            AssertAt(1007, f);
            Assert.DoesNotContain("#ASTZ", dof(-2, false, 1000));   // short: sent, then a timed wait
            AssertAt(1000, f);
            // 20 * 3.5 = 70 um is long enough that the driver polls for completion.
            Assert.Contains("#ASTZ", dof(20, false, 1070));         // long: polled
            AssertAt(1070, f);
        }

        [Fact]
        public void ObjectiveChangeLiftsAndLowersBackToTheRememberedZ()
        {
            Focus f = NewFocus(2);
            Move(f, 2, 1000);
            // Power 1 lifts by the larger escape lift of the current lens (2, 1200) and the next
            // one (4, 1400), remembering the Z it left.
            Exec(f, hardwareCommands.setZByObj, new P { Objective = 2, intValue1 = 4, Power = 1 });
            AssertAt(2400, f);   // the larger escape lift of lenses 2 and 4
            // Power -1 lowers back to the remembered 1000.
            Exec(f, hardwareCommands.setZByObj, new P { Objective = 2, intValue1 = 4, Power = -1 });
            AssertAt(1000, f);
            // the whole change: lift, parfocal 2 -> 4 (+20), lower to the remembered Z plus the parfocal difference
            Exec(f, hardwareCommands.setZByObj, new P { Objective = 2, intValue1 = 4, Power = 1 });
            // Parfocal goes from 20 for lens 2 to 40 for lens 4, so the lifted 2400 becomes 2420.
            Exec(f, hardwareCommands.applyFocusParZ, new P { Objective = 2, intValue1 = 4, intValue2 = 2, PositionZ = 1000 });
            AssertAt(2420, f);
            Exec(f, hardwareCommands.setZByObj, new P { Objective = 4, intValue1 = 4, Power = -1 });
            AssertAt(1020, f);
        }

        [Fact]
        public void ObjectiveChangeAtTheTopLimitBacksOffAndRehomesFirst()
        {
            Focus f = NewFocus(2);
            // 20000 steps is 781.25 um, so the move to 1000 runs into the top switch.
            Bench.Control("stepper.Z.max", "20000");
            try
            {
                Move(f, 2, 1000);   // stops at the top switch
            }
            finally
            {
                // The limit is raised again before the lift so the lift itself is not stopped.
                Bench.Control("stepper.Z.max", "2000000");
            }
            Assert.True(Status(f).toplimitZ);
            // At the top switch the driver zeroes the counter (#ACPZ0) and homes before lifting;
            // with lens 2 as both current and next lens, the lift is 1200.
            string[] got = Bench.Received(() =>
                Exec(f, hardwareCommands.setZByObj, new P { Objective = 2, intValue1 = 2, Power = 1 }));
            Assert.Contains("#ACPZ0", got);
            Assert.Contains("#AHMZ", got);
            AssertAt(2000 + 1200, f);
            Assert.False(Status(f).toplimitZ);
        }

        [Fact]
        public void UVOffsetMovesByTheLensOffsetInTheGivenDirection()
        {
            Focus f = NewFocus(4);
            Move(f, 4, 1000);
            // Lens 4's UV offset is 4; Power 1 adds it and Power -1 takes it away.
            Exec(f, hardwareCommands.curObjOffset, new P { Objective = 4, Power = 1 });
            AssertAt(1004, f);
            Exec(f, hardwareCommands.curObjOffset, new P { Objective = 4, Power = -1 });
            AssertAt(1000, f);
        }

        [Fact]
        public void LensChangeMovesByTheParfocalDifference()
        {
            Focus f = NewFocus(1);
            Move(f, 1, 1000);
            // Parfocal is 10 for lens 1 and 50 for lens 5, so from 1000 the move is +40, and
            // CurrentLens follows the new lens.
            Exec(f, hardwareCommands.applyFocusParZ, new P { Objective = 1, intValue1 = 5, intValue2 = -1 });
            AssertAt(1040, f);
            Assert.Equal(5, f.CurrentLens);
        }

        [Fact]
        public void MagnifierChangeMovesByTheParfocalDifferenceBothWays()
        {
            Focus f = NewFocus(3);   // parfocal 30, with magnifier 45
            Move(f, 3, 1000);
            // Lens 3 goes from parfocal 30 to 45 with the magnifier: +15.
            Exec(f, hardwareCommands.changeFocusLensMag, new P { Objective = 3, boolValue = true });
            AssertAt(1015, f);
            Exec(f, hardwareCommands.changeFocusLensMag, new P { Objective = 3, boolValue = true });   // no change: stays, and idle
            AssertAt(1015, f);
            Exec(f, hardwareCommands.changeFocusLensMag, new P { Objective = 3, boolValue = false });
            AssertAt(1000, f);
        }

        [Fact]
        public void StreamSendsTheSpeedAndTargetOnlyWhenEitherChanges()
        {
            Focus f = NewFocus(1);
            P p = new P { Objective = 1, PositionZ = 600, singleValue1 = 200 };
            string[] got = Bench.Received(() => Exec(f, hardwareCommands.zstream, p));
            // 200 um/s goes out as speed 92 and 600 um as 15360 steps, with no parfocal added for
            // lens 1; no completion poll follows.
            Assert.Equal(new[] { "#APVMZ92", "#AMGZ15360", "#APGG" }, got.Skip(got.Length - 3));   // 200 um/s
            Assert.DoesNotContain("#ASTZ", got);
            // An identical stream request sends nothing, as neither speed nor target changed.
            Assert.Empty(Bench.Received(() => Exec(f, hardwareCommands.zstream, p)));
            Thread.Sleep(300);
            Assert.Equal(15360, DeviceSteps(f));
        }

        [Fact]
        public void SavedPositionMoveAddsTheParfocalOffset()
        {
            Focus f = NewFocus(1);
            // haSet stores 700 in slot 2; haExecute on the slot then moves there.
            Set(f, hardwareCommands.setPosition, new P { intValue1 = 2, singleValue1 = 700 });
            P o = Exec(f, hardwareCommands.setPosition, new P { Objective = 1, intValue1 = 2 });
            // The move adds lens 1's parfocal of 10: 710 um, and 710 * 25.6 = 18176 steps.
            Assert.Equal(710f, o.PositionZ);
            Assert.Equal(18176, DeviceSteps(f));
        }

        [Fact]
        public void HomeGoesToTheReferenceAndSendsTheProfileAgain()
        {
            Focus f = NewFocus(1);
            // The stream changes the speed register and the direct #APAMZ100 another profile
            // register, both away from the init profile.
            Exec(f, hardwareCommands.zstream, new P { Objective = 1, PositionZ = 600, singleValue1 = 200 });
            string r = null;
            f.firmwareComm.SendCommand("#APAMZ100", comPort.enmCOMMode.normalMode, true, ref r);   // as a homing step might
            string[] got = Bench.Received(() => Exec(f, hardwareCommands.home, null));
            Assert.Equal(new[] { "#AHMZ", "#APGG", "#ASTZ" }, got.Take(3));
            // The last seven commands are the tail of the twelve-command profile from the init
            // test, restoring the 300 and 2047 values changed above.
            Assert.Equal(new[] { "#APVMZ300", "#APVNZ1", "#APAMZ2047" }, got.Skip(got.Length - 7).Take(3));   // the whole profile
            Assert.Equal(0, DeviceSteps(f));
            Assert.Equal(hardwareState.hsIDLE, f.CurrentState);
        }

        [Fact]
        public void SettingsLoadThePositionRegisterASavedSlotAndTheSavedIndex()
        {
            Focus f = NewFocus(1);
            Assert.Equal(new[] { "#ACPZ25600", "#ACPZ" }, Bench.Received(() =>
                Set(f, hardwareCommands.position, new P { singleValue1 = 1000 })));
            Assert.Equal(25600, DeviceSteps(f));
            Set(f, hardwareCommands.setPosition, new P { intValue1 = 2, singleValue1 = 700 });
            Assert.Equal(700f, Get(f, hardwareCommands.setPosition, new P { intValue1 = 2 }).PositionZ);
            // a negative value selects the slot that follows the position, parfocal-relative
            Set(f, hardwareCommands.setPosition, new P { intValue1 = 3, singleValue1 = -1 });
            Move(f, 1, 500);
            // 500 less lens 1's parfocal of 10.
            Assert.Equal(490f, Get(f, hardwareCommands.setPosition, new P { intValue1 = 3 }).PositionZ);
        }

        [Fact]
        public void PositionReadsComeFromTheDeviceFromMemoryOrParfocalAdjusted()
        {
            Focus f = NewFocus(2);
            Move(f, 2, 1000);
            string r = null;
            f.firmwareComm.SendCommand("#ACPZ12800", comPort.enmCOMMode.normalMode, true, ref r);   // 500 behind the driver's back
            Func<int, bool, float> get = (mode, adj) =>
                Get(f, hardwareCommands.position, new P { intValue1 = mode, boolValue = adj }).PositionZ;
            // Mode 1 answers from the driver's memory with no device traffic, so it still says
            // 1000.
            Assert.Empty(Bench.Received(() => Assert.Equal(1000f, get(1, false))));
            // boolValue subtracts lens 2's parfocal of 20.
            Assert.Equal(980f, get(1, true));
            // Mode 0 reads the device: 12800 steps is 500 um, or 480 adjusted.
            Assert.Equal(480f, get(0, true));
            Assert.Equal(500f, get(0, false));
            // The device read has refreshed the memory, so mode 1 now agrees.
            Assert.Equal(500f, get(1, false));
        }

        [Fact]
        public void PositionReadWithoutObjectiveHasNoParfocalOffset()
        {
            Focus f = NewFocus(2);
            Move(f, -1, 500);
            // The last move used objective -1, so reads carry no parfocal offset even though
            // NewFocus set lens 2.
            Assert.Equal(500f, Get(f, hardwareCommands.position, new P { intValue1 = 0, boolValue = true }).PositionZ);
            Assert.Equal(500f, Get(f, hardwareCommands.position, new P { intValue1 = 1, boolValue = true }).PositionZ);
        }

        [Fact]
        public void StatusReportsTargetReachedAndTheLimitSwitches()
        {
            Focus f = NewFocus(2);
            Move(f, 2, 1000);
            stagefocusStatus s = Status(f);
            // A completed move reports target reached and no limit switch.
            Assert.True(s.targetZ && !s.botlimitZ && !s.toplimitZ);
            try
            {
                Bench.Control("stepper.Z.max", "20000");
                // The threaded move to 1000 stops at the 781.25 um top limit, so the target is not
                // reached.
                Move(f, 2, 1000, hardwareCommands.arbitraryZThreadMove);
                Thread.Sleep(300);
                s = Status(f);
                Assert.True(!s.targetZ && !s.botlimitZ && s.toplimitZ);
                // 5120 steps is 200 um, above both the 150 target and lens 2's minimum of 100, so
                // the move down stops on the bottom switch.
                Bench.Control("stepper.Z.min", "5120");
                Move(f, 2, 150, hardwareCommands.arbitraryZThreadMove);
                Thread.Sleep(300);
                s = Status(f);
                Assert.True(!s.targetZ && s.botlimitZ && !s.toplimitZ);
            }
            finally
            {
                Bench.Control("stepper.Z.max", "2000000");
                Bench.Control("stepper.Z.min", "0");
            }
        }

        [Fact]
        public void ConfigReadsGiveRangeSafeZAutofocusParametersAndDepthOfField()
        {
            Focus f = NewFocus(3);
            Func<hardwareCommands, int, P> get = (c, lens) =>
                Get(f, c, new P { Objective = lens });
            P o = get(hardwareCommands.range, 3);
            Assert.Equal(new[] { 100f, 9000f }, new[] { o.PositionZ, o.singleValue1 });
            o = get(hardwareCommands.range, -1);
            Assert.Equal(new[] { 50f, 15000f }, new[] { o.PositionZ, o.singleValue1 });
            // The zstream read gives 1300 for lens 3, its escape lift of 1000 + 3 * 100, and 3000
            // with no lens, the config's SafePositionZ.
            Assert.Equal(1300f, get(hardwareCommands.zstream, 3).PositionZ);
            Assert.Equal(3000f, get(hardwareCommands.zstream, -1).PositionZ);
            // auto_focus returns ten parameters in O, and auto_focus_dof the seven depths of
            // field.
            Assert.Equal(new[] { 1.1f, -32, -2, 5, 10, 8, 0.8f, 10, 3, 1 }, (float[])get(hardwareCommands.auto_focus, 3).O);
            Assert.Equal(new[] { 0.5f, 1, 1.5f, 2, 2.5f, 3, 3.5f }, (float[])get(hardwareCommands.auto_focus_dof, 3).O);
        }

        [Fact]
        public void StopNowHaltsTheDriveAndShutdownReleasesIt()
        {
            Focus f = NewFocus(1);
            // 10000 um is above lens 1's range of 9000, so the target is clamped; StopNow goes out
            // while the move is still running.
            Move(f, 1, 10000, hardwareCommands.arbitraryZThreadMove);
            Assert.Equal(new[] { "#ASPZ" }, Bench.Received(() => Assert.True(f.StopNow())));
            int at = DeviceSteps(f);
            Assert.InRange(at, 1, 255999);
            Thread.Sleep(300);
            // 300 ms later the counter has not changed, so the drive stopped.
            Assert.Equal(at, DeviceSteps(f));
            Assert.Equal(hardwareState.hsIDLE, f.CurrentState);
            // Shutdown sends #AENZ0, the counterpart of the #AENZ1 in the init sequence.
            Assert.Equal(new[] { "#AENZ0" }, Bench.Received(() => Assert.True(f.Shutdown())));
        }

        [Fact]
        public void TimedOutMoveLeavesTheErrorStateAndExecuteRefusesUntilIdle()
        {
            Focus f = NewFocus(1);
            f.moveTime = 100;   // a long move takes 250 ms on the stand-in
            // 5000 um takes longer than moveTime, so Execute returns false and the state becomes
            // hsERROR.
            Exec(f, hardwareCommands.arbitraryMove, new P { Objective = 1, PositionZ = 5000 }, false);
            Assert.Equal(hardwareState.hsERROR, f.CurrentState);
            // Move expects success, so it fails either through a thrown exception or through its
            // own assert; either way no command reaches the device.
            Assert.Empty(Bench.Received(() => Assert.ThrowsAny<Exception>(() => Move(f, 1, 500))));
        }

        [Fact]
        public void TargetsAreClampedToTheLensRangeOrWithoutLensToTheFocusLimits()
        {
            Focus f = NewFocus(2);
            // Lens 2's range is 100 to 9000, so 20000 is clamped to 9000 and 10 to 100; with
            // objective -1 the focus limit of 15000 applies.
            Move(f, 2, 20000);
            AssertAt(9000, f);
            Move(f, 2, 10);
            AssertAt(100, f);
            Move(f, -1, 20000);
            AssertAt(15000, f);
        }
    }
}
