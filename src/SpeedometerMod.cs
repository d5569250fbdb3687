/*
 * Measures how fast a ball was moving when a goal is scored and keeps per-category statistics of
 * those speeds. Every fixed update samples each active ball's speed and position into a buffer
 * keyed by ball id. When a live goal event arrives, the buffers are searched for the highest speed
 * near the goal within a lookback window of local ping plus a configurable extra. The result is
 * shown on screen and, unless the local player is spectating or the speed is under the minimum,
 * filed into one of four categories. Top-100 lists, rolling recent history and per-category counts
 * live in static fields; they are loaded from a text file at startup and rewritten after every
 * change. An IMGUI menu, toggled by a rebindable key, shows the lists and edits the lookback
 * extra, and replay goal events are measured through a Harmony postfix installed by reflection but
 * never recorded.
 */
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Netcode;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;

namespace BeetleballGoalSpeedometer
{
    /// <summary>
    /// Nearly all state is static, so the Harmony postfix and OnGoalScored can run without an
    /// instance reference; Instance is only needed for preferences, the file path and saving.
    /// </summary>
    public sealed class SpeedometerMod : MelonMod
    {
        /// <summary>
        /// Set once in OnInitializeMelon. While it is null, static code falls back to 300 ms or F7
        /// and skips saving.
        /// </summary>
        public static SpeedometerMod Instance { get; private set; }

        /// <summary>
        /// Preferences category and its entries. DefaultsRevision records which default migrations
        /// in OnInitializeMelon have already run, so each runs at most once per config.
        /// </summary>
        private MelonPreferences_Category _preferences;
        private MelonPreferences_Entry<KeyCode> _statsKey;
        private MelonPreferences_Entry<int> _extraBufferMs;
        private MelonPreferences_Entry<int> _defaultsRevision;
        /// <summary>
        /// Stays null until the replay type is found and patched, which is how OnSceneWasLoaded
        /// knows to try the install again.
        /// </summary>
        private HarmonyLib.Harmony _replayHarmony;
        /// <summary>
        /// Full path of the stats text file in the user data folder. SaveGoalSpeeds does nothing
        /// while it is null or empty.
        /// </summary>
        private string _statsFilePath;
        /// <summary>
        /// Speed buffers keyed by the id from GetBallId. SampleBalls creates them lazily, scene
        /// loads clear them, and PruneStaleBuffers drops them once they stop receiving samples.
        /// </summary>
        private static readonly Dictionary<ulong, BallSpeedBuffer> Buffers = new Dictionary<ulong, BallSpeedBuffer>();
        /// <summary>
        /// Reused scratch list, so PruneStaleBuffers can collect keys during enumeration and remove
        /// them afterwards; a dictionary cannot be modified mid-loop.
        /// </summary>
        private static readonly List<ulong> StaleBufferIds = new List<ulong>();
        /// <summary>
        /// Per-category top-speed lists, kept sorted fastest first and capped at 100 by
        /// InsertTopSpeed.
        /// </summary>
        private static readonly List<GoalSpeedRecord> LobbySpeeds = new List<GoalSpeedRecord>(100);
        private static readonly List<GoalSpeedRecord> InGameSpeeds = new List<GoalSpeedRecord>(100);
        private static readonly List<GoalSpeedRecord> InGameVsYouSpeeds = new List<GoalSpeedRecord>(100);
        private static readonly List<GoalSpeedRecord> TeammateSpeeds = new List<GoalSpeedRecord>(100);
        /// <summary>
        /// Recent goals of all categories in ascending sequence order (oldest first).
        /// AddRecentRecord trims it to 20 per category, so it holds at most 80.
        /// </summary>
        private static readonly List<GoalSpeedRecord> RecentGoals = new List<GoalSpeedRecord>(80);
        /// <summary>
        /// Every-goal counters indexed by (int)GoalCategory. Unlike the top lists, they keep
        /// growing past 100. The load, save, clear and delete code all index this four-slot array
        /// by category.
        /// </summary>
        private static readonly long[] CategoryGoalCounts = new long[4];
        /// <summary>
        /// Increasing id given to each recorded goal. The loader raises it above the largest
        /// sequence read from disk, so new goals always sort as newest.
        /// </summary>
        private static long _nextSequence = 1;
        /// <summary>
        /// Radius passed to GoalRegion for both live and replay goals, in the same units as ball
        /// positions.
        /// </summary>
        private const float GoalSampleRadius = 12.0f;
        /// <summary>
        /// Speeds below this are displayed but not added to the statistics.
        /// </summary>
        private const float MinimumLoggedGoalSpeed = 10.0f;
        /// <summary>
        /// A buffer whose last sample is older than this many seconds is dropped by
        /// PruneStaleBuffers.
        /// </summary>
        private const float StaleBufferSeconds = 12.0f;
        /// <summary>
        /// Goal events arriving within this many seconds of the last handled one are ignored, so a
        /// goal reported twice is measured once.
        /// </summary>
        private const float DuplicateGoalWindow = 0.25f;
        /// <summary>
        /// Timestamps on the realtimeSinceStartup clock. Starting at -100 lets the first goal,
        /// sample and prune pass every elapsed-time check.
        /// </summary>
        private static float _lastGoalHandledAt = -100.0f;
        private static float _lastSampleTime = -100.0f;
        private static float _lastPruneTime = -100.0f;

        /// <summary>
        /// Menu state is shared between OnUpdate, which reads keys, and OnGUI, which draws. It is
        /// static so the static drawing helpers can reach it.
        /// </summary>
        private static bool _showStats;
        /// <summary>
        /// Menu rectangle. Its size is recomputed every OnGUI, and its position is clamped so the
        /// panel stays on screen.
        /// </summary>
        private static Rect _statsRect = new Rect(12f, 12f, 560f, 690f);
        /// <summary>
        /// OnGUI builds these styles lazily, and OnSceneWasLoaded sets them back to null, which
        /// forces a rebuild and a new font lookup.
        /// </summary>
        private static GUIStyle _speedStyle;
        private static GUIStyle _labelStyle;
        private static GUIStyle _coloredSpeedStyle;
        private static GUIStyle _titleStyle;
        private static GUIStyle _mutedStyle;
        private static GUIStyle _inputStyle;
        private static Font _fredokaFont;
        /// <summary>
        /// Index in the selected top list of the first row shown. The arrow buttons scroll it, and
        /// drawing clamps it.
        /// </summary>
        private static int _firstVisibleGoal;
        private static bool _showSettings;
        private static bool _showInfoPanel;
        /// <summary>
        /// While true, OnUpdate routes key presses to HandleBufferKeyboardInput instead of the menu
        /// shortcuts.
        /// </summary>
        private static bool _editingBuffer;
        /// <summary>
        /// While true, OnUpdate hands every frame to HandleMenuKeyRebind and bypasses all other
        /// keys, including the menu key itself.
        /// </summary>
        private static bool _rebindingMenuKey;
        private static GoalCategory _selectedCategory = GoalCategory.Lobby;
        /// <summary>
        /// Text shown in the extra-milliseconds box. It only becomes the setting through
        /// ApplyBufferSetting; _bufferBeforeEdit keeps the text to restore when typing is
        /// cancelled.
        /// </summary>
        private static string _bufferText = "300";
        private static string _bufferBeforeEdit = "300";
        /// <summary>
        /// False until the legacy menu check succeeds or finds no such type; OnUpdate keeps
        /// retrying while it is false.
        /// </summary>
        private bool _legacyMenuConflictResolved;
        /// <summary>
        /// Cursor state captured when the menu opens and put back when it closes.
        /// </summary>
        private CursorLockMode _cursorLockBeforeMenu;
        private bool _cursorVisibleBeforeMenu;

        /// <summary>
        /// Results of the most recently measured goal, live or replay. The on-screen readout and
        /// the menu's window label read these values.
        /// </summary>
        public static float LastGoalSpeed { get; private set; }
        /// <summary>
        /// Seconds left on the large speed readout. Each measured goal sets it to 10, and OnUpdate
        /// counts it down.
        /// </summary>
        public static float DisplayTimer { get; private set; }
        public static ulong LastGoalPingMs { get; private set; }
        public static ulong LastGoalWindowMs { get; private set; }

        /// <summary>
        /// Falls back to F7 before the preferences exist.
        /// </summary>
        private KeyCode StatsKey => _statsKey?.Value ?? KeyCode.F7;

        /// <summary>
        /// Always within 0..400, and 300 before the preferences exist; a stored 550 reads as 400
        /// and -20 as 0.
        /// </summary>
        private int ExtraBufferMs => Mathf.Clamp(_extraBufferMs?.Value ?? 300, 0, 400);

        public override void OnInitializeMelon()
        {
            Instance = this;
            _preferences = MelonPreferences.CreateCategory("BeetleballGoalSpeedometer");
            _statsKey = _preferences.CreateEntry("FastestGoalsMenuKey", KeyCode.F7);
            _extraBufferMs = _preferences.CreateEntry("GoalLookbackExtraMs", 300);
            _defaultsRevision = _preferences.CreateEntry("DefaultsRevision", 0);
            // Migrate only configurations that still use the earlier defaults.
            if (_defaultsRevision.Value < 1)
            {
                // First migration step: a value still at 100 becomes 150. Both steps run in order,
                // so a revision-0 config holding 100 ends at 300. A value the user picked, such as
                // 200, is left alone.
                if (_extraBufferMs.Value == 100) _extraBufferMs.Value = 150;
                _defaultsRevision.Value = 1;
            }
            if (_defaultsRevision.Value < 2)
            {
                // Second step: 150 becomes 300, whether it came from the file or from the first
                // step.
                if (_extraBufferMs.Value == 150) _extraBufferMs.Value = 300;
                _defaultsRevision.Value = 2;
            }
            // Writes the clamped value back, so an out-of-range value in the file is stored as its
            // nearest bound.
            _extraBufferMs.Value = ExtraBufferMs;
            // A failed save is ignored; the in-memory values still apply for this session.
            try { _preferences.SaveToFile(false); } catch { }
            // Seeds the settings text box with the effective value.
            _bufferText = ExtraBufferMs.ToString();
            _statsFilePath = Path.Combine(MelonEnvironment.UserDataDirectory, "BeetleballGoalSpeedometer-FastestGoals.txt");
            // Must run after _statsFilePath is set above, because the load ends with a save that
            // is skipped while the path is empty.
            LoadGoalSpeeds();
            InstallReplayCompatibility();
            // First attempt only. If the other mod's instance is not ready yet, OnUpdate keeps
            // calling this.
            ResolveLegacyF7MenuConflict();
            LoggerInstance.Msg("BeetleballGoalSpeedometer v2.9.0 loaded. Fastest Goals menu: " + StatsKey + "; goal window: ping + " + ExtraBufferMs + " ms");
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Retries the replay patch on every scene load until it succeeds.
            if (_replayHarmony == null) InstallReplayCompatibility();
            ResolveLegacyF7MenuConflict();
            // Drops ball ids and samples from the previous scene, and resets the timers so
            // sampling and pruning restart at once.
            Buffers.Clear();
            StaleBufferIds.Clear();
            _lastSampleTime = -100.0f;
            _lastPruneTime = -100.0f;
            // Nulling _speedStyle is what triggers InitializeStyles on the next OnGUI, which also
            // repeats the font lookup.
            _speedStyle = null;
            _labelStyle = null;
            _coloredSpeedStyle = null;
            _titleStyle = null;
            _mutedStyle = null;
            _inputStyle = null;
            _fredokaFont = null;
            // Closes the menu and restores the cursor state captured when it opened.
            SetStatsVisible(false);
        }

        /// <summary>
        /// Samples every ball once per fixed step and prunes old buffers, so goal lookups have
        /// history at physics rate.
        /// </summary>
        public override void OnFixedUpdate()
        {
            // Real time rather than game time, the same clock that OnGoalScored and
            // PruneStaleBuffers compare against.
            float now = Time.realtimeSinceStartup;
            // Skip repeated fixed-update callbacks at the same timestamp.
            if (Mathf.Abs(now - _lastSampleTime) < 0.0001f) return;
            _lastSampleTime = now;
            SampleBalls(now);
            // Pruning runs at most once per second of real time, not on every fixed step.
            if (now - _lastPruneTime >= 1.0f)
            {
                _lastPruneTime = now;
                PruneStaleBuffers(now);
            }
        }

        public override void OnUpdate()
        {
            // Counts down in unscaled time, so the readout fades on schedule even when game time
            // is slowed or paused.
            if (DisplayTimer > 0.0f) DisplayTimer = Mathf.Max(0.0f, DisplayTimer - Time.unscaledDeltaTime);
            // Retries every frame until the legacy menu check has succeeded.
            if (!_legacyMenuConflictResolved) ResolveLegacyF7MenuConflict();
            // The branches form a priority chain, and only one runs per frame. Rebinding swallows
            // all input. K starts rebinding only on the settings page while not typing. Next, the
            // menu key toggles the menu. Escape, typing and Y are handled only while the menu is
            // open.
            if (_rebindingMenuKey)
            {
                HandleMenuKeyRebind();
            }
            else if (_showStats && _showSettings && !_editingBuffer && Input.GetKeyDown(KeyCode.K))
            {
                _rebindingMenuKey = true;
            }
            else if (Input.GetKeyDown(StatsKey))
            {
                // Toggling the menu also leaves any typing or rebinding in progress.
                _editingBuffer = false;
                _rebindingMenuKey = false;
                SetStatsVisible(!_showStats);
            }
            else if (_showStats)
            {
                // With the info popup open, Escape closes only the popup, and a second Escape
                // closes the menu. While typing, Escape reaches HandleBufferKeyboardInput instead.
                if (_showInfoPanel && Input.GetKeyDown(KeyCode.Escape)) _showInfoPanel = false;
                else if (_editingBuffer) HandleBufferKeyboardInput();
                else if (_showSettings && Input.GetKeyDown(KeyCode.Y)) BeginBufferEditing();
                else if (Input.GetKeyDown(KeyCode.Escape)) SetStatsVisible(false);
            }

            if (_showStats)
            {
                // Keep the cursor visible and unlocked for as long as the menu is open.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        public override void OnGUI()
        {
            // Rebuilt lazily whenever OnSceneWasLoaded has nulled the styles.
            if (_speedStyle == null) InitializeStyles();
            // Alpha is the remaining time over 2 s, clamped to 1. The readout is fully opaque for
            // the first 8 of its 10 seconds and then fades linearly, e.g. 0.5 with 1 s left.
            if (DisplayTimer > 0.0f) DrawSpeedText(Mathf.Clamp01(DisplayTimer / 2.0f));
            if (!_showStats) return;

            // Width is 560 unless the screen is narrower, but never below 320; e.g. a 400 px wide
            // screen gives 388. The settings page uses a shorter 620 px panel.
            float menuWidth = Mathf.Min(560f, Mathf.Max(320f, Screen.width - 12f));
            float menuHeight = Mathf.Min(_showSettings ? 620f : 690f, Mathf.Max(300f, Screen.height - 16f));
            _statsRect.width = menuWidth;
            _statsRect.height = menuHeight;
            // Keeps the whole panel on screen after a resolution change. The upper bound is
            // floored at 0 for screens smaller than the panel.
            _statsRect.x = Mathf.Clamp(_statsRect.x, 0f, Mathf.Max(0f, Screen.width - menuWidth));
            _statsRect.y = Mathf.Clamp(_statsRect.y, 0f, Mathf.Max(0f, Screen.height - menuHeight));
            Font previousFont = null;
            try
            {
                // The skin font is swapped only while the menu draws. The finally block restores
                // it even if drawing throws, so other IMGUI drawing keeps its own font.
                if (_fredokaFont != null && GUI.skin != null)
                {
                    previousFont = GUI.skin.font;
                    GUI.skin.font = _fredokaFont;
                }
                DrawStatsPanel();
                // Drawn after the panel so the popup appears on top of it.
                if (_showInfoPanel) DrawInformationPanel();
            }
            finally
            {
                if (_fredokaFont != null && GUI.skin != null) GUI.skin.font = previousFont;
            }
        }

        /// <summary>
        /// Entry point for a live goal. It rejects repeats within the duplicate window and searches
        /// every ball buffer for a peak near the goal within ping plus the extra buffer. It then
        /// keeps the fastest peak, shows it, and records it when allowed.
        /// </summary>
        internal static void OnGoalScored(Goal goal, Vector3 effectPosition, ulong lastTouchedBluePlayerClientId, ulong lastTouchedRedPlayerClientId)
        {
            float now = Time.realtimeSinceStartup;
            if (now - _lastGoalHandledAt < DuplicateGoalWindow) return;
            // Stamped before measuring, so even a goal that finds no nearby ball blocks repeats
            // for 0.25 s.
            _lastGoalHandledAt = now;

            ulong pingMs = GetLocalPingMs();
            ulong extraMs = (ulong)(Instance != null ? Instance.ExtraBufferMs : 300);
            // Saturating add: if ping plus extra would overflow, the window is pinned at the
            // maximum. Example: 80 ms ping + 300 ms = 380 ms, a 0.38 s lookback.
            ulong windowMs = pingMs > ulong.MaxValue - extraMs ? ulong.MaxValue : pingMs + extraMs;
            float lookbackSeconds = windowMs / 1000.0f;
            // The region is centred on the effect position, or on the goal's transform when that
            // position sits at the origin.
            GoalRegion goalRegion = BuildGoalRegion(goal, effectPosition);
            float speed = 0.0f;
            ulong bestBallId = 0;
            int nearbyBallSamples = 0;

            foreach (KeyValuePair<ulong, BallSpeedBuffer> item in Buffers)
            {
                try
                {
                    float peakSpeed;
                    // A ball counts only when its buffer call returns true; the out value then
                    // becomes its candidate speed.
                    if (!item.Value.TryGetPeakForGoal(now, lookbackSeconds, goalRegion, out peakSpeed)) continue;
                    nearbyBallSamples++;
                    // The bestBallId == 0 test makes the first qualifying ball win even with a
                    // peak of 0. After that, only a strictly higher peak replaces it.
                    if (peakSpeed > speed || bestBallId == 0)
                    {
                        speed = peakSpeed;
                        bestBallId = item.Key;
                    }
                }
                catch { }
            }

            // Recorded before the empty check, so the menu's window label updates even when no
            // ball is found.
            LastGoalPingMs = pingMs;
            LastGoalWindowMs = windowMs;
            // With no ball sampled near the goal, nothing is displayed or recorded, and
            // LastGoalSpeed keeps the previous goal's value.
            if (nearbyBallSamples == 0)
            {
                MelonLogger.Warning("[Speedometer] Goal registered, but no recently sampled ball was near this goal. buffers=" + Buffers.Count + " ping=" + pingMs + "ms window=" + windowMs + "ms radius=" + GoalSampleRadius.ToString("F1"));
                return;
            }

            LastGoalSpeed = speed;
            DisplayTimer = 10.0f;
            // Spectators still see the readout, but their goals never enter the statistics. Speeds
            // under 10 are likewise shown but skipped.
            bool localIsSpectator = IsLocalSpectator();
            GoalCategory category = DetermineLiveGoalCategory(goal, lastTouchedBluePlayerClientId, lastTouchedRedPlayerClientId);
            bool meetsMinimum = speed >= MinimumLoggedGoalSpeed;
            bool shouldLog = !localIsSpectator && meetsMinimum;
            // RecordGoalSpeed also rewrites the stats file.
            if (shouldLog) RecordGoalSpeed(speed, category);
            MelonLogger.Msg("[Speedometer] Goal speed=" + speed.ToString("F2") + " cm/s; ball=" + bestBallId + "; category=" + category +
                "; logged=" + shouldLog + (meetsMinimum ? "" : "; reason=below-10cm/s") + "; nearbyBalls=" + nearbyBallSamples + "; ping=" + pingMs + "ms; window=" + windowMs + "ms");
        }

        /// <summary>
        /// Looks up the replay playback type and its PlayEvent method by name and attaches
        /// ReplayPlayEventPostfix after it. If either lookup fails, it logs and leaves
        /// _replayHarmony null, so a later scene load tries again.
        /// </summary>
        private void InstallReplayCompatibility()
        {
            try
            {
                System.Type playbackType = HarmonyLib.AccessTools.TypeByName("BeetleballReplayMod.ReplayPlayback");
                MethodInfo playEvent = playbackType != null ? HarmonyLib.AccessTools.Method(playbackType, "PlayEvent") : null;
                // The postfix is private and static, so it must be found with NonPublic | Static;
                // renaming it makes this null and leaves the integration off.
                MethodInfo postfix = typeof(SpeedometerMod).GetMethod("ReplayPlayEventPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                if (playEvent == null || postfix == null)
                {
                    LoggerInstance.Msg("Replay integration is idle (the replay mod is not loaded).");
                    return;
                }
                _replayHarmony = new HarmonyLib.Harmony("BeetleballGoalSpeedometer.ReplayCompatibility");
                _replayHarmony.Patch(playEvent, postfix: new HarmonyLib.HarmonyMethod(postfix));
                LoggerInstance.Msg("Replay integration enabled: ReplayPlayback.PlayEvent goal events will be measured.");
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Warning("Replay integration could not be enabled: " + ex.Message);
            }
        }

        /// <summary>
        /// Reaches into another mod through reflection. If that mod's menu key is still F7, it
        /// moves the key to F11 and saves it, then closes that menu. When the type is absent, this
        /// counts as resolved. A missing instance or an exception leaves the flag false for another
        /// try.
        /// </summary>
        private void ResolveLegacyF7MenuConflict()
        {
            try
            {
                System.Type practiceMod = HarmonyLib.AccessTools.TypeByName("BeetleballPracticeMod.PracticeMod");
                if (practiceMod == null)
                {
                    _legacyMenuConflictResolved = true;
                    return;
                }

                PropertyInfo instanceProperty = practiceMod.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object practice = instanceProperty != null ? instanceProperty.GetValue(null, null) : null;
                // The type exists but has no instance yet, so this returns without marking
                // resolved, and OnUpdate will call again.
                if (practice == null) return;

                object menuKeyEntry = GetMemberValue(practice, "MenuKey");
                object currentKey = GetMemberValue(menuKeyEntry, "Value");
                // Only an F7 binding is changed; any other key chosen there is kept.
                if (currentKey is KeyCode && (KeyCode)currentKey == KeyCode.F7)
                {
                    SetMemberValue(menuKeyEntry, "Value", KeyCode.F11);
                    object category = GetMemberValue(practice, "_cat");
                    System.Type categoryType = category != null ? category.GetType() : null;
                    // Looks up SaveToFile(bool) on whatever object _cat holds and calls it with
                    // false to persist the new key.
                    MethodInfo save = categoryType != null ? categoryType.GetMethod("SaveToFile", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null) : null;
                    if (save != null) save.Invoke(category, new object[] { false });
                    LoggerInstance.Msg("Moved the legacy Practice Mod menu from F7 to F11 so it no longer opens behind Fastest Goals.");
                }

                // Close the legacy menu so it cannot take over the cursor behind the Fastest Goals menu.
                SetMemberValue(practice, "_showMenu", false);
                // Marked resolved only after every step above succeeded; an exception skips this
                // line.
                _legacyMenuConflictResolved = true;
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Warning("Could not resolve the legacy F7 menu conflict: " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony postfix for PlayEvent: __instance is the playback object and __0 its first
        /// argument, the event. Only events whose Kind reads "Goal" are measured, and the result is
        /// displayed but never recorded. Every failure is caught and logged, so replay playback
        /// continues.
        /// </summary>
        private static void ReplayPlayEventPostfix(object __instance, object __0)
        {
            try
            {
                object eventData = __0;
                if (eventData == null || !string.Equals(GetMemberValue(eventData, "Kind")?.ToString(), "Goal", System.StringComparison.Ordinal)) return;

                float now = Time.realtimeSinceStartup;
                // Shares the duplicate window with live goals. Unlike OnGoalScored, it stamps
                // _lastGoalHandledAt only after a successful measurement.
                if (now - _lastGoalHandledAt < DuplicateGoalWindow) return;
                // Accepts the recording from either a Data member or a _data member.
                object playbackData = GetMemberValue(__instance, "Data") ?? GetMemberValue(__instance, "_data");
                if (playbackData == null) return;

                // Convert.ToSingle accepts any numeric type, while the unboxing cast to Vector3
                // needs Position to hold exactly a Vector3.
                float eventTime = System.Convert.ToSingle(GetMemberValue(eventData, "Time"));
                Vector3 goalPosition = (Vector3)GetMemberValue(eventData, "Position");
                if (!TryMeasureReplayGoal(playbackData, eventTime, goalPosition, out float speed, out int replayBallId, out ulong pingMs, out ulong windowMs))
                {
                    // windowMs is meaningful here because TryMeasureReplayGoal fills it before any
                    // early return.
                    MelonLogger.Warning("[Speedometer] Replay goal had no recorded ball sample near the goal during its " + windowMs + " ms lookback.");
                    return;
                }

                _lastGoalHandledAt = now;
                LastGoalPingMs = pingMs;
                LastGoalWindowMs = windowMs;
                LastGoalSpeed = speed;
                DisplayTimer = 10.0f;
                MelonLogger.Msg("[Speedometer] Replay goal speed=" + speed.ToString("F2") + " cm/s; replayBall=" + replayBallId + "; logged=false; recordedPing=" + pingMs + "ms; window=" + windowMs + "ms");
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("[Speedometer] Replay goal measurement failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the live measurement from recorded frames. It finds the ball entity ids and
        /// takes the ping of the latest frame at or before the event. It then scans the frames
        /// inside the lookback window and tracks each ball's fastest speed while inside the goal
        /// region. Returns false when entities, frames or balls are missing, or when no ball came
        /// near the goal.
        /// </summary>
        private static bool TryMeasureReplayGoal(object data, float eventTime, Vector3 goalPosition, out float fastest, out int fastestId, out ulong pingMs, out ulong windowMs)
        {
            fastest = 0.0f;
            fastestId = -1;
            pingMs = 0;
            // Preset to the extra buffer alone, so callers have a window to report even on an
            // early false return.
            windowMs = (ulong)(Instance != null ? Instance.ExtraBufferMs : 300);

            System.Collections.IList entities = GetMemberValue(data, "Entities") as System.Collections.IList;
            System.Collections.IList frames = GetMemberValue(data, "Frames") as System.Collections.IList;
            if (entities == null || frames == null || frames.Count == 0) return false;
            HashSet<int> ballIds = new HashSet<int>();
            for (int index = 0; index < entities.Count; index++)
            {
                object entity = entities[index];
                // Only entities whose Kind reads "Ball" are tracked; the frame scan ignores ids
                // from other entities.
                if (entity != null && string.Equals(GetMemberValue(entity, "Kind")?.ToString(), "Ball", System.StringComparison.Ordinal)) ballIds.Add(System.Convert.ToInt32(GetMemberValue(entity, "ReplayId")));
            }
            if (ballIds.Count == 0) return false;

            // Scans from the end and stops at the first frame not after the event, with 1 ms
            // slack. If no frame qualifies, ping stays 0 and the window is just the extra buffer.
            for (int index = frames.Count - 1; index >= 0; index--)
            {
                object frame = frames[index];
                if (frame == null || System.Convert.ToSingle(GetMemberValue(frame, "Time")) > eventTime + 0.001f) continue;
                pingMs = System.Convert.ToUInt64(GetMemberValue(frame, "PingMs"));
                break;
            }
            ulong extraMs = (ulong)(Instance != null ? Instance.ExtraBufferMs : 300);
            windowMs = pingMs > ulong.MaxValue - extraMs ? ulong.MaxValue : pingMs + extraMs;
            // Example: an event at 42.0 s with 60 ms ping and a 300 ms extra gives a 360 ms window
            // starting at 41.64 s.
            float lookbackStart = eventTime - windowMs / 1000.0f;
            GoalRegion goalRegion = new GoalRegion(goalPosition, GoalSampleRadius);
            Dictionary<int, float> bestSpeedPerBall = new Dictionary<int, float>();
            Dictionary<int, Vector3> previousPositions = new Dictionary<int, Vector3>();
            Dictionary<int, float> previousTimes = new Dictionary<int, float>();
            HashSet<int> ballsNearGoal = new HashSet<int>();
            // Frames are read in list order. Previous positions carry only across frames inside
            // the window, so a ball's first in-window sample has no reconstructed speed.
            for (int frameIndex = 0; frameIndex < frames.Count; frameIndex++)
            {
                object frame = frames[frameIndex];
                if (frame == null) continue;
                float time = System.Convert.ToSingle(GetMemberValue(frame, "Time"));
                // The 1 ms slack still includes a frame stamped at the event time despite float
                // rounding.
                if (time < lookbackStart || time > eventTime + 0.001f) continue;
                System.Collections.IList frameEntities = GetMemberValue(frame, "Entities") as System.Collections.IList;
                if (frameEntities == null) continue;
                for (int entityIndex = 0; entityIndex < frameEntities.Count; entityIndex++)
                {
                    object entity = frameEntities[entityIndex];
                    if (entity == null) continue;
                    int id = System.Convert.ToInt32(GetMemberValue(entity, "ReplayId"));
                    if (!ballIds.Contains(id)) continue;
                    Vector3 position = (Vector3)GetMemberValue(entity, "Position");
                    float measuredSpeed = Magnitude((Vector3)GetMemberValue(entity, "Velocity"));
                    float reconstructedSpeed = 0.0f;
                    if (previousPositions.TryGetValue(id, out Vector3 previousPosition) && previousTimes.TryGetValue(id, out float previousTime))
                    {
                        float elapsed = time - previousTime;
                        // Speed from displacement over elapsed time, used when the recorded
                        // velocity is near zero. Example: moving 3 units between frames 0.01 s
                        // apart gives 300 per second. The 0.0001 s guard avoids dividing by zero
                        // on repeated timestamps.
                        if (elapsed > 0.0001f) reconstructedSpeed = Magnitude(position - previousPosition) / elapsed;
                    }
                    // Updated before the region test, so the next frame can reconstruct speed even
                    // if this sample lay outside the goal region.
                    previousPositions[id] = position;
                    previousTimes[id] = time;
                    if (measuredSpeed <= 0.001f) measuredSpeed = reconstructedSpeed;
                    // Samples outside the region neither set a best speed nor make the ball a
                    // candidate.
                    if (!goalRegion.Contains(position)) continue;
                    if (!bestSpeedPerBall.TryGetValue(id, out float ballBest) || measuredSpeed > ballBest) bestSpeedPerBall[id] = measuredSpeed;
                    ballsNearGoal.Add(id);
                }
            }

            foreach (int candidateId in ballsNearGoal)
            {
                // The first candidate is taken regardless of speed; later ones replace it only
                // when strictly faster.
                if (bestSpeedPerBall.TryGetValue(candidateId, out float candidateSpeed) && (fastestId < 0 || candidateSpeed > fastest)) { fastest = candidateSpeed; fastestId = candidateId; }
            }
            return fastestId >= 0;
        }

        /// <summary>
        /// Euclidean length computed from the three components.
        /// </summary>
        private static float Magnitude(Vector3 value) { return Mathf.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z); }

        /// <summary>
        /// Reads a named instance property, or a field when no property matches, public or not.
        /// Returns null for a null target or when neither exists, which lets callers chain lookups
        /// without null checks.
        /// </summary>
        private static object GetMemberValue(object target, string name)
        {
            if (target == null) return null;
            System.Type type = target.GetType();
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property != null) return property.GetValue(target, null);
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return field != null ? field.GetValue(target) : null;
        }

        /// <summary>
        /// Writes a named instance property when it has a setter, otherwise a field of that name,
        /// and does nothing if neither is found. The value must be assignable to the member's type,
        /// or reflection throws.
        /// </summary>
        private static void SetMemberValue(object target, string name, object value)
        {
            if (target == null) return;
            System.Type type = target.GetType();
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property != null && property.CanWrite) { property.SetValue(target, value, null); return; }
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null) field.SetValue(target, value);
        }

        /// <summary>
        /// Walks every loaded ball and skips those not in a valid scene or inactive in the
        /// hierarchy. For each remaining ball, it appends one sample of real time, physics time,
        /// speed, prediction flag and position to the buffer for that ball's id. Any exception ends
        /// this pass silently, and the next fixed update tries again.
        /// </summary>
        private static void SampleBalls(float now)
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive and non-scene objects, hence the
                // filtering below.
                Il2CppReferenceArray<UnityEngine.Object> allBalls = Resources.FindObjectsOfTypeAll(Il2CppType.Of<DungBall>());
                for (int index = 0; index < allBalls.Count; index++)
                {
                    DungBall ball = allBalls[index] != null ? allBalls[index].TryCast<DungBall>() : null;
                    if (ball == null || ball.gameObject == null) continue;
                    if (!ball.gameObject.scene.IsValid() || !ball.gameObject.activeInHierarchy) continue;

                    // Falls back to GetComponent<Rigidbody> when ball.RB is null.
                    Rigidbody rigidbody = ball.RB != null ? ball.RB : ball.GetComponent<Rigidbody>();
                    if (rigidbody == null) continue;
                    NetworkObject networkObject = ball.GetComponent<NetworkObject>();
                    ulong ballId = GetBallId(ball, networkObject);

                    BallSpeedBuffer buffer;
                    // A buffer is created the first time a ball id is seen and reused on later
                    // passes.
                    if (!Buffers.TryGetValue(ballId, out buffer))
                    {
                        buffer = new BallSpeedBuffer(512);
                        Buffers.Add(ballId, buffer);
                    }

                    Vector3 velocity = rigidbody.linearVelocity;
                    float speed = Mathf.Sqrt(velocity.x * velocity.x + velocity.y * velocity.y + velocity.z * velocity.z);
                    bool hasAuthoritativeState = false;
                    try
                    {
                        // True only for a spawned network object that this client owns, or when
                        // running as server. Any exception from the network layer leaves it false.
                        hasAuthoritativeState = networkObject != null && networkObject.IsSpawned &&
                            (networkObject.IsOwner || (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer));
                    }
                    catch { }

                    // A ball counts as active when its state is authoritative here and it is
                    // either non-kinematic or moving faster than 0.001.
                    bool isActiveForPrediction = hasAuthoritativeState && (!rigidbody.isKinematic || speed > 0.001f);
                    // Both clocks are stored: realtimeSinceStartup for comparisons with goal time,
                    // and fixedTime from the physics loop.
                    buffer.Add(now, Time.fixedTime, speed, isActiveForPrediction, ball.transform.position);
                }
            }
            catch { }
        }

        /// <summary>
        /// Prefers the network object id of a spawned object; otherwise it sets the top bit over
        /// the instance id cast to 32 bits. Example: instance id -1234 becomes 0x80000000FFFFFB2E.
        /// A ball that spawns later changes id, so it starts a fresh buffer, and the old one is
        /// pruned after 12 s.
        /// </summary>
        private static ulong GetBallId(DungBall ball, NetworkObject networkObject)
        {
            try
            {
                // Id 0 falls through to the instance-based id; OnGoalScored uses 0 to mean that no
                // ball has been chosen yet.
                if (networkObject != null && networkObject.IsSpawned && networkObject.NetworkObjectId != 0) return networkObject.NetworkObjectId;
            }
            catch { }
            return 0x8000000000000000UL | (uint)ball.gameObject.GetInstanceID();
        }

        private static void PruneStaleBuffers(float now)
        {
            StaleBufferIds.Clear();
            foreach (KeyValuePair<ulong, BallSpeedBuffer> item in Buffers)
            {
                // Example: a buffer last sampled at 100 s is removed at the first prune after 112
                // s.
                if (now - item.Value.LastSampleTime > StaleBufferSeconds) StaleBufferIds.Add(item.Key);
            }
            for (int index = 0; index < StaleBufferIds.Count; index++) Buffers.Remove(StaleBufferIds[index]);
        }

        private static GoalRegion BuildGoalRegion(Goal goal, Vector3 effectPosition)
        {
            Vector3 center = effectPosition;
            // An effect position within 0.01 of the origin (squared length under 0.0001) is
            // treated as unset and replaced by the goal's position, if a goal was given.
            if (center.x * center.x + center.y * center.y + center.z * center.z < 0.0001f && goal != null) center = goal.transform.position;
            return new GoalRegion(center, GoalSampleRadius);
        }

        /// <summary>
        /// Chooses the category. Lobby whenever the match state reports a lobby; InGame when the
        /// local player was the scoring team's last toucher; otherwise Teammates or InGameVsYou by
        /// comparing the scoring team with the local team. With no usable local player it falls
        /// back on the goal's owner, and an exception yields InGame.
        /// </summary>
        private static GoalCategory DetermineLiveGoalCategory(Goal goal, ulong lastTouchedBluePlayerClientId, ulong lastTouchedRedPlayerClientId)
        {
            try
            {
                if (MatchStateController.IsInLobby) return GoalCategory.Lobby;
            }
            catch { }
            try
            {
                if (goal != null)
                {
                    // A Blue goal is scored by Red and vice versa.
                    TeamType scoringTeam = MatchStateController.GetOppositeTeam(goal.OwnerTeam);
                    // Example: the Blue goal is hit, so Red scored, and Red's last-toucher id is
                    // compared with the local client id.
                    ulong teamTouchClientId = scoringTeam == TeamType.Blue ? lastTouchedBluePlayerClientId : lastTouchedRedPlayerClientId;
                    NetworkActor localActor = NetworkActor.LocalActor;
                    // A spectator actor skips straight to the owner-based fallback below.
                    if (localActor != null && localActor.TryCast<SpectatorActor>() == null)
                    {
                        bool localTouchedTheGoal = teamTouchClientId == localActor.OwnerClientId;
                        if (localTouchedTheGoal) return GoalCategory.InGame;

                        TeamType localTeam = localActor.Team;
                        // A local actor on the Spectator team also falls through to that fallback.
                        if (localTeam != TeamType.Spectator)
                        {
                            return scoringTeam == localTeam ? GoalCategory.Teammates : GoalCategory.InGameVsYou;
                        }
                    }

                    // Goals owned by the neutral team stay in the default InGame category.
                    return goal.OwnerTeam == TeamType.Neutral ? GoalCategory.InGame : GoalCategory.InGameVsYou;
                }
            }
            catch { }
            return GoalCategory.InGame;
        }

        /// <summary>
        /// False when there is no local actor or the lookup throws.
        /// </summary>
        private static bool IsLocalSpectator()
        {
            try
            {
                NetworkActor localActor = NetworkActor.LocalActor;
                return localActor != null && localActor.TryCast<SpectatorActor>() != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns 0 without a local actor or on error, which shrinks the window to the extra
        /// buffer alone.
        /// </summary>
        private static ulong GetLocalPingMs()
        {
            try
            {
                NetworkActor localActor = NetworkActor.LocalActor;
                if (localActor != null) return localActor.PingMs;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Assigns the next sequence and bumps the category total, which counts past the top-100
        /// cap. It then inserts the goal into the top list and recent history and rewrites the file
        /// immediately.
        /// </summary>
        private static void RecordGoalSpeed(float speed, GoalCategory category)
        {
            GoalSpeedRecord record = new GoalSpeedRecord(speed, _nextSequence++, category);
            CategoryGoalCounts[(int)category]++;
            InsertTopSpeed(GetRecords(category), record);
            AddRecentRecord(record);
            Instance?.SaveGoalSpeeds();
        }

        /// <summary>
        /// Any value other than the three named ones maps to the Lobby list.
        /// </summary>
        private static List<GoalSpeedRecord> GetRecords(GoalCategory category)
        {
            if (category == GoalCategory.InGame) return InGameSpeeds;
            if (category == GoalCategory.InGameVsYou) return InGameVsYouSpeeds;
            if (category == GoalCategory.Teammates) return TeammateSpeeds;
            return LobbySpeeds;
        }

        /// <summary>
        /// Inserts before the first strictly slower record, keeping the list fastest first, with
        /// equal speeds after existing ones. Example: [300, 250, 250] plus 250 appends at index 3.
        /// Past 100 entries, the record at index 100 is dropped, and that may be the new one.
        /// </summary>
        private static void InsertTopSpeed(List<GoalSpeedRecord> records, GoalSpeedRecord record)
        {
            int position = records.Count;
            for (int index = 0; index < records.Count; index++)
            {
                if (record.Speed > records[index].Speed)
                {
                    position = index;
                    break;
                }
            }

            // Inserting at records.Count appends when no existing record is slower.
            records.Insert(position, record);
            if (records.Count > 100) records.RemoveAt(100);
        }

        /// <summary>
        /// Resets all statistics, then reads the file line by line. Recognised rows are
        /// C|category|count; R|sequence|category|speed for recent history;
        /// T|sequence|category|speed for top lists; older sequence|category|speed rows; and bare
        /// speeds, which go to the Lobby list. Blank and # lines are skipped. Afterwards it fills
        /// gaps left by older files and rewrites the file in the current format.
        /// </summary>
        private void LoadGoalSpeeds()
        {
            LobbySpeeds.Clear();
            InGameSpeeds.Clear();
            InGameVsYouSpeeds.Clear();
            TeammateSpeeds.Clear();
            RecentGoals.Clear();
            for (int index = 0; index < CategoryGoalCounts.Length; index++) CategoryGoalCounts[index] = 0;
            _nextSequence = 1;
            bool hasRecentHistory = false;
            bool[] hasExplicitCount = new bool[4];
            try
            {
                // Creates the folder, so the save at the end can write a new file when none
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_statsFilePath));
                if (File.Exists(_statsFilePath))
                {
                    string[] lines = File.ReadAllLines(_statsFilePath);
                    for (int index = 0; index < lines.Length; index++)
                    {
                        string line = lines[index].Trim();
                        if (line.Length == 0 || line.StartsWith("#", System.StringComparison.Ordinal)) continue;
                        string[] fields = line.Split('|');
                        // Count lines are handled first and never create records.
                        if (fields.Length == 3 && string.Equals(fields[0], "C", System.StringComparison.OrdinalIgnoreCase))
                        {
                            if (System.Enum.TryParse(fields[1], true, out GoalCategory countCategory) && long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long counted))
                            {
                                // Negative counts are stored as 0. hasExplicitCount stops the
                                // migration below from overwriting a count read from the file.
                                CategoryGoalCounts[(int)countCategory] = System.Math.Max(0, counted);
                                hasExplicitCount[(int)countCategory] = true;
                            }
                            continue;
                        }

                        bool recentLine = fields.Length == 4 && string.Equals(fields[0], "R", System.StringComparison.OrdinalIgnoreCase);
                        bool topLine = fields.Length == 4 && string.Equals(fields[0], "T", System.StringComparison.OrdinalIgnoreCase);
                        GoalCategory category = GoalCategory.Lobby;
                        // Every data line first takes a fresh sequence. A bare speed keeps it, and
                        // it is the fallback when a sequence field cannot be parsed.
                        long sequence = _nextSequence++;
                        string speedText = line;
                        if (recentLine || topLine)
                        {
                            if (!long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out sequence)) sequence = _nextSequence++;
                            // If the category fails to parse, TryParse leaves the enum's default
                            // value.
                            System.Enum.TryParse(fields[2], true, out category);
                            speedText = fields[3];
                            // Keeps _nextSequence above every loaded sequence, so goals recorded
                            // later always sort as newest.
                            if (sequence >= _nextSequence) _nextSequence = sequence + 1;
                        }
                        else if (fields.Length == 3)
                        {
                            // Older top-speed rows were "sequence|category|speed".
                            if (!long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out sequence)) sequence = _nextSequence++;
                            System.Enum.TryParse(fields[1], true, out category);
                            speedText = fields[2];
                            if (sequence >= _nextSequence) _nextSequence = sequence + 1;
                        }
                        // Only finite, non-negative speeds are kept. Anything else is skipped
                        // silently, including a four-field line that is neither R nor T, whose
                        // whole text fails to parse as a speed.
                        if (float.TryParse(speedText, NumberStyles.Float, CultureInfo.InvariantCulture, out float speed) && speed >= 0.0f && !float.IsNaN(speed) && !float.IsInfinity(speed))
                        {
                            GoalSpeedRecord record = new GoalSpeedRecord(speed, sequence, category);
                            // R lines feed only the recent history. All other rows go to a top
                            // list through InsertTopSpeed, which enforces the 100 cap.
                            if (recentLine) { AddRecentRecord(record); hasRecentHistory = true; }
                            else InsertTopSpeed(GetRecords(category), record);
                        }
                    }
                }
                if (!hasRecentHistory)
                {
                    // Seed the 20-goal rolling averages from any older per-category Top 100 data.
                    AddTopRecordsToRecentHistory(LobbySpeeds);
                    AddTopRecordsToRecentHistory(InGameSpeeds);
                    AddTopRecordsToRecentHistory(InGameVsYouSpeeds);
                    AddTopRecordsToRecentHistory(TeammateSpeeds);
                }
                // Migrate previous files, which only had top lists and no every-goal count.
                for (int categoryIndex = 0; categoryIndex < CategoryGoalCounts.Length; categoryIndex++)
                {
                    // Example: an older file with 37 Lobby top rows and no C line starts with a
                    // Lobby count of 37.
                    if (!hasExplicitCount[categoryIndex]) CategoryGoalCounts[categoryIndex] = GetRecords((GoalCategory)categoryIndex).Count;
                }
                // Saving right after loading rewrites older formats in the current one and creates
                // the file if it was missing.
                SaveGoalSpeeds();
                int topCount = LobbySpeeds.Count + InGameSpeeds.Count + InGameVsYouSpeeds.Count + TeammateSpeeds.Count;
                LoggerInstance.Msg("Loaded " + topCount + " top speeds plus " + RecentGoals.Count + " per-category recent goals (maximum 480 stored records) from " + _statsFilePath);
            }
            catch (System.Exception ex) { LoggerInstance.Warning("Could not load/create the fastest-goals text file: " + ex.Message); }
        }

        /// <summary>
        /// Rewrites the whole file: three header comments, four C count lines in category index
        /// order, up to 100 T lines per category, then up to 80 R lines. Speeds use three decimals
        /// and invariant culture, so the loader parses them whatever the locale. It does nothing
        /// before the path is set and only warns on failure.
        /// </summary>
        private void SaveGoalSpeeds()
        {
            if (string.IsNullOrEmpty(_statsFilePath)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_statsFilePath));
                List<string> lines = new List<string>(LobbySpeeds.Count + InGameSpeeds.Count + InGameVsYouSpeeds.Count + TeammateSpeeds.Count + RecentGoals.Count + 3);
                lines.Add("# Beetleball Goal Speedometer - 4x top 100 plus 4x rolling last 20 (480 maximum)");
                lines.Add("# T|sequence|category|speed_cm_per_second");
                lines.Add("# R|sequence|category|speed_cm_per_second");
                for (int index = 0; index < CategoryGoalCounts.Length; index++) lines.Add("C|" + ((GoalCategory)index) + "|" + CategoryGoalCounts[index].ToString(CultureInfo.InvariantCulture));
                AppendSavedRecords(lines, GoalCategory.Lobby, LobbySpeeds);
                AppendSavedRecords(lines, GoalCategory.InGame, InGameSpeeds);
                AppendSavedRecords(lines, GoalCategory.InGameVsYou, InGameVsYouSpeeds);
                AppendSavedRecords(lines, GoalCategory.Teammates, TeammateSpeeds);
                // The 80 cap matches 20 recent goals for each of four categories.
                for (int index = 0; index < RecentGoals.Count && index < 80; index++)
                {
                    GoalSpeedRecord record = RecentGoals[index];
                    lines.Add("R|" + record.Sequence.ToString(CultureInfo.InvariantCulture) + "|" + record.Category + "|" + record.Speed.ToString("F3", CultureInfo.InvariantCulture));
                }
                File.WriteAllLines(_statsFilePath, lines);
            }
            catch (System.Exception ex) { LoggerInstance.Warning("Could not save the fastest-goals text file: " + ex.Message); }
        }

        /// <summary>
        /// Appends T lines in list order, fastest first, for at most 100 records.
        /// </summary>
        private static void AppendSavedRecords(List<string> lines, GoalCategory category, List<GoalSpeedRecord> records)
        {
            for (int index = 0; index < records.Count && index < 100; index++)
            {
                lines.Add("T|" + records[index].Sequence.ToString(CultureInfo.InvariantCulture) + "|" + category + "|" + records[index].Speed.ToString("F3", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Copies each top record into the recent history; AddRecentRecord orders them by sequence
        /// and keeps the 20 newest per category.
        /// </summary>
        private static void AddTopRecordsToRecentHistory(List<GoalSpeedRecord> records)
        {
            for (int index = 0; index < records.Count; index++) AddRecentRecord(new GoalSpeedRecord(records[index].Speed, records[index].Sequence, records[index].Category));
        }

        private static void AddRecentRecord(GoalSpeedRecord record)
        {
            // The insertion point is before the first record with a larger sequence. The list
            // stays oldest first, and an older record can be slotted into the middle.
            int position = RecentGoals.Count;
            for (int index = 0; index < RecentGoals.Count; index++)
            {
                if (record.Sequence < RecentGoals[index].Sequence) { position = index; break; }
            }
            RecentGoals.Insert(position, record);

            // Keep only the newest twenty goals in each category. RecentGoals is oldest first.
            int kept = 0;
            // Removing while walking from the newest end is safe, because only indices already
            // visited shift. Example: a 21st Lobby entry makes the oldest Lobby record the one
            // removed.
            for (int index = RecentGoals.Count - 1; index >= 0; index--)
            {
                if (RecentGoals[index].Category != record.Category) continue;
                kept++;
                if (kept > 20) RecentGoals.RemoveAt(index);
            }
        }

        /// <summary>
        /// Acts only on a real change, so a second open does not overwrite the saved cursor state
        /// with the menu's own unlocked cursor.
        /// </summary>
        private void SetStatsVisible(bool visible)
        {
            if (_showStats == visible) return;
            _showStats = visible;
            if (visible)
            {
                // Remember the state left by whatever menu was already open before taking it over.
                _cursorLockBeforeMenu = Cursor.lockState;
                _cursorVisibleBeforeMenu = Cursor.visible;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                // Restore gameplay's cursor state instead of forcing it free-roaming.
                Cursor.lockState = _cursorLockBeforeMenu;
                Cursor.visible = _cursorVisibleBeforeMenu;
            }
        }

        /// <summary>
        /// Draws the last goal speed a quarter of the way down the screen, with a 2 px black
        /// outline drawn first and the colored text on top. The same alpha fades both.
        /// </summary>
        private static void DrawSpeedText(float alpha)
        {
            const float topPositionRatio = 0.25f;
            float y = Screen.height * topPositionRatio;
            Rect rect = new Rect(20f, y, 500f, 100f);
            string text = LastGoalSpeed.ToString("F2") + " cm/s";

            Color oldColor = GUI.color;
            GUI.color = new Color(0.0f, 0.0f, 0.0f, alpha * 0.9f);
            // Offsets of -2, 0 and 2 on each axis give nine positions; skipping the centre leaves
            // eight outline copies.
            for (int xOffset = -2; xOffset <= 2; xOffset += 2)
            {
                for (int yOffset = -2; yOffset <= 2; yOffset += 2)
                {
                    if (xOffset == 0 && yOffset == 0) continue;
                    GUI.Label(new Rect(rect.x + xOffset, rect.y + yOffset, rect.width, rect.height), text, _speedStyle);
                }
            }
            Color speedColor = GetSpeedColor(LastGoalSpeed);
            GUI.color = new Color(speedColor.r, speedColor.g, speedColor.b, alpha);
            GUI.Label(rect, text, _speedStyle);
            // Restores GUI.color so later IMGUI drawing is not tinted.
            GUI.color = oldColor;
        }


        /// <summary>
        /// Maps a speed to a color by blending across bands 100 wide: white to green up to 100,
        /// green to yellow up to 200, yellow to red up to 300, red to purple up to 400, then solid
        /// purple. Example: 150 gives the halfway blend of the green and yellow. Zero or negative
        /// speeds give white.
        /// </summary>
        private static Color GetSpeedColor(float speed)
        {
            if (speed <= 0.0f) return Color.white;
            if (speed < 100.0f) return Blend(Color.white, HexColor(0, 215, 86), speed / 100.0f);
            if (speed < 200.0f) return Blend(HexColor(0, 215, 86), HexColor(255, 206, 27), (speed - 100.0f) / 100.0f);
            if (speed < 300.0f) return Blend(HexColor(255, 206, 27), HexColor(255, 0, 0), (speed - 200.0f) / 100.0f);
            if (speed < 400.0f) return Blend(HexColor(255, 0, 0), HexColor(109, 0, 218), (speed - 300.0f) / 100.0f);
            return HexColor(109, 0, 218);
        }

        /// <summary>
        /// Converts 0–255 channels to Unity's 0–1 range with full opacity.
        /// </summary>
        private static Color HexColor(int red, int green, int blue)
        {
            return new Color(red / 255.0f, green / 255.0f, blue / 255.0f, 1.0f);
        }

        /// <summary>
        /// Linear interpolation per channel with the amount clamped to 0..1. Alpha is always 1, and
        /// callers apply their own.
        /// </summary>
        private static Color Blend(Color from, Color to, float amount)
        {
            amount = Mathf.Clamp01(amount);
            return new Color(from.r + (to.r - from.r) * amount, from.g + (to.g - from.g) * amount, from.b + (to.b - from.b) * amount, 1.0f);
        }

        /// <summary>
        /// Draws the main panel: the title and tabs, then either the settings page or the selected
        /// category's summary lines and a scrollable top list, with the bottom buttons last. The
        /// layout advances a running y coordinate, so adding a row shifts everything below it.
        /// </summary>
        private static void DrawStatsPanel()
        {
            Color oldColor = GUI.color;
            GUI.color = new Color(0.055f, 0.07f, 0.10f, 0.98f);
            GUI.Box(_statsRect, string.Empty);
            GUI.color = oldColor;

            float left = _statsRect.x + 26f;
            float y = _statsRect.y + 22f;
            float width = _statsRect.width - 52f;
            GUI.Label(new Rect(left, y, width, 38f), "Fastest Goals", _titleStyle);
            y += 54f;

            const float tabGap = 5f;
            // Five tabs share the width minus four 5 px gaps, and Settings gets the remaining 22%.
            // With a 560 px panel, the content width is 508, the tabs share 488, and Settings is
            // about 107 px.
            float totalTabWidth = width - tabGap * 4f;
            float lobbyWidth = totalTabWidth * 0.14f;
            float ingameWidth = totalTabWidth * 0.15f;
            float ingameVsYouWidth = totalTabWidth * 0.26f;
            float teammatesWidth = totalTabWidth * 0.23f;
            float settingsWidth = totalTabWidth - lobbyWidth - ingameWidth - ingameVsYouWidth - teammatesWidth;

            float tabX = left;
            if (GUI.Button(new Rect(tabX, y, lobbyWidth, 28f), "Lobby")) SelectGoalTab(GoalCategory.Lobby);
            tabX += lobbyWidth + tabGap;
            if (GUI.Button(new Rect(tabX, y, ingameWidth, 28f), "Ingame")) SelectGoalTab(GoalCategory.InGame);
            tabX += ingameWidth + tabGap;
            if (GUI.Button(new Rect(tabX, y, ingameVsYouWidth, 28f), "Ingame vs you")) SelectGoalTab(GoalCategory.InGameVsYou);
            tabX += ingameVsYouWidth + tabGap;
            if (GUI.Button(new Rect(tabX, y, teammatesWidth, 28f), "Teammates")) SelectGoalTab(GoalCategory.Teammates);
            if (GUI.Button(new Rect(tabX + teammatesWidth + tabGap, y, settingsWidth, 28f), "Settings"))
            {
                // Settings is a page flag, not a category, so _selectedCategory still holds the
                // last goal tab.
                _showSettings = true;
                _firstVisibleGoal = 0;
            }
            y += 52f;

            if (_showSettings)
            {
                DrawSettingsPanel(left, y, width);
                DrawBottomButtons(left);
                return;
            }

            // The list shown is the one for _selectedCategory, which persists while the menu is
            // closed.
            List<GoalSpeedRecord> currentRecords = GetRecords(_selectedCategory);
            if (currentRecords.Count == 0)
            {
                GUI.Label(new Rect(left, y, width, 38f), "No goals recorded in this category.", _labelStyle);
                y += 46f;
            }
            else
            {
                float sum = 0.0f;
                for (int index = 0; index < currentRecords.Count; index++) sum += currentRecords[index].Speed;
                // This average covers only the stored top list of at most 100 fastest goals, not
                // every goal counted below.
                float average = sum / currentRecords.Count;
                // The list is sorted fastest first, so index 0 is the fastest.
                DrawSpeedSummary(left, y, "Fastest:", currentRecords[0].Speed);
                y += 40f;
                DrawSpeedSummary(left, y, "Category average:", average);
                y += 40f;
            }
            // The total comes from CategoryGoalCounts, which includes goals that fell out of the
            // top 100.
            GUI.Label(new Rect(left, y, width, 34f), "Goals in this category: " + CategoryGoalCounts[(int)_selectedCategory], _labelStyle);
            y += 40f;
            DrawRecentAverage(left, y, width, 5);
            y += 40f;
            DrawRecentAverage(left, y, width, 10);
            y += 40f;
            DrawRecentAverage(left, y, width, 20);
            y += 40f;
            int bufferMs = Instance != null ? Instance.ExtraBufferMs : 300;
            // Ping and window come from the last measured goal, while the buffer is the current
            // setting, so the sum may not match right after the setting changes.
            GUI.Label(new Rect(left, y, width, 34f), "Window: " + LastGoalPingMs + " ping + " + bufferMs + " buffer = " + LastGoalWindowMs + " ms", _mutedStyle);
            y += 46f;

            if (currentRecords.Count > 0)
            {
                // Rows of 36 px fill the space from the current y down to 64 px above the panel's
                // bottom, and the count is never negative. Example: 200 px of space shows 5 rows.
                int visibleRows = Mathf.Max(0, Mathf.FloorToInt((_statsRect.yMax - 64f - y) / 36f));
                int maximumFirstVisible = Mathf.Max(0, currentRecords.Count - visibleRows);
                _firstVisibleGoal = Mathf.Clamp(_firstVisibleGoal, 0, maximumFirstVisible);
                int lastVisible = Mathf.Min(currentRecords.Count, _firstVisibleGoal + visibleRows);

                for (int index = _firstVisibleGoal; index < lastVisible; index++)
                {
                    GoalSpeedRecord goal = currentRecords[index];
                    GUI.Label(new Rect(left, y, 54f, 34f), "#" + (index + 1).ToString("00"), _labelStyle);
                    // Rank 0 is the newest record in this list. The ten newest get a dot whose
                    // opacity fades from 1.0 to 0.19 at rank 9.
                    int recencyRank = GetRecencyRank(currentRecords, goal);
                    if (recencyRank < 10)
                    {
                        Color oldIndicatorColor = GUI.color;
                        float opacity = 1.0f - recencyRank * 0.09f;
                        GUI.color = new Color(1.0f, 1.0f, 1.0f, opacity);
                        GUI.Label(new Rect(left + 58f, y, 24f, 34f), "●", _coloredSpeedStyle);
                        GUI.color = oldIndicatorColor;
                    }
                    DrawColoredSpeed(new Rect(left + 94f, y, width - 184f, 34f), goal.Speed, goal.Speed.ToString("F2") + " cm/s");
                    // Deleting changes the list being iterated, so the loop stops and the next
                    // frame redraws it.
                    if (GUI.Button(new Rect(_statsRect.xMax - 86f, y + 1f, 32f, 30f), "X")) { DeleteGoalAt(index); break; }
                    y += 36f;
                }

                // The arrows appear only when the list is longer than the visible rows. ▲ sits at
                // the first row's height and ▼ near the bottom.
                if (currentRecords.Count > visibleRows)
                {
                    float scrollX = _statsRect.xMax - 46f;
                    if (GUI.Button(new Rect(scrollX, y - (lastVisible - _firstVisibleGoal) * 36f, 30f, 30f), "▲")) _firstVisibleGoal = Mathf.Max(0, _firstVisibleGoal - 1);
                    if (GUI.Button(new Rect(scrollX, _statsRect.yMax - 98f, 28f, 28f), "▼")) _firstVisibleGoal = Mathf.Min(maximumFirstVisible, _firstVisibleGoal + 1);
                }
            }

            DrawBottomButtons(left);
        }

        /// <summary>
        /// Switching tabs also leaves the settings page, closes the info popup and scrolls back to
        /// the top.
        /// </summary>
        private static void SelectGoalTab(GoalCategory category)
        {
            _selectedCategory = category;
            _showSettings = false;
            _showInfoPanel = false;
            _firstVisibleGoal = 0;
        }

        /// <summary>
        /// Draws a label on the left and a colored speed right-aligned in a 190 px column at the
        /// panel's right edge. The shared colored-speed style's alignment is changed only for this
        /// call and restored afterwards for its other callers.
        /// </summary>
        private static void DrawSpeedSummary(float x, float y, string prefix, float speed)
        {
            const float speedWidth = 190f;
            float right = _statsRect.xMax - 26f;
            float speedLeft = Mathf.Max(x, right - speedWidth);
            GUI.Label(new Rect(x, y, Mathf.Max(0f, speedLeft - x - 12f), 34f), prefix, _labelStyle);
            TextAnchor oldAlignment = _coloredSpeedStyle.alignment;
            _coloredSpeedStyle.alignment = TextAnchor.UpperRight;
            DrawColoredSpeed(new Rect(speedLeft, y, Mathf.Max(0f, right - speedLeft), 34f), speed, speed.ToString("F2") + " cm/s");
            _coloredSpeedStyle.alignment = oldAlignment;
        }

        /// <summary>
        /// Averages up to sampleCount of the newest recent goals in the selected category, walking
        /// RecentGoals from the end. With fewer available it averages what exists, e.g. 3 goals for
        /// the last-5 line. With none it shows a text line instead.
        /// </summary>
        private static void DrawRecentAverage(float x, float y, float contentWidth, int sampleCount)
        {
            float sum = 0.0f;
            int found = 0;
            for (int index = RecentGoals.Count - 1; index >= 0 && found < sampleCount; index--)
            {
                GoalSpeedRecord record = RecentGoals[index];
                if (record.Category != _selectedCategory) continue;
                sum += record.Speed;
                found++;
            }
            string label = "Last " + sampleCount + " average:";
            if (found > 0) DrawSpeedSummary(x, y, label, sum / found);
            else GUI.Label(new Rect(x, y, contentWidth, 34f), label + " no logged goals", _labelStyle);
        }

        /// <summary>
        /// Tints with the speed color but keeps the caller's current alpha.
        /// </summary>
        private static void DrawColoredSpeed(Rect rect, float speed, string text)
        {
            Color oldColor = GUI.color;
            Color speedColor = GetSpeedColor(speed);
            GUI.color = new Color(speedColor.r, speedColor.g, speedColor.b, oldColor.a);
            GUI.Label(rect, text, _coloredSpeedStyle);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Counts the records in the same list that have a larger sequence, so 0 means newest. The
        /// whole list is scanned for every drawn row.
        /// </summary>
        private static int GetRecencyRank(List<GoalSpeedRecord> records, GoalSpeedRecord target)
        {
            int newer = 0;
            for (int index = 0; index < records.Count; index++)
            {
                if (records[index].Sequence > target.Sequence) newer++;
            }
            return newer;
        }

        /// <summary>
        /// Clear all appears only on goal tabs. It empties the selected category's top list, total
        /// and recent entries, then saves. Close hides the menu, and its label shows the current
        /// key.
        /// </summary>
        private static void DrawBottomButtons(float x)
        {
            float y = _statsRect.yMax - 44f;
            if (!_showSettings && GUI.Button(new Rect(x, y, 90f, 30f), "Clear all"))
            {
                GetRecords(_selectedCategory).Clear();
                CategoryGoalCounts[(int)_selectedCategory] = 0;
                // Iterates backwards so removals do not skip entries.
                for (int index = RecentGoals.Count - 1; index >= 0; index--) if (RecentGoals[index].Category == _selectedCategory) RecentGoals.RemoveAt(index);
                _firstVisibleGoal = 0;
                Instance?.SaveGoalSpeeds();
            }
            if (GUI.Button(new Rect(_statsRect.xMax - 136f, y, 120f, 30f), "Close [" + (Instance != null ? Instance.StatsKey.ToString() : "F7") + "]")) Instance?.SetStatsVisible(false);
        }

        /// <summary>
        /// Draws the settings page. The -10 and +10 buttons step from the applied setting, clamp to
        /// 0..400 and change only the text. Apply or Enter makes the text take effect, and Reset
        /// 300 does both at once.
        /// </summary>
        private static void DrawSettingsPanel(float x, float y, float contentWidth)
        {
            GUI.Label(new Rect(x, y, contentWidth - 42f, 24f), "Goal lookback buffer", _labelStyle);
            if (GUI.Button(new Rect(x + contentWidth - 34f, y - 3f, 32f, 30f), "?")) _showInfoPanel = true;
            y += 30f;
            GUI.Label(new Rect(x, y, contentWidth, 58f), "Fastest-point window:\nrecorded ping + extra milliseconds", _mutedStyle);
            y += 66f;
            GUI.Label(new Rect(x, y, contentWidth, 26f), "Extra milliseconds (0-400)", _labelStyle);
            y += 30f;

            // A dark box marks the editable entry.
            Rect entryRect = new Rect(x, y, 132f, 38f);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.12f, 0.20f, 0.29f, 1f);
            GUI.Box(entryRect, string.Empty);
            GUI.color = oldColor;
            // The caret blinks at 1 Hz, because floor(time×2) changes parity every half second.
            bool showCaret = _editingBuffer && Mathf.FloorToInt(Time.realtimeSinceStartup * 2f) % 2 == 0;
            string displayedText = _bufferText + (showCaret ? "|" : string.Empty);
            GUI.Label(new Rect(entryRect.x + 6f, entryRect.y + 3f, entryRect.width - 12f, entryRect.height - 6f), displayedText, _inputStyle);
            GUI.Label(new Rect(entryRect.xMax + 10f, y + 6f, 42f, 26f), "ms", _labelStyle);
            y += 48f;
            GUI.Label(new Rect(x, y, contentWidth, 26f), _editingBuffer ? "TYPE   [ENTER] Save   [ESC] Cancel" : "[Y] Type a new value", _mutedStyle);
            y += 34f;
            if (GUI.Button(new Rect(x, y, 58f, 28f), "-10")) SetBufferText((Instance != null ? Instance.ExtraBufferMs : 300) - 10);
            if (GUI.Button(new Rect(x + 66f, y, 58f, 28f), "+10")) SetBufferText((Instance != null ? Instance.ExtraBufferMs : 300) + 10);
            if (GUI.Button(new Rect(x + 132f, y, 74f, 28f), "Apply")) { ApplyBufferSetting(); _editingBuffer = false; }
            if (GUI.Button(new Rect(x + 214f, y, 92f, 28f), "Reset 300")) { SetBufferText(300); ApplyBufferSetting(); _editingBuffer = false; }
            y += 42f;
            int bufferMs = Instance != null ? Instance.ExtraBufferMs : 300;
            GUI.Label(new Rect(x, y, contentWidth, 26f), "Current: ping + " + bufferMs + " ms", _labelStyle);
            y += 40f;
            GUI.Label(new Rect(x, y, contentWidth, 26f), "Open-menu key", _labelStyle);
            y += 30f;
            string menuKey = Instance != null ? Instance.StatsKey.ToString() : "F7";
            GUI.Label(new Rect(x, y, 150f, 30f), "Current: [" + menuKey + "]", _labelStyle);
            // Clicking has the same effect as pressing K: OnUpdate then captures the next key.
            if (GUI.Button(new Rect(x + 164f, y - 2f, 160f, 30f), "Change key [K]")) _rebindingMenuKey = true;
            y += 38f;
            GUI.Label(new Rect(x, y, contentWidth, 26f), _rebindingMenuKey ? "PRESS NEW KEY   [ESC] Cancel" : "Press K or click Change key.", _mutedStyle);
        }

        /// <summary>
        /// Centred popup explaining the buffer, closed by its button or by Escape in OnUpdate.
        /// </summary>
        private static void DrawInformationPanel()
        {
            float popupWidth = Mathf.Min(500f, Screen.width - 30f);
            float popupHeight = 280f;
            Rect popupRect = new Rect((Screen.width - popupWidth) * 0.5f, (Screen.height - popupHeight) * 0.5f, popupWidth, popupHeight);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.045f, 0.055f, 0.075f, 0.99f);
            GUI.Box(popupRect, string.Empty);
            GUI.color = oldColor;
            float left = popupRect.x + 24f;
            float y = popupRect.y + 18f;
            float width = popupRect.width - 48f;
            GUI.Label(new Rect(left, y, width, 30f), "Buffer information", _titleStyle);
            y += 46f;
            GUI.Label(new Rect(left, y, width, 52f), "300ms = lowest buffer that's\nalmost guaranteed to work", _labelStyle);
            y += 58f;
            GUI.Label(new Rect(left, y, width, 52f), "Lower delay =\nbetter performance", _labelStyle);
            y += 58f;
            GUI.Label(new Rect(left, y, width, 52f), "Higher buffer = speeds\nslightly too high", _labelStyle);
            if (GUI.Button(new Rect(popupRect.xMax - 114f, popupRect.yMax - 44f, 90f, 28f), "Close")) _showInfoPanel = false;
        }

        /// <summary>
        /// Clamps before formatting, so 420 becomes 400 and -10 becomes 0.
        /// </summary>
        private static void SetBufferText(int value) { _bufferText = Mathf.Clamp(value, 0, 400).ToString(); }

        /// <summary>
        /// Clears the box so typed digits start a new value, keeping the old text for Escape or an
        /// empty Enter. It also cancels any key rebinding.
        /// </summary>
        private static void BeginBufferEditing()
        {
            _rebindingMenuKey = false;
            _bufferBeforeEdit = _bufferText;
            _bufferText = string.Empty;
            _editingBuffer = true;
        }

        /// <summary>
        /// Handles one key per frame. Enter applies, Escape restores and stops, and Backspace
        /// deletes one character. A digit is appended only if the text stays at most 3 characters
        /// and at most 400. Example: "40" then 5 is refused, while "40" then 0 gives "400".
        /// </summary>
        private static void HandleBufferKeyboardInput()
        {
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // An empty box on Enter keeps the previous value instead of failing to parse.
                if (string.IsNullOrEmpty(_bufferText)) _bufferText = _bufferBeforeEdit;
                ApplyBufferSetting();
                _editingBuffer = false;
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape)) { _bufferText = _bufferBeforeEdit; _editingBuffer = false; return; }
            if (Input.GetKeyDown(KeyCode.Backspace)) { if (_bufferText.Length > 0) _bufferText = _bufferText.Substring(0, _bufferText.Length - 1); return; }

            int digit = GetPressedDigit();
            if (digit < 0 || _bufferText.Length >= 3) return;
            string candidate = _bufferText + digit;
            int value;
            if (int.TryParse(candidate, out value) && value <= 400) _bufferText = candidate;
        }

        /// <summary>
        /// Checks both the number row and the keypad; if several digits are pressed in one frame,
        /// the lowest wins.
        /// </summary>
        private static int GetPressedDigit()
        {
            if (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0)) return 0;
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) return 1;
            if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) return 2;
            if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) return 3;
            if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4)) return 4;
            if (Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Keypad5)) return 5;
            if (Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Keypad6)) return 6;
            if (Input.GetKeyDown(KeyCode.Alpha7) || Input.GetKeyDown(KeyCode.Keypad7)) return 7;
            if (Input.GetKeyDown(KeyCode.Alpha8) || Input.GetKeyDown(KeyCode.Keypad8)) return 8;
            if (Input.GetKeyDown(KeyCode.Alpha9) || Input.GetKeyDown(KeyCode.Keypad9)) return 9;
            return -1;
        }

        /// <summary>
        /// Escape cancels. Otherwise every KeyCode is tested, and the first newly pressed key other
        /// than None, Escape and the left mouse button becomes the menu key and is saved at once.
        /// With nothing pressed this frame, rebinding continues on the next frame.
        /// </summary>
        private static void HandleMenuKeyRebind()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) { _rebindingMenuKey = false; return; }

            // Capture the first newly pressed key other than the left mouse button.
            foreach (KeyCode candidate in System.Enum.GetValues(typeof(KeyCode)))
            {
                if (candidate == KeyCode.None || candidate == KeyCode.Escape || candidate == KeyCode.Mouse0) continue;
                if (!Input.GetKeyDown(candidate)) continue;
                if (Instance != null && Instance._statsKey != null)
                {
                    Instance._statsKey.Value = candidate;
                    // Save failures are ignored; the new key still works this session.
                    try { Instance._preferences?.SaveToFile(false); } catch { }
                    MelonLogger.Msg("[Speedometer] Fastest Goals menu key changed to " + candidate);
                }
                _rebindingMenuKey = false;
                return;
            }
        }

        /// <summary>
        /// Parses the text box; unparsable text, such as an empty box, reverts to the current
        /// setting without saving. Otherwise the value is clamped to 0..400, stored, echoed back
        /// into the box and saved, and the next goal uses it.
        /// </summary>
        private static void ApplyBufferSetting()
        {
            if (Instance == null || Instance._extraBufferMs == null) return;
            int value;
            if (!int.TryParse(_bufferText, out value)) { _bufferText = Instance.ExtraBufferMs.ToString(); return; }
            value = Mathf.Clamp(value, 0, 400);
            // Setting the entry's Value changes ExtraBufferMs immediately.
            Instance._extraBufferMs.Value = value;
            _bufferText = value.ToString();
            try { Instance._preferences?.SaveToFile(false); } catch { }
        }

        /// <summary>
        /// Removes one row from the selected top list and decrements its total without going below
        /// 0. It also removes recent entries with the same sequence, so the rolling averages drop
        /// the goal too, and then saves.
        /// </summary>
        private static void DeleteGoalAt(int index)
        {
            List<GoalSpeedRecord> records = GetRecords(_selectedCategory);
            if (index < 0 || index >= records.Count) return;
            long sequence = records[index].Sequence;
            records.RemoveAt(index);
            if (CategoryGoalCounts[(int)_selectedCategory] > 0) CategoryGoalCounts[(int)_selectedCategory]--;
            for (int recentIndex = RecentGoals.Count - 1; recentIndex >= 0; recentIndex--) if (RecentGoals[recentIndex].Sequence == sequence) RecentGoals.RemoveAt(recentIndex);
            // Keeps the scroll index inside the shortened list; DrawStatsPanel clamps it further
            // on the next frame.
            _firstVisibleGoal = Mathf.Clamp(_firstVisibleGoal, 0, Mathf.Max(0, records.Count - 1));
            Instance?.SaveGoalSpeeds();
        }

        /// <summary>
        /// Builds every menu style, with font sizes scaled from screen height. At 1080 px this
        /// gives labels 19, speed 35, title 22, muted 17 and input 21; labels never go below 13.
        /// Each style gets fresh GUIStyleState objects before its text colors are set.
        /// </summary>
        private static void InitializeStyles()
        {
            _fredokaFont = FindFredokaFont();
            int labelFontSize = Mathf.Max(13, Mathf.RoundToInt(Screen.height * 0.018f));
            _speedStyle = new GUIStyle();
            _speedStyle.normal = new GUIStyleState();
            _speedStyle.fontSize = Mathf.RoundToInt(Screen.height * 0.032f);
            _speedStyle.fontStyle = FontStyle.Bold;
            _speedStyle.font = _fredokaFont;
            _speedStyle.normal.textColor = Color.white;
            _labelStyle = new GUIStyle();
            _labelStyle.normal = new GUIStyleState();
            _labelStyle.fontSize = labelFontSize;
            _labelStyle.font = _fredokaFont;
            _labelStyle.clipping = TextClipping.Clip;
            _labelStyle.normal.textColor = new Color(0.9f, 0.93f, 0.98f, 1f);
            _coloredSpeedStyle = new GUIStyle();
            _coloredSpeedStyle.normal = new GUIStyleState();
            _coloredSpeedStyle.fontSize = labelFontSize;
            _coloredSpeedStyle.font = _fredokaFont;
            _coloredSpeedStyle.clipping = TextClipping.Clip;
            _coloredSpeedStyle.normal.textColor = Color.white;
            _titleStyle = new GUIStyle();
            _titleStyle.normal = new GUIStyleState();
            _titleStyle.fontSize = labelFontSize + 3;
            _titleStyle.fontStyle = FontStyle.Bold;
            _titleStyle.font = _fredokaFont;
            _titleStyle.clipping = TextClipping.Clip;
            _titleStyle.normal.textColor = Color.white;
            _mutedStyle = new GUIStyle();
            _mutedStyle.normal = new GUIStyleState();
            _mutedStyle.fontSize = Mathf.Max(11, labelFontSize - 2);
            _mutedStyle.font = _fredokaFont;
            _mutedStyle.wordWrap = true;
            _mutedStyle.clipping = TextClipping.Clip;
            _mutedStyle.normal.textColor = new Color(1f, 0.78f, 0.16f, 1f);
            _inputStyle = new GUIStyle();
            _inputStyle.normal = new GUIStyleState();
            _inputStyle.focused = new GUIStyleState();
            _inputStyle.hover = new GUIStyleState();
            _inputStyle.active = new GUIStyleState();
            _inputStyle.font = _fredokaFont;
            _inputStyle.fontSize = labelFontSize + 2;
            _inputStyle.fontStyle = FontStyle.Bold;
            _inputStyle.alignment = TextAnchor.MiddleCenter;
            _inputStyle.clipping = TextClipping.Clip;
            _inputStyle.normal.textColor = Color.white;
            _inputStyle.focused.textColor = Color.white;
            _inputStyle.hover.textColor = Color.white;
            _inputStyle.active.textColor = Color.white;
        }

        /// <summary>
        /// Returns the first loaded Font whose name contains the searched text, ignoring case, or
        /// else the source font of a matching TextMeshPro font asset. Otherwise it returns null,
        /// and the styles and the skin swap in OnGUI then keep the default font.
        /// </summary>
        private static Font FindFredokaFont()
        {
            try
            {
                Il2CppReferenceArray<UnityEngine.Object> allFonts = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Font>());
                for (int index = 0; index < allFonts.Count; index++)
                {
                    Font font = allFonts[index] != null ? allFonts[index].TryCast<Font>() : null;
                    if (font != null && font.name.IndexOf("Fredoka", System.StringComparison.OrdinalIgnoreCase) >= 0) return font;
                }
                Il2CppReferenceArray<UnityEngine.Object> allTmpFonts = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Il2CppTMPro.TMP_FontAsset>());
                for (int index = 0; index < allTmpFonts.Count; index++)
                {
                    Il2CppTMPro.TMP_FontAsset tmpFont = allTmpFonts[index] != null ? allTmpFonts[index].TryCast<Il2CppTMPro.TMP_FontAsset>() : null;
                    if (tmpFont != null && tmpFont.name.IndexOf("Fredoka", System.StringComparison.OrdinalIgnoreCase) >= 0 && tmpFont.sourceFontFile != null)
                        return tmpFont.sourceFontFile;
                }
            }
            catch (System.Exception ex) { MelonLogger.Warning("[Speedometer] Fredoka font lookup failed: " + ex.Message); }
            return null;
        }

    }
}
