// Stand-in for UnityEngine's Quaternion (the maths the mod calls), written from the mod's calls.
// Unity's left-handed convention: q * v rotates v, and Euler applies Z, then X, then Y.
using System;

namespace UnityEngine;

public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    /// <summary>A turn of angle degrees about axis; identity for a zero axis.</summary>
    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        double length = axis.magnitude;
        if (length < 1e-6) return identity;
        double half = angle * (Math.PI / 180.0) / 2.0;
        double s = Math.Sin(half) / length;
        return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(half));
    }

    /// <summary>Degrees about z, then about x, then about y: Y * X * Z.</summary>
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    /// <summary>The Euler angles in degrees, each in 0..360, such that Euler(angles) gives this turn.</summary>
    public Vector3 eulerAngles
    {
        get
        {
            Normalised(this, out double qx, out double qy, out double qz, out double qw);
            // Rows of the rotation matrix R = Ry * Rx * Rz that the angles can be read from.
            double m02 = 2 * (qx * qz + qw * qy);
            double m22 = 1 - 2 * (qx * qx + qy * qy);
            double m10 = 2 * (qx * qy + qw * qz);
            double m11 = 1 - 2 * (qx * qx + qz * qz);
            double m12 = 2 * (qy * qz - qw * qx);
            double m00 = 1 - 2 * (qy * qy + qz * qz);
            double m20 = 2 * (qx * qz - qw * qy);

            double pitch = Math.Asin(Math.Clamp(-m12, -1.0, 1.0));
            double yaw, roll;
            if (Math.Abs(m12) < 0.999999)
            {
                yaw = Math.Atan2(m02, m22);
                roll = Math.Atan2(m10, m11);
            }
            else
            {
                // Straight up or down: y and z turn about the same line, so z is taken as zero.
                yaw = Math.Atan2(-m20, m00);
                roll = 0;
            }
            return new Vector3(Degrees0To360(pitch), Degrees0To360(yaw), Degrees0To360(roll));
        }
    }

    public static Quaternion Inverse(Quaternion q)
    {
        float sqr = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        if (sqr < 1e-12f) return identity;
        return new Quaternion(-q.x / sqr, -q.y / sqr, -q.z / sqr, q.w / sqr);
    }

    /// <summary>The angle in degrees of the turn from a to b (0 to 180).</summary>
    public static float Angle(Quaternion a, Quaternion b)
    {
        Normalised(a, out double ax, out double ay, out double az, out double aw);
        Normalised(b, out double bx, out double by, out double bz, out double bw);
        double dot = Math.Min(Math.Abs(ax * bx + ay * by + az * bz + aw * bw), 1.0);
        return dot > 1.0 - 1e-7 ? 0f : (float)(2.0 * Math.Acos(dot) * (180.0 / Math.PI));
    }

    /// <summary>
    /// The turn that points forward (0, 0, 1) along forward and up (0, 1, 0) as near upwards as
    /// it can. Identity for a zero forward.
    /// </summary>
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 zAxis = forward.normalized;
        if (zAxis.sqrMagnitude < 0.5f) return identity;

        Vector3 xAxis = Vector3.Cross(upwards, zAxis);
        if (xAxis.sqrMagnitude < 1e-12f)
        {
            // Up lies along forward, so any up square to forward will do.
            xAxis = Vector3.Cross(Math.Abs(zAxis.y) < 0.9f ? Vector3.up : Vector3.forward, zAxis);
        }
        xAxis = xAxis.normalized;
        Vector3 yAxis = Vector3.Cross(zAxis, xAxis);

        // The matrix with columns xAxis, yAxis, zAxis, turned into a quaternion.
        double m00 = xAxis.x, m01 = yAxis.x, m02 = zAxis.x;
        double m10 = xAxis.y, m11 = yAxis.y, m12 = zAxis.y;
        double m20 = xAxis.z, m21 = yAxis.z, m22 = zAxis.z;
        double trace = m00 + m11 + m22;
        double qx, qy, qz, qw;
        if (trace > 0)
        {
            double s = Math.Sqrt(trace + 1.0) * 2.0;
            qw = s / 4;
            qx = (m21 - m12) / s;
            qy = (m02 - m20) / s;
            qz = (m10 - m01) / s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2.0;
            qw = (m21 - m12) / s;
            qx = s / 4;
            qy = (m01 + m10) / s;
            qz = (m02 + m20) / s;
        }
        else if (m11 > m22)
        {
            double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2.0;
            qw = (m02 - m20) / s;
            qx = (m01 + m10) / s;
            qy = s / 4;
            qz = (m12 + m21) / s;
        }
        else
        {
            double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2.0;
            qw = (m10 - m01) / s;
            qx = (m02 + m20) / s;
            qy = (m12 + m21) / s;
            qz = s / 4;
        }
        return new Quaternion((float)qx, (float)qy, (float)qz, (float)qw);
    }

    /// <summary>Even turn from a to b the shorter way round, with t clamped to 0..1.</summary>
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        double u = Math.Clamp(t, 0f, 1f);
        Normalised(a, out double ax, out double ay, out double az, out double aw);
        Normalised(b, out double bx, out double by, out double bz, out double bw);
        double dot = ax * bx + ay * by + az * bz + aw * bw;
        if (dot < 0)
        {
            dot = -dot;
            bx = -bx; by = -by; bz = -bz; bw = -bw;
        }

        double fromA, fromB;
        if (dot > 0.9999)
        {
            // Nearly the same turn: a straight blend, normalised below, is as good.
            fromA = 1 - u;
            fromB = u;
        }
        else
        {
            double angle = Math.Acos(dot);
            double sin = Math.Sin(angle);
            fromA = Math.Sin((1 - u) * angle) / sin;
            fromB = Math.Sin(u * angle) / sin;
        }

        double rx = ax * fromA + bx * fromB, ry = ay * fromA + by * fromB;
        double rz = az * fromA + bz * fromB, rw = aw * fromA + bw * fromB;
        double length = Math.Sqrt(rx * rx + ry * ry + rz * rz + rw * rw);
        return new Quaternion((float)(rx / length), (float)(ry / length), (float)(rz / length), (float)(rw / length));
    }

    /// <summary>The turn b followed by the turn a.</summary>
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    /// <summary>The point turned by the rotation.</summary>
    public static Vector3 operator *(Quaternion rotation, Vector3 point)
    {
        // v' = v + w t + u x t, with u the vector part and t = 2 (u x v).
        Vector3 u = new(rotation.x, rotation.y, rotation.z);
        Vector3 t = Vector3.Cross(u, point) * 2f;
        return point + t * rotation.w + Vector3.Cross(u, t);
    }

    private static void Normalised(Quaternion q, out double x, out double y, out double z, out double w)
    {
        double length = Math.Sqrt((double)q.x * q.x + (double)q.y * q.y + (double)q.z * q.z + (double)q.w * q.w);
        if (length < 1e-12)
        {
            x = y = z = 0;
            w = 1;
            return;
        }
        x = q.x / length;
        y = q.y / length;
        z = q.z / length;
        w = q.w / length;
    }

    private static float Degrees0To360(double radians)
    {
        double degrees = radians * (180.0 / Math.PI) % 360.0;
        if (degrees < 0) degrees += 360.0;
        float result = (float)degrees;
        return result >= 360f ? 0f : result;
    }
}
