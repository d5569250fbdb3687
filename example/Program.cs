// The example host: does MelonLoader's and the game's part for the mod, as a scenario file tells it,
// one host action a line. See README.md for the verbs.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BeetleballPracticeMod;
using BeetleballReplayMod;
using Il2Cpp;
using Unity.Netcode;
using UnityEngine;

namespace BeetleballGoalSpeedometer.Example
{
    public static class Program
    {
        /// <summary>
        /// Expects exactly one argument, the scenario file path; any other count prints the usage
        /// and returns 2. Otherwise it reads the whole file at once and returns 0, even when some
        /// lines were skipped, because Play catches each line's failure itself.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                System.Console.Error.WriteLine("usage: dotnet run --project example -- SCENARIO_FILE");
                return 2;
            }
            new ScenarioHost().Play(File.ReadAllLines(args[0]));
            return 0;
        }
    }

    /// <summary>
    /// Plays a scenario against one SpeedometerMod. Balls are kept by network id and goals by
    /// owning team, so later lines move or reuse them. Every fixed step also appends a frame to
    /// _replay.Data.
    /// </summary>
    public sealed class ScenarioHost
    {
        /// <summary>
        /// Seconds per simulated physics step, so "wait 1" runs 50 steps.
        /// </summary>
        private const float FixedStep = 0.02f;
        private readonly SpeedometerMod _mod = new SpeedometerMod();
        private readonly Dictionary<ulong, DungBall> _balls = new Dictionary<ulong, DungBall>();
        private readonly Dictionary<TeamType, Goal> _goals = new Dictionary<TeamType, Goal>();
        private readonly ReplayPlayback _replay = new ReplayPlayback();
        private PracticeMod _practice;
        /// <summary>
        /// Count of fixed steps run so far. Both clocks are computed from it as _steps * FixedStep
        /// rather than summed step by step: step 50 gives exactly 50 * 0.02 = 1.0 s.
        /// </summary>
        private long _steps;
        /// <summary>
        /// Passed as the build index to OnSceneWasLoaded and incremented afterwards, so successive
        /// "scene" lines get 0, 1, 2 and so on.
        /// </summary>
        private int _scenesLoaded;

        public ScenarioHost()
        {
            // MelonLoader applies each mod assembly's Harmony patches; the game world holds its font.
            new HarmonyLib.Harmony("BeetleballGoalSpeedometer").PatchAll(typeof(SpeedometerMod).Assembly);
            // The Object constructor adds every Font to the live list, so this one is found later
            // without being stored in a variable.
            new Font { name = "Fredoka-Regular" };
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // Runs after the patches are applied and the cursor is locked, so the mod starts in
            // the state a player would be in.
            _mod.OnInitializeMelon();
        }

        public void Play(IEnumerable<string> lines)
        {
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # are scenario comments. The time printed on
                // the next line moves only through "wait".
                if (line.Length == 0 || line.StartsWith("#")) continue;
                System.Console.WriteLine("-- t=" + Time.realtimeSinceStartup.ToString("F2", CultureInfo.InvariantCulture) + "s: " + line);
                try
                {
                    if (!PlayLine(line, line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))) System.Console.WriteLine("Unknown line skipped: " + line);
                }
                catch (System.Exception ex)
                {
                    // Missing words (index out of range) or bad numbers and enum names (format
                    // errors) end up here. Only that line is skipped and the scenario goes on.
                    System.Console.WriteLine("Line skipped (" + ex.Message + "): " + line);
                }
            }
        }

        /// <summary>
        /// Returns false only for an unknown verb. The whole line is passed in as well because a
        /// "click" caption may contain spaces.
        /// </summary>
        private bool PlayLine(string line, string[] words)
        {
            switch (words[0])
            {
                case "scene":
                    _mod.OnSceneWasLoaded(_scenesLoaded++, words[1]);
                    return true;
                case "wait":
                    // The seconds are rounded to whole steps: "wait 1.5" runs 75 steps. A negative
                    // duration runs none.
                    for (int step = Mathf.RoundToInt(Number(words[1]) / FixedStep); step > 0; step--) FixedStepFrame();
                    return true;
                case "lobby":
                    // Any word other than "yes" clears the flag.
                    MatchStateController.IsInLobby = words[1] == "yes";
                    return true;
                case "player":
                    TeamType team = System.Enum.Parse<TeamType>(words[1], true);
                    // Line format: player TEAM CLIENTID PINGMS [server]. Each line builds a new
                    // actor, with a SpectatorActor for the Spectator team, and replaces both
                    // LocalActor and NetworkManager.Singleton.
                    NetworkActor actor = team == TeamType.Spectator ? new GameObject("Player").AddComponent<SpectatorActor>() : new GameObject("Player").AddComponent<NetworkActor>();
                    actor.Team = team;
                    actor.OwnerClientId = ulong.Parse(words[2], CultureInfo.InvariantCulture);
                    actor.PingMs = ulong.Parse(words[3], CultureInfo.InvariantCulture);
                    NetworkActor.LocalActor = actor;
                    NetworkManager.Singleton = new NetworkManager { IsServer = words.Length > 4 && words[4] == "server" };
                    return true;
                case "ball":
                    // Line format: ball ID X Y Z VX VY VZ.
                    PlaceBall(ulong.Parse(words[1], CultureInfo.InvariantCulture), Vector(words, 2), Vector(words, 5));
                    return true;
                case "goal":
                    TeamType owner = System.Enum.Parse<TeamType>(words[1], true);
                    // Line format: goal TEAM X Y Z followed by two unsigned numbers. The Goal is
                    // created on first use for a team and reused afterwards.
                    if (!_goals.TryGetValue(owner, out Goal goal))
                    {
                        goal = new GameObject("Goal " + owner).AddComponent<Goal>();
                        goal.OwnerTeam = owner;
                        _goals.Add(owner, goal);
                    }
                    goal.SpawnGoalEffect_ClientRpc(Vector(words, 2), ulong.Parse(words[5], CultureInfo.InvariantCulture), ulong.Parse(words[6], CultureInfo.InvariantCulture));
                    return true;
                case "screen":
                    // A zero-length frame, so GUI.Drawn holds exactly one OnGUI pass when it is
                    // printed and the clocks do not move.
                    Frame(0f);
                    System.Console.WriteLine("cursor: lockState=" + Cursor.lockState + " visible=" + Cursor.visible);
                    foreach (string drawn in GUI.Drawn) System.Console.WriteLine("  " + drawn);
                    return true;
                case "key":
                    // The key is down for this single frame only, because Frame clears KeysDown at
                    // its end.
                    Input.KeysDown.Add(System.Enum.Parse<KeyCode>(words[1], true));
                    Frame(0f);
                    return true;
                case "click":
                    // GUI.Button clears PendingClick when it draws the matching caption, so a
                    // non-null value afterwards means nothing matched. Resetting it stops a stale
                    // caption from clicking in a later frame.
                    GUI.PendingClick = line.Substring(words[0].Length).Trim();
                    Frame(0f);
                    if (GUI.PendingClick != null) System.Console.WriteLine("No button \"" + GUI.PendingClick + "\" was drawn.");
                    GUI.PendingClick = null;
                    return true;
                case "replay":
                    _replay.PlayEvent(new ReplayEvent { Kind = "Goal", Time = Number(words[1]), Position = Vector(words, 2) });
                    return true;
                case "practice":
                    // Replaces any earlier PracticeMod. From now on every Frame runs it after the
                    // speedometer.
                    _practice = new PracticeMod(System.Enum.Parse<KeyCode>(words[1], true));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The first call for an id builds the ball: a Rigidbody, a spawned NetworkObject with that
        /// id, a DungBall, and a replay entity with the same id. Later calls only set position and
        /// velocity.
        /// </summary>
        private void PlaceBall(ulong id, Vector3 position, Vector3 velocity)
        {
            if (!_balls.TryGetValue(id, out DungBall ball))
            {
                GameObject gameObject = new GameObject("DungBall " + id);
                Rigidbody rigidbody = gameObject.AddComponent<Rigidbody>();
                NetworkObject networkObject = gameObject.AddComponent<NetworkObject>();
                networkObject.IsSpawned = true;
                networkObject.NetworkObjectId = id;
                ball = gameObject.AddComponent<DungBall>();
                ball.RB = rigidbody;
                _balls.Add(id, ball);
                _replay.Data.Entities.Add(new ReplayEntity { Kind = "Ball", ReplayId = (int)id });
            }
            ball.transform.position = position;
            ball.RB.linearVelocity = velocity;
        }

        // One fixed step: the balls move, the replay mod records them, then the frame runs.
        private void FixedStepFrame()
        {
            _steps++;
            Time.realtimeSinceStartup = _steps * FixedStep;
            Time.fixedTime = _steps * FixedStep;
            ReplayFrame frame = new ReplayFrame { Time = Time.realtimeSinceStartup, PingMs = NetworkActor.LocalActor != null ? NetworkActor.LocalActor.PingMs : 0 };
            foreach (KeyValuePair<ulong, DungBall> item in _balls)
            {
                Vector3 position = item.Value.transform.position;
                Vector3 velocity = item.Value.RB.linearVelocity;
                // Position advances by velocity * 0.02. Nothing here changes velocity, so a ball
                // keeps its speed until a new "ball" line.
                item.Value.transform.position = new Vector3(position.x + velocity.x * FixedStep, position.y + velocity.y * FixedStep, position.z + velocity.z * FixedStep);
                frame.Entities.Add(new ReplayEntityState { ReplayId = (int)item.Key, Position = item.Value.transform.position, Velocity = velocity });
            }
            _replay.Data.Frames.Add(frame);
            _mod.OnFixedUpdate();
            Frame(FixedStep);
        }

        // One frame: Update, then one OnGUI call whose drawing is kept in GUI.Drawn; keys are down for it alone.
        private void Frame(float deltaTime)
        {
            // Non-zero only inside fixed steps. Key presses occur only in the zero-delta frames
            // run by "screen", "key" and "click".
            Time.unscaledDeltaTime = deltaTime;
            _mod.OnUpdate();
            _practice?.OnUpdate();
            GUI.Drawn.Clear();
            // Drawn is cleared just before the OnGUI calls, and keys are cleared only after them,
            // so both OnUpdate and OnGUI see this frame's keys.
            _mod.OnGUI();
            _practice?.OnGUI();
            Input.KeysDown.Clear();
        }

        /// <summary>
        /// Uses the invariant culture, so "0.5" parses the same under any locale.
        /// </summary>
        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Reads three consecutive words starting at first. In a ball line, words 2 to 4 are the
        /// position and words 5 to 7 the velocity.
        /// </summary>
        private static Vector3 Vector(string[] words, int first) { return new Vector3(Number(words[first]), Number(words[first + 1]), Number(words[first + 2])); }
    }
}
