/*
 * Converts between Unity meters and libsm64 units within a local frame set by origin O and scale
 * S, mirroring X. Rebase moves the origin and passes the shift, in SM64 units, to every Mario.
 */
using UnityEngine;

namespace MarioBL;

// Sm64 world space is y-up in SM64 scale units (1 m = S su).
// The Unity world is y-up in meters, with X mirrored relative to SM64.
// Everything below lives in a local frame around Origin so libsm64 never has
// to deal with huge Unity coordinates.
public static class Space
{
    public static Vector3 O;

    // larger = Mario smaller.
    public static float S = 320f;

    /// <summary>
    /// With O at zero and S = 320, Unity (1, 0.5, 0) becomes (-320, 160, 0), and ToU brings it
    /// back.
    /// </summary>
    public static Vector3 ToSm(Vector3 u) =>
        new Vector3(-(u.x - O.x) * S, (u.y - O.y) * S, (u.z - O.z) * S);

    public static Vector3 ToU(float x, float y, float z) =>
        new Vector3(O.x - x / S, O.y + y / S, O.z + z / S);

    public static float YawFromUnityDir(Vector3 d) => Mathf.Atan2(-d.x, d.z);
    public static Vector3 UnityDirFromYaw(float yaw) =>
        new Vector3(-Mathf.Sin(yaw), 0, Mathf.Cos(yaw));

    // move our origin, fixing up everything already in world
    public static void Rebase(Vector3 newO)
    {
        Vector3 d = newO - O;
        // The shift uses the same X mirroring as ToSm, at the current S.
        float dx = -d.x * S, dy = d.y * S, dz = d.z * S;
        O = newO;
        foreach (var m in MarioMod.Marios) m.OnRebase(dx, dy, dz);
    }
}
