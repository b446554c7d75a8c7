/*
 * Checks the objective turret's lookup rules through Execute(haGet, ...). Get passes objective
 * codes in intValue1 and intValue2 and a depth in singleValue1. It hands back both the output
 * parameters and Execute's return value. The numbers in the comments are objective heights
 * compared with the stage distance plus depth, which is 55000 at depth 0.
 */
using CommonTypesParms;
using HardwareBase;
using Xunit;

namespace Hardware.Tests
{
    /// <summary>
    /// The objective turret's rules, as a host reaches them through Execute(haGet, ...).
    /// </summary>
    public class TurretRulesTests
    {
        public TurretRulesTests()
        {
            Bench.Start();
        }

        /// <summary>
        /// ret carries the answer to yes/no queries, so it is returned apart from p.
        /// </summary>
        private static HardwareParameters Get(Turret t, hardwareCommands cmd, int i1, int i2, float s1, out bool ret)
        {
            HardwareParameters p;
            ret = t.Execute(hardwareAction.haGet, cmd, new HardwareParameters { intValue1 = i1, intValue2 = i2, singleValue1 = s1 }, out p);
            return p;
        }

        [Fact]
        public void KnockStageComparesHeightWithStageDistancePlusDepth()
        {
            Turret t = new Turret2X();
            t.Initialize();
            bool ret;
            // Position 6 is 100X. singleValue1 is the depth added to the stage distance.
            Get(t, hardwareCommands.hcGetObjKnockStage, 6, 0, 0, out ret);
            Assert.True(ret);   // 100X: 56000 > 55000
            Get(t, hardwareCommands.hcGetObjKnockStage, 6, 0, 2000, out ret);
            Assert.False(ret);  // 56000 < 57000
            // 4X, at position 1, does not reach the stage at depth 0.
            Get(t, hardwareCommands.hcGetObjKnockStage, 1, 0, 0, out ret);
            Assert.False(ret);
        }

        [Fact]
        public void NextHighestMagIsTheLargestLowerFittedObjectiveThatClears()
        {
            Turret t = new Turret2X();
            t.Initialize();
            bool ret;
            HardwareParameters p = Get(t, hardwareCommands.hcGetNextHighestMag, 6, 0, 0, out ret);
            Assert.True(ret);
            Assert.Equal(5, p.intValue1);   // 60X: 54000 < 55000
            // A depth of −3500 lowers the limit to 51500.
            p = Get(t, hardwareCommands.hcGetNextHighestMag, 6, 0, -3500, out ret);
            Assert.Equal(3, p.intValue1);   // 20X: 50000 < 51500, 40X and 60X are too high
            p = Get(t, hardwareCommands.hcGetNextHighestMag, 1, 0, 0, out ret);
            Assert.False(ret);              // below 4X only 2X, which is not fitted
            Assert.Equal(-1, p.intValue1);
        }

        [Fact]
        public void MagRatioIsNewOverCurrentAndOneForAnUnknownObjective()
        {
            Turret t = new Turret2X();
            t.Initialize();
            bool ret;
            // Current 10X at position 2 to new 40X at position 4 gives 40 / 10 = 4.
            Assert.Equal(4f, Get(t, hardwareCommands.hcGetMagRatio, 2, 4, 0, out ret).singleValue1);
            // An unknown current objective (−1) gives a ratio of 1.
            Assert.Equal(1f, Get(t, hardwareCommands.hcGetMagRatio, -1, 4, 0, out ret).singleValue1);
        }

        [Fact]
        public void PositionTargetIsTheConfigured100XPosition()
        {
            Turret t = new Turret2X();
            t.Initialize();
            bool ret;
            Assert.Equal(6, Get(t, hardwareCommands.hcGetPositionTarget, 0, 0, 0, out ret).Objective);
            Assert.Equal(0, t.ID);   // 2X is not fitted
        }
    }
}
