/*
 * Keeps one puppet per remote sender and index: OnData stores each puppet's latest sync record,
 * hides the sender's avatar on request and replays their sounds. Update then eases each puppet
 * toward that record, renders it through SM64 into native buffers, copies them into the Unity
 * mesh, and removes puppets silent for over 2.5 seconds. Destroy and Clear free puppets and show
 * the avatars again.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MarioBL
{
    // Remote Marios for Fusion. Each sender's sync data drives a puppet rendered through libsm64. The puppet is
    // smoothed toward the sender's position and tinted with their palette, and their sounds are replayed locally.
    internal static partial class Puppets
    {
        static readonly Dictionary<int, Puppet> puppets = new Dictionary<int, Puppet>();

        sealed class Puppet
        {
            public GameObject go;
            public Mesh mesh;
            public Il2CppStructArray<Vector3> v, n;
            public Il2CppStructArray<Vector2> uv;
            public SM64.GeometryBuffers geo;
            public MarioSyncData last;
            public Vector3 shown;
            public float lastSeen;
            public MarioColor palette;
            public byte sender;
            public int id = -1;
            /// <summary>
            /// Staging copies of the native buffers: 9216 floats hold 3072 vertices of three
            /// components, and 6144 hold the same 3072 as uv pairs.
            /// </summary>
            public float[] pos = new float[9216];
            public float[] nrm = new float[9216];
            public float[] col = new float[9216];
            public float[] tex = new float[6144];
        }

        /// <summary>
        /// A puppet in the palette's look: native geometry buffers, a mesh with the mirrored winding
        /// that Mario.BuildVisual uses, and a native character when one can stand at the origin.
        /// The puppet renderer draws from the sent pose, so a failed create (no floor there, or no
        /// World without a Mario of one's own) leaves id -1. Returns null when the library is not ready.
        /// </summary>
        static Puppet Create(MarioColor palette)
        {
            if (!MarioMod.LibReady) return null;
            const int MAXV = SM64.GEO_MAX_TRIANGLES * 3;
            var p = new Puppet { palette = palette };
            p.geo.position = Marshal.AllocHGlobal(MAXV * 3 * 4);
            p.geo.normal = Marshal.AllocHGlobal(MAXV * 3 * 4);
            p.geo.color = Marshal.AllocHGlobal(MAXV * 3 * 4);
            p.geo.uv = Marshal.AllocHGlobal(MAXV * 2 * 4);
            p.v = new Il2CppStructArray<Vector3>(MAXV);
            p.n = new Il2CppStructArray<Vector3>(MAXV);
            p.uv = new Il2CppStructArray<Vector2>(MAXV);
            var idx = new Il2CppStructArray<int>(MAXV);
            for (int i = 0; i < MAXV; i += 3) { idx[i] = i; idx[i + 1] = i + 2; idx[i + 2] = i + 1; }
            p.mesh = new Mesh();
            p.mesh.MarkDynamic();
            p.mesh.vertices = p.v; p.mesh.normals = p.n; p.mesh.uv = p.uv;
            p.mesh.SetTriangles(idx, 0);
            p.go = Effects.MeshObject("SM64 Mario Puppet", p.mesh, MarioLook.For(palette).GetMaterial());
            p.id = SM64.sm64_mario_create(0f, 0f, 0f);
            return p;
        }

        public static void OnData(byte sender, MarioSyncData d)
        {
            // Packs sender and index into one key, e.g. sender 2, index 1 gives 513; keys stay
            // distinct while the index is below 256.
            int key = sender * 256 + d.idx;
            Puppet p;
            if (!puppets.TryGetValue(key, out p))
            {
                p = Create((MarioColor)Mathf.Clamp(d.palette, 0, 4));
                // If creation fails the packet is dropped and the next one tries again; a new
                // puppet starts at the sent position so it does not glide in from the origin.
                if (p == null) return;
                p.shown = new Vector3(d.x, d.y, d.z);
                puppets[key] = p;
            }
            p.last = d;
            p.lastSeen = Time.time;
            p.sender = sender;
            // Only ever hides here; the avatar is shown again when the puppet times out or Clear
            // runs.
            if (d.hide != 0)
                FusionHook.SetPlayerHidden(sender, true);

            if (d.soundCount > 0)
            {
                MarioMod.EnsureAudio();
                uint[] sounds = { d.s0, d.s1, d.s2, d.s3 };
                // Reset in finally, so the flag is cleared even if a play call throws.
                SoundSync.Replaying = true;
                try
                {
                    for (int i = 0; i < d.soundCount && i < 4; i++)
                        if (sounds[i] != 0u) SM64.sm64_play_sound_global((int)sounds[i]);
                }
                finally
                {
                    SoundSync.Replaying = false;
                }
            }
        }

        public static unsafe void Update(float dt)
        {
            if (puppets.Count == 0) return;
            List<int> gone = null;
            foreach (var kv in puppets)
            {
                Puppet p = kv.Value;
                // Removal is deferred to the list because changing the dictionary inside the
                // foreach would throw.
                if (Time.time - p.lastSeen > 2.5f) { (gone ?? (gone = new List<int>())).Add(kv.Key); continue; }

                MarioSyncData s = p.last;
                // The snap test is squared, so jumps over 5 units teleport; the factor 1 -
                // exp(-15·dt) is frame-rate independent, e.g. about 0.22 of the gap per frame at
                // 60 fps.
                Vector3 target = new Vector3(s.x, s.y, s.z);
                // Snap on large jumps, otherwise ease toward the sender's position.
                p.shown = (target - p.shown).sqrMagnitude > 25f
                    ? target
                    : Vector3.Lerp(p.shown, target, 1f - Mathf.Exp(-15f * dt));

                fixed (SM64.GeometryBuffers* geo = &p.geo)
                {
                    // Rendered at the origin; the world position comes from the transform below.
                    SM64.sm64_mario_puppet_render(p.id, 0f, 0f, 0f, s.yaw, s.anim, s.frame, s.flags, geo);
                }

                // Vertices are triangles times three, copied as three floats each for position,
                // normal and colour and two for uv.
                int verts = p.geo.numTrianglesUsed * 3;
                Marshal.Copy(p.geo.position, p.pos, 0, verts * 3);
                Marshal.Copy(p.geo.normal, p.nrm, 0, verts * 3);
                Marshal.Copy(p.geo.color, p.col, 0, verts * 3);
                Marshal.Copy(p.geo.uv, p.tex, 0, verts * 2);

                MarioLook look = MarioLook.For(p.palette);
                for (int t = 0; t < verts; t++)
                {
                    int u = t * 3;
                    // X is negated for both positions and normals so shading matches the mirrored
                    // mesh.
                    p.v[t] = new Vector3(-p.pos[u], p.pos[u + 1], p.pos[u + 2]);
                    p.n[t] = new Vector3(-p.nrm[u], p.nrm[u + 1], p.nrm[u + 2]);
                    float tu = p.tex[t * 2];
                    float tv = p.tex[t * 2 + 1];
                    bool textured = !(tu >= 0.999f && tv >= 0.999f);
                    bool upper = textured && tu >= 0.8171818f;
                    if (textured && !upper)
                    {
                        // Metal cap, or the first atlas tile: map from the normal instead.
                        if ((s.flags & SM64.MARIO_METAL_CAP) != 0u || tu < 0.09090909f)
                        {
                            // Division by 11 keeps the result inside the first tile tested by the
                            // 1/11 threshold above; e.g. normal x 1, y 0 gives tu ≈ 0.0009, tv
                            // 0.25.
                            tu = (-p.nrm[u] * 0.49f + 0.5f) / 11f;
                            tv = (0.5f - p.nrm[u + 1] * 0.49f) * 0.5f;
                        }
                    }
                    p.uv[t] = look.AtlasUv(p.col[u], p.col[u + 1], p.col[u + 2], tu, tv);
                }

                // Collapse unused vertices onto the last used one.
                Vector3 pad = verts > 0 ? p.v[verts - 1] : Vector3.zero;
                for (int i = verts; i < p.v.Length; i++)
                    p.v[i] = pad;

                look.ApplyIfDirty();
                p.mesh.vertices = p.v;
                p.mesh.normals = p.n;
                p.mesh.uv = p.uv;
                p.go.transform.position = p.shown;
                // Scales below 1 count as 1, so the puppet never grows; e.g. scale 4 gives a
                // quarter size.
                p.go.transform.localScale = Vector3.one / Mathf.Max(s.scale, 1f);
            }
            if (gone != null)
                foreach (int key in gone)
                {
                    // The sender is read before removal so the avatar is shown again.
                    FusionHook.SetPlayerHidden(puppets[key].sender, false);
                    Destroy(puppets[key]);
                    puppets.Remove(key);
                }
        }

        static void Destroy(Puppet p)
        {
            // The id and null checks let a partly created puppet be torn down; the four native
            // geometry buffers are freed in every case.
            if (p.id >= 0) SM64.sm64_mario_delete(p.id);
            if (p.go != null) UnityEngine.Object.Destroy(p.go);
            if (p.mesh != null) UnityEngine.Object.Destroy(p.mesh);
            Marshal.FreeHGlobal(p.geo.position);
            Marshal.FreeHGlobal(p.geo.normal);
            Marshal.FreeHGlobal(p.geo.color);
            Marshal.FreeHGlobal(p.geo.uv);
        }

        public static void Clear()
        {
            foreach (Puppet p in puppets.Values)
            {
                FusionHook.SetPlayerHidden(p.sender, false);
                Destroy(p);
            }
            puppets.Clear();
        }
    }
}
