/*
 * Describes one touch sample: finger id, position and its change, elapsed time, tap count, phase
 * and optional pressure and radius readings. Values come from the constructor or with-expressions
 * and cannot change afterwards; a hand-written Deconstruct returns all ten in constructor order.
 */
using System.Runtime;
using MelreTra;

namespace MelreTra
{
    public readonly record struct Touch
    {
        /// <summary>
        /// Pressure, maximum pressure, radius and radius variance default to Fix64's default, so
        /// callers without these readings pass only the first six arguments.
        /// </summary>
        public Touch
        (
            int fingerId,
            Vector2 position,
            Vector2 deltaPosition,
            Fix64 deltaTime,
            int tapCount,
            TouchPhase phase,
            Fix64 pressure = default,
            Fix64 maximumPossiblePressure = default,
            Fix64 radius = default,
            Fix64 radiusVariance = default
        )
        {
            this.fingerId = fingerId;
            this.position = position;
            this.deltaPosition = deltaPosition;
            this.deltaTime = deltaTime;
            this.tapCount = tapCount;
            this.phase = phase;
            this.pressure = pressure;
            this.maximumPossiblePressure = maximumPossiblePressure;
            this.radius = radius;
            this.radiusVariance = radiusVariance;
        }

        public int fingerId { get; init; }

        public Vector2 position { get; init; }

        public Vector2 deltaPosition { get; init; }

        public Fix64 deltaTime { get; init; }

        public int tapCount { get; init; }

        public TouchPhase phase { get; init; }

        public Fix64 pressure { get; init; }

        public Fix64 maximumPossiblePressure { get; init; }

        public Fix64 radius { get; init; }

        public Fix64 radiusVariance { get; init; }

        /// <summary>
        /// Computed from position rather than stored, so it adds nothing to record equality and
        /// follows position through any with-expression.
        /// </summary>
        public Vector2 rawPosition => position;

        /// <summary>
        /// Needed because the record has no primary constructor, so none is generated; var (id,
        /// pos, _, _, _, phase, _, _, _, _) = touch uses it.
        /// </summary>
        public void Deconstruct
        (
            out int fingerId,
            out Vector2 position,
            out Vector2 deltaPosition,
            out Fix64 deltaTime,
            out int tapCount,
            out TouchPhase phase,
            out Fix64 pressure,
            out Fix64 maximumPossiblePressure,
            out Fix64 radius,
            out Fix64 radiusVariance
        )
        {
            fingerId = this.fingerId;
            position = this.position;
            deltaPosition = this.deltaPosition;
            deltaTime = this.deltaTime;
            tapCount = this.tapCount;
            phase = this.phase;
            pressure = this.pressure;
            maximumPossiblePressure = this.maximumPossiblePressure;
            radius = this.radius;
            radiusVariance = this.radiusVariance;
        }
    }
}
