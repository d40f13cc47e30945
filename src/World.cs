/*
 * Builds libsm64 collision from the Unity level. ReloadStatic gathers colliders without a
 * rigidbody within a radius. It turns box and readable mesh colliders into world triangles, cached
 * by instance id per scene, and loads them as static surfaces after rebasing Space on the center.
 * BuildProbe then covers the rest with small quads from raycasts: a floor grid, rings of wall rays
 * and one ceiling ray. These replace the previous surface object on every call. Both paths go
 * through AddTri, and ProbeRay relies on the exactIds set filled by the last ReloadStatic.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace MarioBL;

// Everything Mario-related that lives in the level: static collision triangles, the probe surfaces,
// and the raycasts that keep Mario on top of objects. Exact collider shapes are cached once per scene.
public class World
{
    public static World I;
    public Vector3 LoadCenter;
    /// <summary>
    /// Set in ReloadStatic to 0.3 of the load radius.
    /// </summary>
    public float ReloadDistance;
    /// <summary>
    /// Triangle count from the last ReloadStatic, never above MAX_STATIC.
    /// </summary>
    public int StaticCount;

    /// <summary>
    /// The radius in SM64 units; ReloadStatic divides it by Space.S to get Unity units.
    /// </summary>
    const float LOAD_RADIUS_UNITS = 2600f;
    const int MAX_STATIC = 14000;
    /// <summary>
    /// Rigidbody instance ids that RaycastMario skips.
    /// </summary>
    public static readonly HashSet<int> IgnoreBodies = new();

    /// <summary>
    /// Ids of colliders whose triangles are in the current static set. It is rebuilt on each reload
    /// and read by ProbeRay.
    /// </summary>
    readonly HashSet<int> exactIds = new();
    readonly List<SM64.Surface> statics = new(8192);

    readonly List<SM64.Surface> probe = new(512);
    /// <summary>
    /// Reused buffer that is pinned for the native create call; it grows to twice the need when too
    /// small.
    /// </summary>
    SM64.Surface[] probeArr = new SM64.Surface[512];

    static readonly Dictionary<int, Vector3[]> exactCache = new();   // one entry per exact collider, world triangles
    /// <summary>
    /// Rig membership per collider id. It is cleared only on a scene change, so each collider keeps
    /// its first answer.
    /// </summary>
    static readonly Dictionary<int, bool> rigCache = new();
    static int cacheScene = -1;
    static readonly Il2CppReferenceArray<Collider> overlapBuf = new(2048);
    static readonly Il2CppStructArray<RaycastHit> hitBuf = new(32);

    /// <summary>
    /// The caches are static and keyed by instance id, so they are cleared only when the active
    /// scene handle differs from the one they were filled in.
    /// </summary>
    public World() { var s = SceneManager.GetActiveScene().handle; if (s != cacheScene) { exactCache.Clear(); rigCache.Clear(); cacheScene = s; } }
    /// <summary>
    /// Checks whether c sits under the rig manager's transform and caches the answer. With no rig
    /// manager, false is cached as well.
    /// </summary>
    public static bool IsRig(Collider c)
    {
        int id = c.GetInstanceID();
        if (rigCache.TryGetValue(id, out var r)) return r;
        r = false;
        var rm = BoneLib.Player.RigManager;
        if (rm != null) r = c.transform.IsChildOf(rm.transform);
        rigCache[id] = r;
        return r;
    }
    /// Closest static hit, optionally skipping the player's rig.
    public static bool RaycastStatic(Vector3 o, Vector3 d, float dist, out RaycastHit best, bool skipRig)
    {
        best = default;
        if (dist <= 0f) return false;                          // Unity rejects a zero maxDistance
        // Triggers are ignored and at most 32 hits fit. The nearest hit is picked by hand because
        // RaycastNonAlloc returns hits in no set order.
        int n = Physics.RaycastNonAlloc(o, d, hitBuf, dist, -1, QueryTriggerInteraction.Ignore);
        float bd = float.MaxValue; bool found = false;
        for (int i = 0; i < n; i++)
        {
            var h = hitBuf[i];
            var c = h.collider;
            if (c == null) continue;
            if (skipRig && IsRig(c)) continue;
            if (h.distance < bd) { bd = h.distance; best = h; found = true; }
        }
        return found;
    }

    static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    // Adds one triangle in SM64 integer space, wound so its normal faces along nU (x mirrored).
    bool AddTri(List<SM64.Surface> list, Vector3 a, Vector3 b, Vector3 c, Vector3 nU)
    {
        // The winding test below uses the rounded integers, so it matches the triangle the engine
        // actually receives.
        var va = Space.ToSm(a); var vb = Space.ToSm(b); var vc = Space.ToSm(c);
        var s = new SM64.Surface
        {
            v0x = Mathf.RoundToInt(va.x), v0y = Mathf.RoundToInt(va.y), v0z = Mathf.RoundToInt(va.z),
            v1x = Mathf.RoundToInt(vb.x), v1y = Mathf.RoundToInt(vb.y), v1z = Mathf.RoundToInt(vb.z),
            v2x = Mathf.RoundToInt(vc.x), v2y = Mathf.RoundToInt(vc.y), v2z = Mathf.RoundToInt(vc.z)
        };
        var ed1 = new Vector3(s.v1x - s.v0x, s.v1y - s.v0y, s.v1z - s.v0z);
        var ed2 = new Vector3(s.v2x - s.v1x, s.v2y - s.v1y, s.v2z - s.v1z);
        var nrm = Cross(ed1, ed2);
        // Triangles that collapse after rounding are dropped and false is returned, e.g. three
        // points all within half a unit of one integer point.
        if (nrm.sqrMagnitude < 1e-6f) return false;
        // If the rounded normal points away from want, swapping v1 and v2 reverses the winding and
        // so the facing, and the normal with it.
        var want = new Vector3(-nU.x, nU.y, nU.z);
        if (Vector3.Dot(nrm, want) < 0f) { (s.v1x, s.v2x) = (s.v2x, s.v1x); (s.v1y, s.v2y) = (s.v2y, s.v1y); (s.v1z, s.v2z) = (s.v2z, s.v1z); nrm = -nrm; }
        if (nrm.y < 0.5f * nrm.magnitude) s.type = 123;   // steep faces get a non-floor surface type
        list.Add(s);
        return true;
    }

    /// <summary>
    /// Makes a rectangle centered on p, spanning 2*h1 along t1 and 2*h2 along t2, split into two
    /// triangles that AddTri winds toward n.
    /// </summary>
    void AddQuad(List<SM64.Surface> list, Vector3 p, Vector3 n, Vector3 t1, Vector3 t2, float h1, float h2)
    {
        var a = p - t1 * h1 - t2 * h2;
        var b = p + t1 * h1 - t2 * h2;
        var c = p + t1 * h1 + t2 * h2;
        var d = p - t1 * h1 + t2 * h2;
        AddTri(list, a, b, c, n);
        AddTri(list, a, c, d, n);
    }

    /// (Re)loads the nearby triangles and centers Mario in the small coordinate space.
    public unsafe void ReloadStatic(Vector3 center, bool force)
    {
        // For example, if Space.S were 100, radius would be 26 Unity units and ReloadDistance 7.8.
        float radius = LOAD_RADIUS_UNITS / Space.S;
        ReloadDistance = radius * 0.3f;                          // not worth a geometry rebuild for a short step
        LoadCenter = center;
        Space.Rebase(center);                                    // the small integer coordinates are always around Mario

        // Rebasing has already happened, so every triangle below is converted relative to the new
        // center.
        statics.Clear();
        exactIds.Clear();
        int cnt = Physics.OverlapSphereNonAlloc(center, radius, overlapBuf, -1, QueryTriggerInteraction.Ignore);

        // A cube around the load sphere. A triangle is kept when its bounding box overlaps the
        // cube, so long triangles that reach in stay whole.
        Vector3 boxLo = center - Vector3.one * radius;
        Vector3 boxHi = center + Vector3.one * radius;

        for (int i = 0; i < cnt; i++)
        {
            Collider c = overlapBuf[i];
            // Colliders with a rigidbody and rig colliders never become static geometry; only the
            // probe rays can pick the first kind up.
            if (c == null || !c.enabled || c.attachedRigidbody != null || IsRig(c)) continue;

            int id = c.GetInstanceID();
            // Null results are cached as well, so an unreadable collider is tried only once per
            // scene.
            if (!exactCache.TryGetValue(id, out var src)) { src = BuildExact(c); exactCache[id] = src; }
            if (src == null) continue;                            // not readable/too big - nothing to add for this one
            // keep this id out of the probe: stops a collider already in the static set from being added twice
            if (statics.Count < MAX_STATIC) exactIds.Add(id);

            // The cap is checked per triangle, so the collider being read when it is reached may
            // be cut off partway.
            for (int j = 0; j + 2 < src.Length && statics.Count < MAX_STATIC; j += 3)
            {
                var A0 = src[j]; var B0 = src[j + 1]; var C0 = src[j + 2];
                if (Mathf.Max(A0.x, Mathf.Max(B0.x, C0.x)) < boxLo.x ||
                    Mathf.Min(A0.x, Mathf.Min(B0.x, C0.x)) > boxHi.x ||
                    Mathf.Max(A0.y, Mathf.Max(B0.y, C0.y)) < boxLo.y ||
                    Mathf.Min(A0.y, Mathf.Min(B0.y, C0.y)) > boxHi.y ||
                    Mathf.Max(A0.z, Mathf.Max(B0.z, C0.z)) < boxLo.z ||
                    Mathf.Min(A0.z, Mathf.Min(B0.z, C0.z)) > boxHi.z) continue;
                // u follows the source winding and is passed to AddTri, so the engine triangle
                // faces the same side.
                var u = Cross(B0 - A0, C0 - A0);
                if (u.sqrMagnitude < 1e-14f) continue;   // degenerate triangle
                AddTri(statics, A0, B0, C0, u);
            }
        }

        if (statics.Count >= MAX_STATIC) MelonLoader.MelonLogger.Warning("Mario: lots of level collision here, some far-away triangles were skipped");
        StaticCount = statics.Count;
        // The list is copied to an array so it can be pinned for the native load call.
        var arr = statics.ToArray();
        fixed (SM64.Surface* sp = arr)
            SM64.sm64_static_surfaces_load(sp, (uint)arr.Length);
    }

    // World-space triangles of a box or readable mesh collider, or null.
    static Vector3[] BuildExact(Collider c)
    {
        try
        {
            // Box colliders go to BoxTris. Other shapes, such as spheres or capsules, return null
            // and add no static triangles.
            var box = c.TryCast<BoxCollider>();
            if (box != null) return BoxTris(box);
            var mc = c.TryCast<MeshCollider>();
            if (mc != null)
            {
                var mesh = mc.sharedMesh;
                if (mesh == null || !mesh.isReadable) return null;
                var verts = mesh.vertices;
                var tris = mesh.triangles;
                int triCount = tris.Length / 3;
                // Empty meshes and meshes with more than 400000 triangles return null.
                if (triCount == 0 || triCount > 400000) return null;
                var m = c.transform.localToWorldMatrix;
                int vertCount = verts.Length;
                var world = new Vector3[vertCount];
                // Each vertex is transformed once, then looked up through the triangle indices.
                for (int i = 0; i < vertCount; i++) world[i] = m.MultiplyPoint3x4(verts[i]);
                var result = new Vector3[triCount * 3];
                // Flattened to three world points per triangle, the layout ReloadStatic reads in
                // steps of three.
                for (int i = 0; i < triCount * 3; i++) result[i] = world[tris[i]];
                return result;
            }
        }
        catch (Exception e) { MelonLoader.MelonLogger.Warning("Mario: could not read collider " + c.name + ": " + e.Message); }
        return null;
    }

    // The 12 outward-facing triangles of a box collider.
    static Vector3[] BoxTris(BoxCollider b)
    {
        var tr = b.transform;
        var ctr = b.center;
        var half = b.size * 0.5f;
        var corners = new Vector3[8];
        // Bit 0 of i picks +x, bit 1 picks +y and bit 2 picks +z; e.g. i = 6 gives (-x, +y, +z).
        for (int i = 0; i < 8; i++)
            corners[i] = tr.TransformPoint(ctr + new Vector3((i & 1) != 0 ? half.x : -half.x, (i & 2) != 0 ? half.y : -half.y, (i & 4) != 0 ? half.z : -half.z));
        var mid = tr.TransformPoint(ctr);
        int[][] faces =
        {
            new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 }, new[] { 0, 4, 5, 1 },
            new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }
        };
        var tris = new List<Vector3>(36);
        foreach (var f in faces)
        {
            var p0 = corners[f[0]]; var p1 = corners[f[1]]; var p2 = corners[f[2]]; var p3 = corners[f[3]];
            var faceCenter = (p0 + p1 + p2 + p3) * 0.25f;
            // If the face normal points back toward the box center, swapping p1 and p3 reverses
            // the quad, so both triangles face outward.
            if (Vector3.Dot(Cross(p1 - p0, p2 - p0), faceCenter - mid) < 0f) (p1, p3) = (p3, p1);
            tris.Add(p0); tris.Add(p1); tris.Add(p2);
            tris.Add(p0); tris.Add(p2); tris.Add(p3);
        }
        return tris.ToArray();
    }

    /// <summary>
    /// Always true, so every Mario raycast leaves out the rig.
    /// </summary>
    public static bool SkipRig => true;

    /// Closest hit for Mario: skips the player's rig and any ignored rigidbodies.
    public static bool RaycastMario(Vector3 o, Vector3 d, float dist, out RaycastHit best)
    {
        best = default;
        if (dist <= 0f) return false;
        bool skipRig = SkipRig;
        int n = Physics.RaycastNonAlloc(o, d, hitBuf, dist, -1, QueryTriggerInteraction.Ignore);
        float bd = float.MaxValue; bool found = false;
        for (int i = 0; i < n; i++)
        {
            var h = hitBuf[i];
            var c = h.collider;
            if (c == null) continue;
            if (skipRig && IsRig(c)) continue;
            // The rigidbody lookup runs only when some ids are ignored.
            if (IgnoreBodies.Count > 0)
            {
                var rb = c.attachedRigidbody;
                if (rb != null && IgnoreBodies.Contains(rb.GetInstanceID())) continue;
            }
            if (h.distance < bd) { bd = h.distance; best = h; found = true; }
        }
        return found;
    }

    /// <summary>
    /// Accepts a RaycastMario hit unless the collider is already in the static triangle set.
    /// </summary>
    bool ProbeRay(Vector3 o, Vector3 d, float dist, out RaycastHit hit)
    {
        bool skipRig = SkipRig;
        if (!RaycastMario(o, d, dist, out hit)) return false;
        var c = hit.collider;
        if (exactIds.Contains(c.GetInstanceID())) return false;   // already in the static set
        if (!skipRig && IsRig(c) && hit.normal.y < 0.5f) return false;
        return true;
    }

    /// Builds a small surface object from raycasts around Mario: floor patches, walls and a ceiling.
    public unsafe void BuildProbe(Vector3 pos, Vector3 predict, ref uint probeObj)
    {
        probe.Clear();
        float inv = 1f / Space.S;
        // The floor grid is shifted by the horizontal part of predict, so the patches lie ahead of
        // the movement.
        Vector3 origin = pos + new Vector3(predict.x, 0f, predict.z);
        float step = 50f * inv;
        // Tiles are 1.16 steps wide (2 x 0.58), so neighbouring tiles overlap a little.
        float halfTile = step * 0.58f;

        // A 7 x 7 grid of rays cast down from 75 SM64 units above each point, reaching up to 3000
        // units.
        for (int x = -3; x <= 3; x++)
        {
            for (int z = -3; z <= 3; z++)
            {
                var start = origin + new Vector3(x * step, 75f * inv, z * step);
                if (!ProbeRay(start, Vector3.down, 3000f * inv, out var hit)) continue;
                var n = hit.normal;
                // Near-vertical hits are left to the wall rays.
                if (n.y < 0.2f) continue;
                // Because n.y is at least 0.2, n is never parallel to forward, so the tangents are
                // never zero.
                var t1 = Cross(n, Vector3.forward).normalized;
                var t2 = Cross(n, t1).normalized;
                AddQuad(probe, hit.point, n, t1, t2, halfTile, halfTile);
            }
        }

        // Sixteen directions 22.5 degrees apart, each cast at 30, 80 and 130 SM64 units above pos
        // and reaching 160 units.
        for (int i = 0; i < 16; i++)
        {
            float ang = i * Mathf.PI * 2f / 16f;
            var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
            for (int k = 0; k < 3; k++)
            {
                float height = (30f + k * 50f) * inv;
                if (!ProbeRay(pos + Vector3.up * height, dir, 160f * inv, out var hit)) continue;
                var n = hit.normal;
                // Hits with |n.y| above 0.7 are skipped. The rest get a flattened normal, so the
                // wall quads stand upright.
                if (Mathf.Abs(n.y) > 0.7f) continue;
                n.y = 0f;
                if (n.sqrMagnitude < 1e-6f) continue;
                n.Normalize();
                var side = Cross(Vector3.up, n).normalized;
                // Each wall quad is 80 units wide and 60 tall, centered on the hit.
                AddQuad(probe, hit.point, n, side, Vector3.up, 40f * inv, 30f * inv);
            }
        }

        // Only clearly downward-facing hits, with normal y below -0.3, become an 80 by 80 unit
        // ceiling.
        if (ProbeRay(pos + Vector3.up * (20f * inv), Vector3.up, 600f * inv, out var ceil) && ceil.normal.y < -0.3f)
        {
            var n = ceil.normal;
            var t1 = Cross(n, Vector3.forward).normalized;
            var t2 = Cross(n, t1).normalized;
            AddQuad(probe, ceil.point, n, t1, t2, 80f * inv, 80f * inv);
        }

        // The old object is deleted on every call, before the empty check, so no stale probe
        // survives a call that hits nothing.
        if (probeObj != uint.MaxValue)
        {
            SM64.sm64_surface_object_delete(probeObj);
            probeObj = uint.MaxValue;
        }
        if (probe.Count == 0) return;
        // For example, 600 surfaces with a smaller buffer allocate room for 1200.
        if (probeArr.Length < probe.Count) probeArr = new SM64.Surface[probe.Count * 2];
        probe.CopyTo(probeArr);
        fixed (SM64.Surface* sp = probeArr)
        {
            var obj = new SM64.SurfaceObject
            {
                surfaceCount = (uint)probe.Count,
                surfaces = (IntPtr)sp
            };
            // uint.MaxValue in probeObj means no object exists.
            probeObj = SM64.sm64_surface_object_create(&obj);
        }
    }

    public static void DeleteProbe(ref uint probeObj)
    {
        if (probeObj != uint.MaxValue)
        {
            SM64.sm64_surface_object_delete(probeObj);
            probeObj = uint.MaxValue;
        }
    }

    public unsafe void Dispose()
    {
        // Loads an empty static set, which replaces the loaded surfaces with none.
        SM64.sm64_static_surfaces_load(null, 0u);
    }
}
