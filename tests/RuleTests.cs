using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The rules the jobs rest on, each through the example host as a player meets them.</summary>
    public class RuleTests
    {
        [Fact]
        public void RepeatedPlacementFollowsHoldDelayCooldownAndStackInterval()
        {
            // Released before the 0.15 s hold delay: one unit, however far the pointer moved.
            Assert.Single(Host.Units(new Host().Run("mouse 500 400", "press 0.1 800 400", "units")));
            // A 0.5 s cooldown: one at the press, one 0.5 s later.
            string cooldown = new Host("[悬空放置]\n连续放置间隔(秒) = 0.5\n").Run("mouse 500 400", "press 1 800 400", "units");
            Assert.Equal(2, Host.Units(cooldown).Count);
            // A 0.5 s stack interval: two units stacked on one spot.
            string stack = new Host("[悬空放置]\n堆叠间隔(秒) = 0.5\n").Run("key O", "mouse 640 360", "press 1", "units");
            var units = Host.Units(stack);
            Assert.Equal(2, units.Count);
            Assert.Equal(units[0], units[1]);
        }

        /// <summary>Clicks an axis field, empties it, types text and presses Enter.</summary>
        private static string[] Enter(int fieldY, string text)
        {
            return new[] { "click 130 " + fieldY }.Concat(Enumerable.Repeat("key Backspace", 6)).Concat(new[] { "type " + text, "key Return" }).ToArray();
        }

        [Fact]
        public void AxisFieldsCleanTheNumberAndClampOnlyTheHeight()
        {
            string output = new Host().Run(new[] { "key F1", "wait 0.5", "key F2" }
                .Concat(Enter(464, "5-3")).Concat(Enter(494, "-1.2.3")).Concat(Enter(524, "25000")).Concat(new[] { "wait 0.1", "screen" })
                .Concat(Enter(524, "-800")).Concat(Enter(464, "25000")).Concat(new[] { "wait 0.2", "screen" }).ToArray());
            Assert.Contains("[输入] 锁定 X = 53.00", output);            // a minus after a digit is dropped
            Assert.Contains("[输入] 锁定 Z = -1.23", output);            // so is a second dot
            Assert.Contains("\"LOCK: X=53.0 Y=20000.0 Z=-1.2\"", Host.Between(output, "screen", "click 130 524"));
            Assert.Contains("\"LOCK: X=25000.0 Y=-500.0 Z=-1.2\"", Host.Between(output, "wait 0.2"));
        }

        [Fact]
        public void AirPlacementSkipsWaterOnlyWhereGroundLiesUnderIt()
        {
            // (775, 177) is water with nothing under it: the unit stays on the surface.
            string output = new Host().Run("key F2", "click 775 177", "units");
            Assert.Contains("[任意地点] 水下没有碰撞体，本次按原版落在水面上", output);
            var unit = Assert.Single(Host.Units(output));
            Assert.Equal(0f, unit.Y, 3);
        }

        [Fact]
        public void TheWideRayLooksThroughUnitsToTheSurfaceBehind()
        {
            // In stack mode a click on a unit standing on the platform stacks on the platform,
            // not on the unit's body.
            string output = new Host().Run("click 1088 349", "key O", "wait 0.3", "click 1092 344", "units");
            var units = Host.Units(output);
            Assert.Equal(2, units.Count);
            Assert.All(units, u => Assert.Equal(1f, u.Y, 3));
        }

        [Fact]
        public void TheGateFollowsTheGameModeAndThePlacementCamera()
        {
            string output = new Host().Run("mode campaign", "key F2", "mode sandbox", "wait 0.3", "key F1", "key F2",
                "wait 0.5", "freelook on", "wait 0.5", "screen", "click 640 360", "freelook off", "wait 0.5", "screen", "click 640 360", "units");
            Assert.DoesNotContain("悬空模式", Host.Between(output, "mode campaign", "mode sandbox"));
            Assert.Contains("[模式] 悬空模式=开", Host.Between(output, "mode sandbox", "freelook on"));
            // In free look nothing is placed and the panel fades out; back out of it both return.
            Assert.DoesNotContain("label", Host.Between(output, "freelook on", "click 640 360"));
            Assert.Contains("\"AIR: ON (F2)", Host.Between(output, "freelook off"));
            Assert.Single(Host.Units(output));
        }

        [Fact]
        public void KeyCaptureSkipsModifiersUnbindsWithDeleteAndKeepsDuplicates()
        {
            var host = new Host();
            string output = host.Run("key F1", "wait 0.5", "click 186 584", "wait 0.5", "click 649 346", "key LeftShift", "key LeftControl",
                "wait 0.1", "screen", "key Delete", "click 649 290", "key X", "click 649 290", "click 649 290", "key H", "key F2", "wait 0.1", "screen");
            Assert.DoesNotContain("[按键] 升降高度 =", Host.Between(output, "key LeftShift", "key Delete"));
            Assert.Contains("\"press a key...\"", Host.Between(output, "screen", "key Delete"));
            Assert.Contains("[按键] 升降高度 = 无", output);
            Assert.Contains("\"ADJUST: None up / Shift+None down\"", Host.Between(output, "key F2"));
            // X on the air-mode row is kept beside the X lock, with a warning.
            Assert.Contains("注意：与“锁定 X 轴”重复绑定了 X", output);
            // Clicking the listening row again stops listening, so H binds nothing.
            Assert.DoesNotContain("= H", output);
            Assert.Contains("切换悬空模式 = X", System.IO.File.ReadAllText(host.ConfigPath));
        }
    }
}
