/*
 * Checks the IR laser driver by recording, through Bench, the command strings each Execute sends,
 * then asserting on those strings, the return flag and the output parameters. The constructor
 * resets the tilt, cap and bypass controls so every test starts level, capped and without the
 * hardware bypass. Ready gives an initialized idle laser. Run keeps each call's result in the
 * shared ret and got fields, Set fills the parameter block for setting calls, and Read runs the
 * safety query.
 */
using System.Reflection;
using CommonTypesParms;
using FileManager;
using HardwareBase;
using Xunit;

namespace Hardware.Tests
{
    /// <summary>
    /// The IR laser against the device stand-in: "%B", "%P", "%D" set bias, power and duration,
    /// "%F" fires, "%Q" answers tilt, cap and bypass flags.
    /// </summary>
    public class IRLaserTests
    {
        /// <summary>
        /// Output block of the most recent Run; the assertions read it right after the call that
        /// filled it.
        /// </summary>
        private HardwareParameters got;
        private bool ret;

        public IRLaserTests()
        {
            Bench.Start();
            Bench.Control("ir.tilt", "0");
            Bench.Control("ir.cap", "1");
            Bench.Control("ir.bypass", "0");
        }

        private static IRLaser Ready()
        {
            IRLaser ir = new IRLaser();
            // Initialize has to send nothing and leave the laser Idle.
            Assert.Empty(Bench.Received(() => Assert.True(ir.Initialize())));
            Assert.Equal(hardwareState.Idle, ir.CurrentState);
            return ir;
        }

        private string[] Run(IRLaser ir, hardwareAction a, hardwareCommands c, HardwareParameters p)
        {
            return Bench.Received(() => ret = ir.Execute(a, c, p, out got));
        }

        private string[] Set(IRLaser ir, hardwareCommands c, int bias = 0, int power = 0, int duration = 0, int onOff = 0, bool cap = true)
        {
            // The same mapping is used throughout: intValue1 is bias, Power is power, intValue2 is
            // duration and OnOff is the switch. boolValue says whether the cap is present; it
            // defaults to true, so a shot sees a cap.
            HardwareParameters p = new HardwareParameters { intValue1 = bias, Power = power, intValue2 = duration, OnOff = onOff, boolValue = cap };
            return Run(ir, hardwareAction.SetConfigurationElement, c, p);
        }

        private laserStatus Read(IRLaser ir, bool cap)
        {
            // The query sends exactly "%Q". The method's return must match got.boolValue, and
            // got.O carries the decoded laserStatus.
            Assert.Equal(new[] { "%Q" }, Run(ir, hardwareAction.GetConfigurationElement, hardwareCommands.irLaserRead, new HardwareParameters { boolValue = cap }));
            Assert.Equal(ret, got.boolValue);
            return (laserStatus)got.O;
        }

        [Fact]
        public void ConfigureSendsOnlyChangedValuesClampedAndKeepsThem()
        {
            IRLaser ir = Ready();
            // Values go out as power, duration, bias whatever the argument order, with duration
            // padded to four digits and bias to two.
            Assert.Equal(new[] { "%P50", "%D0100", "%B05" }, Set(ir, hardwareCommands.irLaserConfigurationSet, 5, 50, 100));
            Assert.True(ret);
            // The same values again send nothing, so only changed values are sent.
            Assert.Empty(Set(ir, hardwareCommands.irLaserConfigurationSet, 5, 50, 100));

            // Values are clamped before sending: bias 0 rises to 1, power 150 falls to 99 and
            // duration 5000 falls to 1024.
            Assert.Equal(new[] { "%P99", "%D1024", "%B01" }, Set(ir, hardwareCommands.irLaserConfigurationSet, 0, 150, 5000));
            Assert.Equal("%B01", ir.firmwareComm.commandReturnString);
            // The stored configuration holds the clamped values, not the requested ones.
            Run(ir, hardwareAction.GetConfigurationElement, hardwareCommands.irLaserConfigurationGet, null);
            Assert.Equal(new[] { 1, 99, 1024 }, new[] { got.intValue1, got.Power, got.intValue2 });
        }

        [Fact]
        public void ShotIsFiredAfterTheSafetyCheckAndTheUncheckedShotWithout()
        {
            IRLaser ir = Ready();
            // A checked shot queries the interlocks first, then sends power and duration, then
            // fires.
            Assert.Equal(new[] { "%Q", "%P60", "%D0200", "%F" }, Set(ir, hardwareCommands.irLaserShot, power: 60, duration: 200));
            Assert.True(ret);
            Assert.Equal("%F", ir.firmwareComm.commandReturnString.Substring(0, 2));

            Bench.Control("ir.tilt", "1");
            // With the tower tilted the check fails, so only the query goes out and Execute
            // returns false.
            Assert.Equal(new[] { "%Q" }, Set(ir, hardwareCommands.irLaserShot, power: 60, duration: 200));
            Assert.False(ret);
            // irLaserSet fires with no safety query even while tilted, and switching it off sends
            // nothing.
            Assert.Equal(new[] { "%F" }, Set(ir, hardwareCommands.irLaserSet, onOff: 1));
            Assert.Empty(Set(ir, hardwareCommands.irLaserSet, onOff: 0));
        }

        [Fact]
        public void SafetyCheckRefusesOnTiltAndOnAMissingCapWithoutBothBypasses()
        {
            IRLaser ir = Ready();
            LogFile log = new LogFile();
            Bench.Control("ir.tilt", "1");
            laserStatus st = Read(ir, true);
            Assert.False(ret);
            Assert.True(st.goodread && st.towerTilted);
            Assert.Equal(log.GetMessage(msgID.IRTowerTilted), got.stringValue);

            Bench.Control("ir.tilt", "0");
            // A passing check returns true with an empty message.
            Assert.True(Read(ir, true).goodread && ret && got.stringValue == "");
            Read(ir, false);
            Assert.False(ret);
            Assert.Equal(log.GetMessage(msgID.IRCapMissingNoBypass), got.stringValue);

            Bench.Control("ir.bypass", "1");
            // The hardware bypass alone shows in the status but is still refused, now with the
            // message about the missing software bypass.
            Assert.True(Read(ir, false).bypassInterlock);
            Assert.False(ret);
            Assert.Equal(log.GetMessage(msgID.IRCapMissingNoSwBypass), got.stringValue);

            HardwareParameters bypass = new HardwareParameters { boolValue = true };
            // The software bypass is a debug setting and sends nothing; with both bypasses set, a
            // missing cap passes.
            Assert.Empty(Run(ir, hardwareAction.SetDebugElement, hardwareCommands.irLaserBypassSwInterlock, bypass));
            Assert.True(Read(ir, false).swInterlockBypass && ret && got.stringValue == "");
        }

        [Fact]
        public void SpotTableStoresARowPerSpotSizeWithoutSending()
        {
            IRLaser ir = Ready();
            // The spot size in singleValue1 picks the table row: 2.7 lands in row 2, so it is
            // truncated, not rounded.
            HardwareParameters p = new HardwareParameters { singleValue1 = 2.7f, intValue1 = 7, Power = 40, intValue2 = 300 };
            Assert.Empty(Run(ir, hardwareAction.SetDebugElement, hardwareCommands.irLaserSpotConfigurationSet, p));
            Assert.True(ret);
            // The table is private and is read by reflection; each row holds bias, power and
            // duration in that order.
            int[,] table = (int[,])typeof(IRLaser).GetField("irConfigurations", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ir);
            Assert.Equal(new[] { 7, 40, 300 }, new[] { table[2, 0], table[2, 1], table[2, 2] });
        }
    }
}
