// Stand-in for the replay mod (BeetleballReplayMod), which records matches and plays them back: only
// the members that the speedometer reads by reflection. The example host records the frames.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BeetleballReplayMod
{
    public sealed class ReplayPlayback
    {
        public ReplayData Data { get; } = new ReplayData();

        // Playback shows the event; the speedometer's postfix runs after it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayEvent(ReplayEvent replayEvent)
        {
        }
    }

    public sealed class ReplayData
    {
        public List<ReplayEntity> Entities { get; } = new List<ReplayEntity>();
        public List<ReplayFrame> Frames { get; } = new List<ReplayFrame>();
    }

    public sealed class ReplayEntity
    {
        public string Kind { get; set; }
        public int ReplayId { get; set; }
    }

    public sealed class ReplayFrame
    {
        public float Time { get; set; }
        public ulong PingMs { get; set; }
        public List<ReplayEntityState> Entities { get; } = new List<ReplayEntityState>();
    }

    public sealed class ReplayEntityState
    {
        public int ReplayId { get; set; }
        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
    }

    public sealed class ReplayEvent
    {
        public string Kind { get; set; }
        public float Time { get; set; }
        public Vector3 Position { get; set; }
    }
}
