// Stand-in for UnityEngine's Vector3 (the maths the mod calls), written from the mod's calls.
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);
    public static Vector3 right => new(1f, 0f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);

    public float sqrMagnitude => x * x + y * y + z * z;

    public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

    /// <summary>This vector with length one, or zero when it is shorter than 1e-5.</summary>
    public Vector3 normalized
    {
        get
        {
            float length = magnitude;
            return length > 1e-5f ? this / length : zero;
        }
    }

    public void Normalize() => this = normalized;

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

    /// <summary>The unsigned angle between two directions, in degrees (0 to 180).</summary>
    public static float Angle(Vector3 from, Vector3 to)
    {
        double lengths = Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude);
        if (lengths < 1e-15) return 0f;
        double cos = Math.Clamp(Dot(from, to) / lengths, -1.0, 1.0);
        return (float)(Math.Acos(cos) * (180.0 / Math.PI));
    }

    public static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
    {
        float sqr = vector.sqrMagnitude;
        if (sqr <= maxLength * maxLength) return vector;
        return vector * (maxLength / (float)Math.Sqrt(sqr));
    }

    /// <summary>Straight-line blend, with t clamped to 0..1.</summary>
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
    {
        Vector3 toTarget = target - current;
        float distance = toTarget.magnitude;
        if (distance <= maxDistanceDelta || distance == 0f) return target;
        return current + toTarget * (maxDistanceDelta / distance);
    }

    /// <summary>The vector with its part along the plane's normal removed.</summary>
    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
    {
        float sqr = planeNormal.sqrMagnitude;
        if (sqr < 1e-15f) return vector;
        return vector - planeNormal * (Dot(vector, planeNormal) / sqr);
    }

    /// <summary>
    /// Turns current's direction toward target's by at most maxRadiansDelta (negative turns away,
    /// at most to the opposite direction) and moves its length toward target's by at most
    /// maxMagnitudeDelta. A zero-length end falls back to MoveTowards.
    /// </summary>
    public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
    {
        float fromLength = current.magnitude;
        float toLength = target.magnitude;
        if (fromLength < 1e-5f || toLength < 1e-5f) return MoveTowards(current, target, maxMagnitudeDelta);

        Vector3 from = current / fromLength;
        Vector3 to = target / toLength;
        double angle = Angle(from, to) * (Math.PI / 180.0);
        double turn = Math.Clamp((double)maxRadiansDelta, angle - Math.PI, angle);

        return Turn(from, to, turn) * Mathf.MoveTowards(fromLength, toLength, maxMagnitudeDelta);
    }

    /// <summary>
    /// Spherical blend: the direction turns evenly from a's to b's and the length blends
    /// straight, with t clamped to 0..1.
    /// </summary>
    public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        float fromLength = a.magnitude;
        float toLength = b.magnitude;
        if (fromLength < 1e-5f || toLength < 1e-5f) return Lerp(a, b, t);

        Vector3 from = a / fromLength;
        Vector3 to = b / toLength;
        double angle = Angle(from, to) * (Math.PI / 180.0);
        return Turn(from, to, angle * t) * (fromLength + (toLength - fromLength) * t);
    }

    /// <summary>Unit direction from turned by radians in the plane it shares with to.</summary>
    private static Vector3 Turn(Vector3 from, Vector3 to, double radians)
    {
        Vector3 axis = Cross(from, to);
        if (axis.sqrMagnitude < 1e-12f)
        {
            // Same or opposite directions: any axis square to from will do.
            axis = Cross(from, Math.Abs(from.x) < 0.9f ? right : up);
        }
        axis = axis.normalized;

        // Rotating about an axis square to from: from * cos + (axis x from) * sin.
        Vector3 side = Cross(axis, from);
        return (from * (float)Math.Cos(radians) + side * (float)Math.Sin(radians)).normalized;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    /// <summary>Approximate: equal when less than 1e-5 apart.</summary>
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

    // Exact, as dictionaries and hashing need; == is the approximate test.
    public override bool Equals(object other) =>
        other is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);

    public override int GetHashCode() => HashCode.Combine(x, y, z);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}
