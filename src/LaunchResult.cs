/*
 * Immutable outcome of a simulated launch: distance, flight time and speed as floats, and rotation
 * and notes as text, all set once by the constructor.
 */
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace GravityGloves;

/// <summary>Outcome of a simulated launch.</summary>
internal readonly struct LaunchResult
{
    public LaunchResult(float distance, float flightTime, float speed, string rotation, string notes)
    {
        Distance = distance;
        FlightTime = flightTime;
        Speed = speed;
        Rotation = rotation;
        Notes = notes;
    }

    public float Distance { get; }
    public float FlightTime { get; }
    public float Speed { get; }
    public string Rotation { get; }
    public string Notes { get; }
}
