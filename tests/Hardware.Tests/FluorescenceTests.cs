/*
 * Checks the Fluorescence driver one command at a time. Each test calls Execute with a
 * hardwareAction and hardwareCommands pair, then compares the strings the unit received, the
 * success flag, any message in stringValue, and the status read back with STATUS. The lamp,
 * shutter, timed exposure and clear-alarm commands read the status (+QS) first and refuse when a
 * precondition fails, while CONNECT, front-panel locks and value settings go out without that
 * read. Tests do not assume the lamp state an earlier test left, so helpers such as Lamp read it
 * before changing it, and each Bench.Control setting is reset in a finally block.
 */
using System.Diagnostics;
using System.Threading;
using CommonTypesParms;
using HardwareBase;
using Xunit;

namespace Hardware.Tests
{
    /// <summary>
    /// The fluorescence unit through Execute, against the device stand-in: on the shared link its
    /// commands carry "+", on its own port (COM4) they do not.
    /// </summary>
    public class FluorescenceTests
    {
        /// <summary>
        /// Static, so the port-4 devices are started once for the whole class even though xUnit
        /// makes a new instance per test.
        /// </summary>
        private static bool ownPortStarted = false;

        public FluorescenceTests()
        {
            Bench.Start();
        }

        private static Fluorescence Connected()
        {
            Fluorescence f = new Fluorescence();
            // Initialize's result is not asserted; tests check the connection through CONNECT or
            // through the commands it sends.
            f.Initialize();
            return f;
        }

        private static bool Run(Fluorescence f, hardwareAction a, hardwareCommands c, HardwareParameters p, out HardwareParameters r)
        {
            // A null parameter set is replaced by an empty one, so these tests never hand Execute
            // null.
            return f.Execute(a, c, p ?? new HardwareParameters(), out r);
        }

        private static bool Set(Fluorescence f, hardwareCommands c, int onOff, out string text)
        {
            HardwareParameters r;
            // Both OnOff and boolValue carry the switch, 1 meaning on, so the helper need not know
            // which field a command reads.
            bool ok = Run(f, hardwareAction.SET, c, new HardwareParameters { OnOff = onOff, boolValue = onOff == 1 }, out r);
            // A refused command's message comes back in stringValue.
            text = r.stringValue;
            return ok;
        }

        private static fluorUnitStatus Status(Fluorescence f)
        {
            HardwareParameters r;
            Assert.True(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.STATUS, null, out r));
            // STATUS returns the decoded status object in O.
            return (fluorUnitStatus)r.O;
        }

        /// <summary>
        /// Brings the lamp to the state asked for, whatever it was.
        /// </summary>
        private static void Lamp(Fluorescence f, bool on)
        {
            string text;
            // A LAMPON that matches the current state is refused, so the status is read first and
            // the command sent only on a change.
            if (Status(f).LampOn != on)
                Assert.True(Set(f, hardwareCommands.LAMPON, on ? 1 : 0, out text));
        }

        /// <summary>
        /// Lamp on and shutter closed: status 0x1A.
        /// </summary>
        private static void LampOnShutterClosed(Fluorescence f)
        {
            string text;
            Lamp(f, true);
            Assert.True(Set(f, hardwareCommands.SHUTTEROPEN, 0, out text));
        }

        [Fact]
        public void InitializeSendsTheInitStringsAndReadsTheStatus()
        {
            Fluorescence f = null;
            // Connect, front-panel unlock, then a status read; the unlock is why FrontLocked reads
            // false afterwards.
            Assert.Equal(new[] { "+CN", "+PU", "+QS" }, Bench.Received(() => f = Connected()));
            HardwareParameters r;
            // CONNECT as a RETRIEVEOBJ sends nothing and reports in boolValue whether the unit is
            // initialized.
            Assert.True(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.CONNECT, null, out r));
            Assert.True(r.boolValue);
            Assert.False(Status(f).FrontLocked);
        }

        [Fact]
        public void ConnectBringsBackAUnitThatDroppedTheLink()
        {
            Fluorescence f = Connected();
            try
            {
                // With remote at 0 the link is down; the status query goes out twice, the original
                // and one retry, and fails.
                Bench.Control("fluorescence.remote", "0");
                HardwareParameters r;
                Assert.Equal(new[] { "+QS", "+QS" }, Bench.Received(() =>
                    Assert.False(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.STATUS, null, out r))));
                string text;
                // SET CONNECT sends +CN alone, with no status check, and the next status read
                // succeeds again.
                Assert.Equal(new[] { "+CN" }, Bench.Received(() => Assert.True(Set(f, hardwareCommands.CONNECT, 0, out text))));
                Assert.False(Status(f).Alarm);
            }
            finally
            {
                Bench.Control("fluorescence.remote", "1");
            }
        }

        [Fact]
        public void LampSwitchesOnAndOff()
        {
            Fluorescence f = Connected();
            Lamp(f, false);
            string text;
            // The lamp is switched only after a status read confirms it is off.
            Assert.Equal(new[] { "+QS", "+LN" }, Bench.Received(() => Assert.True(Set(f, hardwareCommands.LAMPON, 1, out text))));
            fluorUnitStatus s = Status(f);
            Assert.True(s.LampOn && s.LampReady);
            Assert.Equal(new[] { "+QS", "+LF" }, Bench.Received(() => Assert.True(Set(f, hardwareCommands.LAMPON, 0, out text))));
            Assert.False(Status(f).LampOn);
        }

        [Fact]
        public void ShutterOpensAndClosesWithTheLampReady()
        {
            Fluorescence f = Connected();
            Lamp(f, true);
            string text;
            // Opening needs a ready lamp, checked with +QS before +OS.
            Assert.Equal(new[] { "+QS", "+OS" }, Bench.Received(() => Assert.True(Set(f, hardwareCommands.SHUTTEROPEN, 1, out text))));
            fluorUnitStatus s = Status(f);
            Assert.True(s.Shutter && !s.ShutterHome);
            Assert.Equal(new[] { "+QS", "+CS" }, Bench.Received(() => Assert.True(Set(f, hardwareCommands.SHUTTEROPEN, 0, out text))));
            s = Status(f);
            Assert.True(!s.Shutter && s.ShutterHome);

            // A shutter left open when the lamp goes off still closes.
            Assert.True(Set(f, hardwareCommands.SHUTTEROPEN, 1, out text));
            Lamp(f, false);
            // Closing has no lamp precondition: with the lamp off, the status read still leads to
            // +CS.
            Assert.Equal(new[] { "+QS", "+CS" }, Bench.Received(() => Assert.True(Set(f, hardwareCommands.SHUTTEROPEN, 0, out text))));
            Assert.False(Status(f).Shutter);
        }

        /// <summary>
        /// Polls STATUS every 100 ms, one +QS per poll, and fails the test if the shutter is still
        /// open after the given seconds.
        /// </summary>
        private static void ShutterClosesBy(Fluorescence f, double seconds)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (Status(f).Shutter)
            {
                Assert.True(w.Elapsed.TotalSeconds < seconds, "the timed exposure did not end");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void TimedExposureOpensTheShutterForTheExposureTime()
        {
            Fluorescence f = Connected();
            Lamp(f, true);
            HardwareParameters r;
            Assert.True(Run(f, hardwareAction.SETVALUE, hardwareCommands.EXPOSURETIME, new HardwareParameters { intValue1 = 80 }, out r));
            string text;
            // A timed exposure needs the lamp on and the shutter closed, so one status read
            // precedes +TE, and the shutter reports open at once.
            Assert.Equal(new[] { "+QS", "+TE" }, Bench.Received(() => Assert.True(Set(f, hardwareCommands.TIMEDEXPOSURE, 1, out text))));
            Assert.True(Status(f).Shutter);
            ShutterClosesBy(f, 2);

            // With a timed exposure set, opening the shutter runs the exposure, for the exposure
            // time set after the last one ended.
            Assert.True(Run(f, hardwareAction.SETVALUE, hardwareCommands.EXPOSURETIME, new HardwareParameters { intValue1 = 150 }, out r));
            // Setting the flag with SETVALUE turns later SHUTTEROPEN commands into timed
            // exposures.
            Assert.True(Run(f, hardwareAction.SETVALUE, hardwareCommands.TIMEDEXPOSURE, new HardwareParameters { boolValue = true }, out r));
            // Two status reads precede +TE, which goes out in place of +OS.
            Assert.Equal(new[] { "+QS", "+QS", "+TE" }, Bench.Received(() => Assert.True(Set(f, hardwareCommands.SHUTTEROPEN, 1, out text))));
            // One second in, the shutter is still open under the 150 setting.
            Thread.Sleep(1000);
            Assert.True(Status(f).Shutter);
            ShutterClosesBy(f, 2);
        }

        [Fact]
        public void FrontPanelLocksAndUnlocks()
        {
            Fluorescence f = Connected();
            string text;
            // Locking and unlocking send no status read first.
            Assert.Equal(new[] { "+PL" }, Bench.Received(() => Set(f, hardwareCommands.LOCKFRONTPANEL, 1, out text)));
            Assert.True(Status(f).FrontLocked);
            Assert.Equal(new[] { "+PU" }, Bench.Received(() => Set(f, hardwareCommands.LOCKFRONTPANEL, 0, out text)));
            Assert.False(Status(f).FrontLocked);
        }

        [Fact]
        public void ClearAlarmIsSentOnlyWhileTheAlarmIsRaised()
        {
            Fluorescence f = Connected();
            try
            {
                Bench.Control("fluorescence.alarm", "1");
                string text;
                // With the alarm raised, the status read finds it and +CA follows.
                Assert.Equal(new[] { "+QS", "+CA" }, Bench.Received(() => Assert.True(Set(f, hardwareCommands.CLEARALARM, 0, out text))));
                Assert.False(Status(f).Alarm);
                // Now that the alarm is clear, only the status read runs and the command reports
                // failure.
                Assert.Equal(new[] { "+QS" }, Bench.Received(() => Assert.False(Set(f, hardwareCommands.CLEARALARM, 0, out text))));
            }
            finally
            {
                Bench.Control("fluorescence.alarm", "0");
            }
        }

        private static fluorGetValues Info(Fluorescence f, hardwareCommands c, fluorGetState which)
        {
            HardwareParameters r;
            // intValue1 carries the fluorGetState selector; the reply object comes back in O.
            Assert.True(Run(f, hardwareAction.RETRIEVEOBJ, c, new HardwareParameters { intValue1 = (int)which }, out r));
            return (fluorGetValues)r.O;
        }

        [Fact]
        public void IntensityAndExposureTimeAreClampedToTheirRanges()
        {
            Fluorescence f = Connected();
            HardwareParameters r;
            Assert.Equal(new[] { "+SI4", "+SI0" }, Bench.Received(() =>
            {
                // 7 is clamped down to 4 and -1 up to 0, so intensity runs 0 to 4.
                Assert.True(Run(f, hardwareAction.SETVALUE, hardwareCommands.INTENSITY, new HardwareParameters { intValue1 = 7 }, out r));
                Assert.True(Run(f, hardwareAction.SETVALUE, hardwareCommands.INTENSITY, new HardwareParameters { intValue1 = -1 }, out r));
            }));
            Assert.Equal(new[] { "+SE0005", "+SE9999" }, Bench.Received(() =>
            {
                // Exposure time goes out as four zero-padded digits; 5 lies inside the range and
                // is kept, while 12000 clamps to 9999.
                Assert.True(Run(f, hardwareAction.SETVALUE, hardwareCommands.EXPOSURETIME, new HardwareParameters { intValue1 = 5 }, out r));
                Assert.True(Run(f, hardwareAction.SETVALUE, hardwareCommands.EXPOSURETIME, new HardwareParameters { intValue1 = 12000 }, out r));
            }));
            // The info reads return the clamped values last sent, not the values asked for.
            Assert.Equal(0, Info(f, hardwareCommands.FLUORINFO, fluorGetState.INTENSITY).intensity);
            Assert.Equal(9999, Info(f, hardwareCommands.FLUORINFO, fluorGetState.EXPOSTIME).exposuretime);
        }

        [Fact]
        public void StatusAndVersionComeFromTheUnit()
        {
            Fluorescence f = Connected();
            LampOnShutterClosed(f);
            fluorUnitStatus s = null;
            Assert.Equal(new[] { "+QS" }, Bench.Received(() => s = Status(f)));
            Assert.True(s.LampOn && s.LampReady && s.ShutterHome && !s.Shutter && !s.Alarm && !s.FrontLocked);
            HardwareParameters r = null;
            Assert.Equal(new[] { "+QV" }, Bench.Received(() =>
                Assert.True(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.VERSION, null, out r))));
            Assert.Equal("FLUOR 1.4", r.stringValue);
        }

        [Fact]
        public void LiveInfoAsksTheUnitAndCachedInfoOnlyTheStatus()
        {
            Fluorescence f = Connected();
            LampOnShutterClosed(f);
            // The unit's lamp hours are set on the Bench side before the reads.
            Bench.Control("fluorescence.hours", "1234");
            HardwareParameters r;
            Assert.True(Run(f, hardwareAction.SETVALUE, hardwareCommands.INTENSITY, new HardwareParameters { intValue1 = 3 }, out r));
            Assert.True(Run(f, hardwareAction.SETVALUE, hardwareCommands.EXPOSURETIME, new HardwareParameters { intValue1 = 250 }, out r));

            fluorGetValues v = null;
            // A live ALL read queries hours, intensity, exposure time and status, in that order,
            // one command each.
            Assert.Equal(new[] { "+QH", "+QI", "+QE", "+QS" }, Bench.Received(() => v = Info(f, hardwareCommands.FLUORINFO, fluorGetState.ALL)));
            Assert.Equal(new[] { 1234, 3, 250, 0x1A }, new[] { v.lamphours, v.intensity, v.exposuretime, v.unitstatus });
            Assert.Equal(new[] { "+QH" }, Bench.Received(() => v = Info(f, hardwareCommands.FLUORINFO, fluorGetState.LAMPHOURS)));
            // A single-field read leaves the other fields at 0 in the returned object.
            Assert.Equal(new[] { 1234, 0 }, new[] { v.lamphours, v.intensity });
            Assert.Equal(new[] { "+QS" }, Bench.Received(() => v = Info(f, hardwareCommands.FLUORINFO, fluorGetState.UNITSTATUS)));
            Assert.Equal(0x1A, v.unitstatus);

            // The cached ALL read still refreshes the status, but takes hours, intensity and
            // exposure time from values the driver already holds.
            Assert.Equal(new[] { "+QS" }, Bench.Received(() => v = Info(f, hardwareCommands.FLUORINFOCASHED, fluorGetState.ALL)));
            Assert.Equal(new[] { 1234, 3, 250, 0x1A }, new[] { v.lamphours, v.intensity, v.exposuretime, v.unitstatus });
            // A cached single field other than the status sends nothing at all.
            Assert.Empty(Bench.Received(() => v = Info(f, hardwareCommands.FLUORINFOCASHED, fluorGetState.EXPOSTIME)));
            Assert.Equal(250, v.exposuretime);
        }

        [Fact]
        public void OwnPortCarriesUnprefixedCommandsUntilShutdown()
        {
            if (!ownPortStarted)
            {
                Bench.StartDevices("4", "fluorescence");
                ownPortStarted = true;
            }
            Fluorescence f = null;
            // The port and baud rate are swapped in only while the constructor runs, so the
            // constructor reads them; Initialize afterwards still uses port 4.
            Bench.WithConfig("SerialComm.XML", "<exfoPort>0</exfoPort>", "<exfoPort>4</exfoPort>", () =>
                Bench.WithConfig("SerialComm.XML", "<exfoBaudRate>0</exfoBaudRate>", "<exfoBaudRate>9600</exfoBaudRate>", () =>
                    f = new Fluorescence()));
            string text;
            // The outer capture has no port argument and must stay empty, so nothing from this
            // unit reaches the shared link, while the inner captures on port 4 see every command.
            string[] shared = Bench.Received(() =>
            {
                Assert.Equal(new[] { "CN", "PU", "QS" }, Bench.Received(() => f.Initialize(), "4"));
                Assert.Equal(new[] { "PL" }, Bench.Received(() => Set(f, hardwareCommands.LOCKFRONTPANEL, 1, out text), "4"));
                Assert.True(Status(f).FrontLocked);
                Assert.True(f.Shutdown());
                HardwareParameters r;
                // After Shutdown, status and version reads fail without sending anything on port
                // 4.
                Assert.Empty(Bench.Received(() =>
                {
                    Assert.False(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.STATUS, null, out r));
                    Assert.False(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.VERSION, null, out r));
                }, "4"));
            });
            Assert.Empty(shared);
        }

        [Fact]
        public void UninitializedUnitRefusesAllButConnectAndComInitWhichBringsItBack()
        {
            Fluorescence f = new Fluorescence();
            HardwareParameters r;
            string text;
            // Refusal comes before any command is sent, and CONNECT reads the connection flag
            // without traffic, so the capture stays empty.
            Assert.Empty(Bench.Received(() =>
            {
                Assert.False(Set(f, hardwareCommands.LAMPON, 1, out text));
                Assert.False(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.STATUS, null, out r));
                Assert.False(Run(f, hardwareAction.SETVALUE, hardwareCommands.INTENSITY, new HardwareParameters { intValue1 = 2 }, out r));
                Assert.True(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.CONNECT, null, out r));
                Assert.False(r.boolValue);
            }));

            // A status that cannot be read at start leaves the unit uninitialized, until COMINIT
            // sends the init again.
            try
            {
                Bench.Control("fluorescence.errors", "9");
                f = new Fluorescence();
                // Initialize runs while status reads fail, and the object stays uninitialized.
                f.Initialize();
                Assert.True(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.CONNECT, null, out r));
                Assert.False(r.boolValue);
                Assert.Empty(Bench.Received(() => Assert.False(Set(f, hardwareCommands.LAMPON, 1, out text))));
            }
            finally
            {
                Bench.Control("fluorescence.errors", "0");
            }
            // With errors back at 0, COMINIT repeats the full init sequence, after which CONNECT
            // reports true.
            Assert.Equal(new[] { "+CN", "+PU", "+QS" }, Bench.Received(() => Set(f, hardwareCommands.COMINIT, 0, out text)));
            Assert.True(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.CONNECT, null, out r));
            Assert.True(r.boolValue);
        }

        [Fact]
        public void ReplyWithEFailsAndOnlyAQueryIsRetriedOnce()
        {
            Fluorescence f = Connected();
            HardwareParameters r = null;
            try
            {
                Bench.Control("fluorescence.errors", "1");
                // With errors at 1, the first +QV fails and the single retry returns the version,
                // so the call succeeds.
                Assert.Equal(new[] { "+QV", "+QV" }, Bench.Received(() =>
                    Assert.True(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.VERSION, null, out r))));
                Assert.Equal("FLUOR 1.4", r.stringValue);
                Bench.Control("fluorescence.errors", "2");
                // At 2 the retry fails as well, and the call reports failure after exactly two
                // tries.
                Assert.Equal(new[] { "+QV", "+QV" }, Bench.Received(() =>
                    Assert.False(Run(f, hardwareAction.RETRIEVEOBJ, hardwareCommands.VERSION, null, out r))));
                Bench.Control("fluorescence.errors", "1");
                // A setting is not a query: with errors at 1 it is sent once and fails without a
                // retry.
                Assert.Equal(new[] { "+SI2" }, Bench.Received(() =>
                    Assert.False(Run(f, hardwareAction.SETVALUE, hardwareCommands.INTENSITY, new HardwareParameters { intValue1 = 2 }, out r))));
            }
            finally
            {
                Bench.Control("fluorescence.errors", "0");
            }
        }

        [Fact]
        public void LampShutterAndTimedExposurePreconditionsRefuse()
        {
            Fluorescence f = Connected();
            Lamp(f, false);
            string text = null;
            // Lamp off: the shutter needs a ready lamp (no text), a timed exposure a lamp that is on.
            Assert.Equal(new[] { "+QS" }, Bench.Received(() => Assert.False(Set(f, hardwareCommands.SHUTTEROPEN, 1, out text))));
            Assert.Equal("", text);
            Assert.Equal(new[] { "+QS" }, Bench.Received(() => Assert.False(Set(f, hardwareCommands.TIMEDEXPOSURE, 1, out text))));
            Assert.Equal("Timed exposure not possible: lamp is not on.", text);

            Lamp(f, true);
            // With the lamp on, a second LAMPON is refused after the status read, with a message.
            Assert.Equal(new[] { "+QS" }, Bench.Received(() => Assert.False(Set(f, hardwareCommands.LAMPON, 1, out text))));
            Assert.Equal("Lamp is already ON.", text);
            Assert.True(Set(f, hardwareCommands.SHUTTEROPEN, 1, out text));
            // An open shutter blocks a timed exposure even with the lamp on.
            Assert.Equal(new[] { "+QS" }, Bench.Received(() => Assert.False(Set(f, hardwareCommands.TIMEDEXPOSURE, 1, out text))));
            Assert.Equal("Timed exposure not possible: shutter is not closed.", text);
            // The shutter is closed again so later tests do not start with it open.
            Assert.True(Set(f, hardwareCommands.SHUTTEROPEN, 0, out text));
        }
    }
}
