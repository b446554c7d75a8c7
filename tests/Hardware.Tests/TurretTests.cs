/*
 * Runs each objective class against the turret device that Bench drives. Ready creates and
 * initializes a class, Move asks it to turn to its own objective and returns the commands the
 * device got, and Get runs a query. All classes share one device that keeps its position across
 * instances, so a test first moves it with another class to fix the starting position. "TP"
 * queries the position, "TS" stops, and "TC"/"TA" with a number turn to that position. Where a
 * test checks callbacks, it captures status, command-end and action callbacks in lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommonTypesParms;
using HardwareBase;
using Xunit;

namespace Hardware.Tests
{
    /// <summary>
    /// The objective turret's jobs against the device stand-in. Positions: 4X 1, 10X 2, 20X 3,
    /// 40X 4, 60X 5, 100X 6; TC turns through increasing positions, TA through decreasing ones.
    /// </summary>
    public class TurretTests
    {
        public TurretTests()
        {
            Bench.Start();
        }

        /// <summary>
        /// Initialize's result is not checked here; EveryObjectiveClassTakesItsConfiguredPosition
        /// checks it.
        /// </summary>
        private static T Ready<T>() where T : Turret, new()
        {
            T t = new T();
            t.Initialize();
            return t;
        }

        /// <summary>
        /// Changes to the objective of t and returns what the turret received.
        /// </summary>
        private static string[] Move(Turret t)
        {
            // Move passes null parameters. The returned p must name the class's own objective, so
            // a successful Move ends at t.ID.
            HardwareParameters p = null;
            string[] got = Bench.Received(() => Assert.True(t.Execute(hardwareAction.haDo, hardwareCommands.hcMove, null, out p)));
            Assert.Equal(t.ID, p.Objective);
            return got;
        }

        private static HardwareParameters Get(Turret t, hardwareCommands cmd)
        {
            HardwareParameters p;
            Assert.True(t.Execute(hardwareAction.haGet, cmd, null, out p));
            return p;
        }

        [Fact]
        public void EveryObjectiveClassTakesItsConfiguredPosition()
        {
            Turret[] all = { new Turret2X(), new Turret4X(), new Turret10X(), new Turret20X(), new Turret40X(), new Turret60X(), new Turret100X() };
            // The array order matches IDs 0 to 6, from 2X as 0 to 100X as 6.
            for (int i = 0; i < all.Length; i++)
            {
                Assert.True(all[i].Initialize());
                Assert.Equal(i, all[i].ID);
                Assert.Equal(hardwareType.Turret, all[i].Type);
            }
        }

        [Fact]
        public void ChangeFrom10XTo40XTurnsThereAndReportsTheNewPosition()
        {
            // Puts the device at position 2 first, so the move below goes from 2 to 4.
            Move(Ready<Turret10X>());
            Turret40X t = Ready<Turret40X>();
            List<Tuple<hardwareType, hardwareState>> states = new List<Tuple<hardwareType, hardwareState>>();
            t.statuscallbackMethod = (type, state) => states.Add(Tuple.Create(type, state));
            List<hardwareState> ends = new List<hardwareState>();
            t.commandEndMethod = state => ends.Add(state);

            string[] got = Move(t);

            // The position first, then the clockwise move (the other way passes 100X), then queries.
            Assert.Equal(new[] { "TP", "TC4" }, got.Take(2));
            Assert.True(got.Skip(2).All(c => c == "TP") && got.Length > 2);
            // After the move there is exactly one status callback and one command-end callback,
            // both Idle.
            Assert.Equal(new[] { Tuple.Create(hardwareType.Turret, hardwareState.Idle) }, states);
            Assert.Equal(new[] { hardwareState.Idle }, ends.ToArray());
            Assert.Equal(hardwareState.Idle, t.CurrentState);
            // A plain position query costs a single "TP".
            string[] query = Bench.Received(() => Assert.Equal(4, Get(t, hardwareCommands.hcGetPosition).Objective));
            Assert.Equal(new[] { "TP" }, query);
        }

        [Fact]
        public void PositionWithHeightGivesTheHeightThereAndTheLowestSlot()
        {
            Turret20X t = Ready<Turret20X>();
            Move(t);
            HardwareParameters p = null;
            // hcGetPositionEx also sends only one "TP". 50000 is the height at 20X.
            string[] got = Bench.Received(() => p = Get(t, hardwareCommands.hcGetPositionEx));
            Assert.Equal(new[] { "TP" }, got);
            Assert.Equal(3, p.Objective);
            Assert.Equal(50000f, p.PositionZ);
            Assert.Equal(0, p.intValue1);   // 2X has the lowest height, fitted or not
        }

        [Fact]
        public void StopSendsTheStopAndLeavesTheTurretIdle()
        {
            Turret60X t = Ready<Turret60X>();
            HardwareParameters p;
            // A stop on an idle turret sends only "TS" and does not fail.
            string[] got = Bench.Received(() => Assert.True(t.Execute(hardwareAction.haDo, hardwareCommands.hcStop, null, out p)));
            Assert.Equal(new[] { "TS" }, got);
            Assert.Equal(hardwareState.Idle, t.CurrentState);
            Assert.InRange(Get(t, hardwareCommands.hcGetPosition).Objective, 1, 6);

            // A stop during a move ends it there: the move fails and is not sent again.
            Move(Ready<Turret4X>());
            // The device now starts from position 1. The move to 60X runs on its own thread and
            // the stop comes 400 ms into it. So exactly one "TC5" is sent, the move thread gets an
            // exception, and the turret ends short of 5. The last Move(t) shows the turret still
            // accepts moves.
            Exception moveEx = null;
            got = Bench.Received(() =>
            {
                HardwareParameters mp;
                Thread move = new Thread(() => moveEx = Record.Exception(() => t.Execute(hardwareAction.haDo, hardwareCommands.hcMove, null, out mp)));
                move.Start();
                Thread.Sleep(400);
                Assert.True(t.Execute(hardwareAction.haDo, hardwareCommands.hcStop, null, out p));
                move.Join();
            });
            Assert.NotNull(moveEx);
            Assert.Equal(1, got.Count(c => c == "TC5"));
            Assert.NotEqual(5, Get(t, hardwareCommands.hcGetPosition).Objective);
            Move(t);
        }

        [Fact]
        public void ATurretThatNeverArrivesGetsThreeTriesThenThrows()
        {
            // Starts at position 2. turret.stuck keeps the device from arriving, and finally
            // clears it even if Received throws.
            Move(Ready<Turret10X>());
            Turret40X t = Ready<Turret40X>();
            List<Tuple<hardwareType, hardwareState>> states = new List<Tuple<hardwareType, hardwareState>>();
            List<Tuple<callbackAction, float>> actions = new List<Tuple<callbackAction, float>>();
            t.statuscallbackMethod = (type, state) => states.Add(Tuple.Create(type, state));
            t.actioncallbackMethod = (action, v1, v2) => actions.Add(Tuple.Create(action, v1));
            Exception ex = null;
            string[] got;
            Bench.Control("turret.stuck", "1");
            try
            {
                HardwareParameters p;
                got = Bench.Received(() => ex = Record.Exception(() => t.Execute(hardwareAction.haDo, hardwareCommands.hcMove, null, out p)));
            }
            finally
            {
                Bench.Control("turret.stuck", "0");
            }

            Assert.NotNull(ex);
            // Three "TC4" tries are separated by two stops, each followed by a caSleep action with
            // 1000. Status goes to Error once, and the move throws instead of returning false.
            Assert.Equal(3, got.Count(c => c == "TC4"));
            Assert.Equal(2, got.Count(c => c == "TS"));
            Assert.Equal(new[] { Tuple.Create(callbackAction.caSleep, 1000f), Tuple.Create(callbackAction.caSleep, 1000f) }, actions);
            Assert.Equal(new[] { Tuple.Create(hardwareType.Turret, hardwareState.Error) }, states);
            // A fresh Turret10X reads position 2, so the turret never left.
            Assert.Equal(2, Get(Ready<Turret10X>(), hardwareCommands.hcGetPosition).Objective);
        }

        [Fact]
        public void AMoveWithNoPositionReplyFailsAndLeavesTheTurretFree()
        {
            Turret40X t = Ready<Turret40X>();
            HardwareParameters p;
            // turret.mute "TP" leaves position queries unanswered.
            Bench.Control("turret.mute", "TP");
            try
            {
                // Four unanswered "TP" and no turn command follow. Execute returns false here
                // rather than throwing, unlike the stuck case.
                Assert.Equal(new[] { "TP", "TP", "TP", "TP" }, Bench.Received(() => Assert.False(t.Execute(hardwareAction.haDo, hardwareCommands.hcMove, null, out p))));
            }
            finally
            {
                Bench.Control("turret.mute", "");
            }
            // The failed move leaves the turret able to move again.
            Move(t);
        }

        [Fact]
        public void TheTurretNeverTurnsThroughThe100XPositionToAnotherObjective()
        {
            // Starts at 60X, position 5.
            Turret60X x60 = Ready<Turret60X>();
            Move(x60);
            Assert.Contains("TA1", Move(Ready<Turret4X>()));    // 5 to 1 the short way passes 6
            Assert.Contains("TC5", Move(x60));                  // 1 to 5 the short way passes 6
            Assert.Contains("TC6", Move(Ready<Turret100X>()));  // to 100X: the short way
        }

        [Fact]
        public void ABusyTurretRefusesGet()
        {
            Turret20X t = Ready<Turret20X>();
            Exception moveEx = null;
            // The move runs on another thread. 400 ms in, a Get on the same instance throws with
            // "Turret" in its message, while the move itself still succeeds and ends at 3.
            Thread move = new Thread(() => moveEx = Record.Exception(() => Move(t)));
            move.Start();
            Thread.Sleep(400);
            HardwareParameters p;
            Exception ex = Record.Exception(() => t.Execute(hardwareAction.haGet, hardwareCommands.hcGetPosition, null, out p));
            move.Join();
            Assert.Null(moveEx);
            Assert.NotNull(ex);
            Assert.Contains("Turret", ex.Message);
            Assert.Equal(3, Get(t, hardwareCommands.hcGetPosition).Objective);
        }
    }
}
