/*
 * Checks the microscope lamp driver by recording, through Bench, the "$" commands it sends and by
 * reading its state back through Execute. Ready gives an initialized lamp. Run asserts that
 * Execute succeeds and keeps its output in got, and Set, State and Ratio are narrower uses of Run.
 * Bench.WithConfig changes lamp.xml text while a new lamp is made ready, so the brightness tests
 * can load other values.
 */
using CommonTypesParms;
using HardwareBase;
using Xunit;

namespace Hardware.Tests
{
    /// <summary>
    /// The microscope lamp against the device stand-in, which answers every "$" command with the
    /// state it now has ("$L" on, "P" power, "D" diffuser position). lamp.xml: diffuser positions
    /// none 0, top 120, bottom 240; brightness low 0.5, medium 1, high 1.5, no diffuser 0.8.
    /// </summary>
    public class MicroscopeLampTests
    {
        private HardwareParameters got;

        public MicroscopeLampTests()
        {
            Bench.Start();
        }

        private static MicroscopeLamp Ready()
        {
            MicroscopeLamp lamp = new MicroscopeLamp();
            Assert.True(lamp.Initialize());
            return lamp;
        }

        private string[] Run(MicroscopeLamp lamp, hardwareAction a, hardwareCommands c, int i1 = 0, int i2 = 0, int power = 0, int onOff = 0)
        {
            HardwareParameters p = new HardwareParameters { intValue1 = i1, intValue2 = i2, Power = power, OnOff = onOff };
            // Every call here is expected to succeed, so a refusal fails inside Run.
            return Bench.Received(() => Assert.True(lamp.Execute(a, c, p, out got)));
        }

        private string[] Set(MicroscopeLamp lamp, hardwareCommands c, int i1 = 0, int power = 0, int onOff = 0)
        {
            return Run(lamp, hardwareAction.SetConfigurationElement, c, i1, 0, power, onOff);
        }

        private int[] State(MicroscopeLamp lamp)
        {
            Run(lamp, hardwareAction.GetConfigurationElement, hardwareCommands.microscopeLampConfigurationGet);
            return new[] { got.Power, got.OnOff, got.intValue1 };
        }

        private float Ratio(MicroscopeLamp lamp, brightnessID from, brightnessID to)
        {
            // The multiplier comes from the configured values alone; nothing is sent.
            Assert.Empty(Run(lamp, hardwareAction.GetConfigurationElement, hardwareCommands.microscopeLampBrightnessGet, (int)from, (int)to));
            return got.singleValue1;
        }

        [Fact]
        public void InitializeMovesTheBottomDiffuserInSwitchesOnAndSetsPower75()
        {
            MicroscopeLamp lamp = new MicroscopeLamp();
            // Initialize moves the diffuser before switching on and sets power last, with power
            // padded to three digits.
            Assert.Equal(new[] { "$D240", "$L1", "$P075" }, Bench.Received(() => Assert.True(lamp.Initialize())));
            // The device answers with its whole state, so the last reply joins switch, power and
            // diffuser.
            Assert.Equal("$L1P075D240", lamp.firmwareComm.commandReturnString);
            Assert.Equal(new[] { 75, 1, (int)lampDiffState.lampBottomDiffuser }, State(lamp));
        }

        [Fact]
        public void PowerSwitchAndRawDiffuserMoveAreSentAndKept()
        {
            MicroscopeLamp lamp = Ready();
            // Power is clamped to 100 at the top and, as the last call shows, to 0 at the bottom.
            Assert.Equal(new[] { "$P100" }, Set(lamp, hardwareCommands.microscopeLampPowerSet, power: 120));
            Assert.Equal(new[] { "$L0" }, Set(lamp, hardwareCommands.microscopeLampSet, onOff: 0));
            // microscopeLamp sends intValue1 as a raw diffuser position, padded to three digits,
            // rather than a configured one.
            Assert.Equal(new[] { "$D042" }, Set(lamp, hardwareCommands.microscopeLamp, 42));
            Assert.Equal("$L0P100D042", lamp.firmwareComm.commandReturnString);
            // The reply shows the raw position 42, yet the driver still reports the bottom
            // diffuser it last selected.
            Assert.Equal(new[] { 100, 0, (int)lampDiffState.lampBottomDiffuser }, State(lamp));
            Assert.Equal(new[] { "$P000" }, Set(lamp, hardwareCommands.microscopeLampPowerSet, power: -3));
        }

        [Fact]
        public void DiffuserSelectMovesToTheConfiguredPositionAndGivesTheMultiplier()
        {
            MicroscopeLamp lamp = Ready();
            // The lamp starts on the bottom diffuser from Initialize, and each multiplier is
            // relative to the selection before it.
            Assert.Equal(new[] { "$D120" }, Set(lamp, hardwareCommands.microscopeLampDiffuserSelect, (int)lampDiffState.lampTopDiffuser));
            // The three results fit new brightness over old, with bottom read as medium 1, top as
            // high 1.5 and none as low 0.5: 1.5 / 1, then 0.5 / 1.5, then 1 / 0.5 = 2.
            Assert.Equal(1.5f, got.singleValue1, 4);
            Assert.Equal(new[] { "$D000" }, Set(lamp, hardwareCommands.microscopeLampDiffuserSelect, (int)lampDiffState.lampNoDiffuser));
            Assert.Equal(0.5f / 1.5f, got.singleValue1, 4);
            Assert.Equal(new[] { "$D240" }, Set(lamp, hardwareCommands.microscopeLampDiffuserSelect, (int)lampDiffState.lampBottomDiffuser));
            Assert.Equal(2f, got.singleValue1, 4);
            // The diffuser moves leave power and switch unchanged.
            Assert.Equal("$L1P075D240", lamp.firmwareComm.commandReturnString);
        }

        [Fact]
        public void BrightnessMultiplierIsNewOverOldWithTheNoDiffuserAndZeroCases()
        {
            MicroscopeLamp lamp = Ready();
            // Low to high is 1.5 / 0.5 = 3, and no diffuser to medium is 1 / 0.8 = 1.25.
            Assert.Equal(3f, Ratio(lamp, brightnessID.bidLow, brightnessID.bidHigh), 4);
            Assert.Equal(1.25f, Ratio(lamp, brightnessID.bidNoDiffuser, brightnessID.bidMedium), 4);
            // Toward no diffuser the result is the no-diffuser value itself, 0.8, not 0.8 / 1.5.
            Assert.Equal(0.8f, Ratio(lamp, brightnessID.bidHigh, brightnessID.bidNoDiffuser), 4);
            // An unknown brightness id gives 1, which leaves brightness as it is.
            Assert.Equal(1f, Ratio(lamp, (brightnessID)(-1), brightnessID.bidHigh));

            // With the no-diffuser brightness set to 0, ratios both to and from it give 1.
            Bench.WithConfig("lamp.xml", "1.5 0.8", "1.5 0", () => lamp = Ready());
            Assert.Equal(1f, Ratio(lamp, brightnessID.bidNoDiffuser, brightnessID.bidHigh));
            Assert.Equal(1f, Ratio(lamp, brightnessID.bidMedium, brightnessID.bidNoDiffuser));
            // With low set to 0, low to high gives 1.5, the high value alone, instead of dividing
            // by zero.
            Bench.WithConfig("lamp.xml", "0.5 1 1.5", "0 1 1.5", () => lamp = Ready());
            Assert.Equal(1.5f, Ratio(lamp, brightnessID.bidLow, brightnessID.bidHigh), 4);
        }

        [Fact]
        public void ShutdownSetsPower50AndSwitchesOff()
        {
            MicroscopeLamp lamp = Ready();
            // Shutdown lowers power to 50 before switching off.
            Assert.Equal(new[] { "$P050", "$L0" }, Bench.Received(() => Assert.True(lamp.Shutdown())));
            // State is called once per element, and each call is a fresh get.
            Assert.Equal(new[] { 50, 0 }, new[] { State(lamp)[0], State(lamp)[1] });
            Assert.StartsWith("$L0P050", lamp.firmwareComm.commandReturnString);
        }
    }
}
