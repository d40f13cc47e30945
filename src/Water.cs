/*
 * Finds the highest water surface near a position so the swimming code has a level to use. It uses
 * two sources: volumes of a FluidLab type, looked up by name through reflection, and any trigger
 * collider whose name contains a water word. The FluidLab scan is throttled. Reset schedules the
 * first scan 3 seconds ahead, then LevelAt rescans every 8 seconds and keeps each volume's
 * transform, local center and half size. If the scan throws, liquidType is cleared and from then
 * on only the trigger names are checked.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
namespace MarioBL;

// Water volumes from the FluidLab assembly are found by type name and their center/size are read from
// their serialized fields. Any trigger named like water also counts as a water volume.
internal static class Water
{
    /// <summary>
    /// Time.time at which LevelAt next rescans the FluidLab volumes.
    /// </summary>
    static float nextScan;
    static System.Type liquidType;
    /// <summary>
    /// Set after the first assembly search, so the search runs once even when the type is never
    /// found.
    /// </summary>
    static bool searchedType;
    static readonly List<Box> fluidLab = new();

    /// <summary>
    /// center and half are in the volume's local space, so every query transforms them again, and a
    /// moving or scaled volume stays correct.
    /// </summary>
    struct Box { public Transform t; public Vector3 center, half; }

    public static void Reset() { fluidLab.Clear(); nextScan = Time.time + 3f; }

    static void ScanFluidLab()
    {
        fluidLab.Clear();
        if (!searchedType)
        {
            searchedType = true;
            foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "FluidLab") { liquidType = a.GetType("FluidLab.LiquidVolume"); break; }
        }
        if (liquidType == null) return;
        try
        {
            var list = UnityEngine.Object.FindObjectsOfType(Il2CppType.From(liquidType));
            foreach (var obj in list)
            {
                var behaviour = obj.TryCast<Component>();
                if (behaviour == null || !behaviour.gameObject.activeInHierarchy) continue;
                // If reading the fields throws, these defaults stay: a unit cube at the transform
                // origin.
                var center = Vector3.zero; var size = Vector3.one;
                try
                {
                    // wrap the native object in its FluidLab interop type to read the serialized fields
                    var clr = System.Activator.CreateInstance(liquidType, new object[] { behaviour.Pointer });
                    center = ReadField<Vector3>(clr, "center", Vector3.zero);
                    size = ReadField<Vector3>(clr, "size", Vector3.one);
                }
                catch { }
                // half is half of the serialized size, e.g. a size of (10, 4, 10) gives half (5,
                // 2, 5).
                fluidLab.Add(new Box { t = behaviour.transform, center = center, half = size * 0.5f });
            }
        }
        catch (Exception e) { MelonLogger.Warning("FluidLab water scan failed: " + e.Message); liquidType = null; }
    }

    /// <summary>
    /// Reads the field from the interop wrapper, then that value's Value property. It returns def
    /// when the field, the value or Value is missing.
    /// </summary>
    static T ReadField<T>(object o, string name, T def)
    {
        var f = o.GetType().GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if (f == null) return def;
        var v = f.GetValue(o);
        if (v == null) return def;
        var p = v.GetType().GetProperty("Value");
        if (p == null) return def;
        return (T)p.GetValue(v);
    }

    // Highest water surface at pos, or null. FluidLab volumes first, then any trigger named like water.
    static readonly Il2CppReferenceArray<Collider> buf = new(64);
    static readonly string[] names = { "water", "liquid", "fluid", "ocean", "lake", "pool", "river", "sea" };

    public static float? LevelAt(Vector3 pos, float marioHeight)
    {
        // Scanning lazily here keeps FindObjectsOfType off most calls.
        if (Time.time > nextScan) { nextScan = Time.time + 8f; ScanFluidLab(); }
        float? best = null;

        foreach (var b in fluidLab)
        {
            if (b.t == null) continue;
            // Offset from the volume center in local space. Only x and z are tested against the
            // footprint.
            Vector3 loc = b.t.InverseTransformPoint(pos) - b.center;
            if (Mathf.Abs(loc.x) > b.half.x || Mathf.Abs(loc.z) > b.half.z) continue;
            // ignore volumes whose surface is well below the position
            if (loc.y > b.half.y + 3f / Mathf.Max(b.t.lossyScale.y, 0.01f)) continue;
            // Takes the top-face point straight above pos in local space and maps it back to world
            // y, so a tilted volume gives the height at that spot.
            float surface = b.t.TransformPoint(b.center + new Vector3(loc.x, b.half.y, loc.z)).y;
            // With pos.y at 10, a surface at 5.5 is dropped and one at 6.5 is kept.
            if (surface < pos.y - 4f) continue;
            if (best == null || surface > best) best = surface;
        }

        // The capsule runs from 3 units below pos to marioHeight above it, with radius 0.3 of
        // marioHeight, and triggers are included. buf holds at most 64 results.
        int count = Physics.OverlapCapsuleNonAlloc(pos - Vector3.up * 3f, pos + Vector3.up * marioHeight,
                                                   marioHeight * 0.3f, buf, -1, QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            var c = buf[i];
            if (c == null || !c.isTrigger) continue;
            var nm = c.gameObject.name.ToLowerInvariant();
            // Kill or death triggers are skipped even when their names also contain a water word.
            if (nm.Contains("kill") || nm.Contains("death")) continue;
            bool named = false;
            foreach (var n in names)
                if (nm.Contains(n)) { named = true; break; }
            if (!named) continue;
            var bounds = c.bounds;
            // Trigger bounds are axis-aligned, so a rotated trigger is tested against the box
            // around it, and its top counts as the surface.
            if (pos.x < bounds.min.x || pos.x > bounds.max.x || pos.z < bounds.min.z || pos.z > bounds.max.z) continue;
            float surface = bounds.max.y;
            if (best == null || surface > best) best = surface;
        }
        // Null when neither source has water over pos.
        return best;
    }
}
