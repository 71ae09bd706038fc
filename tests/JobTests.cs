/*
 * Each test starts the example host through Host, sometimes with config lines written first, feeds
 * it a script of commands, and checks the text it prints: log lines, the "screen" dumps of what
 * was drawn, and the "units" listings that Host.Units parses. Host.Between cuts the output at
 * command echoes, so an assertion sees only what followed a given command. Tests that reuse one
 * Host for a second Run check that the config saved in the first run is read back at the next
 * start.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test a job, each run through the example host: the plugin loaded as BepInEx loads it and
    /// the sandbox level. Points on screen (GUI coordinates): (640, 360) is the field's centre on
    /// the ground; (787, 297) a wall face; (640, 176) the water; (1088, 349) the platform outside
    /// the brush's layers; (793, 496) and (852, 435) the ghosted ship deck (top at y = 2).
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Config text as a player would write it, a section header and then the entry, each ending
        /// in a newline; Job03 appends a second section to it.
        /// </summary>
        private const string NoOverlap = "[放置规则]\n允许兵种互相重叠 = false\n";

        [Fact]
        public void Job01_LoadWritesEveryConfigEntryAndPatchesAllHooks()
        {
            // With no config given, no file exists before the start, so the file read back below
            // holds only what the plugin writes itself.
            var host = new Host();
            string output = host.Run();
            Assert.Contains("[补丁] Harmony 全部应用成功", output);
            // The self-check must report every hook mounted, eleven of eleven.
            Assert.Contains("[补丁自检] 已挂载 11/11", output);
            string cfg = File.ReadAllText(host.ConfigPath);
            // Each entry is matched as a substring of the saved file, so its order and any comment
            // lines in it don't matter.
            foreach (string entry in new[] { "解除地形放置限制 = true", "启用悬空放置 = true", "允许兵种互相重叠 = true", "悬空单位开战后保持静止 = false",
                "显示屏幕提示 = true", "虚化地图部件实体化 = true", "允许删除悬空兵种 = true", "标注兵种位置 = false", "升降速度(单位/秒) = 2.5",
                "朝天空时的基础距离 = 18", "最大放置距离 = 90", "连续放置间隔(秒) = 0", "长按连放起始延迟(秒) = 0.15", "堆叠间隔(秒) = 0.16",
                "切换堆叠模式 = O", "切换悬空模式 = F2", "升降步长(每按一次) = 0.1", "升降长按起始延迟(秒) = 0.25", "升降长按重复间隔(秒) = 0.05",
                "升降放置面 = V", "锁定X轴 = X", "锁定Z轴 = Z", "锁定Y轴(高度) = C", "清除全部轴锁定 = None", "显示/隐藏提示栏 = F1" })
                Assert.Contains(entry, cfg);
        }

        [Fact]
        public void Job02_OutsideTheSandboxNoKeyActsAndVanillaRulesHold()
        {
            // The mode switches first, so every key and click that follows happens outside the
            // sandbox.
            string output = new Host(NoOverlap).Run("mode campaign", "key F1", "key F2", "key X", "key O", "wait 0.5", "screen", "click 787 297", "units");
            // With no end command, the slice runs from the first echo of "key F1" to the end, so
            // startup logs are not counted.
            string after = Host.Between(output, "key F1");
            Assert.DoesNotContain("[界面]", after);
            Assert.DoesNotContain("[模式] 悬空", after);
            Assert.DoesNotContain("[模式] 堆叠", after);
            Assert.DoesNotContain("[锁定]", after);
            // A screen dump with no label means the hint panel was never drawn.
            Assert.DoesNotContain("label", Host.Between(output, "screen"));
            // The click on the wall face placed nothing, as the vanilla rules require.
            Assert.Empty(Host.Units(output));
        }

        [Fact]
        public void Job03_TerrainUnlockLetsWallsAndWaterTakeUnits()
        {
            // The wall face and the water each take one unit while the unlock is on.
            string on = new Host(NoOverlap).Run("click 787 297", "click 640 176", "units");
            Assert.Equal(2, Host.Units(on).Count);
            // The extra section turns the unlock off, and the same two clicks place nothing.
            string off = new Host(NoOverlap + "[地形限制]\n解除地形放置限制 = false\n").Run("click 787 297", "click 640 176", "units");
            Assert.Empty(Host.Units(off));
        }

        [Fact]
        public void Job04_TheWideRayFindsThePlatformAndWaterIsSkippedInAirMode()
        {
            // The platform click happens in normal mode; F2 then turns on air mode before the
            // water click.
            string output = new Host().Run("click 1088 349", "key F2", "click 640 176", "units");
            Assert.Contains("[任意地点] 原版射线打不到，已用广域射线接手 图层=Prop", output);
            Assert.Contains("[任意地点] 已跳过水面、落到水底", output);
            var units = Host.Units(output);
            // X above 27 at height 1 is the unit on the platform; the Z above 20 at height −2 is
            // the one on the ground under the water.
            Assert.Contains(units, u => u.X > 27f && u.Y == 1f);
            Assert.Contains(units, u => u.Z > 20f && u.Y == -2f);
        }

        [Fact]
        public void Job05_AnOccupiedSpotIsRefusedUntilStackModeStacksAtItsInterval()
        {
            // The hold starts on the spot just taken, so it is refused until stack mode is on.
            string output = new Host().Run("click 640 360", "press 1", "units", "key O", "press 1", "units");
            // Between stops at "key O", so Host.Units reads only the first "units" listing.
            Assert.Single(Host.Units(Host.Between(output, "units", "key O")));
            // One unit every 0.16 s over a second: six more.
            Assert.Equal(7, Host.Units(output).Count);
        }

        [Fact]
        public void Job06_ATapPlacesOneUnitAndHoldingAcrossTheFieldPlacesARow()
        {
            // A single click on free ground places exactly one unit.
            string tap = new Host().Run("click 640 360", "units");
            Assert.Single(Host.Units(tap));
            // The pointer starts at (500, 400) and the held press ends at (800, 400).
            string row = new Host().Run("mouse 500 400", "press 1 800 400", "units");
            var units = Host.Units(row).OrderBy(u => u.X).ToList();
            Assert.True(units.Count >= 8, "a row of units");
            // After sorting by X, Zip pairs each unit with the next one, and every gap must be at
            // least 1.7.
            Assert.All(units.Zip(units.Skip(1)), p => Assert.True(p.Second.X - p.First.X >= 1.7f));
        }

        [Fact]
        public void Job07_AirModePlacesAtTheRaisedHeightAndDrawsTheGuideLine()
        {
            // Five presses at the default step of 0.1 raise the height to 0.5.
            string output = new Host().Run("key F2", "key V", "key V", "key V", "key V", "key V", "click 640 360", "units", "screen");
            var unit = Assert.Single(Host.Units(output));
            Assert.Equal(0.5f, unit.Y, 3);
            string screen = Host.Between(output, "screen");
            Assert.Contains("rotated 90.00", screen);                       // the line down to the ground
            // A 13-pixel marker centred on (640, 360) starts at 640 − 6.5 = 633.5 and 360 − 6.5 =
            // 353.5.
            Assert.Contains("texture (633.50, 353.50, 13.00, 13.00)", screen); // the marker at (640, 360)
        }

        [Fact]
        public void Job08_TheHeightKeyStepsRepeatsAndResets()
        {
            // Two V presses and one Shift+V leave the height at +0.1.
            string output = new Host().Run("key F1", "key F2", "key V", "key V", "key V shift", "wait 0.3", "screen",
                "hold V 0.6", "wait 0.3", "screen", "key V ctrl", "wait 0.3", "screen");
            // The first screen dump is the one before the hold.
            Assert.Contains("\"HEIGHT: +0.1\"", Host.Between(output, "screen", "hold V 0.6"));
            // Holding 0.6 s: one step, then one every 0.05 s after 0.25 s.
            Assert.Contains("\"HEIGHT: +0.9\"", Host.Between(output, "hold V 0.6", "key V ctrl"));
            // Ctrl+V sets the height back to zero.
            Assert.Contains("\"HEIGHT: +0.0\"", Host.Between(output, "key V ctrl"));
        }

        [Fact]
        public void Job09_AxisLocksHoldTheCursorCoordinatesUntilCleared()
        {
            // X is locked while the pointer is at the centre, so the lock holds X = 0.0; the click
            // at (900, 300) keeps that X but takes the pointer's Z.
            string output = new Host().Run("key F1", "mouse 640 360", "key X", "mouse 900 300", "wait 0.3", "screen", "click 900 300",
                "key B ctrl", "wait 0.3", "click 700 420", "units");
            Assert.Contains("\"LOCK: X=0.0\"", Host.Between(output, "screen"));
            // Sorting by X puts the unit placed under the lock first.
            var units = Host.Units(output).OrderBy(u => u.X).ToList();
            Assert.Equal(2, units.Count);
            Assert.Equal(0f, units[0].X, 2);        // placed at the pointer's Z, the locked X
            Assert.True(units[0].Z > 5f);
            Assert.True(units[1].X > 3f);           // after Ctrl+B the pointer's X again
            Assert.Contains("[重置] Ctrl+B", output);
        }

        [Fact]
        public void Job10_FreezeFloatingKeepsAirUnitsUpWhenTheBattleStarts()
        {
            // Three steps of 0.1 put the unit at 0.3 before the battle starts.
            string[] script = { "key F2", "key V", "key V", "key V", "click 640 360", "battle", "wait 0.5", "units" };
            // With freezing on, the unit keeps its height and reports both flags set.
            var held = Assert.Single(Host.Units(new Host("[悬空放置]\n悬空单位开战后保持静止 = true\n").Run(script)));
            Assert.True(held.AirHeld && held.Frozen);
            Assert.Equal(0.3f, held.Y, 3);
            // The same script with the defaults lets the unit drop to the ground.
            var fallen = Assert.Single(Host.Units(new Host().Run(script)));
            Assert.False(fallen.Frozen);
            Assert.Equal(0f, fallen.Y, 3);
        }

        [Fact]
        public void Job11_TheRemoveActionDeletesAUnitInTheAir()
        {
            // The unit is placed raised, and the remove command then acts with the pointer at
            // (640, 340).
            string[] script = { "key F2", "hold V 0.6", "click 640 360", "key F2", "mouse 640 340", "remove", "units" };
            Assert.Empty(Host.Units(new Host().Run(script)));
            // With air-unit removal off, the same script leaves the unit in place.
            Assert.Single(Host.Units(new Host("[放置规则]\n允许删除悬空兵种 = false\n").Run(script)));
        }

        [Fact]
        public void Job12_TheHintPanelShowsItsLinesLocksTypedValuesAndBlocksPlacement()
        {
            // Fields at y = 464 and 494 are the X and Z inputs, and four Backspaces empty them;
            // the first Z attempt submits an empty field, the second one 3.
            string output = new Host().Run("key F1", "screen", "wait 0.5", "screen",
                "click 130 464", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "type 1a2.5", "key Return",
                "click 130 494", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "click 224 494",
                "click 130 494", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "type 3", "click 224 494",
                "wait 0.1", "screen", "click 294 464", "click 100 300", "units", "key F1", "wait 0.3", "screen");
            // Fading in: the background starts faint and reaches 0.55.
            Assert.Contains("texture (10.00, 244.80, 440.00, 428.00) rgba(0.00, 0.00, 0.00, 0.05)", Host.Between(output, "screen", "wait 0.5"));
            // This second dump is taken after the fade-in has finished.
            string shown = Host.Between(output, "wait 0.5", "click 130 464");
            Assert.Contains("rgba(0.00, 0.00, 0.00, 0.55)", shown);
            foreach (string line in new[] { "AIR: OFF (F2)", "HEIGHT: -", "ADJUST: V up", "LOCK: none", "LOCK KEYS:", "PLACE: no interval", "HINT: F1", "RESET: Ctrl+B" })
                Assert.Contains(line, shown);
            // The letter in "1a2.5" is dropped, which leaves 12.50.
            Assert.Contains("[输入] 锁定 X = 12.50", output);
            Assert.Contains("[输入] Z 数值无效: \"\"", output);
            Assert.Contains("[输入] 锁定 Z = 3.00", output);
            Assert.Contains("\"LOCK: X=12.5 Z=3.0\"", Host.Between(output, "wait 0.1", "click 294 464"));
            // The click at (294, 464) removes the X lock.
            Assert.Contains("已解除 X 轴锁定", output);
            // The click at (100, 300) lands on the panel, so no unit is placed.
            Assert.Empty(Host.Units(output));                   // the click on the panel placed nothing
            Assert.DoesNotContain("label", Host.Between(output, "wait 0.3"));
        }

        [Fact]
        public void Job13_KeysAreRebound_Unbound_RestoredAndSaved()
        {
            var host = new Host();
            // The click at (186, 584) opens the key page; the row at y = 290 is air mode and takes
            // G, and Escape cancels a second capture; the row at y = 318 is stack mode, and
            // Backspace unbinds it.
            string output = host.Run("key F1", "wait 0.5", "click 186 584", "wait 0.5", "click 649 290", "key G",
                "key F2", "key G", "click 649 290", "key Escape", "click 649 318", "key Backspace");
            Assert.Contains("[按键] 悬空模式 = G", output);
            // Once rebound, F2 no longer toggles air mode.
            Assert.DoesNotContain("[模式] 悬空模式", Host.Between(output, "key F2", "key G"));
            Assert.Contains("[模式] 悬空模式=开", Host.Between(output, "key F2", "click 649 290"));
            Assert.Contains("[按键] 改键取消", output);
            Assert.Contains("[按键] 堆叠模式 = 无", output);
            string cfg = File.ReadAllText(host.ConfigPath);
            Assert.Contains("切换悬空模式 = G", cfg);
            // The log shows an unbound key as "无", but the file stores it as None.
            Assert.Contains("切换堆叠模式 = None", cfg);

            // At the next start the keys are read back; DEF and RESET ALL restore the defaults, CLOSE closes.
            output = host.Run("key F1", "wait 0.5", "key G", "click 186 584", "wait 0.5", "click 730 290", "key F2",
                "click 547 518", "click 747 518", "wait 0.5", "screen");
            // G was read back from the file, so it toggles air mode at this start.
            Assert.Contains("[模式] 悬空模式=开", Host.Between(output, "key G", "click 186 584"));
            // DEF at (730, 290) has put F2 back on the air row.
            Assert.Contains("[模式] 悬空模式=关", Host.Between(output, "key F2", "click 547 518"));
            Assert.Contains("\"AIR: OFF (F2)    STACK: OFF (O)\"", Host.Between(output, "screen"));
            // After CLOSE the key page is no longer drawn.
            Assert.DoesNotContain("RESET ALL", Host.Between(output, "screen"));
            Assert.Contains("切换堆叠模式 = O", File.ReadAllText(host.ConfigPath));
        }

        [Fact]
        public void Job14_GhostPartsStaySolidUntilThePanelHandsThemBack()
        {
            var host = new Host();
            // The first click lands on the solid deck; the click at (245, 614) gives the ghost
            // parts back before the second click.
            string output = host.Run("click 793 496", "key F1", "wait 0.5", "click 245 614", "click 852 435", "units");
            var units = Host.Units(output);
            Assert.Equal(2, units.Count);
            Assert.Contains(units, u => u.Y == 2f);     // on the deck while it is solid
            Assert.Contains(units, u => u.Y == 0f);     // through it to the ground once ghosted
            // The log shows the deck's collider state after the toggle.
            Assert.Contains("ShipDeck 图层=Ship 碰撞体=1 开启=0 材质=ShipGhost", output);
            Assert.Contains("虚化地图部件实体化 = false", File.ReadAllText(host.ConfigPath));
            // Read back at the next start: the deck stays ghosted.
            output = host.Run("key F1", "wait 0.5", "screen", "click 793 496", "units");
            Assert.Contains("\"VANILLA (click for solid)\"", output);
            // The setting was saved, so at this start the click falls through the deck to the
            // ground.
            Assert.Equal(0f, Assert.Single(Host.Units(output)).Y);
        }

        [Fact]
        public void Job15_UnitLabelsShowNameAndCoordinatesUntilThePauseMenuOrTheBattle()
        {
            var host = new Host();
            // The click at (245, 644) turns unit labels on; "escape on" opens the pause menu.
            string output = host.Run("click 640 360", "key F1", "wait 0.5", "click 245 644", "wait 1", "screen",
                "escape on", "wait 1", "screen", "escape off", "wait 1", "battle", "wait 1", "screen");
            string shown = Host.Between(output, "click 245 644", "escape on");
            // The name is drawn in the blue team colour.
            Assert.Contains("\"Knight\" rgba(0.38, 0.62, 1.00, 1.00)", shown);    // blue team
            Assert.Contains("\"X 0.0  Y 0.0  Z 0.0\"", shown);
            Assert.DoesNotContain("Knight", Host.Between(output, "escape on", "escape off"));
            Assert.DoesNotContain("Knight", Host.Between(output, "battle"));
            // A third run on the same host reads the labels setting back on.
            Assert.Contains("\"ON (click to hide)\"", host.Run("key F1", "wait 0.5", "screen"));   // read back at the next start
        }

        [Fact]
        public void Job16_TheGameLocaleSwitchesPanelAndUnitNamesToChinese()
        {
            string output = new Host().Run("key F1", "lang zh", "wait 0.6", "click 640 360", "click 245 644", "wait 1", "screen",
                "lang en", "wait 0.6", "screen");
            string zh = Host.Between(output, "lang zh", "lang en");
            // The Chinese line keeps the English layout, with the same keys and spacing.
            Assert.Contains("\"悬空： 关 (F2)    堆叠： 关 (O)\"", zh);
            Assert.Contains("\"骑士\"", zh);
            // Switching back restores the English panel text.
            Assert.Contains("\"AIR: OFF (F2)    STACK: OFF (O)\"", Host.Between(output, "lang en"));
        }
    }
}
