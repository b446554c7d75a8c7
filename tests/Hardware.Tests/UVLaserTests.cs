/*
 * Drives a UVLaser through Initialize, Execute, StopNow and Shutdown against Bench, checking the
 * exact command strings the device receives as well as the returned results and parameters. Before
 * each test Bench is started with the tower level, the cap present and the hardware bypass off.
 * Run stores Execute's result and output parameters in shared fields, which the helpers and
 * assertions read afterwards. The bypass test relies on Status being called before the software
 * bypass is set.
 */
using CommonTypesParms;
using FileManager;
using HardwareBase;
using Xunit;

namespace Hardware.Tests
{
    /// <summary>
    /// The UV laser against the device stand-in: its status query answers "&amp;q" + tilt, cap,
    /// bypass and standby flags, and the 0-1-0 pulse on the standby input toggles standby.
    /// </summary>
    public class UVLaserTests
    {
        /// <summary>
        /// The standby toggle, comma-joined so that string Contains can find it inside a longer
        /// comma-joined command list.
        /// </summary>
        private static readonly string Pulse = "&s0,&s1,&s0";
        /// <summary>
        /// Output parameters and return value of the latest Execute made through Run; every helper
        /// overwrites them, so each assertion must follow the call it checks.
        /// </summary>
        private HardwareParameters got;
        private bool ret;

        /// <summary>
        /// xUnit builds a new instance per test, so Bench is restarted and the tilt, cap and bypass
        /// inputs are reset before every test.
        /// </summary>
        public UVLaserTests()
        {
            Bench.Start();
            Bench.Control("uv.tilt", "0");
            Bench.Control("uv.cap", "1");
            Bench.Control("uv.bypass", "0");
        }

        /// <summary>
        /// Requires Initialize to succeed, which leaves the laser out of standby with power zero.
        /// </summary>
        private static UVLaser Ready()
        {
            UVLaser uv = new UVLaser();
            Assert.True(uv.Initialize());
            return uv;
        }

        /// <summary>
        /// Runs Execute, keeps its parameters and result, and gives the commands the device received.
        /// </summary>
        private string[] Run(UVLaser uv, hardwareAction a, hardwareCommands c, int onOff = 0, int power = 0, bool cap = true)
        {
            HardwareParameters p = new HardwareParameters { OnOff = onOff, Power = power, boolValue = cap };
            // Bench.Received captures only what this Execute sends, so commands from earlier calls
            // are not counted.
            return Bench.Received(() => ret = uv.Execute(a, c, p, out got));
        }

        private string[] Command(UVLaser uv, hardwareCommands c, int onOff = 0, int power = 0, bool cap = true)
        {
            return Run(uv, hardwareAction.heCommand, c, onOff, power, cap);
        }

        /// <summary>
        /// With boolValue true, a power status request queries the device three times and reports
        /// in boolValue whether the laser is out of standby.
        /// </summary>
        private bool OutOfStandby(UVLaser uv)
        {
            Run(uv, hardwareAction.heStatus, hardwareCommands.heLaserPower);
            return got.boolValue;
        }

        /// <summary>
        /// cap goes in as boolValue and tells the safety check whether the cap weight is present;
        /// the returned boolValue must match the result, and O carries the laserStatus.
        /// </summary>
        private laserStatus Status(UVLaser uv, bool cap)
        {
            Run(uv, hardwareAction.heStatus, hardwareCommands.heLaserStatus, cap: cap);
            Assert.Equal(ret, got.boolValue);
            return (laserStatus)got.O;
        }

        [Fact]
        public void InitializeQueriesPulsesOutOfStandbyAndSetsPowerZero()
        {
            // The old instance leaves the device in standby, so the new Initialize must pulse it
            // out: two queries, the pulse, three queries, then power zero.
            UVLaser old = Ready();
            Command(old, hardwareCommands.heLaserStandby, 0);
            Assert.False(OutOfStandby(old));

            UVLaser uv = new UVLaser();
            string[] sent = Bench.Received(() => Assert.True(uv.Initialize()));
            Assert.Equal(new[] { "&q", "&q", "&s0", "&s1", "&s0", "&q", "&q", "&q", "&p000" }, sent);
            Assert.True(OutOfStandby(uv));
        }

        [Fact]
        public void StandbyPulsesTheInputAndIsRefusedOnATiltedTower()
        {
            UVLaser uv = Ready();
            Assert.Contains(Pulse, string.Join(",", Command(uv, hardwareCommands.heLaserStandby, 0)));
            Assert.False(OutOfStandby(uv));

            Bench.Control("uv.tilt", "1");
            // With the tower tilted the request stops after one query and sends no pulse.
            Assert.Equal(new[] { "&q" }, Command(uv, hardwareCommands.heLaserStandby, 1));
            Assert.False(OutOfStandby(uv));

            Bench.Control("uv.tilt", "0");
            Assert.Contains(Pulse, string.Join(",", Command(uv, hardwareCommands.heLaserStandby, 1)));
            Assert.True(OutOfStandby(uv));
        }

        [Fact]
        public void EmissionSendsTheSetPowerAndReportsTheFirstEmission()
        {
            UVLaser uv = Ready();
            // Percent is scaled to device units, so 40 gives 102; setting power while not emitting
            // sends nothing.
            Command(uv, hardwareCommands.heLaserPower, power: 40);
            Assert.Equal(new[] { "&q", "&p102" }, Command(uv, hardwareCommands.heEmitEnable, 1));
            // boolValue is true only on the first enable; a second enable still succeeds but
            // reports false.
            Assert.True(ret && got.boolValue);
            laserStatus st = Status(uv, true);
            Assert.True(st.laserOn);
            // The status string ends with the current power in device units.
            Assert.EndsWith("0102", st.status);

            Command(uv, hardwareCommands.heEmitEnable, 1);
            Assert.True(ret);
            Assert.False(got.boolValue);
            Assert.Equal(new[] { "&p000" }, Command(uv, hardwareCommands.heEmitEnable, 0));
            Assert.False(Status(uv, true).laserOn);
        }

        [Fact]
        public void PowerIsClampedToDeviceUnitsAndResentOnlyWhileEmitting()
        {
            UVLaser uv = Ready();
            // 100 percent is stored without being sent because emission is off; enabling then
            // sends 255.
            Assert.Empty(Command(uv, hardwareCommands.heLaserPower, power: 100));
            Assert.Equal(new[] { "&q", "&p255" }, Command(uv, hardwareCommands.heEmitEnable, 1));
            // While emitting at 255, a request for 150 sends nothing; -5 is raised to 1 unit
            // rather than 0, and 50 gives 127, so the fraction is dropped.
            Assert.Empty(Command(uv, hardwareCommands.heLaserPower, power: 150));
            Assert.Equal(new[] { "&q", "&p102" }, Command(uv, hardwareCommands.heLaserPower, power: 40));
            Assert.Equal(new[] { "&q", "&p001" }, Command(uv, hardwareCommands.heLaserPower, power: -5));
            Assert.Equal(new[] { "&q", "&p127" }, Command(uv, hardwareCommands.heLaserPower, power: 50));   // resent from 1 too
            Command(uv, hardwareCommands.heEmitEnable, 0);
        }

        [Fact]
        public void ReadPowerAndStateQueriesStandbyOnlyWhenAsked()
        {
            UVLaser uv = Ready();
            Command(uv, hardwareCommands.heLaserPower, power: 30);
            Command(uv, hardwareCommands.heEmitEnable, 1);
            // With boolValue false the stored on/off and percent come back without any query, and
            // the standby flag reads false.
            Assert.Empty(Run(uv, hardwareAction.heStatus, hardwareCommands.heLaserPower, cap: false));
            Assert.Equal(new[] { 1, 30 }, new[] { got.OnOff, got.Power });
            Assert.False(got.boolValue);
            Assert.Equal(new[] { "&q", "&q", "&q" }, Run(uv, hardwareAction.heStatus, hardwareCommands.heLaserPower));
            Assert.True(got.boolValue);
            Command(uv, hardwareCommands.heEmitEnable, 0);
        }

        [Fact]
        public void SafetyCheckRefusesOnTiltAndOnAMissingCapWithoutBothBypasses()
        {
            UVLaser uv = Ready();
            // LogFile supplies the expected refusal texts by message id.
            LogFile log = new LogFile();
            Bench.Control("uv.tilt", "1");
            laserStatus st = Status(uv, true);
            Assert.False(ret);
            Assert.True(st.goodread && st.towerTilted);
            Assert.Equal(log.GetMessage(msgID.laserOpsTowerTilt), got.stringValue);

            Bench.Control("uv.tilt", "0");
            Assert.True(Status(uv, true).goodread && ret && got.stringValue == "");
            // Without the cap weight the check refuses unless both the hardware bypass and the
            // software interlock bypass are on.
            Status(uv, false);
            Assert.False(ret);
            Assert.Equal(log.GetMessage(msgID.laserOpsNoCapWeight), got.stringValue);

            Bench.Control("uv.bypass", "1");
            Assert.True(Status(uv, false).bypassInterlock);
            Assert.False(ret);
            Assert.Equal(log.GetMessage(msgID.laserOpsSWInterlockOn), got.stringValue);

            // Setting the software bypass after the hardware bypass has been read as on lets the
            // check pass with an empty message.
            Run(uv, hardwareAction.heSet, hardwareCommands.heLaserSWInterlock);
            Assert.True(Status(uv, false).swInterlockBypass && ret && got.stringValue == "");
        }

        [Fact]
        public void SoftwareBypassLeavesStandbyOnlyWithTheHardwareBypass()
        {
            UVLaser uv = Ready();
            Command(uv, hardwareCommands.heLaserStandby, 0);
            Status(uv, false);   // reads the hardware bypass: off
            // Because the hardware bypass was read as off, the software bypass sends nothing and
            // the laser stays in standby.
            Assert.Empty(Run(uv, hardwareAction.heSet, hardwareCommands.heLaserSWInterlock));
            Assert.False(OutOfStandby(uv));

            Bench.Control("uv.bypass", "1");
            Status(uv, false);
            Assert.Contains(Pulse, string.Join(",", Run(uv, hardwareAction.heSet, hardwareCommands.heLaserSWInterlock)));
            Assert.True(OutOfStandby(uv));
        }

        [Fact]
        public void StopNowSendsPowerZeroAndShutdownThenGoesToStandby()
        {
            UVLaser uv = Ready();
            Command(uv, hardwareCommands.heLaserPower, power: 40);
            Command(uv, hardwareCommands.heEmitEnable, 1);
            // StopNow sends only power zero and leaves standby alone; Shutdown sends power zero
            // first and then the pulse into standby.
            Assert.Equal(new[] { "&p000" }, Bench.Received(() => Assert.True(uv.StopNow())));

            string[] sent = Bench.Received(() => Assert.True(uv.Shutdown()));
            Assert.Equal("&p000", sent[0]);
            Assert.Contains(Pulse, string.Join(",", sent));
            Assert.False(OutOfStandby(uv));
        }
    }
}
