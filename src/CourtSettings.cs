/*
 * Runs a persistent settings overlay, drawn with IMGUI, that exists from before the first scene
 * loads. It keeps graphics, frame-rate and display choices in one static Options object, saves
 * them as JSON in PlayerPrefs, and pushes them through Apply to a private copy of the URP asset,
 * to quality settings and to the arena objects. The frame limit is recomputed whenever focus, menu
 * activity, the scene or the display refresh rate changes. Display changes remember the previous
 * mode and size and start a fifteen-second real-time countdown; Update, Close, scene changes, exit
 * prompts and quitting all revert the change unless the player keeps it. Quitting is vetoed and
 * replaced by a confirmation prompt. A check launch argument makes Start run frame-rate, preset
 * and rollback self-tests and then quit with a status code.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Valrerex {
/// Keeps display changes reversible in case the display cannot show the prompt.
public sealed class CourtSettings : MonoBehaviour {
    /// <summary>
    /// PlayerPrefs key that holds the JSON form of Options; changing it leaves earlier saved
    /// settings unread.
    /// </summary>
    const string Key = "Valrerex.Graphics.1";
    /// <summary>
    /// Set in Boot; the static entry points dereference it without checks, so they must only run
    /// after Boot.
    /// </summary>
    static CourtSettings instance;
    static Options o;
    /// <summary>
    /// IdleFps caps a focused menu that has had no recent input, and BackgroundFps caps an
    /// unfocused menu; the self-check uses both as expected results.
    /// </summary>
    const int IdleFps = 60, BackgroundFps = 30;
    /// <summary>
    /// Seconds after the last pointer move or input during which a focused menu counts as active
    /// and may run at the full limit.
    /// </summary>
    const double InteractionHold = 2;
    /// <summary>
    /// inBattle is true while the active scene is named "Arena"; activeMenu and menuFocused cache
    /// the last state passed to ApplyFrameLimit, so the limit is only reapplied when that state
    /// changes.
    /// </summary>
    bool inBattle, activeMenu;
    bool menuFocused = true;
    double activeUntil;
    Vector2 lastPointer;
    /// <summary>
    /// Window size saved by ToggleFullscreen before it leaves windowed mode; it stays zero until
    /// the first switch, which selects the default size.
    /// </summary>
    Vector2Int windowSize;
    static string[] sections = { "General", "Battle" };
    /// <summary>
    /// Quality fields are indexes into the GraphicsPanel choice lists and the lookup arrays in
    /// Apply, and preset 4 means Custom. JsonUtility matches public field names, so renaming a
    /// field makes saved data skip it.
    /// </summary>
    [System.Serializable] sealed class Options {
        public int preset;
        public int texture;
        public int shadow;
        public int filter;
        public int distance;
        public int cascades;
        public int samples;
        public int ao;
        public int accent;
        public int particles;
        public int aniso;
        public int scale;
        public bool bloom, wind, vsync, fixedEntrance;
        public int frameLimit;
        public int width, height;
        /// <summary>
        /// mode indexes both Modes and Displays; a width or height of zero makes Boot use the
        /// current display resolution instead.
        /// </summary>
        public int mode = 1; // borderless fullscreen
    }
    /// <summary>
    /// Parallel to RateLabels; 0 stands for matching the display refresh, and ReadOptions resets
    /// any value not in this list to 0.
    /// </summary>
    static readonly int[] Rates = { 30, 60, 120, 240, 0 };
    static readonly string[] RateLabels = { "30", "60", "120", "240", "Match Display" };
    /// <summary>
    /// Reads older saved frame-rate fields. fps defaults to -1, so a missing field is not taken for
    /// a stored 0.
    /// </summary>
    [System.Serializable] sealed class LegacyRate {
        public int gameplayFps;
        public int fps = -1;
    }
    /// <summary>
    /// Modes and Displays are parallel, so one index drives both the button label and the
    /// FullScreenMode passed to Screen.SetResolution.
    /// </summary>
    static readonly string[] Modes = { "Fullscreen", "Borderless fullscreen", "Windowed" };
    static readonly FullScreenMode[] Displays = {
        FullScreenMode.ExclusiveFullScreen, FullScreenMode.FullScreenWindow, FullScreenMode.Windowed
    };
    static readonly string[] Presets = { "Low", "Medium", "High", "Ultra", "Custom" };
    /// <summary>
    /// pipeline is the disposable renderer copy made in Boot. volume, rim and board come from
    /// BindArena and may be missing or destroyed, so Apply checks each one first.
    /// </summary>
    static UniversalRenderPipelineAsset pipeline;
    static Volume volume;
    static Light rim;
    static Camera board;
    static readonly Color Cream = new Color32(255, 231, 183, 255),
        Gold = new Color32(255, 185, 69, 255), Edge = new Color32(178, 136, 69, 255),
        Quiet = new Color32(184, 199, 206, 255), Dark = new Color32(9, 18, 29, 255);
    static readonly string[] Tabs = { "Display", "Graphics", "Audio", "Controls" };
    /// <summary>
    /// A non-null exitMessage means the exit prompt is showing, and an empty string means no extra
    /// warning. restoreSettings records whether Settings was open underneath it, and allowQuit lets
    /// the next quit request through.
    /// </summary>
    string exitMessage;
    bool allowQuit, restoreSettings;
    int tab;
    /// <summary>
    /// Real-time second at which an unconfirmed display change reverts; zero means no test is
    /// pending. The old* fields hold the mode and size captured before the change.
    /// </summary>
    float deadline;
    FullScreenMode oldMode;
    int oldWidth, oldHeight;
    /// <summary>
    /// Pending choices on the Display tab: mode indexes Displays and resolution indexes sizes.
    /// </summary>
    int mode, resolution;
    /// <summary>
    /// Set by any failed MeasureRate and reported by the self-check's exit code.
    /// </summary>
    bool rateFailed;
    float nextRefreshCheck;
    /// <summary>
    /// Removes the quit hook added in Boot, so a destroyed component no longer receives quit
    /// requests.
    /// </summary>
    void OnDestroy() { Application.wantsToQuit -= RequestClose; }

    void OnApplicationFocus(bool focused) {
        // Alt+Tab and window focus loss do not arrive as key-up events.
        if (!focused) GridKeys.Release();
    }

    /// <summary>
    /// Returning true lets the application quit and returning false vetoes it. Quitting passes
    /// straight through once the player has confirmed, during checks or check flags, or outside
    /// play mode; otherwise the prompt is shown and the quit is refused.
    /// </summary>
    bool RequestClose() {
        if (allowQuit || checking || RankedClientCheck.Enabled || GameRelease.Blocked
            || !Application.isPlaying || System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
            "-soundtrackCheck") >= 0) return true;
        // The UnityEngine.Application lifecycle callback should be vetoed without blocking the UI.
        return PromptForClose();
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the warning is replaced when a director exists with its
    /// finale incomplete, or when a ranked room exists with no director. A ranked room gets the
    /// timer text; an unranked unfinished battle gets the battle-ending text; otherwise the
    /// PracticeOpening warning or an empty string is used.
    /// </summary>
    bool PromptForClose() {
        var battle = FindFirstObjectByType<BattleDirector>();
        var opening = FindFirstObjectByType<PracticeOpening>();
        string warning = opening ? opening.ExitWarning : "";
        if (battle && !battle.FinaleComplete || (RankedRoom.Current != null && battle == null))
            warning = RankedRoom.Current != null
                ? "The match timer will continue. Inactivity may cause a forfeit."
                : "Your current battle will end.";
        ConfirmExit(warning);
        return false;
    }

    int controlsPage;

    // Available from anywhere, including the battle arena's most specific key bindings.
    internal static void Controls() {
        // Ignored while the exit prompt or resolution countdown is open, so the guide cannot cover
        // them.
        if (instance.exitMessage != null || instance.deadline > 0) return;
        if (Visible && instance.tab == 3) { instance.Close(); return; }
        // Opens on the Battle page whenever a BattleDirector exists; Open leaves tab alone, so the
        // tab is set afterwards.
        instance.controlsPage = FindFirstObjectByType<BattleDirector>() ? 1 : 0;
        if (!Visible) Open();
        instance.tab = 3;
    }

    /// <summary>
    /// Blocked during prompts. The resolution list is dropped so the Display tab re-reads it. The
    /// change is neither saved to Options nor put on the rollback countdown.
    /// </summary>
    internal static void ToggleFullscreen() {
        if (instance.deadline > 0 || instance.exitMessage != null) return;
        instance.sizes = null;
        // From windowed, the window size is saved and the native resolution is used in the
        // remembered fullscreen mode. Otherwise that mode is stored and the saved window size is
        // restored; with none saved on 1920×1080 the size is min(1440,1536)×min(900,864), which is
        // 1440×864.
        if (Screen.fullScreenMode == FullScreenMode.Windowed) {
            instance.windowSize = new Vector2Int(Screen.width, Screen.height);
            var native = Screen.currentResolution;
            Screen.SetResolution(native.width, native.height, instance.fullscreen);
        } else {
            instance.fullscreen = Screen.fullScreenMode;
            var target = instance.windowSize;
            if (target.x <= 0)
                target = new Vector2Int(Mathf.Min(1440, Screen.width * 4 / 5), Mathf.Min(900, Screen.height * 4 / 5));
            Screen.SetResolution(target.x, target.y, FullScreenMode.Windowed);
        }
    }

    /// <summary>
    /// The page is clamped to the last section. The local KeyRow draws one key row at panel-relative y
    /// and moves the captured y down by 33 each time.
    /// </summary>
    void ControlsPanel() {
        controlsPage = OptionsRow(R(54, 164, 772, 38), Mathf.Min(controlsPage, sections.Length - 1), sections);
        float y = 211;
        void KeyRow(string key, string description) {
            Text(R(66, y, 206, 33), key, 17, Gold, TextAnchor.MiddleLeft);
            Text(R(280, y, 535, 33), description, 17, Cream, TextAnchor.MiddleLeft);
            y += 33;
        }
        if (controlsPage == 0) {
            KeyRow("Esc", "Close or go back. At the main menu, confirm exit.");
            KeyRow("Tab / Shift + Tab", "Move forward or backward through controls.");
            KeyRow("Enter", "Activate the focused button or submit a form.");
            KeyRow("Arrow keys", "Move between options. Browse cards with left and right.");
            KeyRow("Ctrl + F / Ctrl + A", "Find cards / select all text in a field.");
            KeyRow("F1", "Show or hide this guide.");
            KeyRow("F11 / Alt + Enter", "Switch between fullscreen and windowed mode.");
            KeyRow("Alt + F4", "Open the exit confirmation.");
            return;
        }
        if (controlsPage == 1) {
            KeyRow("Esc", "Cancel a selection or open and close the battle menu.");
            KeyRow("1 – 8", "Select a card from left to right. Press again to deselect.");
            KeyRow("Space", "Continue a card reveal, play a card or end your turn.");
            KeyRow("Tab", "Show or hide the Battle Log.");
            KeyRow("I", "Pin the hovered card or unit. Press again to release.");
            KeyRow("Q", "Start or cancel an available Quantum move.");
            KeyRow("Home", "Reset the battlefield camera.");
            KeyRow("Right drag / Wheel", "Rotate the view / zoom.");
            KeyRow("Right click", "Cancel targeting.");
        }
    }

    /// <summary>
    /// Accent lighting index, 0 to 2, as set by Preset or the Graphics tab.
    /// </summary>
    internal static int KeepAccents => o.accent;
    /// <summary>
    /// FromJsonOverwrite only touches fields present in the JSON, so missing fields keep the
    /// hardware preset chosen in Boot.
    /// </summary>
    static void ReadOptions(string json) {
        JsonUtility.FromJsonOverwrite(json, o);
        if (!json.Contains("\"fixedEntrance\"")) o.fixedEntrance = o.preset == 0;
        // Without frameLimit, a nonzero legacy gameplayFps is used as is. Otherwise fps 0 maps to
        // 60, 1 to 120 and 4 to 240, and anything else, including the absent default -1, maps to
        // 0. Example: {"fps":1} gives 120.
        if (!json.Contains("\"frameLimit\"")) {
            var legacy = JsonUtility.FromJson<LegacyRate>(json);
            o.frameLimit = legacy.gameplayFps != 0 ? legacy.gameplayFps
                : legacy.fps == 0 ? IdleFps : legacy.fps == 1 ? 120 : legacy.fps == 4 ? 240 : 0;
        }
        // Unlisted limits fall back to matching the display; a legacy gameplayFps of 45 becomes 0.
        // GraphicsPanel relies on this to find a valid index.
        if (Array.IndexOf(Rates, o.frameLimit) < 0) o.frameLimit = 0;
    }

    /// <summary>
    /// Returns 2 before Options exists or for particles 2 and 3, 1 for particles 1, and 0 for
    /// particles 0.
    /// </summary>
    internal static int StatusDetail => o == null || o.particles >= 2 ? 2 : o.particles > 0 ? 1 : 0;
    public static float LeafRate => o.particles == 0 ? 0f : o.particles == 1 ? 0.18f : o.particles == 2 ? 0.48f : 0.75f;
    public static bool FullWind => o.wind;
    /// <summary>
    /// True only when options are loaded, the fixed intro is off and the preset is not Low.
    /// </summary>
    internal static bool SweepIntoPractice => o != null && !o.fixedEntrance && o.preset != 0;
    public static bool Visible { get; private set; }

    /// <summary>
    /// Clears any exit prompt, the cached resolution list and the graphics scroll position; the
    /// current tab is kept.
    /// </summary>
    public static void Open() {
        instance.exitMessage = null;
        instance.sizes = null;
        instance.graphicsScroll = default;
        Visible = true;
    }

    public static void ConfirmExit(string message) {
        // Only the first prompt records whether Settings was open, so repeated calls do not
        // replace it with the prompt's own visibility. Any pending display test is reverted before
        // the prompt appears.
        if (instance.exitMessage == null) instance.restoreSettings = Visible;
        if (instance.deadline > 0) instance.Rollback();
        instance.exitMessage = message ?? "";
        Visible = true;
    }

    /// <summary>
    /// Does nothing unless WarRoomCheck.Enabled. A bottom offset of 596 equals GraphicsHeight 946
    /// minus the 350-unit viewport, which is the end of the graphics list.
    /// </summary>
    internal static void ReviewTab(int index, bool bottom = false) {
        if (!WarRoomCheck.Enabled) return;
        Open();
        instance.tab = index;
        if (bottom) instance.graphicsScroll.y = 596;
    }

    internal static void DrawReview() {
        if (WarRoomCheck.Enabled) instance.DrawDialog();
    }

    internal static void EndReview() {
        if (WarRoomCheck.Enabled) instance.Close();
    }

    /// <summary>
    /// Precedence: a pending display test with no prompt reverts and keeps the dialog open; an exit
    /// prompt opened over Settings returns to Settings; otherwise the dialog hides and PlayerPrefs
    /// are flushed, except during checks.
    /// </summary>
    void Close() {
        if (exitMessage == null && deadline > 0) { Rollback(); return; }
        if (exitMessage != null && restoreSettings) {
            exitMessage = null;
            restoreSettings = false;
            return;
        }
        exitMessage = null;
        Visible = false;
        if (!checking) PlayerPrefs.Save();
    }

    void Update() {
        if (GameRelease.Blocked) return;
        // Menu activity is tracked only outside battle and outside checks; the self-check drives
        // TrackMenuInput itself.
        if (!inBattle && !checking) {
            bool focused = Application.isFocused;
            Vector2 pointer = Input.mousePosition;
            bool input = Input.anyKeyDown || Input.GetMouseButton(0)
                || Input.mouseScrollDelta.sqrMagnitude > 0 || Input.touchCount > 0;
            TrackMenuInput(focused, pointer, input);
        }
        // Refresh polling runs every half second while the limit follows the display or vsync is
        // on, so moving the window to another monitor retunes both.
        if ((o.vsync || o.frameLimit == 0) && Time.unscaledTime >= nextRefreshCheck) {
            nextRefreshCheck = Time.unscaledTime + 0.5f;
            ApplyFrameLimit();
        }
        // Uses real time, so a zero timeScale or slow frames cannot stall the countdown.
        if (deadline > 0 && Time.realtimeSinceStartup >= deadline) Rollback();
        if (!Visible) sizes = null;
    }

    /// <summary>
    /// Focus loss ends activity at once; pointer movement or any input extends it by two seconds.
    /// Example: the last move at 10.0 keeps the menu active until 12.0, after which the cap drops
    /// to 60.
    /// </summary>
    void TrackMenuInput(bool focused, Vector2 pointer, bool input) {
        double now = Time.realtimeSinceStartupAsDouble;
        if (!focused) activeUntil = 0;
        else if (pointer != lastPointer || input) activeUntil = now + InteractionHold;
        lastPointer = pointer;
        bool active = focused && now < activeUntil;
        // ApplyFrameLimit is called only when focus or activity actually changes, not every frame.
        if (active == activeMenu && focused == menuFocused) return;
        menuFocused = focused;
        activeMenu = active;
        ApplyFrameLimit();
    }

    /// <summary>
    /// Restores the captured mode and size and clears the countdown. Options are untouched because
    /// only Keep Changes writes mode and size into them. The resolution list is dropped so it is
    /// rebuilt from the restored screen.
    /// </summary>
    void Rollback() {
        Screen.SetResolution(oldWidth, oldHeight, oldMode);
        deadline = 0;
        sizes = null;
    }

    /// Never trap the player in an unconfirmed tested resolution.
    void OnApplicationQuit() {
        if (deadline > 0) Rollback();
    }

    /// <summary>
    /// Coordinates are relative to the panel origin x,y set in DrawDialog. Rows inside the graphics
    /// scroll view use raw content coordinates instead.
    /// </summary>
    Rect R(float dx, float dy, float w, float h) => new Rect(x + dx, y + dy, w, h);
    static void Paint(Rect r, Color c) {
        // Tints the white texture to the requested color, then resets GUI.color so later drawing
        // is not tinted.
        GUI.color = c;
        MacInterface.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
        GUI.color = Color.white;
    }
    const TextAnchor Center = TextAnchor.MiddleCenter;

    void Text(Rect r, string text, int size, Color color,
        TextAnchor align = Center, bool caps = false, bool shadow = true) {
        // Font size goes through MenuSize so the player's text step applies; caps selects the
        // heading font.
        size = MenuSize(size, r.height);
        PracticeOpening.NumberedCaption(r, text, size, color, align,
            caps ? heading : PracticeOpening.MenuSerif, shadow);
    }

    static bool Over(Rect r) => r.Contains(Event.current.mousePosition);
    /// <summary>
    /// Returns the result of GridKeys.Button for an invisible button covering r.
    /// </summary>
    static bool Hit(Rect r) => GridKeys.Button(r, GUIContent.none, GUIStyle.none);
    /// <summary>
    /// Draws a one-unit border, gold when hovered, then fills the inside dark.
    /// </summary>
    static void SecondaryFrame(Rect r) {
        Paint(r, Over(r) ? Gold : Edge);
        Paint(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), new Color32(10, 19, 30, 255));
    }

    bool Link(Rect r, string label) {
        SecondaryFrame(r);
        Text(r, label, 20, Over(r) ? Gold : Cream);
        return Hit(r);
    }
    /// <summary>
    /// Primary button: the hover texture swaps in under the pointer, and dark text is drawn without
    /// a shadow.
    /// </summary>
    bool Action(Rect r, string label) {
        MacInterface.DrawTexture(r, Over(r) ? hover : button, ScaleMode.ScaleToFit, true);
        Text(r, label, 21, Dark, Center, false, false);
        return Hit(r);
    }
    /// <summary>
    /// Loaded lazily on the first DrawDialog call.
    /// </summary>
    Texture2D frame, rule, button, hover;
    Font heading;
    /// <summary>
    /// Top-left of the current panel in the scaled layout units used by R.
    /// </summary>
    float x, y;
    /// <summary>
    /// Runs once before the first scene and builds the single persistent instance. checking is set
    /// by any check argument, WarRoomCheck or batch mode; it disables saving, reading saved prefs
    /// and the quit prompt.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot() {
        instance = new GameObject("Display preferences").AddComponent<CourtSettings>();
        DontDestroyOnLoad(instance.gameObject);
        Application.wantsToQuit += instance.RequestClose;
        instance.checking = WarRoomCheck.Enabled || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-courtDisplayCheck") >= 0
            || Application.isBatchMode || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-valrerexCheck") >= 0;
        o = new Options();
        int memory = SystemInfo.graphicsMemorySize;
        // graphicsMemorySize is in megabytes. At least 10000 MB with shader level 50 or higher
        // gives tier 3; otherwise 6000+ gives 2, 3000+ gives 1, and less gives 0. Example: 12000
        // MB at level 45 gives 2.
        int tier = memory < 10000 || SystemInfo.graphicsShaderLevel < 50 ? memory < 6000 ? memory < 3000 ? 0 : 1 : 2 : 3;
        // The preset is applied before saved JSON, so fields absent from the save keep these
        // hardware defaults.
        Preset(tier);
        // Checks must use the requested settings instead of the player's existing test data.
        if (!instance.checking && PlayerPrefs.HasKey(Key)) ReadOptions(PlayerPrefs.GetString(Key));
        // The renderer asset is shared, so the settings change a disposable copy.
        if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset shared) {
            // Without a URP asset, pipeline stays null and Apply skips the pipeline fields.
            pipeline = Instantiate(shared);
            QualitySettings.renderPipeline = pipeline;
        }
        // Set before Apply so the first frame limit already matches the starting scene.
        instance.inBattle = SceneManager.GetActiveScene().name == "Arena";
        Apply();
        // On each scene change the battle flag is recomputed, menu activity resets to idle, any
        // pending display test reverts and the dialog and prompt close.
        SceneManager.activeSceneChanged += (previous, next) => {
            instance.inBattle = next.name == "Arena";
            instance.activeMenu = false;
            instance.activeUntil = 0;
            ApplyFrameLimit();
            if (instance.exitMessage == null) instance.restoreSettings = Visible;
            if (instance.deadline > 0) instance.Rollback();
            instance.exitMessage = null;
            Visible = false;
        };
        // In player builds, certain check flags force borderless fullscreen at the display
        // resolution. Otherwise a normal player build restores the saved mode and size, with zero
        // width or height meaning the current resolution. The editor keeps its window.
        if (!Application.isEditor && !Application.isBatchMode
            && (WarRoomCheck.Enabled || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-soundtrackCheck") >= 0)) {
            var whole = Screen.currentResolution;
            Screen.SetResolution(whole.width, whole.height, FullScreenMode.FullScreenWindow);
        } else if (!instance.checking && !Application.isEditor) {
            var whole = Screen.currentResolution;
            Screen.SetResolution(o.width > 0 ? o.width : whole.width,
                o.height > 0 ? o.height : whole.height, Displays[o.mode]);
        }
    }

    /// <summary>
    /// Does nothing unless launched with -courtDisplayCheck; it waits one frame before testing.
    /// </summary>
    IEnumerator Start() {
        var args = System.Environment.GetCommandLineArgs();
        if (Array.IndexOf(args, "-courtDisplayCheck") < 0) yield break;
        // Cover saved preferences, legacy rate migration, display matching and each graphics preset.
        yield return null;
        // Each parse overwrites the last: fps 5 is unmapped and gives 0, fps 0 gives 60,
        // gameplayFps 30 stays 30, and an explicit frameLimit of 240 is read directly. vsync false
        // from the first JSON persists.
        ReadOptions("{\"fps\":5,\"vsync\":false}");
        bool migratedRates = o.frameLimit == 0;
        ReadOptions("{\"fps\":0}");
        migratedRates &= o.frameLimit == IdleFps;
        ReadOptions("{\"gameplayFps\":30}");
        migratedRates &= o.frameLimit == BackgroundFps;
        ReadOptions("{\"frameLimit\":240}");
        bool parsedRates = migratedRates && o.frameLimit == 240;
        // Matching the display with vsync off must leave vSyncCount at 0.
        o.frameLimit = 0;
        ApplyFrameLimit();
        // Expected cases: battle follows a 500 Hz display; 143.98 rounds to 144; idle menus cap at
        // 60; unfocused menus cap at 30; an unknown rate falls back to 60. SyncInterval(60,144) is
        // ceil(2.4), which is 3, and 500 Hz exceeds 30×4, which gives 0.
        if (!parsedRates || QualitySettings.vSyncCount != 0 || ResolveRate(0, 500, true, true, false) != 500
            || ResolveRate(0, 143.98, false, true, true) != 144
            || ResolveRate(0, 500, false, true, false) != IdleFps
            || ResolveRate(0, 500, false, false, true) != BackgroundFps
            || ResolveRate(BackgroundFps, 144, false, true, false) != BackgroundFps
            || ResolveRate(0, 0, true, true, true) != IdleFps
            || ResolveRate(240, 500, true, false, false) != 240 || SyncInterval(500, 500) != 1
            || SyncInterval(60, 59.94) != 1 || SyncInterval(60, 144) != 3
            || SyncInterval(BackgroundFps, 500) != 0) {
            Debug.LogError("Frame limit check failed");
            Application.Quit(3);
            yield break;
        }
        Debug.Log("Verified saved preferences, display matching through 500 Hz and menu limits.");
        // Outside battle with the menu idle, each preset must yield a target of min(60, display),
        // shadow maps of 512<<t, and the listed cascade counts and render scales.
        for (int t = 0; t < 4; t++) {
            Preset(t);
            Apply();
            if (Application.targetFrameRate != Math.Min(IdleFps, DisplayRate(DisplayHz()))
                || !pipeline || pipeline.mainLightShadowmapResolution != 512 << t
                || pipeline.shadowCascadeCount != (t == 0 ? 1 : t == 3 ? 4 : 2)
                || pipeline.renderScale != (t == 0 ? .75f : 1)) {
                Debug.LogError("Graphics preset check failed: " + t); Application.Quit(2); yield break;
            }
        }
        // The countdown takes fifteen seconds in real time, not rendered frames.
        Open();
        tab = 1;
        oldMode = Screen.fullScreenMode;
        oldWidth = Screen.width;
        oldHeight = Screen.height;
        Screen.SetResolution(960, 600, FullScreenMode.Windowed);
        deadline = Time.realtimeSinceStartup + 15;
        yield return new WaitForSecondsRealtime(15.6f);
        if (deadline != 0 || Screen.fullScreenMode != oldMode
            || Screen.width != oldWidth || Screen.height != oldHeight) {
            Debug.LogError("Display rollback failed");
            Application.Quit(3);
            yield break;
        }
        Debug.Log("Verified four graphics presets and 15-second automatic display rollback.");
        ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(Application.dataPath, "..", "FrameSettings.png"));
        // Waits two frames so the screenshot capture completes before the dialog closes.
        yield return null;
        yield return null;
        Close();

        // Menu pacing sequence: idle caps at 60, pointer movement runs at display rate, and after
        // 2.1 s the two-second hold has lapsed and the cap returns to 60. Unfocused caps at 30,
        // and focus plus input is restored afterwards.
        int display = DisplayRate(DisplayHz());
        Debug.Log($"Display refresh {DisplayHz():F3} Hz");
        yield return MeasureRate(Math.Min(IdleFps, display));
        yield return MeasureRate(display, true);
        yield return new WaitForSecondsRealtime(2.1f);
        TrackMenuInput(true, lastPointer, false);
        yield return MeasureRate(Math.Min(IdleFps, display));
        TrackMenuInput(false, lastPointer, false);
        yield return MeasureRate(Math.Min(BackgroundFps, display));
        TrackMenuInput(true, lastPointer, true);

        // In the arena every Rates entry is measured, with 0 expecting the display rate; the menu
        // scene is then checked again and the exit code is 3 if any measurement failed.
        yield return SceneManager.LoadSceneAsync("Arena");
        foreach (int limit in Rates) {
            o.frameLimit = limit;
            ApplyFrameLimit();
            yield return MeasureRate(limit == 0 ? display : limit);
        }
        yield return SceneManager.LoadSceneAsync("PracticeMenu");
        yield return MeasureRate(Math.Min(IdleFps, display));
        yield return MeasureRate(display, true);
        Application.Quit(rateFailed ? 3 : 0);
    }

    /// <summary>
    /// Waits one second to settle, then records frame intervals for two real seconds and logs the
    /// median and 95th percentile. It fails when the target differs, or only when the average rate
    /// exceeds expected by more than 6%: for 60, above 63.6.
    /// </summary>
    IEnumerator MeasureRate(int expected, bool moving = false) {
        // Keep nudging the pointer while moving so the menu stays active during the measurement.
        if (moving) TrackMenuInput(true, lastPointer + Vector2.right, false);
        yield return new WaitForSecondsRealtime(1);
        double started = Time.realtimeSinceStartupAsDouble; int first = Time.frameCount;
        var intervals = new System.Collections.Generic.List<double>();
        double previous = started;
        while (previous - started < 2) {
            if (moving) TrackMenuInput(true, lastPointer + Vector2.right, false);
            yield return null;
            double now = Time.realtimeSinceStartupAsDouble;
            intervals.Add((now - previous) * 1000);
            previous = now;
        }
        intervals.Sort();
        Debug.Log($"Frame intervals ms median {intervals[intervals.Count / 2]:F2}, p95 {intervals[(int)(intervals.Count * .95)]:F2}");
        double rate = (Time.frameCount - first) / (Time.realtimeSinceStartupAsDouble - started);
        Debug.Log($"Rate check {SceneManager.GetActiveScene().name} target {Application.targetFrameRate}, measured {rate:F1}");
        rateFailed |= Application.targetFrameRate != expected || rate > expected * 1.06;
    }

    /// <summary>
    /// Most fields take the tier directly. Example: tier 3 sets filter 2, cascades 2 (four
    /// cascades), samples 2 (8× MSAA), accent and ao 2. Tier 0 sets scale 0 (75%), 2× MSAA, no
    /// bloom or wind, and the fixed intro.
    /// </summary>
    static void Preset(int tier) {
        o.preset = o.texture = o.shadow = o.distance = o.aniso = o.particles = tier;
        o.accent = Mathf.Min(tier, 2);
        o.filter = tier == 3 ? 2 : Mathf.Min(tier, 1);
        o.cascades = tier == 3 ? 2 : Mathf.Min(tier, 1);
        o.samples = tier == 0 ? 0 : tier == 3 ? 2 : 1;
        o.scale = tier == 0 ? 0 : 1;
        o.ao = Mathf.Min(tier, 2);
        o.wind = o.bloom = tier > 0;
        o.fixedEntrance = tier == 0;
    }

    /// <summary>
    /// Stores the arena camera, volume and light and reapplies, so they pick up the current
    /// settings at once.
    /// </summary>
    public static void BindArena(Camera cam, Volume profile, Light accent) {
        board = cam; volume = profile; rim = accent;
        Apply();
    }

    /// <summary>
    /// Index lookups require texture and distance from 0 to 3 and accent from 0 to 2. Examples:
    /// samples 1 gives 2&lt;&lt;1, which is 4× MSAA; shadow 2 gives 2048; cascades 2 gives 4;
    /// texture 0 gives a mipmap limit of 3.
    /// </summary>
    static void Apply() {
        if (pipeline) {
            pipeline.renderScale = o.scale == 0 ? .75f : 1;
            pipeline.msaaSampleCount = 2 << o.samples;
            pipeline.mainLightShadowmapResolution = 512 << o.shadow;
            pipeline.shadowDistance = new[]{ 23f, 32f, 42f, 56f }[o.distance];
            pipeline.shadowCascadeCount = 1 << o.cascades;
        }
        QualitySettings.globalTextureMipmapLimit = new[]{ 3, 2, 1, 0 }[o.texture];
        QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
        Texture.SetGlobalAnisotropicFilteringLimits(2 << o.aniso, 2 << o.aniso);
        ApplyFrameLimit();
        if (board) {
            // ao 2 selects renderer index 0 and ao 0 selects index 2 in the pipeline's renderer
            // list.
            board.GetUniversalAdditionalCameraData().SetRenderer(2 - o.ao);
            board.allowMSAA = true;
        }
        if (volume && volume.profile.TryGet(out Bloom bloom)) bloom.active = o.bloom;
        if (volume && volume.profile.TryGet(out Vignette cornerGlow))
            // Low quality means less post-processing; all higher tiers keep the vignette.
            cornerGlow.active = o.preset != 0;
        if (rim) rim.intensity = new[]{ .39f, .66f, .91f }[o.accent];
        // Filter 0 is hard shadows; 1 is soft at Medium quality; 2 is soft at High quality.
        if (RenderSettings.sun) {
            // Hard is faster; soft filtering uses medium quality, and high quality uses the highest setting.
            RenderSettings.sun.shadows = o.filter == 0 ? LightShadows.Hard : LightShadows.Soft;
            RenderSettings.sun.GetUniversalAdditionalLightData().softShadowQuality =
                o.filter == 2 ? UnityEngine.Rendering.Universal.SoftShadowQuality.High
                    : UnityEngine.Rendering.Universal.SoftShadowQuality.Medium;
        }
    }
    /// <summary>
    /// Fullscreen mode that ToggleFullscreen restores when leaving windowed mode; it starts as
    /// borderless.
    /// </summary>
    FullScreenMode fullscreen = FullScreenMode.FullScreenWindow;
    /// <summary>
    /// Number of refreshes per frame needed to stay at or under limit, ceil(hz/limit). It is 0 when
    /// hz is unknown or more than four are needed. Example: 60 on 144 Hz gives 3, which is 48 FPS.
    /// </summary>
    static int SyncInterval(int limit, double hz) => !(hz > 0) || !(hz <= limit * 4) ? 0
        : (int)Math.Ceiling(hz / limit);
    /// <summary>
    /// Prefers the refresh rate of the window's display and falls back to currentResolution when
    /// that value is non-positive, NaN or infinite.
    /// </summary>
    static double DisplayHz() {
        double reported = Screen.mainWindowDisplayInfo.refreshRate.value;
        return !(reported > 0) || double.IsInfinity(reported)
            ? Screen.currentResolution.refreshRateRatio.value : reported;
    }
    /// <summary>
    /// Rounds to whole hertz; NaN, anything below 1 or an out-of-range value gives 60.
    /// </summary>
    static int DisplayRate(double hz) => !(hz >= 1) || !(hz < int.MaxValue) ? 60 : (int)Math.Round(hz);
    /// <summary>
    /// Battle always uses the full limit; otherwise unfocused caps at 30, active uses the full
    /// limit and idle caps at 60. Example: a 240 choice in a focused idle menu gives 60.
    /// </summary>
    static int ResolveRate(int choice, double hz, bool battle, bool focused, bool active) {
        int limit = choice == 0 ? DisplayRate(hz) : choice;
        return battle ? limit : !focused ? Math.Min(limit, BackgroundFps)
            : active ? limit : Math.Min(limit, IdleFps);
    }
    static void ApplyFrameLimit() {
        double hz = DisplayHz();
        int limit = ResolveRate(o.frameLimit, hz, instance.inBattle,
            instance.menuFocused, instance.activeMenu);
        // Matching the display at its own rate syncs every refresh; other limits use SyncInterval.
        // Example: a 60 Hz display in an unfocused menu gives limit 30 and vSyncCount 2.
        int sync = !o.vsync ? 0 : o.frameLimit == 0 && hz > 0 && !double.IsInfinity(hz)
            && limit == DisplayRate(hz) ? 1 : SyncInterval(limit, hz);
        // Values are written only on change because this runs every half second.
        if (Application.targetFrameRate != limit) Application.targetFrameRate = limit;
        if (QualitySettings.vSyncCount != sync) QualitySettings.vSyncCount = sync;
    }
    /// <summary>
    /// Skipped during checks; otherwise writes and flushes at once so a crash keeps the change.
    /// </summary>
    static void Save() {
        if (instance.checking) return;
        PlayerPrefs.SetString(Key, JsonUtility.ToJson(o));
        PlayerPrefs.Save();
    }

    void OnGUI() {
        if (GameRelease.Blocked) return;
        if (!Visible) return;
        // The context name passed to GridKeys.Begin depends on whether the exit prompt, the
        // countdown or a numbered settings tab is showing; a true result skips drawing for this
        // event.
        if (GridKeys.Begin(exitMessage != null ? "quit" : deadline > 0 ? "resolution" : "settings" + tab,
            true, true, false)) return;
        // Negative depth draws this dialog above other OnGUI content.
        GUI.depth = -100;
        DrawDialog();
    }

    static int? menuText;
    /// Menu text grows by the player's chosen step, bounded by the row height.
    internal static int MenuSize(int size, float height) {
        // The extra step, 0 to 2, is read once and cached. Size never drops below the request and
        // never grows past 75% of the row height. Example: size 17 in a 33-high row with step 2
        // gives min(19,24), which is 19.
        int extra = menuText ??= Mathf.Clamp(PlayerPrefs.GetInt("Valrerex.MenuText"), 0, 2);
        return Mathf.Max(size, Mathf.Min(size + extra, Mathf.FloorToInt(height * .75f)));
    }

    void DrawDialog() {
        if (!frame) {
            // Reuse the main menu's frame, rule and Continue button.
            frame = Resources.Load<Texture2D>("MainMenu/dailyFrame");
            rule = Resources.Load<Texture2D>("MainMenu/rule");
            button = Resources.Load<Texture2D>("MainMenu/continueStory");
            hover = Resources.Load<Texture2D>("MainMenu/continueHover");
            heading = Resources.Load<Font>("Typography/Cinzel");
        }
        // Escape closes before anything is drawn and is consumed, so it does not reach controls
        // underneath.
        var key = Event.current;
        if (key.type == EventType.KeyDown && key.keyCode == KeyCode.Escape) {
            key.Use();
            Close();
            return;
        }
        var oldMatrix = GUI.matrix;
        var oldColor = GUI.color;
        GUI.color = Color.white; // The Quit menu inherits translucency from the Settings fade.
        // Scales a 1180×720 layout uniformly to fit. Example: 1920×1080 gives min(1.63,1.5), which
        // is 1.5, so the layout spans 1280×720 units and the panel is centered in it.
        float zoom = Mathf.Min(Screen.width / 1180f, Screen.height / 720f);
        GUI.matrix = Matrix4x4.Scale(new Vector3(zoom, zoom, 1));
        float w = Screen.width / zoom, h = Screen.height / zoom;
        Paint(new Rect(0, 0, w, h), new Color(.005f, .012f, .025f, .78f));
        bool confirming = exitMessage != null || deadline > 0;
        float panelW = confirming ? 560 : 880, panelH = confirming ? 310 : 632;
        x = (w - panelW) / 2; y = (h - panelH) / 2;
        MacInterface.DrawTexture(R(0, 0, panelW, panelH), frame, ScaleMode.StretchToFill, true);
        Text(R(80, 25, panelW - 160, 50), exitMessage != null ? "Exit Game"
            : confirming ? "Keep Display Settings?" : "Settings", 31, Gold, TextAnchor.MiddleCenter, true);
        if (!confirming) {
            if (Action(R(22, 23, 224, 50), "Help and Support")) Application.OpenURL("https://game.example/support");
            if (Action(R(550, 23, 224, 50), "Report a Bug")) Application.OpenURL("https://game.example/support#report");
        }
        MacInterface.DrawTexture(R(46, 76, panelW - 92, 15), rule, ScaleMode.StretchToFill, true);
        var close = R(panelW - 84, 25, 46, 46);
        SecondaryFrame(close);
        Text(close, "×", 33, Over(close) ? Gold : Cream, Center);
        // When the close button is hit, the panels are not drawn for that event.
        if (Hit(close)) Close();
        else if (confirming) ConfirmPanel();
        else SettingsPanel();
        GUI.matrix = oldMatrix;
        GUI.color = oldColor;
    }

    void ConfirmPanel() {
        bool exit = exitMessage != null;
        // With no warning text, the question moves down to fill the empty body.
        Text(R(40, exit && exitMessage.Length == 0 ? 130 : 101, 480, 36),
            exit ? "Return to the desktop?" : "Your previous display settings will return in",
            22, Cream);
        if (exit) {
            var body = new GUIStyle(GUI.skin.label) {
                font = PracticeOpening.MenuSerif, fontSize = 18,
                wordWrap = true, alignment = TextAnchor.MiddleCenter
            };
            body.normal.textColor = Quiet;
            GUI.Label(R(50, 136, 460, 62), exitMessage, body);
        } else {
            // Rounded up, so 14.2 seconds remaining shows as 15.
            int seconds = Mathf.Max(0, Mathf.CeilToInt(deadline - Time.realtimeSinceStartup));
            Text(R(40, 145, 480, 42), seconds + " seconds", 23, Gold);
        }
        if (Link(R(60, 210, 195, 54), exit ? "Cancel" : "Revert")) { Close(); return; }
        if (Action(R(275, 210, 235, 54), exit ? "Exit Game" : "Keep Changes")) {
            if (exit) {
                allowQuit = true;
                Application.Quit();
            } else if (sizes != null) {
                o.mode = mode;
                o.width = sizes[resolution].x; o.height = sizes[resolution].y;
                deadline = 0;
                Save();
            }
        }
    }

    void SettingsPanel() {
        tab = OptionsRow(R(54, 103, 772, 46), tab, Tabs, 20);
        // Non-graphics rows start here; Next advances rowY.
        rowY = 173;
        switch (tab) {
        case 0: DisplayPanel(); break;
        case 1: GraphicsPanel(); break;
        case 2: AudioPanel(); break;
        case 3: ControlsPanel(); break;
        }
        MacInterface.DrawTexture(R(54, 519, 772, 14), rule, ScaleMode.StretchToFill, true);
        Text(R(38, 548, 225, 51), "Forty Sigils  " + Application.version, 16, Quiet);
        if (Action(R(306, 545, 268, 57), "Done")) Close();
    }

    /// <summary>
    /// Splits the width evenly with 5-unit gaps, and extraLast takes width from the others for the
    /// last button. Example: 516 wide, 5 choices, extraLast 100 gives width 84.2, so four buttons
    /// are 79.2 wide and the last is 179.2. It returns the clicked index or the incoming one.
    /// </summary>
    int OptionsRow(Rect r, int selected, string[] choices, int size = 17, float extraLast = 0) {
        float width = (r.width + 5 - extraLast) / choices.Length;
        for (int i = 0; i < choices.Length; i++) {
            var b = new Rect(r.x + i * width, r.y, width - 5 + (i == choices.Length - 1 ? extraLast : 0), r.height);
            bool on = i == selected, over = Over(b);
            Paint(b, on ? new Color32(57, 39, 16, 255) : over ? new Color32(32, 43, 54, 255) : new Color32(16, 26, 37, 255));
            Paint(new Rect(b.x, b.yMax - 2, b.width, 2), on ? Gold : over ? Edge : new Color32(65, 78, 89, 255));
            Text(new Rect(b.x + 5, b.y, b.width - 10, b.height - 1), choices[i], size, on ? Gold : Cream);
            if (Hit(b)) selected = i;
        }
        return selected;
    }

    float rowY;
    /// <summary>
    /// GraphicsHeight is the scroll content height and GraphicsViewport the visible height.
    /// </summary>
    const float RowStep = 44, HeadingStep = 42, GraphicsViewport = 350, GraphicsHeight = 946;
    Vector2 graphicsScroll;

    /// <summary>
    /// Inside the graphics scroll view, rows use content coordinates because BeginScrollView sets
    /// its own origin. Returns the control area right of a 227-unit label after a 4-unit gap.
    /// </summary>
    Rect Next(string label) {
        var r = tab == 1 ? new Rect(1, rowY, 747, 38) : R(55, rowY, 770, 38);
        Text(new Rect(r.x, r.y, 227, r.height), label, 18, Cream, TextAnchor.MiddleLeft);
        rowY += tab == 1 ? RowStep : 48;
        return new Rect(r.x + 231, r.y, r.width - 231, r.height);
    }

    int Row(string label, int index, params string[] choices) => OptionsRow(Next(label), index, choices);
    /// <summary>
    /// Any manual change switches the preset to Custom, reapplies everything and saves.
    /// </summary>
    void Choice(string label, ref int field, params string[] choices) {
        int selected = Row(label, field, choices);
        if (field == selected) return;
        field = selected; o.preset = 4; Apply(); Save();
    }
    void Toggle(string label, ref bool field, string off = "Off", string onText = "On") {
        bool selected = Row(label, field ? 1 : 0, off, onText) == 1;
        if (field == selected) return;
        field = selected; o.preset = 4; Apply(); Save();
    }
    void GraphicsHeading(string label) {
        Paint(new Rect(0, rowY + 16, 251, 1), Edge);
        Paint(new Rect(497, rowY + 16, 251, 1), Edge);
        Text(new Rect(251, rowY, 246, 32), label, 19, Gold, TextAnchor.MiddleCenter, true);
        rowY += HeadingStep;
    }

    /// <summary>
    /// Frame-rate changes only re-run ApplyFrameLimit, not the whole Apply.
    /// </summary>
    void GraphicsPanel() {
        var viewport = R(54, 161, 772, GraphicsViewport);
        graphicsScroll = GUI.BeginScrollView(viewport, graphicsScroll, new Rect(0, 0, 748, GraphicsHeight));
        rowY = 0;
        GraphicsHeading("Frame Rate");
        // ReadOptions guarantees frameLimit is in Rates, so the index is valid.
        int rate = Rates[OptionsRow(Next("FPS limit"), Array.IndexOf(Rates, o.frameLimit), RateLabels, 17, 100)];
        bool sync = Row("Vertical sync", o.vsync ? 1 : 0, "Off", "On") == 1;
        if (rate != o.frameLimit || sync != o.vsync) {
            o.frameLimit = rate; o.vsync = sync;
            ApplyFrameLimit(); Save();
        }
        // A vSyncCount of 0 here means SyncInterval gave up; for example, 30 FPS on 144 Hz would
        // need five refreshes per frame.
        string status = rate == 0 ? "Match Display · " + DisplayRate(DisplayHz()) + " FPS" : "Limit · " + rate + " FPS";
        if (sync) status += QualitySettings.vSyncCount == 0 ? " · Sync unavailable at this rate" : " · Sync may lower FPS";
        Text(new Rect(1, rowY, 747, 32), status, 17, Cream); rowY += 32;
        Text(new Rect(1, rowY, 747, 32), "Menus use up to 60 FPS when idle and 30 FPS in the background.", 17, Cream); rowY += 40;
        GraphicsHeading("Quality");
        int preset = Row("Graphics preset", o.preset, Presets);
        if (preset != o.preset) {
            // Choosing Custom only relabels; any other preset overwrites every quality field.
            if (preset == 4) o.preset = 4; else Preset(preset);
            Apply(); Save();
        }
        Choice("Texture quality", ref o.texture, "Low", "Medium", "High", "Full");
        Choice("Render scale", ref o.scale, "75%", "100%");
        Choice("Anti-aliasing", ref o.samples, "2×", "4×", "8×");
        Choice("Anisotropic filtering", ref o.aniso, "2×", "4×", "8×", "16×");
        Choice("Ambient occlusion", ref o.ao, "Off", "Low", "High");
        Toggle("Bloom", ref o.bloom);
        GraphicsHeading("Environment");
        Choice("Shadow resolution", ref o.shadow, "512", "1024", "2048", "4096");
        Choice("Shadow filtering", ref o.filter, "Hard", "Soft", "High quality");
        Choice("Shadow distance", ref o.distance, "Reduced", "Standard", "High", "Maximum");
        Choice("Shadow cascades", ref o.cascades, "1", "2", "4");
        Choice("Accent lighting", ref o.accent, "Reduced", "Standard", "Enhanced");
        Choice("Particles", ref o.particles, "Minimal", "Reduced", "Full", "Enhanced");
        Toggle("Animation", ref o.wind, "Basic", "Full");
        Toggle("Practice camera intro", ref o.fixedEntrance, "Cinematic", "Fixed");
        GUI.EndScrollView();
        PracticeOpening.DeckScrollRail(viewport, GraphicsHeight, graphicsScroll.y);
    }

    /// <summary>
    /// Values come from Soundtrack each GUI event and the results go back every event, not only on
    /// change.
    /// </summary>
    void AudioPanel() {
        rowY = 230;
        int music = VolumeSlider("Music", Soundtrack.Music);
        int sound = VolumeSlider("Sound effects", Soundtrack.Effects);
        Soundtrack.SetNarration(VolumeSlider("Narration", Soundtrack.Narration));
        bool mute = Row("Mute all", Soundtrack.Muted ? 1 : 0, "Off", "On") == 1;
        Soundtrack.Adjust(music, sound, mute);
    }

    /// <summary>
    /// Takes hot control on a left press inside the row no further than 12 units past the track
    /// end, so clicks on the percentage label do not grab it. While held, pointer x maps to 0 to
    /// 100; 100 units into a 400-unit track gives 25.
    /// </summary>
    int VolumeSlider(string title, int current) {
        var r = Next(title);
        var track = new Rect(r.x + 12, r.center.y - 3, r.width - 104, 6);
        var e = Event.current;
        int id = GUIUtility.GetControlID(FocusType.Passive);
        if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition)
            && e.mousePosition.x <= track.xMax + 12) GUIUtility.hotControl = id;
        if (GUIUtility.hotControl == id && (e.type == EventType.MouseDown
            || e.type == EventType.MouseDrag || e.type == EventType.MouseUp)) {
            current = Mathf.RoundToInt(100 * Mathf.InverseLerp(track.x, track.xMax, e.mousePosition.x));
            if (e.type == EventType.MouseUp) GUIUtility.hotControl = 0;
            e.Use();
        }
        Paint(track, new Color32(60, 74, 86, 255));
        track.width *= current / 100f;
        Paint(track, Edge);
        Paint(new Rect(track.xMax - 6, r.center.y - 12, 12, 24), Gold);
        Paint(new Rect(track.xMax - 3, r.center.y - 9, 6, 18), Cream);
        Text(new Rect(r.xMax - 80, r.y, 80, r.height), current + "%", 19, Cream, TextAnchor.MiddleRight);
        return current;
    }

    // Each resolution list is measured once when its tab is shown, not every OnGUI repaint.
    Vector2Int[] sizes;
    /// <summary>
    /// True in self-check and batch runs; it suppresses saving, saved-pref reading, the quit prompt
    /// and menu activity tracking.
    /// </summary>
    bool checking;
    void DisplayPanel() {
        if (sizes == null) {
            var current = new Vector2Int(Screen.width, Screen.height);
            // The current size is always added before removing duplicates and sorting by width,
            // then height, so its index is always found.
            sizes = Screen.resolutions.Select(r => new Vector2Int(r.width, r.height)).Append(current)
                .Distinct().OrderBy(v => v.x).ThenBy(v => v.y).ToArray();
            resolution = Array.IndexOf(sizes, current);
            // A screen mode missing from Displays falls back to index 0.
            mode = Mathf.Max(0, Array.IndexOf(Displays, Screen.fullScreenMode));
        }
        mode = Row("Display mode", mode, Modes);
        var r = Next("Resolution");
        Paint(r, Dark);
        // Arrows wrap around; with three sizes, pressing back at index 0 gives (0+3-1)%3, which is
        // 2.
        if (Link(new Rect(r.x, r.y, 52, r.height), "‹")) resolution = (resolution + sizes.Length - 1) % sizes.Length;
        if (Link(new Rect(r.xMax - 52, r.y, 52, r.height), "›")) resolution = (resolution + 1) % sizes.Length;
        Text(new Rect(r.x + 54, r.y, r.width - 108, r.height),
            sizes[resolution].x + " × " + sizes[resolution].y, 19, Cream);
        // The current step is MenuSize(16,40) minus 16; 75% of 40 is 30, so steps up to 2 show
        // unclipped. Writing menuText updates the cache that MenuSize reads immediately.
        int text = MenuSize(16, 40) - 16;
        int selected = Row("Menu text", text, "Default", "Medium", "Large");
        if (selected != text) {
            menuText = selected;
            PlayerPrefs.SetInt("Valrerex.MenuText", selected);
            PlayerPrefs.Save();
        }
        RiftCursor.Set(Row("Cursor", RiftCursor.Mode, "System", "Small", "Medium", "Large"));
        Text(R(54, 374, 772, 30), "Adjust frame rate and vertical sync in Graphics.", 17, Quiet);
        // The button appears only when the pending choice differs from the screen; pressing it
        // captures the old state, applies the change and starts the countdown, which switches the
        // dialog to the confirm panel.
        if ((Displays[mode] != Screen.fullScreenMode || sizes[resolution] != new Vector2Int(Screen.width, Screen.height))
            && Action(R(278, 430, 324, 58), "Apply Changes")) {
            oldMode = Screen.fullScreenMode;
            oldWidth = Screen.width; oldHeight = Screen.height;
            Screen.SetResolution(sizes[resolution].x, sizes[resolution].y, Displays[mode]);
            deadline = Time.realtimeSinceStartup + 15;
        }
    }
}}
