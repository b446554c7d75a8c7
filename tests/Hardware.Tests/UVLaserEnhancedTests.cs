/*
 * Checks UVLaserEnhanced against the laser device that Bench drives, with the tilt, cap and bypass
 * inputs reset for each test. Run sends one Execute and keeps its result in ret and its output in
 * got; the next call overwrites both. Status reads the status record out of got.O. The cut methods
 * are checked by the exact commands they send, in order.
 */
using System.IO;
using CommonTypesParms;
using HardwareBase;
using Xunit;

namespace Hardware.Tests
{
    /// <summary>
    /// The enhanced UV laser against the device stand-in: emission is the level of the standby
    /// input, and a cut is bracketed by threshold, frequency and standby 0, then "&amp;d".
    /// </summary>
    public class UVLaserEnhancedTests
    {
        private HardwareParameters got;
        private bool ret;

        public UVLaserEnhancedTests()
        {
            Bench.Start();
            // tilt 0, cap 1 and bypass 0 are the baseline each test starts from. Tests change them
            // through Bench.Control.
            Bench.Control("uv.tilt", "0");
            Bench.Control("uv.cap", "1");
            Bench.Control("uv.bypass", "0");
        }

        private static UVLaserEnhanced Ready()
        {
            UVLaserEnhanced uv = new UVLaserEnhanced();
            // Initialize must send no command at all.
            Assert.Empty(Bench.Received(() => Assert.True(uv.Initialize())));
            return uv;
        }

        /// <summary>
        /// onOff, power and cap go into OnOff, Power and boolValue; cap defaults to true.
        /// </summary>
        private string[] Run(UVLaser uv, hardwareAction a, hardwareCommands c, int onOff = 0, int power = 0, bool cap = true)
        {
            HardwareParameters p = new HardwareParameters { OnOff = onOff, Power = power, boolValue = cap };
            return Bench.Received(() => ret = uv.Execute(a, c, p, out got));
        }

        private laserStatus Status(UVLaser uv, bool cap)
        {
            Run(uv, hardwareAction.heStatus, hardwareCommands.heLaserStatus, cap: cap);
            return (laserStatus)got.O;
        }

        [Fact]
        public void InitializeReadsTheThresholdThatTheCutBracketSends()
        {
            UVLaserEnhanced uv = null;
            // Ready runs inside WithConfig, so Initialize reads 41.5 instead of 33.0. That value
            // shows up in the "&i" command that opens the cut bracket.
            Bench.WithConfig("ehlaserthreshold.xml", "33.0", "41.5", () => uv = Ready());
            Assert.Equal(new[] { "&i1415", "&f1000", "&s0" }, Bench.Received(() => Assert.True(uv.PreCutCommanding())));
            Assert.Equal(new[] { "&d" }, Bench.Received(() => Assert.True(uv.PostCutCommanding())));
            // a file that cannot be read leaves the default 33.0
            string file = Path.Combine(Bench.Dir, "ehlaserthreshold.xml");
            // Moving the file aside makes it unreadable for one Ready. finally moves it back even
            // if Ready throws.
            File.Move(file, file + ".off");
            try
            {
                uv = Ready();
            }
            finally
            {
                File.Move(file + ".off", file);
            }
            Assert.Equal("&i1330", Bench.Received(() => uv.PreCutCommanding())[0]);
        }

        [Fact]
        public void TurnOnSendsThePowerOpensTheInputAndSendsPowerChangesDuringTheCut()
        {
            UVLaserEnhanced uv = Ready();
            // A power set outside a cut is stored but sends nothing.
            Assert.Empty(Run(uv, hardwareAction.heCommand, hardwareCommands.heLaserPower, power: 500));
            // TurnOnLaser opens the bracket, sends the stored power, then opens the input with
            // "&s1".
            Assert.Equal(new[] { "&i1330", "&f1000", "&s0", "&p0500", "&s1" }, Bench.Received(() => Assert.True(uv.TurnOnLaser())));
            Assert.EndsWith("10500", Status(uv, true).status);   // input 1, power 500
            // During the cut, each power change is sent at once.
            Assert.Equal(new[] { "&p0750" }, Run(uv, hardwareAction.heCommand, hardwareCommands.heLaserPower, power: 750));

            Assert.Equal(new[] { "&s0", "&d" }, Bench.Received(() => Assert.True(uv.TurnOffLaser())));
            // After TurnOffLaser closes the cut, power changes are stored silently again.
            Assert.Empty(Run(uv, hardwareAction.heCommand, hardwareCommands.heLaserPower, power: 600));
        }

        [Fact]
        public void SingleShotOpensTheInputForItsDurationWithinACut()
        {
            UVLaserEnhanced uv = Ready();
            Run(uv, hardwareAction.heCommand, hardwareCommands.heLaserPower, power: 300);
            // One shot is a whole cut: the bracket and power, then the input opened and closed
            // after the duration, then "&d".
            string[] sent = Bench.Received(() => Assert.True(uv.FireSingleLaserShot(50)));
            Assert.Equal(new[] { "&i1330", "&f1000", "&s0", "&p0300", "&s1", "&s0", "&d" }, sent);
        }

        [Fact]
        public void ThresholdUnansweredFiresNothing()
        {
            UVLaserEnhanced uv = Ready();
            Run(uv, hardwareAction.heCommand, hardwareCommands.heLaserPower, power: 500);
            // uv.mute "&i1" leaves threshold commands unanswered. Each call then stops after its
            // "&i" and returns false, sending no power or input command.
            Bench.Control("uv.mute", "&i1");
            try
            {
                Assert.Equal(new[] { "&i1330", "&i1330" }, Bench.Received(() =>
                {
                    Assert.False(uv.TurnOnLaser());
                    Assert.False(uv.FireSingleLaserShot(50));
                }));
            }
            finally
            {
                Bench.Control("uv.mute", "");
            }
        }

        [Fact]
        public void PulseFrequencyIsSentInFourDigits()
        {
            UVLaserEnhanced uv = Ready();
            // 800 is zero-padded to four digits.
            Assert.Equal(new[] { "&f0800" }, Bench.Received(() => uv.SetPulseFrequency(800)));
        }

        [Fact]
        public void EmissionIsTheInputLevelAfterTheSafetyCheck()
        {
            UVLaserEnhanced uv = Ready();
            Run(uv, hardwareAction.heCommand, hardwareCommands.heLaserPower, power: 400);
            // Enabling emission sends "&q" first and only then "&s1". The stored power is not sent
            // again.
            Assert.Equal(new[] { "&q", "&s1" }, Run(uv, hardwareAction.heCommand, hardwareCommands.heEmitEnable, 1));
            Assert.True(ret);
            Assert.True(got.boolValue);     // the first emission
            laserStatus st = Status(uv, true);
            Assert.True(st.laserOn);
            Assert.Equal('1', st.status[6]);
            Assert.Equal(new[] { "&s0" }, Run(uv, hardwareAction.heCommand, hardwareCommands.heEmitEnable, 0));
            // A second enable reports false in boolValue.
            Run(uv, hardwareAction.heCommand, hardwareCommands.heEmitEnable, 1);
            Assert.False(got.boolValue);
            Run(uv, hardwareAction.heCommand, hardwareCommands.heEmitEnable, 0);

            Bench.Control("uv.tilt", "1");
            // With the tower tilted the check fails: no "&s1" is sent, Execute returns false, and
            // the status record shows the tilt.
            Assert.Equal(new[] { "&q" }, Run(uv, hardwareAction.heCommand, hardwareCommands.heEmitEnable, 1));
            Assert.False(ret);
            Assert.True(Status(uv, true).towerTilted);
            Assert.False(ret);
            Bench.Control("uv.tilt", "0");
            // Even after the tilt clears, Status with cap false still leaves ret false.
            Status(uv, false);
            Assert.False(ret);
        }

        [Fact]
        public void ShutdownSendsNothing()
        {
            UVLaserEnhanced uv = Ready();
            // Shutdown returns true and sends nothing.
            Assert.Empty(Bench.Received(() => Assert.True(uv.Shutdown())));
        }
    }
}
