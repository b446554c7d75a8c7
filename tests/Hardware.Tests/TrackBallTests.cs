/*
 * Drives a TrackBall against the device that Bench runs. Bench.Control sets the device's counts
 * and objective codes, and Bench.Received returns the commands the device got while an action ran.
 * The trackball's action callbacks are collected in a locked list. Each test readies a trackball
 * with Ready, switches it on through Execute with Switch, then waits on the callback list with
 * WaitFor while the polling thread fills it. The finally blocks switch the trackball off, so no
 * polling outlives its test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CommonTypesParms;
using HardwareBase;
using Xunit;

namespace Hardware.Tests
{
    /// <summary>
    /// The trackball's jobs against the device stand-in. Once switched on it polls the shared link
    /// every 200 ms from a timer, so each test switches it off before it ends.
    /// </summary>
    public class TrackBallTests
    {
        /// <summary>
        /// The polling thread fills this list while the test thread reads it, so every access goes
        /// through lock (calls). xUnit builds a new instance for each test, so the list starts
        /// empty every time.
        /// </summary>
        private readonly List<Tuple<callbackAction, float, float>> calls = new List<Tuple<callbackAction, float, float>>();

        public TrackBallTests()
        {
            Bench.Start();
        }

        /// <summary>
        /// Sets the stand-in's counts and objective code, then starts a trackball that records its
        /// action callbacks.
        /// </summary>
        private TrackBall Ready(int x, int y, int current, int target)
        {
            // All four values are set before the trackball is created and initialized.
            Bench.Control("trackball.x", x.ToString());
            Bench.Control("trackball.y", y.ToString());
            Bench.Control("trackball.current", current.ToString());
            Bench.Control("trackball.target", target.ToString());
            TrackBall tb = new TrackBall();
            Assert.True(tb.Initialize());
            // The callback is attached only after Initialize succeeds. It records (action, value1,
            // value2) under the lock.
            tb.actioncallbackMethod = (a, v1, v2) => { lock (calls) calls.Add(Tuple.Create(a, v1, v2)); };
            return tb;
        }

        /// <summary>
        /// The default limits of 0 to 9999999 are wide enough not to clamp the counts used here.
        /// Maxima go in intValue1/intValue2 and minima in singleValue1/singleValue2. The out
        /// parameters are not checked.
        /// </summary>
        private static void Switch(TrackBall tb, int onOff, int maxX = 9999999, int maxY = 9999999, int minX = 0, int minY = 0)
        {
            HardwareParameters p;
            HardwareParameters parms = new HardwareParameters { OnOff = onOff, intValue1 = maxX, intValue2 = maxY, singleValue1 = minX, singleValue2 = minY };
            Assert.True(tb.Execute(hardwareAction.haSwitchOnOff, hardwareCommands.hcSwitchOnOff, parms, out p));
        }

        /// <summary>
        /// Checks the list every 20 ms for up to 3 s. Once at least count calls of the action have
        /// arrived, it returns a snapshot of all calls so far in arrival order, not only the
        /// matching ones, so callers can check whole sequences. Otherwise it throws a
        /// TimeoutException naming the action.
        /// </summary>
        private Tuple<callbackAction, float, float>[] WaitFor(callbackAction action, int count = 1)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 3000)
            {
                lock (calls)
                {
                    // Counting and copying inside one lock keeps the check and the returned
                    // snapshot consistent while callbacks keep arriving.
                    if (calls.Count(c => c.Item1 == action) >= count)
                        return calls.ToArray();
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("No " + action);
        }

        private static Tuple<callbackAction, float, float> Call(callbackAction a, float v1, float v2)
        {
            return Tuple.Create(a, v1, v2);
        }

        [Fact]
        public void SwitchOnSendsTheLimitsAndPollsSwitchOffStops()
        {
            TrackBall tb = Ready(500000, 50000, 0, 0);
            try
            {
                // Waiting for caStageStopped inside Received keeps the first polls among the
                // returned commands. The start counts 500000, 50000 against x limits
                // 100000..300000 and y limits 150000..400000 come back as 300000 and 150000 in the
                // moved call.
                string[] on = Bench.Received(() => { Switch(tb, 1, 300000, 400000, 100000, 150000); WaitFor(callbackAction.caStageStopped); });
                // The limits command goes out first, before any poll.
                Assert.Equal("@er0150000040000001000000300000", on[0]);
                Assert.Contains("@t", on);
                Assert.True(tb.isSwitchedOn);
                // The stand-in keeps its counts within the limits it received.
                Assert.Contains(Call(callbackAction.caStageMoved, 300000, 150000), WaitFor(callbackAction.caStageMoved));

                // Switching off sends "@f" last. For the next 500 ms no "@t" request reaches the
                // device.
                Assert.Equal("@f", Bench.Received(() => Switch(tb, 0)).Last());
                Assert.DoesNotContain("@t", Bench.Received(() => Thread.Sleep(500)));
            }
            finally
            {
                Switch(tb, 0);
            }
        }

        [Fact]
        public void AMotionReachesTheHostAsRunningMovedStopped()
        {
            TrackBall tb = Ready(0, 0, 0, 0);
            try
            {
                Switch(tb, 1);
                // Half a second of polling with unchanged counts produces no callbacks at all.
                Thread.Sleep(500);
                Assert.Empty(calls);
                // A single x change yields exactly three calls in order: running with the old
                // position, then moved and stopped with the new one. Assert.Equal on the whole
                // snapshot rules out any extra call.
                Bench.Control("trackball.x", "1000");
                Assert.Equal(new[] { Call(callbackAction.caStageRunning, 0, 0), Call(callbackAction.caStageMoved, 1000, 0),
                    Call(callbackAction.caStageStopped, 1000, 0) }, WaitFor(callbackAction.caStageStopped));
            }
            finally
            {
                Switch(tb, 0);
            }
        }

        [Fact]
        public void ALensRequestReachesTheHostOnceAsTheSlotOfThatPosition()
        {
            // Ready runs inside both WithConfig calls, so Initialize sees both edits. The current
            // objective code is 2 and the target is 4.
            TrackBall tb = null;
            // 20X and 40X swap positions: position 4 is now slot 3.
            Bench.WithConfig("lensturret.xml", "<objective20X>3<", "<objective20X>4<", () =>
                Bench.WithConfig("lensturret.xml", "<objective40X>4<", "<objective40X>3<", () => tb = Ready(0, 0, 2, 4)));
            try
            {
                Switch(tb, 1);
                WaitFor(callbackAction.caChangeLens);
                // The extra 500 ms of polling must not repeat the lens request.
                Thread.Sleep(500);
                Assert.Equal(new[] { Call(callbackAction.caChangeLens, 3, 0) }, calls);
            }
            finally
            {
                Switch(tb, 0);
            }
        }

        [Fact]
        public void ScaleAndOffsetApplyToTheReportedPosition()
        {
            TrackBall tb = Ready(1000, 3000, 0, 0);
            try
            {
                HardwareParameters p;
                // Sets offsets 100 and 50 and a factor of 0.5. The reported values fit count × 0.5
                // minus offset: 1000 × 0.5 − 100 = 400 and 3000 × 0.5 − 50 = 1450.
                Assert.True(tb.Execute(hardwareAction.haSetMovePositions, hardwareCommands.hcSetMicronPerStep,
                    new HardwareParameters { PositionX = 100, PositionY = 50, singleValue1 = 0.5f }, out p));
                Switch(tb, 1);
                Assert.Contains(Call(callbackAction.caStageMoved, 400, 1450), WaitFor(callbackAction.caStageMoved));

                // boolValue true gives the offset-applied values. False gives the scaled counts
                // alone, 500 and 1500.
                Assert.True(tb.Execute(hardwareAction.haGetPositions, hardwareCommands.hcGetPosXYAbs, new HardwareParameters { boolValue = true }, out p));
                Assert.Equal(new[] { 400f, 1450f }, new[] { p.PositionX, p.PositionY });
                Assert.True(tb.Execute(hardwareAction.haGetPositions, hardwareCommands.hcGetPosXYAbs, new HardwareParameters { boolValue = false }, out p));
                Assert.Equal(new[] { 500f, 1500f }, new[] { p.PositionX, p.PositionY });
            }
            finally
            {
                Switch(tb, 0);
            }
        }

        [Fact]
        public void AReplyEndingWithThePositionRecordUpdatesThePosition()
        {
            // trackball.count is 0 for this test only; finally puts it back to 1 for later tests.
            Bench.Control("trackball.count", "0");
            TrackBall tb = Ready(2000, 3000, 0, 0);
            try
            {
                Switch(tb, 1);
                Assert.Contains(Call(callbackAction.caStageMoved, 2000, 3000), WaitFor(callbackAction.caStageMoved));
            }
            finally
            {
                Switch(tb, 0);
                Bench.Control("trackball.count", "1");
            }
        }

        [Fact]
        public void ShutdownDuringAPollStopsPollingAndSwitchesOff()
        {
            TrackBall tb = Ready(1000, 1000, 0, 0);
            ManualResetEvent inPoll = new ManualResetEvent(false);
            // Replaces the recording callback. The first moved call signals inPoll and then holds
            // the poll for 300 ms, so Shutdown runs while a poll is in progress.
            tb.actioncallbackMethod = (a, v1, v2) => { if (a == callbackAction.caStageMoved) { inPoll.Set(); Thread.Sleep(300); } };
            Switch(tb, 1);
            Assert.True(inPoll.WaitOne(3000));
            Assert.Equal("@f", Bench.Received(() => tb.Shutdown()).Last());
            // switched off, so the running poll does not restart the disposed timer: in a host
            // (not in the test host) that exception on a pool thread ends the process
            Assert.False(tb.isSwitchedOn);
            Assert.DoesNotContain("@t", Bench.Received(() => Thread.Sleep(500)));
        }
    }
}
