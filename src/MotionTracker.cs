/*
 * Estimates a pose's linear and angular velocity by comparing each new sample with the oldest one
 * kept in a 0.05 s window. AddSample must be fed times that do not decrease.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GravityGloves
{
    // Linear and angular velocity over the last short window. A per-frame
    // delta is too noisy to use directly - the window smooths it instead.
    internal sealed class MotionTracker
    {
        private const float Window = 0.05f;
        /// <summary>
        /// Spans shorter than this give zero velocity rather than dividing by a tiny time; the
        /// first sample after Clear has span 0.
        /// </summary>
        private const float MinSpan = 0.005f;

        private struct Sample { public float Time; public Vector3 Position; public Quaternion Rotation; }
        private readonly Queue<Sample> _samples = new Queue<Sample>();

        public Vector3 Velocity { get; private set; }
        public Vector3 AngularVelocity { get; private set; }

        public void AddSample(float time, Vector3 position, Quaternion rotation)
        {
            _samples.Enqueue(new Sample { Time = time, Position = position, Rotation = rotation });
            // At least two samples are always kept. With samples at 0, 0.02 and 0.1, only the 0
            // sample is dropped, and the 0.08 s span to 0.02 is used.
            while (_samples.Count > 2 && time - _samples.Peek().Time > Window)
                _samples.Dequeue();

            Sample oldest = _samples.Peek();
            float span = time - oldest.Time;
            if (span < MinSpan) { Velocity = Vector3.zero; AngularVelocity = Vector3.zero; return; }

            Velocity = (position - oldest.Position) / span;
            // Multiplying by the inverse on the right gives the rotation since the oldest sample,
            // expressed in world space.
            AngularVelocity = RotationMath.ToAngleAxis(rotation * Quaternion.Inverse(oldest.Rotation)) / span;
        }

        public void Clear()
        {
            _samples.Clear();
            Velocity = Vector3.zero;
            AngularVelocity = Vector3.zero;
        }
    }
}
