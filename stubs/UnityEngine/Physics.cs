/* Stand-in for UnityEngine written for this project: colliders, Rigidbody and the Physics queries.
   No simulation: nothing moves by itself. Queries run over the enabled colliders of active objects;
   box colliders are tested exactly as oriented boxes, mesh colliders by their triangles for rays
   and by their bounds for overlaps. */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }
public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
}

public class Rigidbody : Component
{
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public float mass { get; set; } = 1f;
    public bool isKinematic { get; set; }

    public void AddForce(Vector3 force, ForceMode mode)
    {
        if (isKinematic) return;
        // The velocity changes at once here, whereas Unity gathers forces and applies them at the
        // next physics step.
        velocity += mode switch
        {
            ForceMode.Force => force * (Time.fixedDeltaTime / mass),
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / mass,
            _ => force,
        };
    }

    /// <summary>
    /// The angular term is taken about transform.position here, while Unity measures it from the
    /// body's world center of mass.
    /// </summary>
    public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - transform.position);
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    public Rigidbody attachedRigidbody
    {
        get
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var rb = t.gameObject.GetComponent<Rigidbody>();
                if (rb != null) return rb;
            }
            return null;
        }
    }

    // World AABB of the collider's local box (center, half size) under its transform.
    public virtual Bounds bounds => new(transform.position, Vector3.zero);

    protected Bounds WorldBounds(Vector3 c, Vector3 h)
    {
        var m = transform.localToWorldMatrix;
        var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
        for (int i = 0; i < 8; i++)
            b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z)));
        return b;
    }

    // Distance from a world point to the collider's shape (0 inside).
    internal virtual float Distance(Vector3 p)
    {
        var b = bounds;
        return (p - Vector3.Max(b.min, Vector3.Min(b.max, p))).magnitude;
    }

    // The first hit along a unit ray, or false.
    internal virtual bool Ray(Vector3 o, Vector3 d, float max, out RaycastHit hit)
    {
        hit = default;
        return false;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    public override Bounds bounds => WorldBounds(center, size * 0.5f);

    // The box in world space: its center, unit axes and half extents along them.
    private void Frame(out Vector3 c, out Vector3[] axes, out Vector3 half)
    {
        var m = transform.localToWorldMatrix;
        c = m.MultiplyPoint3x4(center);
        axes = new Vector3[3];
        half = Vector3.zero;
        for (int i = 0; i < 3; i++)
        {
            var col = new Vector3(m[0, i], m[1, i], m[2, i]);
            axes[i] = col.normalized;
            half[i] = Mathf.Abs(size[i] * 0.5f * col.magnitude);
        }
    }

    internal override float Distance(Vector3 p)
    {
        Frame(out var c, out var axes, out var half);
        var d = p - c;
        float s = 0f;
        for (int i = 0; i < 3; i++)
        {
            float k = Vector3.Dot(d, axes[i]);
            float over = Mathf.Abs(k) - half[i];
            if (over > 0f) s += over * over;
        }
        return MathF.Sqrt(s);
    }

    internal override bool Ray(Vector3 o, Vector3 d, float max, out RaycastHit hit)
    {
        hit = default;
        Frame(out var c, out var axes, out var half);
        float tIn = float.NegativeInfinity, tOut = float.PositiveInfinity;
        int face = -1; float sign = 0f;
        for (int i = 0; i < 3; i++)
        {
            float oi = Vector3.Dot(o - c, axes[i]), di = Vector3.Dot(d, axes[i]);
            if (Mathf.Abs(di) < 1e-9f)
            {
                if (Mathf.Abs(oi) > half[i]) return false;
                continue;
            }
            float t1 = (-half[i] - oi) / di, t2 = (half[i] - oi) / di;
            float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
            if (near > tIn) { tIn = near; face = i; sign = di > 0f ? -1f : 1f; }
            tOut = Mathf.Min(tOut, far);
        }
        // A ray starting inside the box does not hit it, as in Unity.
        if (face < 0 || tIn > tOut || tIn < 0f || tIn > max) return false;
        hit = new RaycastHit { point = o + d * tIn, normal = axes[face] * sign, distance = tIn, collider = this };
        return true;
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }

    public override Bounds bounds => sharedMesh == null ? base.bounds : WorldBounds(sharedMesh.bounds.center, sharedMesh.bounds.extents);

    // Nearest front-facing triangle (Möller-Trumbore), with the face normal.
    internal override bool Ray(Vector3 o, Vector3 d, float max, out RaycastHit hit)
    {
        hit = default;
        if (sharedMesh == null) return false;
        var m = transform.localToWorldMatrix;
        var v = sharedMesh.vertices;
        var tris = sharedMesh.triangles;
        bool found = false;
        for (int i = 0; i + 2 < tris.Length; i += 3)
        {
            Vector3 a = m.MultiplyPoint3x4(v[tris[i]]), b = m.MultiplyPoint3x4(v[tris[i + 1]]), c = m.MultiplyPoint3x4(v[tris[i + 2]]);
            Vector3 e1 = b - a, e2 = c - a, n = Vector3.Cross(e1, e2);
            if (Vector3.Dot(n, d) >= 0f) continue;
            var pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (Mathf.Abs(det) < 1e-12f) continue;
            var tv = o - a;
            float u = Vector3.Dot(tv, pv) / det;
            if (u < 0f || u > 1f) continue;
            var qv = Vector3.Cross(tv, e1);
            float w = Vector3.Dot(d, qv) / det;
            if (w < 0f || u + w > 1f) continue;
            float t = Vector3.Dot(e2, qv) / det;
            if (t < 0f || t > max || (found && t >= hit.distance)) continue;
            hit = new RaycastHit { point = o + d * t, normal = n.normalized, distance = t, collider = this };
            found = true;
        }
        return found;
    }
}

public static class Physics
{
    private static IEnumerable<Collider> Candidates(QueryTriggerInteraction q)
    {
        foreach (var o in Object.live)
            if (o is Collider c && c.enabled && c.gameObject.activeInHierarchy && (!c.isTrigger || q == QueryTriggerInteraction.Collide))
                yield return c;
    }

    private static int Fill(Il2CppReferenceArray<Collider> results, Func<Collider, bool> touches, QueryTriggerInteraction q)
    {
        int n = 0;
        foreach (var c in Candidates(q))
        {
            if (n >= results.Length) break;
            if (touches(c)) results[n++] = c;
        }
        return n;
    }

    /// <summary>
    /// layerMask is ignored in this stub, while Unity tests only colliders on layers set in the
    /// mask.
    /// </summary>
    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results, int layerMask, QueryTriggerInteraction q) =>
        Fill(results, c => c.Distance(position) <= radius, q);

    /// <summary>
    /// layerMask is ignored here as well.
    /// </summary>
    public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Il2CppReferenceArray<Collider> results, int layerMask, QueryTriggerInteraction q) =>
        Fill(results, c => SegmentDistance(c, point0, point1) <= radius, q);

    // Distance along a segment to a convex shape is convex in the segment parameter: ternary search.
    private static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
    {
        float lo = 0f, hi = 1f;
        for (int i = 0; i < 60; i++)
        {
            float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
            if (c.Distance(Vector3.LerpUnclamped(a, b, m1)) <= c.Distance(Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
        }
        return c.Distance(Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f));
    }

    /// <summary>
    /// layerMask is ignored, and hits come back sorted nearest first. Unity filters by the mask and
    /// leaves the order of results undefined.
    /// </summary>
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var d = direction.normalized;
        if (d == Vector3.zero) return 0;
        var hits = new List<RaycastHit>();
        foreach (var c in Candidates(q))
            if (c.Ray(origin, d, maxDistance, out var h)) hits.Add(h);
        hits.Sort((x, y) => x.distance.CompareTo(y.distance));
        int n = Math.Min(hits.Count, results.Length);
        for (int i = 0; i < n; i++) results[i] = hits[i];
        return n;
    }
}
