/* Stand-in for UnityEngine written for this project: Quaternion with Unity's conventions (Euler
   angles in degrees, applied Z, then X, then Y). */
using System;

namespace UnityEngine;

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    internal static Quaternion AngleAxis(float degrees, Vector3 axis)
    {
        axis = axis.normalized;
        float h = degrees * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
        return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
    }

    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    /// <summary>
    /// Read-only in this stub; Unity's Quaternion.eulerAngles can also be set.
    /// </summary>
    public Vector3 eulerAngles
    {
        get
        {
            // Rotation matrix entries of R = Ry * Rx * Rz.
            float m12 = 2f * (y * z - w * x), m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z);
            float m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y);
            float m00 = 1f - 2f * (y * y + z * z), m20 = 2f * (x * z - w * y);
            float ex, ey, ez;
            if (MathF.Abs(m12) < 0.9999f)
            {
                ex = MathF.Asin(-m12); ey = MathF.Atan2(m02, m22); ez = MathF.Atan2(m10, m11);
            }
            else
            {
                ex = m12 < 0 ? MathF.PI / 2 : -MathF.PI / 2; ey = MathF.Atan2(-m20, m00); ez = 0f;
            }
            return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
        }
    }

    private static float Wrap(float rad) => Mathf.Repeat(rad * Mathf.Rad2Deg, 360f);

    public static Quaternion Inverse(Quaternion q)
    {
        float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return n < 1e-12f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
    }

    // The rotation whose forward is the given direction, with up kept as close to y as it can.
    public static Quaternion LookRotation(Vector3 forward)
    {
        var f = forward.normalized;
        // A zero forward quietly gives identity here; Unity also returns identity but logs that
        // the viewing vector is zero.
        if (f == Vector3.zero) return identity;
        var r = Vector3.Cross(Vector3.up, f);
        if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(MathF.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward, f);
        r = r.normalized;
        return FromBasis(r, Vector3.Cross(f, r), f);
    }

    // The rotation whose matrix has the columns r, u, f.
    private static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
    {
        float t = r.x + u.y + f.z;
        Quaternion q;
        if (t > 0f)
        {
            float s = MathF.Sqrt(t + 1f) * 2f;
            q = new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
        }
        else if (r.x > u.y && r.x > f.z)
        {
            float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
            q = new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
        }
        else if (u.y > f.z)
        {
            float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
            q = new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
        }
        else
        {
            float s = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            q = new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
        }
        return q.Normalized();
    }

    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        var a = from.normalized;
        var b = to.normalized;
        float d = Vector3.Dot(a, b);
        if (d < -0.999999f)
        {
            var axis = Vector3.Cross(Vector3.right, a);
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
            return AngleAxis(180f, axis);
        }
        var c = Vector3.Cross(a, b);
        return new Quaternion(c.x, c.y, c.z, 1f + d).Normalized();
    }

    private Quaternion Normalized()
    {
        float n = MathF.Sqrt(x * x + y * y + z * z + w * w);
        return n < 1e-12f ? identity : new Quaternion(x / n, y / n, z / n, w / n);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }
}
