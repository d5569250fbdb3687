using UnityEngine;

namespace BeetleballGoalSpeedometer
{
    internal sealed class GoalSpeedRecord
    {
        public float Speed;
        public long Sequence;
        public GoalCategory Category;

        public GoalSpeedRecord(float speed, long sequence, GoalCategory category)
        {
            Speed = speed;
            Sequence = sequence;
            Category = category;
        }
    }

    internal readonly struct GoalRegion
    {
        private readonly Vector3 _center;
        private readonly float _radiusSquared;

        public GoalRegion(Vector3 center, float radius)
        {
            _center = center;
            _radiusSquared = radius * radius;
        }

        public bool Contains(Vector3 position)
        {
            var offset = position - _center;
            return offset.sqrMagnitude <= _radiusSquared;
        }
    }

    internal sealed class BallSpeedBuffer
    {
        private readonly Sample[] _samples;
        private int _head;
        private int _count;
        private bool _hasMovementPosition;
        private Vector3 _lastMovementPosition;
        private float _lastMovementTime;

        public float LastSampleTime { get; private set; }

        public BallSpeedBuffer(int capacity = 512)
        {
            // Capacity is clamped to at least 16 slots, so a smaller or negative request still
            // yields a usable ring.
            _samples = new Sample[Mathf.Max(16, capacity)];
        }

        public void Add(
            float sampleTime,
            float movementTime,
            float rigidbodySpeed,
            bool rigidbodyVelocityAvailable,
            Vector3 position)
        {
            // The position speed is measured from the last anchor where the ball actually moved.
            // The first call only sets that anchor and records 0. The anchor advances only when
            // the ball has moved more than 0.001 units (the square root of 1e-6) and more than
            // 0.0001 time units have passed, so slow creep builds up against the older anchor
            // instead of being lost. Example: 0.5 units over 0.02 gives 25.
            var movementSpeed = 0f;
            if (_hasMovementPosition)
            {
                var offset = position - _lastMovementPosition;
                var squaredDistance = offset.sqrMagnitude;
                var dt = movementTime - _lastMovementTime;
                if (squaredDistance > 0.000001f && dt > 0.0001f)
                {
                    movementSpeed = Mathf.Sqrt(squaredDistance) / dt;
                    _lastMovementPosition = position;
                    _lastMovementTime = movementTime;
                }
            }
            else
            {
                _hasMovementPosition = true;
                _lastMovementPosition = position;
                _lastMovementTime = movementTime;
            }

            // The physics speed wins whenever it is flagged as available; the position-derived
            // speed is only a fallback.
            var selectedSpeed = rigidbodyVelocityAvailable ? rigidbodySpeed : movementSpeed;
            _samples[_head] = new Sample(sampleTime, selectedSpeed, position);
            // Once the ring is full, the oldest slot is overwritten and _count stays at the array
            // length.
            _head = (_head + 1) % _samples.Length;
            if (_count < _samples.Length)
            {
                _count++;
            }

            LastSampleTime = sampleTime;
        }

        public bool TryGetPeakForGoal(
            float now,
            float windowSeconds,
            GoalRegion goalRegion,
            out float peak)
        {
            // Samples are accepted from now minus windowSeconds up to a 0.001 margin past now, and
            // must also lie inside the goal region.
            var start = now - windowSeconds;
            peak = 0f;
            var found = false;
            // Slots are scanned by index, not by age. That is enough here because slots 0 to
            // _count-1 are always the filled ones.
            for (var index = 0; index < _count; index++)
            {
                var sample = _samples[index];
                if (sample.Time < start || sample.Time > now + 0.001f)
                {
                    continue;
                }

                if (!goalRegion.Contains(sample.Position))
                {
                    continue;
                }

                // This still returns true with a peak of 0 when matching samples exist but all of
                // their speeds are 0.
                found = true;
                if (sample.Speed > peak)
                {
                    peak = sample.Speed;
                }
            }

            return found;
        }

        private readonly struct Sample
        {
            public readonly float Time;
            public readonly float Speed;
            public readonly Vector3 Position;

            public Sample(float time, float speed, Vector3 position)
            {
                Time = time;
                Speed = speed;
                Position = position;
            }
        }
    }
}
