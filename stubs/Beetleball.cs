// Stand-in for the game Beetleball's own classes (Il2Cpp): its goals, balls, players and match state,
// holding what the example host sets. The game's server and its goal effects are not rebuilt.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public enum TeamType { Neutral, Blue, Red, Spectator }

    public sealed class Goal : Component
    {
        public TeamType OwnerTeam { get; set; }

        // The game spawns the goal effect on every client here; the mod's Harmony prefix binds these
        // parameter names, so they stay as they are.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnGoalEffect_ClientRpc(Vector3 position, ulong lastTouchedBluePlayerClientId, ulong lastTouchedRedPlayerClientId)
        {
        }
    }

    public sealed class DungBall : Component
    {
        public Rigidbody RB { get; set; }
    }

    public class NetworkActor : Component
    {
        public static NetworkActor LocalActor { get; set; }

        public ulong PingMs { get; set; }
        public ulong OwnerClientId { get; set; }
        public TeamType Team { get; set; }
    }

    public sealed class SpectatorActor : NetworkActor
    {
    }

    public static class MatchStateController
    {
        public static bool IsInLobby { get; set; }

        public static TeamType GetOppositeTeam(TeamType team)
        {
            if (team == TeamType.Blue) return TeamType.Red;
            if (team == TeamType.Red) return TeamType.Blue;
            return team;
        }
    }
}
