/*
 * Plugin entry point. Awake binds every setting to the config file, builds the hotkey table,
 * applies all Harmony patches in the assembly, and separately hooks the map-part transparency
 * method found by reflection. Update does per-frame bookkeeping in every mode; only in sandbox,
 * with no coordinate field focused and no key capture running, does it go on to read hotkeys.
 * OnGUI draws unit labels, the air guide and the hint panel with axis inputs, toggle buttons and
 * the sliding key panel. Static flags such as AirMode, StackMode, HintVisible, BindPanelOpen,
 * PanelAlpha and BindSlide carry state between the two loops.
 */
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;

namespace TabsFreePlacement
{
    [BepInPlugin("cyraro.tabs.freeplace", "TABS Free Placement (自由放置)", "1.13.8")]
    public partial class Plugin : BaseUnityPlugin
    {
        // ---- 面板/绑定列表入场退场时长（秒，unscaled）----
        // 每帧按 unscaledTime 走进度，退场中断接入场时从当前进度继续走，不背过冲。
        private const float FadeInTime = 0.18f;
        /// <summary>
        /// These durations divide the frame time in FadeTick, so each must stay above zero; at zero
        /// the panel fade would skip straight to 0 or 1.
        /// </summary>
        private const float FadeOutTime = 0.13f;
        private const float BindInTime = 0.22f;
        private const float BindOutTime = 0.16f;
        /// <summary>
        /// Length of the line array in BuildHintText, which fills indexes 0 to 7; the two must stay
        /// equal or a line is left null or indexing fails.
        /// </summary>
        private const int HintLines = 8;
        /// <summary>
        /// Set in Awake. SaveKeysNow and other static helpers reach the config file through it.
        /// </summary>
        public static Plugin Inst;
        public static BepInEx.Logging.ManualLogSource Log;

        // 配置
        public static ConfigEntry<bool> TerrainUnlock;
        public static ConfigEntry<bool> AirUnlock;      // 把“悬空放置”收成可选开关
        public static ConfigEntry<bool> AllowOverlap;   // 关闭重叠碰撞检查，允许兵种互相覆盖放置
        public static ConfigEntry<bool> FreezeFloating; // 悬空单位开战后保持静止
        public static ConfigEntry<bool> ShowHint;       // 是否显示左侧模式提示栏
        public static ConfigEntry<bool> AllowAirRemove; // 删除兵种时不受高度限制（可删悬空兵种）
        public static ConfigEntry<bool> GhostSolidOn;   // 放置时虚化的地图部件保持实体化（不透明 + 开碰撞体），任意地点在其上落兵
        public static ConfigEntry<bool> ShowUnitLabels; // 在每个已放置兵种落点上方标注兵种名称+坐标（可切，见提示栏按钮）
        public static ConfigEntry<float> HeightSpeed;   // 悬空模式下按住升降键时的升降速度（世界单位/秒）
        public static ConfigEntry<float> BaseDistance;  // 视线朝上/打不到水平面时的兜底距离
        public static ConfigEntry<float> MaxDistance;   // 防止把光标甩出圈外的最远距离
        public static ConfigEntry<float> Cooldown;      // 连续放置间隔秒
        public static ConfigEntry<float> HoldDelay;     // 长按起始延迟秒：按住这么久才开始连续放；更短的点击只放一个（防止手抖多刷）
        public static ConfigEntry<float> StackInterval; // 堆叠模式下连续堆兵的间隔（在已有兵种处长按，自行设间隔）
        public static ConfigEntry<KeyCode> KeyToggle;    // 按一下开/关悬空模式
        public static ConfigEntry<KeyCode> KeyHeight;    // 按一下按“升降步长”把放置面升降；按住则自动重复
        public static ConfigEntry<float> HeightStep;     // 每按一下移动多少世界单位（步长）
        public static ConfigEntry<float> HeightHoldDelay; // 开启连升/连降前要按住的时间
        public static ConfigEntry<float> HeightRepeat;   // 开始连升/连降之后多久再走一个步长
        public static ConfigEntry<KeyCode> KeyLockX;     // 按一下把 X 坐标冻结在当前落点
        public static ConfigEntry<KeyCode> KeyLockZ;     // 按一下把 Z 坐标冻结在当前落点
        public static ConfigEntry<KeyCode> KeyLockY;    // 按一下把高度 Y 冻结在当前落点（再按一次解除）
        public static ConfigEntry<KeyCode> KeyClearLocks; // 同时解除 X/Y/Z 三个锁定
        public static ConfigEntry<KeyCode> KeyHint;      // 按一下显示/隐藏提示栏（默认不显示，不占视野）
        public static ConfigEntry<KeyCode> KeyStackMode; // 按一下开/关堆叠模式
        /// <summary>
        /// Flipped by the toggle key in Update. While false, the Y input row is disabled,
        /// ApplyYInput refuses input, and the hint shows "-" for height.
        /// </summary>
        public static bool AirMode;   // 悬空模式开关
        public static bool StackMode; // 堆叠模式开关

        // ---- 提示栏退场状态 ----
        public static bool HintVisible; // 玩家手动显示/隐藏
        public static bool MouseOverPanel; // 本帧鼠标是否落在左侧提示栏/面板上（OnGUI 里按 mouse 位置判断）；UI 悬停时暂停逐帧放置，避免点按钮的同时连放兵种
        internal static bool BindPanelOpen; // 按键绑定列表是否已被点开（入场退场见 BindSlide）
        private static float BindSlide; // 改键列表入场退场进度：按 Unscaled 计时逐帧走，退场中途重新点开时从当前拖动距离继续走（中断不背过冲）

        /// <summary>
        /// False for NaN and both infinities, true for every ordinary float including zero.
        /// </summary>
        internal static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// Scales the colour's own alpha rather than replacing it. Example: alpha 0.8 with a = 0.5
        /// gives 0.4.
        /// </summary>
        internal static Color WithAlpha(Color c, float a) { c.a = c.a * a; return c; }

        // 进度 0/1 逐帧推进：HintVisible/沙盒一变，0.18s 入场、0.13s 退场。
        private static void FadeTick()
        {
            // All five conditions must hold; if any fails, the panel fades out and the key panel
            // is closed below.
            bool on = HintVisible && ShowHint != null && ShowHint.Value && ModeGate.Sandbox && AirPlacement.PlacementActive;
            float dt = Time.unscaledDeltaTime;
            float duration = on ? FadeInTime : FadeOutTime;
            // Guards the division below. Returning here also skips the key panel slide for this
            // frame.
            if (duration <= 0f) { PanelAlpha = on ? 1f : 0f; return; }
            else
            {
                // Progress steps from its current value, so reversing mid-fade continues smoothly.
                // Example: at 60 fps, dt ≈ 0.0167, which is about 0.093 per frame for the 0.18 s
                // fade-in (about 11 frames) and 0.128 per frame for the 0.13 s fade-out (about 8
                // frames).
                float delta = dt / duration;
                PanelAlpha = on ? Mathf.Min(1f, PanelAlpha + delta) : Mathf.Max(0f, PanelAlpha - delta);
            }
            // 按键绑定滑块 0/1 单独走
            bool bOn = BindPanelOpen && on;
            float denom = bOn ? BindInTime : BindOutTime;
            float step = Time.unscaledDeltaTime / denom;
            BindSlide = bOn ? Mathf.Min(1f, BindSlide + step) : Mathf.Max(0f, BindSlide - step);
            // Hiding the hint closes the key panel and cancels any capture. BindSlide keeps
            // stepping toward 0 on later frames, so the panel still slides out.
            if (!on) { BindPanelOpen = false; _bindListen = -1; }
        }

        /// <summary>
        /// Order matters: every ConfigEntry must be bound before InitBinds stores it and before the
        /// log lines read its Value. Config.Bind returns the value already saved in the file, so
        /// rebound keys survive a restart.
        /// </summary>
        void Awake()
        {
            Inst = this; Log = Logger;
            TerrainUnlock = Config.Bind("地形限制", "解除地形放置限制", true,
                "true = 陡坡/侧壁/水面等原本禁止放置的图层也可以放兵种；false = 还原原版。 / true = steep slopes, walls and water can accept units; false = vanilla rules.");
            AirUnlock = Config.Bind("悬空放置", "启用悬空放置", true,
                "true = 可以用快捷键进入悬空模式，在任意高度放置兵种；false = 完全不涉及悬空，只用原版放置。 / true = hotkey-toggled air mode allows placing at any height; false = vanilla placement only.");
            AllowOverlap = Config.Bind("放置规则", "允许兵种互相重叠", true,
                "true = 取消“目标位置已有兵种就不能放”的碰撞检查（可以叠在一起放、鼠标停在已有兵种上也能继续放）；false = 原版规则。 / true = skip the overlap check, so units can be stacked on top of existing ones; false = vanilla.");
            FreezeFloating = Config.Bind("悬空放置", "悬空单位开战后保持静止", false,
                "true = 悬空放下的兵种开战后仍固定停在空中（像雕像，不会下落也不会被推走）；false = 开战后按物理自然下落。 / true = airborne units stay frozen in the air after the battle starts; false = they fall naturally.");
            ShowHint = Config.Bind("界面", "显示屏幕提示", true,
                "模式提示条显示在屏幕最左侧。 / The hint panel is drawn on the far left of the screen.");
            GhostSolidOn = Config.Bind("放置规则", "虚化地图部件实体化", true,
                "true = 原版在放置阶段会把地图上某些部件虚化（半透明 + 关掉碰撞体，鼠标会穿过去）。这里在源头拦掉这次虚化，让这些部件常驻保持实体：看得见、鼠标能停在上面、可以往上放兵，沙盒以外的原版模式同样生效；false = 完全交还原版。提示栏里有同名开关按钮，随时可切。 / true = intercept the vanilla ghosting of map parts (translucent + colliders off) and keep them solid at all times, in every game mode; false = vanilla behaviour.");
            AllowAirRemove = Config.Bind("放置规则", "允许删除悬空兵种", true,
                "true = 删除功能不受高度限制，指到天上的兵种也能删掉；false = 只用原版删除规则。 / true = you can delete units up in the air; false = vanilla delete rules.");
            ShowUnitLabels = Config.Bind("放置规则", "标注兵种位置", false,
                "true = 在场上每个已放置兵种的落点上方弹出信息框，显示兵种名称和坐标（X/Y/Z），信息框带逐渐延伸出来的展开动画；关闭时整体淡出消失。提示栏里有同名开关按钮，默认关。 / true = draw a name + coordinate tag above every placed unit with a grow-in animation and fade-out; false = no tags. Toggled from the hint panel, off by default.");
            HeightSpeed = Config.Bind("悬空放置", "升降速度(单位/秒)", 2.5f,
                "按住升降键时，放置面每秒升降多少世界单位。 / World units per second while holding the height key.");
            BaseDistance = Config.Bind("悬空放置", "朝天空时的基础距离", 18f,
                "视线朝上或打不到水平面时，光标沿视线方向取多远。 / Cursor distance along the view ray when nothing is hit.");
            MaxDistance = Config.Bind("悬空放置", "最大放置距离", 90f,
                "悬空光标距离相机的最远距离。 / Maximum distance of the air cursor from the camera.");
            Cooldown = Config.Bind("悬空放置", "连续放置间隔(秒)", 0f,
                "常态（堆叠模式关闭）下长按连放的间隔。默认 0 = 无间隔：每帧都能放一个（实际速度只受帧率限制）；堆叠模式下的节奏见“堆叠间隔”。 / Repeat interval while holding the place button in normal mode. 0 = no interval, one unit per frame (limited only by frame rate).");
            HoldDelay = Config.Bind("悬空放置", "长按连放起始延迟(秒)", 0.15f,
                "按住这么久了才开始连续放置；比这更短的点击只放一个兵种（防止手抖一次冒出好几个）。 / How long the button must be held before auto-repeat starts.");
            StackInterval = Config.Bind("悬空放置", "堆叠间隔(秒)", 0.16f,
                "堆叠模式（O 键开启）下，在已有兵种的位置长按连放的间隔（默认 0.16 秒一个）。 / Repeat interval when stacking on an occupied spot in stack mode (0.16 s default).");
            KeyStackMode = Config.Bind("按键", "切换堆叠模式", KeyCode.O,
                "按一下开/关堆叠模式。关着时鼠标停在已有兵种上放不进去；开着时才能在已有兵种处连放堆叠。 / Toggles stack mode; when off you cannot place onto an occupied spot, when on you can.");
            KeyToggle = Config.Bind("按键", "切换悬空模式", KeyCode.F2,
                "按一下开/关悬空模式（不用指天空，随时可切）。 / Toggles air mode at any time (no need to aim at the sky).");
            HeightStep = Config.Bind("悬空放置", "升降步长(每按一次)", 0.1f,
                "每按一下升降键，放置面升高/降低多少世界单位（越小越好微调）。 / World units per height-key press.");
            HeightHoldDelay = Config.Bind("悬空放置", "升降长按起始延迟(秒)", 0.25f,
                "按住升降键超过这么久才开始连续升降；更短的点击只走一个步长。 / Delay before height auto-repeat starts.");
            HeightRepeat = Config.Bind("悬空放置", "升降长按重复间隔(秒)", 0.05f,
                "开始连升/连降之后，每隔这么久再走一个步长（每次仍是 0.1）。 / Repeat interval of the height step once repeating.");
            KeyHeight = Config.Bind("按键", "升降放置面", KeyCode.V,
                "点一下 = 升降一个步长；按住 Shift 再点 = 降低；按住超过 0.25 秒会每 0.05 秒再走一步。 / Tap = one step up, Shift+tap = one step down, hold = repeat every 0.05 s.");
            KeyLockX = Config.Bind("按键", "锁定X轴", KeyCode.X,
                "按一下把 X 坐标冻结在当前落点，再按一次解除。 / Freezes the X coordinate at the current spot; press again to release.");
            KeyLockZ = Config.Bind("按键", "锁定Z轴", KeyCode.Z,
                "按一下把 Z 坐标冻结在当前落点，再按一次解除。 / Freezes the Z coordinate at the current spot; press again to release.");
            KeyLockY = Config.Bind("按键", "锁定Y轴(高度)", KeyCode.C,
                "按一下把高度 Y 冻结在当前落点，再按一次解除。 / Freezes the height (Y) at the current spot; press again to release.");
            KeyClearLocks = Config.Bind("按键", "清除全部轴锁定", KeyCode.None,
                "一次解除 X/Z/Y 三个轴的锁定；默认不绑定（None），三个锁定键各按一次即可解除。 / Releases all three axis locks at once; unbound (None) by default.");
            KeyHint = Config.Bind("按键", "显示/隐藏提示栏", KeyCode.F1,
                "按一下显示提示栏，再按一下隐藏；默认启动时不显示，不占视野。 / Shows/hides the hint panel; hidden by default so it never blocks the view.");
            // With this set, every assignment to a Value writes the file straight away. The try
            // lets a failure fall back to the explicit Save calls made elsewhere.
            try { Config.SaveOnConfigSet = true; } catch { }
            // The diagnostic log goes to the folder holding this plugin's own assembly.
            Diag.Init(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
            Diag.Write("[启动] 版本 1.13.8");
            Diag.Write($"[配置] 地形解锁={TerrainUnlock.Value} 悬空={AirUnlock.Value} 重叠={AllowOverlap.Value} 悬空保持={FreezeFloating.Value} 按键={KeyToggle.Value}/升降={KeyHeight.Value}/锁X={KeyLockX.Value}/锁Z={KeyLockZ.Value}/锁Y={KeyLockY.Value}");
            Diag.Write("[内置] 任意地点都能放：常开（主射线打空/只打到水面时自动补全图层广域射线，跳过水面落水底）；红蓝阵营分界线保持原版");
            Diag.Write($"[虚化] 虚化地图部件实体化={GhostSolidOn != null && GhostSolidOn.Value}");
            Diag.Write($"[配置] 堆叠模式键={KeyStackMode.Value} 常态间隔={Cooldown.Value} 堆叠间隔={StackInterval.Value} 长按起始={HoldDelay.Value}");
            // Language is refreshed before the key names are logged, because KeyText picks "无" or
            // "None" from Lang.Chinese.
            Lang.Refresh();
            InitBinds();
            Diag.Write("[按键] 从配置文件读到的键（重启不会回默认）：堆叠=" + KeyText(KeyStackMode));
            Diag.Write("[按键] 自定义改键就绪：悬空=" + KeyText(KeyToggle) + " 堆叠=" + KeyText(KeyStackMode) + " 升降=" + KeyText(KeyHeight) + " 锁X=" + KeyText(KeyLockX) + " 锁Z=" + KeyText(KeyLockZ) + " 锁Y=" + KeyText(KeyLockY) + " 提示栏=" + KeyText(KeyHint) + " 清锁=" + KeyText(KeyClearLocks));
            AirPlacement.Refresh();
            // This id must equal the owner string compared in ReportPatch and ReportPatchMI; if
            // they differ, the self-check counts none of the patches as this plugin's.
            var harmony = new Harmony("cyraro.tabs.freeplace");
            try
            {
                // 把当前程序集里的每个 [HarmonyPatch] 类全部挂上
                harmony.PatchAll(typeof(Plugin).Assembly);
                Diag.Write("[补丁] Harmony 全部应用成功");
                Log.LogInfo("[自由放置] 补丁已全部应用");
            }
            catch (Exception e)
            {
                Diag.Write("[补丁] 失败: " + e);
                Log.LogError("[自由放置] 补丁失败: " + e);
            }
            // 虚化拦截（放置时把地图部件弄半透明 + 关碰撞体）：在源头拦掉它，让这些部件常驻保持实体；
            // 找不到该方法就只靠逐帧看护（GhostSolid.Tick）
            try
            {
                // A null result means the transparency method was not found, and only the
                // per-frame GhostSolid.Tick keeps parts solid.
                var m = GhostSolid.MakeTransparentMethod();
                if (m != null)
                {
                    // Looks up a non-public static method named Prefix, so that method must keep
                    // this name and binding for the hook to attach.
                    var pre = typeof(Patch_GhostTransparent).GetMethod("Prefix",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    harmony.Patch(m, new HarmonyMethod(pre), null, null, null);
                    Diag.Write("[补丁] 已拦截 PiratePlacementTransparency.MakeTransparent（虚化不再生效）");
                }
                else Diag.Write("[补丁] 没找到 MakeTransparent，只能靠逐帧看护");
            }
            catch (Exception e) { Diag.Write("[补丁] 拦截 MakeTransparent 失败: " + e.Message); }
        }
        /// <summary>
        /// Everything runs inside one try with an empty catch; an exception silently skips the rest
        /// of this frame's work and the next frame starts over.
        /// </summary>
        void Update()
        {
            try
            {
                // These ticks run before the sandbox gate, so the self-check, labels, fades and
                // ghost upkeep keep working in every game mode.
                CheckTick();
                Lang.Tick(); // 分析玩家游戏语言，不改任何设置
                ModeGate.Poll(); // 沙盒 VS 战役：处在战役关卡里则停掉悬空/高度
                UnitLabels.Tick(); // 标注兵种位置：给场上每个已放置兵种落点上方挂坐标标
                FadeTick(); // 推进提示栏 / 绑定列表的入场退场进度
                GhostSolid.Tick();
                GhostSolid.Probe();
                if (KeyToggle == null) return;
                // Outside sandbox no hotkey is read at all, including the hint toggle.
                if (!ModeGate.Sandbox) return; // 仅沙盒：非沙盒完全让原版接管（按键也不响应）
                if (TypingInField) return; // 正在输入坐标时 F2/V 等不误触（键盘归输入框）
                // A capture frame returns here, so the key just taken as a new binding does not
                // also fire its old action.
                if (BindCaptureTick()) return; // 按键绑定捕获中：下一个按键就是新键
                // Ctrl+B = 一次重置（把轴锁定 + 高度都归零）
                bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                // Ctrl+B is checked before the AirUnlock gate, so it clears locks and height even
                // when air placement is turned off.
                if (ctrl && Input.GetKeyDown(KeyCode.B))
                {
                    AxisLock.Clear();
                    AirPlacement.DoResetHeight();
                    Diag.Write("[重置] Ctrl+B：X/Y/Z 轴锁定与高度已全部归零");
                }
                // 独立切换「堆叠模式」
                if (KeyStackMode != null && KeyStackMode.Value != KeyCode.None && Input.GetKeyDown(KeyStackMode.Value))
                { StackMode = !StackMode; Diag.Write("[模式] 堆叠模式=" + (StackMode ? "开" : "关")); }
                // 显示/隐藏提示栏（不依赖悬空模式）
                if (KeyHint != null && KeyHint.Value != KeyCode.None && Input.GetKeyDown(KeyHint.Value))
                { HintVisible = !HintVisible; Diag.Write("[界面] 提示栏=" + (HintVisible ? "显示" : "隐藏")); }
                // Past this point only air-mode keys are handled, so they stop entirely when the
                // option is false.
                if (AirUnlock != null && !AirUnlock.Value) return; // 悬空关了：不涉及悬空模式/高度/快捷键
                if (Input.GetKeyDown(KeyToggle.Value))
                {
                    AirMode = !AirMode;
                    // Height is reset on every toggle, both on and off.
                    AirPlacement.ResetHeight(); // 切换模式时高度归零
                    Diag.Write("[模式] 悬空模式=" + (AirMode ? "开" : "关"));
                }
                AirPlacement.KeysTick();
            }
            catch { }
        }
        // 慢速自检：每 3 秒统计一次本模组补丁数
        private bool _checkDone; private float _nextCheck; private int _checkTimes;
        /// <summary>
        /// Runs at most once every 3 s of unscaled time and stops for good once all 11 targets
        /// report a patch or after 6 rounds (about 15 s after the first check).
        /// </summary>
        private void CheckTick()
        {
            if (_checkDone) return;
            float now = Time.unscaledTime;
            if (now < _nextCheck) return;
            _nextCheck = now + 3f; _checkTimes++;
            int found = 0;
            // Each call adds 1 only when the method carries at least one of this plugin's prefixes
            // or postfixes, so found counts patched methods, not patches.
            found += ReportPatch(typeof(PlacementCursor), "get_MaxPlacementAngleEuler");
            found += ReportPatch(typeof(PlacementCursor), "get_InvalidUnitPlacementMask");
            found += ReportPatch(typeof(BrushBehaviourBase), "CanPlace");
            found += ReportPatch(typeof(UnitPlacementBrush), "Update");
            found += ReportPatch(typeof(BrushBehaviourBase), "Place");
            found += ReportPatch(typeof(Unit), "UnfreezeBody");
            found += ReportPatch(typeof(BrushBehaviourBase), "PrimaryActionOnObject");
            found += ReportPatch(typeof(PlacementCursor), "get_PrimaryActionMask");
            found += ReportPatch(typeof(SandboxPlacementCamera), "Start");
            found += ReportPatch(typeof(SandboxPlacementCamera), "ExitFreeLook");
            found += ReportPatchMI(GhostSolid.MakeTransparentMethod(), "PiratePlacementTransparency.MakeTransparent");
            // 11 is the number of report calls above; adding or removing a target requires
            // changing it here and in the log text.
            if (found >= 11 || _checkTimes >= 6)
            { _checkDone = true; Diag.Write($"[补丁自检] 已挂载 {found}/11，结束自检"); }
        }
        // 直接按方法对象检查 Harmony 补丁（用于非公开类，如 PiratePlacementTransparency）
        private int ReportPatchMI(System.Reflection.MethodInfo mi, string label)
        {
            // Any reflection failure is logged and counts as 0, so the self-check can never throw
            // into Update.
            try
            {
                if (mi == null) { Diag.Write($"[补丁自检] 找不到方法 {label}"); return 0; }
                var info = Harmony.GetPatchInfo(mi);
                if (info == null) { Diag.Write($"[补丁自检] {label} 无任何补丁"); return 0; }
                int mine = 0;
                // Only prefixes and postfixes are counted; a transpiler or finalizer from this
                // plugin would not register.
                foreach (var p in info.Prefixes) if (p.owner == "cyraro.tabs.freeplace") mine++;
                foreach (var p in info.Postfixes) if (p.owner == "cyraro.tabs.freeplace") mine++;
                Diag.Write($"[补丁自检] {label} 本模组补丁数={mine}");
                return mine > 0 ? 1 : 0;
            }
            catch (Exception e) { Diag.Write($"[补丁自检] {label} 检查失败: {e.Message}"); return 0; }
        }
        private int ReportPatch(Type t, string method)
        {
            try
            {
                // Looks the method up by name across public, non-public, static and instance
                // members; a name with several overloads throws AmbiguousMatchException, which the
                // catch turns into 0. Property getters are found through their get_ names.
                var m = t.GetMethod(method, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance);
                if (m == null) { Diag.Write($"[补丁自检] 找不到方法 {t.Name}.{method}"); return 0; }
                var info = Harmony.GetPatchInfo(m);
                if (info == null) { Diag.Write($"[补丁自检] {t.Name}.{method} 无任何补丁"); return 0; }
                int mine = 0;
                foreach (var p in info.Prefixes) if (p.owner == "cyraro.tabs.freeplace") mine++;
                foreach (var p in info.Postfixes) if (p.owner == "cyraro.tabs.freeplace") mine++;
                // The prefix and postfix totals include this plugin's own patches, not only other
                // mods.
                Diag.Write($"[补丁自检] {t.Name}.{method} 本模组补丁数={mine}（其它模组 prefix={info.Prefixes.Count} postfix={info.Postfixes.Count}）");
                return mine > 0 ? 1 : 0;
            }
            catch (Exception e) { Diag.Write($"[补丁自检] {t.Name}.{method} 检查失败: {e.Message}"); return 0; }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once per event. Labels and the guide are
        /// drawn before the hint gate so they show even when the panel is off.
        /// </summary>
        void OnGUI()
        {
            UnitLabels.Draw(); // 场上已放置兵种的位置/坐标标（自带关闭判断，关着时不画）
            AirGuide.Draw(); // 悬空提示指引
            // Cleared on each call, then set again by AxisField and the hover tests below; Update
            // reads whatever the last call left.
            TypingInField = false; MouseOverPanel = false; // 本帧重新判定：只在真正落在提示栏/面板上时置位
            if (ShowHint == null || !ShowHint.Value) return;
            if (PanelAlpha <= 0.001f) return; // 面板完全淡出后不画
            // The panel can still be drawn while fading out, but only a visible, sandbox,
            // active-placement panel takes clicks or counts as hovered.
            bool show = HintVisible && ModeGate.Sandbox && AirPlacement.PlacementActive;
            try
            {
                // The language is re-read every 0.5 s of unscaled time rather than on every GUI
                // event.
                _langTimer -= Time.unscaledDeltaTime; if (_langTimer <= 0f) { _langTimer = 0.5f; _zh = Lang.Chinese; }
                if (_style == null) BuildStyle();
                if (_style == null) return;
                // 只建一次 1x1 纯白纹理，拉伸作背景框
                if (_bg == null)
                {
                    // A 1×1 white texture stretched over a rect and tinted by GUI.color serves as
                    // every background box.
                    _bg = new Texture2D(1, 1);
                    _bg.SetPixel(0, 0, Color.white);
                    _bg.Apply();
                }
                string txt = BuildHintText();
                float hintW = _zh ? 400f : 440f;      // 中文模式较窄
                float textH = 202f;
                // The hint box is 202 + 226 = 428 px tall, leaving space below the text for the
                // three axis rows and three button rows.
                float hintH = textH + 226f; // 文本区下方留给轴输入行与按钮行
                // Placed 10 px from the left edge, with its top at 34% of the screen height.
                Rect bgR = new Rect(10, Screen.height * 0.34f, hintW, hintH);
                bool interactive = show;
                float bindW = _zh ? 316f : 336f;
                // At BindSlide 0 the key panel's right edge meets the hint panel's right edge, so
                // it sits hidden behind it; at 1 it sits 12 px to the right. Example in Chinese
                // mode: x = 10 + 400 − 316 = 94 when closed and 10 + 400 + 328 − 316 = 422 when
                // open.
                Rect bindR = new Rect(bgR.x + hintW + BindSlide * (bindW + 12f) - bindW, bgR.y, bindW, 336f);
                // Drawn before the hint box so that the hint box covers it while it slides in or
                // out.
                if (BindSlide > 0.001f)
                {
                    if (_tfStyle == null) BuildFieldStyle();
                    if (Event.current != null && interactive && bindR.Contains(Event.current.mousePosition))
                        MouseOverPanel = true; // 鼠标在按键绑定列表上
                    // The alpha is the product of slide progress and panel fade, so the key panel
                    // never shows more strongly than the hint panel.
                    DrawBindPanel(bindR, BindSlide * PanelAlpha, interactive);
                }
                // 鼠标落在左侧提示栏背景上 → 判定为 UI 悬停，调用方会暂停逐帧放置
                if (Event.current != null && interactive && bgR.Contains(Event.current.mousePosition))
                    MouseOverPanel = true;
                GUI.color = new Color(0, 0, 0, 0.55f * PanelAlpha);
                GUI.DrawTexture(bgR, _bg);
                GUI.color = new Color(1, 1, 1, PanelAlpha);
                GUI.Label(new Rect(bgR.x, bgR.y, bgR.width, textH), txt, _style);
                if (_tfStyle == null) BuildFieldStyle();
                // 轴设定：X/输入框/设定/重置 一行、Z 一行、Y 单独一行
                if (_tfStyle != null && _plainStyle != null)
                {
                    bool modeOn = AirMode; // 悬空模式关时 Y 轴不可交互（仍显示）
                    bool en = GUI.enabled; GUI.enabled = en && interactive;
                    bool reset = false;
                    // X 一行
                    Rect rX = new Rect(bgR.x + 14f, bgR.y + textH + 6f, hintW - 28f, 24f);
                    GUI.Label(new Rect(rX.x, rX.y, 62f, 24f), _zh ? "X 轴：" : "X:", _plainStyle);
                    // X uses _axisText[0] and Z uses _axisText[2]; Y keeps its own _heightText, so
                    // _axisText[1] is never edited.
                    if (AxisField("tabsXField", rX, ref _axisText[0], LockedOrLive(0), _zh ? "设定" : "SET", _zh ? "重置" : "RESET", out reset)) ApplyAxisInput(0);
                    if (reset) ResetAxisOnly(0);
                    // Z 一行
                    Rect rZ = new Rect(bgR.x + 14f, bgR.y + textH + 36f, hintW - 28f, 24f);
                    GUI.Label(new Rect(rZ.x, rZ.y, 62f, 24f), _zh ? "Z 轴：" : "Z:", _plainStyle);
                    if (AxisField("tabsZField", rZ, ref _axisText[2], LockedOrLive(2), _zh ? "设定" : "SET", _zh ? "重置" : "RESET", out reset)) ApplyAxisInput(2);
                    if (reset) ResetAxisOnly(2);
                    // Y 一行（独立，不和 X/Z 并排）
                    Rect rH = new Rect(bgR.x + 14f, bgR.y + textH + 66f, hintW - 28f, 24f);
                    GUI.Label(new Rect(rH.x, rH.y, 62f, 24f), _zh ? "Y 轴：" : "Y:", _plainStyle);
                    // The Y row is gated on air mode as well as interactivity, overriding the
                    // state set for the X and Z rows.
                    GUI.enabled = modeOn && interactive; // 模式关 → Y 轴输入框不可编辑（仍显示）
                    if (AxisField("tabsHeightField", rH, ref _heightText, LockedOrLive(1), _zh ? "设定" : "SET", _zh ? "重置" : "RESET", out reset)) ApplyYInput();
                    if (reset) ResetHeightOnly();
                    // 任一坐标输入框有焦点时关 IME；都失去焦点才恢复
                    KeepImeOff(TypingInField);
                    // Restores interactive-only gating after the air-mode override used for the Y
                    // row.
                    GUI.enabled = en && interactive;
                    // 说明文字放在 Y 行下方，左对齐
                    GUI.color = WithAlpha(modeOn ? new Color(0.70f, 0.90f, 0.70f) : new Color(1f, 0.75f, 0.4f), PanelAlpha);
                    GUI.Label(new Rect(rH.x, rH.y + 30, hintW - 18f, 24f),
                        _zh ? "注释：数字实时跟随鼠标，输入后锁定该轴" : "NOTE: coords follow cursor; SET locks the axis", _noteStyle ?? _plainStyle);
                    GUI.color = Color.white;
                }
                // 按键绑定（改键）
                if (_noteStyle != null)
                {
                    bool ken = GUI.enabled; GUI.enabled = ken && interactive;
                    Rect kRow = new Rect(bgR.x + 14f, bgR.y + textH + 126f, hintW - 28f, 24f);
                    GUI.Label(new Rect(kRow.x, kRow.y, 112f, 24f), _zh ? "按键设置：" : "KEYS:", _noteStyle);
                    // This only flips the flag; FadeTick then slides the key panel over the
                    // following frames.
                    if (GUI.Button(new Rect(kRow.x + 114f, kRow.y, 96f, 24f), BindPanelOpen ? (_zh ? "关闭面板" : "CLOSE") : (_zh ? "打开面板" : "OPEN")))
                        BindPanelOpen = !BindPanelOpen;
                    GUI.enabled = ken;
                }
                // 地图部件“半透明→实体化”开关
                if (_noteStyle != null)
                {
                    bool gen = GUI.enabled; GUI.enabled = gen && interactive;
                    bool solidNow = GhostSolidOn != null && GhostSolidOn.Value;
                    Rect gRow = new Rect(bgR.x + 14f, bgR.y + textH + 156f, hintW - 28f, 24f);
                    GUI.Label(new Rect(gRow.x, gRow.y, 112f, 24f), _zh ? "虚化地图：" : "GHOSTMAP:", _noteStyle);
                    string gLabel  = solidNow ? (_zh ? "常驻实体化（点此交还原版）" : "SOLID (click for vanilla)")
                                              : (_zh ? "原版虚化（点此变实体）"     : "VANILLA (click for solid)");
                    if (GUI.Button(new Rect(gRow.x + 114f, gRow.y, 214f, 24f), gLabel))
                    {
                        // The flip writes the config, saves it explicitly, and applies the new
                        // state to the map at once through GhostSolid.ToggleNow.
                        if (GhostSolidOn != null) GhostSolidOn.Value = !solidNow; // 立刻落盘
                        try { Config.Save(); } catch { }
                        GhostSolid.ToggleNow(!solidNow);
                        Diag.Write($"[虚化] 按钮切换：虚化地图部件实体化={!solidNow}");
                    }
                    GUI.enabled = gen;
                }
                // 标注兵种位置（点一下立刻落盘）
                if (_noteStyle != null)
                {
                    bool gen = GUI.enabled; GUI.enabled = gen && interactive;
                    bool labelNow = ShowUnitLabels != null && ShowUnitLabels.Value;
                    Rect gRow = new Rect(bgR.x + 14f, bgR.y + textH + 186f, hintW - 28f, 24f);
                    GUI.Label(new Rect(gRow.x, gRow.y, 112f, 24f), _zh ? "位置标注：" : "TAGS:", _noteStyle);
                    string gLabel = labelNow ? (_zh ? "显示名称坐标（点此关闭）" : "ON (click to hide)")
                                             : (_zh ? "关闭（点此标注）"         : "OFF (click to tag)");
                    if (GUI.Button(new Rect(gRow.x + 114f, gRow.y, 214f, 24f), gLabel))
                    {
                        // Only the config value changes here; UnitLabels reads it on its own tick
                        // and draw.
                        if (ShowUnitLabels != null) ShowUnitLabels.Value = !labelNow; // 立刻落盘
                        try { Config.Save(); } catch { }
                        Diag.Write($"[标注] 按钮切换：标注兵种位置={!labelNow}");
                    }
                    GUI.enabled = gen;
                }
            }
            catch { }
        }
        // 一行：输入框 + 设定 按钮（锁定） + 重置 按钮（该轴复位）。返回 设定 是否被点击；reset 返回 重置 是否被点击
        private bool AxisField(string name, Rect row, ref string text, string display, string setLabel, string resetLabel, out bool reset)
        {
            // Focus is read before the TextField draws, so the key filter applies only to a field
            // that already had focus.
            bool wasFocused = GUI.GetNameOfFocusedControl() == name;
            // An unfocused field is overwritten with the live or locked value on every call, so
            // typed text that was never confirmed with SET or Enter is lost when focus moves away.
            if (!wasFocused) text = display; // 没输入时显示对应轴的值
            // 输入框有焦点时拦掉非数字的可见字符
            Event ce = Event.current;
            // Printable non-number keys are consumed before the TextField sees them. Space,
            // control characters and DEL pass through, and the sanitizer strips whatever remains.
            if (ce != null && wasFocused && ce.type == EventType.KeyDown && ce.character != '\0')
            {
                char c = ce.character;
                if (c > ' ' && c != (char)127 && !IsNumberChar(c)) ce.Use();
            }
            GUI.SetNextControlName(name);
            // The TextField accepts at most 10 characters.
            string raw = GUI.TextField(new Rect(row.x + 64, row.y, 100, 24), text, 10, _tfStyle);
            // Sanitizing again catches pasted text and characters the filter let through. Example:
            // "1.2.3" becomes "1.23", "-5-" becomes "-5", and "+3" becomes "3", because the filter
            // lets '+' in but the sanitizer drops it.
            text = SanitizeNumber(raw);
            bool clicked = false;
            // Focus is checked again after drawing, so a field clicked this very call already
            // counts as typing.
            if (GUI.GetNameOfFocusedControl() == name)
            {
                TypingInField = true; // 让 F2/V 这类快捷键在输入时不响应
                // Enter or keypad Enter acts like SET. The event is consumed so no later control
                // also handles it.
                if (Event.current != null && Event.current.type == EventType.KeyDown &&
                    (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter))
                { clicked = true; Event.current.Use(); } // 回车 = 设定该轴
            }
            if (GUI.Button(new Rect(row.x + 168, row.y, 64, 24), setLabel)) clicked = true;
            // reset is written on every call, so callers read a fresh value for each row.
            reset = GUI.Button(new Rect(row.x + 236, row.y, 68, 24), resetLabel);
            return clicked;
        }
        /// <summary>
        /// A locked axis shows its lock value first; otherwise the live cursor point is shown; with
        /// neither, "--" is shown. Invariant F1 formatting keeps '.' as the decimal point, matching
        /// the invariant parse used by SET.
        /// </summary>
        private static string LockedOrLive(int i)
        {
            if (AxisLock.OnX && i == 0) return AxisLock.GetAxis(0).ToString("F1", CultureInfo.InvariantCulture);
            if (AxisLock.OnY && i == 1) return AxisLock.GetAxis(1).ToString("F1", CultureInfo.InvariantCulture);
            if (AxisLock.OnZ && i == 2) return AxisLock.GetAxis(2).ToString("F1", CultureInfo.InvariantCulture);
            try
            {
                if (AirPlacement.HasCursorPoint)
                {
                    Vector3 p = AirPlacement.CursorPoint; // 每帧取最新落点 → 鼠标移动时实时刷新
                    // Index 1 maps to y; any other index other than 0 maps to z.
                    float v = (i == 0 ? p.x : (i == 1 ? p.y : p.z));
                    return v.ToString("F1", CultureInfo.InvariantCulture);
                }
            }
            catch { }
            return "--";
        }
        private static string AxisName(int i) { switch (i) { case 0: return "X"; case 1: return "Y"; default: return "Z"; } }
        private static bool IsNumberChar(char c) { return (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '+'; }
        // 坐标输入框一获得焦点就关 IME；失去焦点恢复。
        private static bool _imeOff;
        /// <summary>
        /// The _imeOff flag means the IME mode is written only when focus changes, not on every GUI
        /// call.
        /// </summary>
        private static void KeepImeOff(bool focused)
        {
            try
            {
                if (focused)
                {
                    if (!_imeOff) { Input.imeCompositionMode = IMECompositionMode.Off; _imeOff = true; }
                }
                else
                {
                    if (_imeOff) { Input.imeCompositionMode = IMECompositionMode.Auto; _imeOff = false; }
                }
            }
            catch { }
        }
        /// <summary>
        /// Keeps digits, a single '.' anywhere, and a '-' only as the first kept character, up to
        /// 12 kept characters. Empty or null input gives "".
        /// </summary>
        private static string SanitizeNumber(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool dotUsed = false, minusUsed = false;
            for (int i = 0; i < s.Length && sb.Length < 12; i++)
            {
                char c = s[i];
                if (c >= '0' && c <= '9') { sb.Append(c); continue; }
                if (c == '-' && sb.Length == 0 && !minusUsed) { sb.Append(c); minusUsed = true; continue; }
                if (c == '.' && !dotUsed) { sb.Append(c); dotUsed = true; continue; }
            }
            return sb.ToString();
        }
        private void ApplyYInput()
        {
            // Y input is refused without air mode, so the field and SET button do nothing until
            // the toggle key is pressed.
            if (!AirMode) { Diag.Write("[输入] 未开启悬空模式，Y 轴不可调（先按 F2 开启悬空模式）"); return; }
            string s = (_heightText ?? "").Trim();
            // Leftovers such as "-", "." or "" fail the invariant parse and are only logged; the
            // axis is left unchanged.
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) { Diag.Write("[输入] Y 轴数值无效: \"" + s + "\""); return; }
            // A valid Y value locks the height axis rather than changing the height offset.
            AxisLock.SetAxis(1, v); Diag.Write("[输入] Y 轴（高度）已锁定为 " + v.ToString("F2"));
        }
        // 各按键重置：只动对应功能，幂等归零
        private static void ResetHeightOnly() { AxisLock.OnY = false; AirPlacement.DoResetHeight(); Diag.Write("[重置] 提示栏按钮：高度已归零（Y 轴锁定解除，升降偏移归 0）"); }
        /// <summary>
        /// Clears only that axis lock. The height offset is cleared only by ResetHeightOnly,
        /// ResetAll or Ctrl+B.
        /// </summary>
        private static void ResetAxisOnly(int i) { AxisLock.ResetAxis(i); Diag.Write("[重置] 提示栏按钮：已解除 " + AxisName(i) + " 轴锁定"); }
        private static void ResetAll()
        {
            AxisLock.Clear();
            AirPlacement.DoResetHeight();
            Diag.Write("[重置] X/Y/Z 轴锁定与高度已全部归零");
        }
        private void ApplyAxisInput(int i)
        {
            string s = (_axisText[i] ?? "").Trim();
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) { Diag.Write("[输入] " + AxisName(i) + " 数值无效: \"" + s + "\""); return; }
            AxisLock.SetAxis(i, v);
            Diag.Write("[输入] 锁定 " + AxisName(i) + " = " + v.ToString("F2"));
        }
        /// <summary>
        /// Copies _style's font, so this must run after BuildStyle succeeds. Any exception leaves
        /// the field and note styles null, which hides every row gated on them.
        /// </summary>
        private void BuildFieldStyle()
        {
            try
            {
                _plainStyle = new GUIStyle(GUI.skin.label) { font = _style.font, fontSize = 14,
                  alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(1f, 0.93f, 0.5f) } };
                _tfStyle = new GUIStyle(GUI.skin.textField) { font = _style.font, fontSize = 14,
                  alignment = TextAnchor.MiddleLeft };
                _noteStyle = new GUIStyle(_plainStyle) { font = _style.font, fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            }
            catch { _tfStyle = null; _noteStyle = null; }
        }
        /// <summary>
        /// Shows "无" or "None" for both a missing entry and an unbound key.
        /// </summary>
        private static string KeyText(ConfigEntry<KeyCode> e) { return (e == null || e.Value == KeyCode.None) ? (Lang.Chinese ? "无" : "None") : e.Value.ToString(); }

        /// <summary>
        /// Lines are built separately and joined with '\n', since _style has word wrap turned off
        /// and relies on explicit line breaks.
        /// </summary>
        private string BuildHintText()
        {
            // 左侧概览八行：模式 / 高度 / 升降方法 / 锁定状态 / 锁轴键 / 放置间隔 / 提示栏键 / 重置
            string[] lines = new string[HintLines];
            bool zh = _zh; string onS = zh ? "开" : "ON", offS = zh ? "关" : "OFF";
            lines[0] = zh ? "悬空： " + (AirMode ? onS : offS) + " (" + KeyText(KeyToggle) + ")    堆叠： " + (StackMode ? onS : offS) + " (" + KeyText(KeyStackMode) + ")"
                              : "AIR: " + (AirMode ? onS : offS) + " (" + KeyText(KeyToggle) + ")    STACK: " + (StackMode ? onS : offS) + " (" + KeyText(KeyStackMode) + ")"; // 第 1 行：悬空 ON/OFF + 堆叠 ON/OFF 并排
            lines[1] = (zh ? "高度： " : "HEIGHT: ") + (AirMode ? HeightText() : "-");
            lines[2] = zh ? "升降： " + KeyText(KeyHeight) + " 升 / Shift + " + KeyText(KeyHeight) + " 降" : "ADJUST: " + KeyText(KeyHeight) + " up / Shift+" + KeyText(KeyHeight) + " down";
            lines[3] = (zh ? "锁定： " : "LOCK: ") + (AxisLock.Any() ? AxisLock.Describe() : (zh ? "无" : "none"));
            lines[4] = zh ? "锁轴键： " + KeyText(KeyLockX) + " X / " + KeyText(KeyLockZ) + " Z / " + KeyText(KeyLockY) + " 高度（可同时锁）"
                               : "LOCK KEYS: " + KeyText(KeyLockX) + " X / " + KeyText(KeyLockZ) + " Z / " + KeyText(KeyLockY) + " Y (combinable)";
            // 连续放置间隔（默认 0 = 无间隔，每帧能放）与堆叠间隔
            float cd = Cooldown == null ? 0f : Cooldown.Value;
            // The fallbacks match the defaults bound in Awake: 0 for the repeat interval and 0.16
            // for stacking.
            float si = StackInterval == null ? 0.16f : StackInterval.Value;
            // Any value of zero or less reads as "no interval". Example: 0.05 shows as "0.05 秒" or
            // "0.05s".
            string cdText = cd <= 0f ? (zh ? "无间隔（每帧一个）" : "no interval (per frame)") : cd.ToString("F2") + (zh ? " 秒" : "s");
            lines[5] = (zh ? "放置： " : "PLACE: ") + cdText + (zh ? " / 堆叠 " : " / STACK ") + si.ToString("F2") + (zh ? " 秒" : "s"); // 常态间隔 + 堆叠间隔
            lines[6] = (zh ? "提示栏： " : "HINT: ") + KeyText(KeyHint) + (zh ? " 显示/隐藏" : " show/hide");  // 显示/隐藏提示栏
            lines[7] = zh ? "重置： Ctrl+B 清空 X/Y/Z + 高度" : "RESET: Ctrl+B clears X/Y/Z + height";
            return string.Join("\n", lines);
        }
        private static string HeightText() { return AirPlacement.HeightOffsetText(); }

        // 用系统 CJK 字体建样式；失败则退回 Unity 内置字体
        private void BuildStyle()
        {
            try
            {
                // When no font loads, _style stays null and OnGUI returns early on every call,
                // retrying the font load each time.
                TryLoadFont();
                if (_font == null) { return; } // 没有有效字体就不绘制任何文字
                _style = new GUIStyle(GUI.skin.label);
                _style.font = _font;
                _style.fontSize = 14; _style.alignment = TextAnchor.MiddleLeft;
                _style.wordWrap = false; // 关掉换行，多行用 \n 自己排
                _style.padding = new RectOffset(14, 8, 0, 0);
                _style.normal.textColor = new Color(1f, 0.93f, 0.5f);
            }
            catch { _style = null; }
        }
        // 依次试几款 Windows 常见 CJK 字体；都不行就退回 Unity 内置字体；已建过则不重建
        private void TryLoadFont()
        {
            if (_font != null) return;
            // Asks the OS for the first available font from a fixed list at size 16; the styles
            // then draw it at size 13 or 14. A font already loaded is kept without a rebuild.
            try { _font = Font.CreateDynamicFontFromOSFont(new string[] { "Microsoft YaHei", "微软雅黑", "SimHei", "SimSun", "Arial" }, 16); } catch { }
            if (_font == null) try { _font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
        }
        public static bool IsChinese() { return Lang.Chinese; }
    }

}
