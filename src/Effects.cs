/*
 * Builds and animates small world-space sprites: a soft round shadow, a health meter, coins that
 * appear to spin, and bobbing cap pickups. All of them are quads from one shared double-sided mesh
 * with an unlit sprite material, or a lit one if no sprite shader exists. Bitmaps come from
 * embedded blobs or are drawn in code. Spawned coins and caps go into public lists. UpdateCoins
 * must be called each frame to animate both lists, and ClearCoins destroys everything in them.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using UnityEngine;

namespace MarioBL
{
    // Tiny effects library: a drop shadow, coins that spin about their
    // vertical axis, cap pickups, and the power-meter quad whose UVs are
    // swapped to pick one of nine frames of its bitmap.
    // Bitmaps are embedded as raw RGBA with a width/height header.
    internal static class Effects
    {
        private static Shader sprite;
        private static bool spriteSearched;
        private static Texture2D white;
        private static Mesh quad;
        private static Material shadowMat, meterMat, coinMat;
        /// <summary>
        /// Holds the live coins, which UpdateCoins animates and drops once their GameObject is
        /// gone.
        /// </summary>
        public static readonly List<Coin> Coins = new();
        public class Coin { public GameObject go; public float spin; public float size; }

        // An unlit Material over a texture, so sprites do not pick up scene
        // lighting; falls back to the lit material if no sprite shader exists.
        public static Material SpriteMat(Texture2D tex, Color c)
        {
            // The shader search runs on the first call only. spriteSearched stays true even when
            // nothing was found, so later calls go straight to LitMat.
            if (!spriteSearched)
            {
                spriteSearched = true;
                foreach (var name in new[] { "Sprites/Default", "UI/Default", "Universal Render Pipeline/Unlit", "Unlit/Transparent" })
                {
                    sprite = Shader.Find(name);
                    if (sprite != null)
                    {
                        MelonLoader.MelonLogger.Msg("Mario sprite shader: " + name);
                        break;
                    }
                }
            }
            if (tex == null) tex = White();
            if (sprite == null) return LitMat(c, tex);
            // Transparent-queue material, so blending keeps working.
            var m = new Material(sprite);
            // Texture and tint are written under both the built-in and the URP-style property
            // names, whichever the found shader has.
            m.mainTexture = tex;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            m.renderQueue = 3000;
            m.hideFlags = HideFlags.DontSave;
            return m;
        }

        // LitMAS Material with the texture in every base/main/albedo slot we
        // can find and the MAS map in the metal slots.
        public static Material LitMat(Color c, Texture2D tex = null)
        {
            // Uses MarioLook.ShaderUsed when it is set, and otherwise the game's lit shader looked
            // up by name.
            var m = new Material(MarioLook.ShaderUsed ?? Shader.Find("SLZ/LitMAS/LitMAS Standard"));
            if (tex == null) tex = White();
            try
            {
                // Texture slots whose names mention base, main or albedo get the texture, and
                // slots mentioning metal or mas get MarioLook.Mas. Failures while listing the
                // names are ignored, so the main texture and colour below are still set.
                var names = m.GetTexturePropertyNames();
                foreach (var n in names)
                {
                    var ln = n.ToLowerInvariant();
                    if (ln.Contains("base") || ln.Contains("main") || ln.Contains("albedo")) m.SetTexture(n, tex);
                    else if (ln.Contains("metal") || ln.Contains("mas")) m.SetTexture(n, MarioLook.Mas);
                }
            }
            catch { }
            m.mainTexture = tex;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            m.hideFlags = HideFlags.DontSave;
            return m;
        }

        public static Texture2D White()
        {
            // Made once and shared. It is a 2x2 RGBA32 texture whose 16 bytes are all 255, which
            // gives opaque white. It stands in for null textures and missing resources.
            if (white != null) return white;
            white = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var px = new byte[16];
            for (int i = 0; i < 16; i++) px[i] = 255;
            white.LoadRawTextureData(px); white.Apply();
            white.hideFlags = HideFlags.DontSave;
            return white;
        }

        // Loads an embedded blob (int width, int height, raw RGBA) as a Texture2D.
        public static Texture2D LoadEmbedded(string name, FilterMode filter)
        {
            using (var s = typeof(Effects).Assembly.GetManifestResourceStream(name))
            {
                // A missing resource returns the shared white texture, without the filter and
                // clamp settings applied below.
                if (s == null) { MelonLoader.MelonLogger.Warning("missing resource " + name); return White(); }
                var blob = new byte[s.Length];
                // Loops because a stream may return fewer bytes than asked for. If the stream ends
                // early, the rest of blob stays zero.
                int off = 0; while (off < blob.Length) { int r = s.Read(blob, off, blob.Length - off); if (r <= 0) break; off += r; }
                // The header is two Int32 values read with BitConverter. The blob must hold at
                // least 8 + w*h*4 bytes, or BlockCopy throws; a 16x16 image, for example, needs
                // 1032.
                int w = System.BitConverter.ToInt32(blob, 0), h = System.BitConverter.ToInt32(blob, 4);
                var px = new byte[w * h * 4];
                Buffer.BlockCopy(blob, 8, px, 0, px.Length);
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(px); tex.Apply();
                tex.filterMode = filter;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.DontSave;
                return tex;
            }
        }

        // A unit quad mesh (-.5..+.5) we hand to MeshFilter.
        public static Mesh Quad()
        {
            // Shadows, coins and caps all share this one mesh, so its UVs must not be changed in
            // place. MakeMeter edits a copy instead.
            if (quad != null) return quad;
            quad = new Mesh();
            var v = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
            v[0] = new Vector3(-0.5f, -0.5f, 0); v[1] = new Vector3(0.5f, -0.5f, 0);
            v[2] = new Vector3(0.5f, 0.5f, 0); v[3] = new Vector3(-0.5f, 0.5f, 0);
            var uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(4);
            uv[0] = new Vector2(0, 0); uv[1] = new Vector2(1, 0); uv[2] = new Vector2(1, 1); uv[3] = new Vector2(0, 1);
            var t = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(12);
            // The last two triangles repeat the first two with reversed winding, so the quad is
            // drawn from both sides even under back-face culling.
            int[] tris = { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };     // both facings
            for (int i = 0; i < 12; i++) t[i] = tris[i];
            quad.vertices = v; quad.uv = uv; quad.triangles = t;
            quad.RecalculateNormals();
            quad.hideFlags = HideFlags.DontSave;
            return quad;
        }

        /// <summary>
        /// Sets sharedMesh and sharedMaterial, so the mesh and material stay shared with other
        /// objects. Shadow casting and receiving are turned off.
        /// </summary>
        public static GameObject MeshObject(string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }

        // === health meter ===========================================================
        // The meter bitmap holds nine frames side by side; the frame shown is
        // picked by rewriting the UVs of a per-meter copy of the quad mesh.
        public static GameObject MakeMeter(out Mesh mesh)
        {
            // The meter material is built on first use and shared by every meter, while each meter
            // gets its own mesh copy.
            if (meterMat == null)
                meterMat = SpriteMat(LoadEmbedded("power.rgba", FilterMode.Point), Color.white);
            mesh = UnityEngine.Object.Instantiate(Quad());
            SetMeterFrame(mesh, 8);
            return MeshObject("Mario Health", mesh, meterMat);
        }

        // wedges = number still fully lit (8..0) = the bitmap slot to keep in view
        public static void SetMeterFrame(Mesh mesh, int wedges)
        {
            // The slot runs opposite to wedges and covers one ninth of U. For example, 8 wedges
            // gives slot 0 (U 0..1/9) and 3 gives slot 5 (U 5/9..6/9). Out-of-range values are
            // clamped, so -2 shows slot 8.
            int slot = 8 - Mathf.Clamp(wedges, 0, 8);
            float u0 = slot / 9f, u1 = (slot + 1) / 9f;
            var uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(4);
            uv[0] = new Vector2(u0, 0); uv[1] = new Vector2(u1, 0);
            uv[2] = new Vector2(u1, 1); uv[3] = new Vector2(u0, 1);
            mesh.uv = uv;
        }

        public static GameObject MakeShadow()
        {
            if (shadowMat == null)
            {
                // A very simple round falloff for Mario to stand on.
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                var px = new byte[64 * 64 * 4];
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped to -1..1, and d is the distance from the middle.
                    // Alpha is a flat 0.55 up to d = 5/6, falls linearly to 0 at d = 1, and is 0
                    // in the corners. For example, d = 0.9 gives 0.33, stored as byte 84.
                    float u = ((x + 0.5f) / 64f) * 2 - 1, v = ((y + 0.5f) / 64f) * 2 - 1;
                    float d = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.Clamp01((1 - d) * 6) * 0.55f;
                    // only alpha is set; colour stays black.
                    int o = (y * 64 + x) * 4;
                    px[o + 3] = (byte)(a * 255);
                }
                tex.LoadRawTextureData(px); tex.Apply();
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.DontSave;
                shadowMat = SpriteMat(tex, Color.white);
            }
            // Only the first call builds the texture and material; every shadow shares them and
            // the quad.
            return MeshObject("Mario Shadow", Quad(), shadowMat);
        }

        // === cap pickups ============================================================
        public static void SpawnCap(CapType type, Vector3 pos, float size)
        {
            // Material and aspect ratio are built once per cap type. Any type other than Metal or
            // Wing loads the vanish bitmap, and Vanish is drawn at 0.55 alpha.
            if (!capMats.TryGetValue(type, out var mat))
            {
                string res = type == CapType.Metal ? "cap_metal.rgba"
                           : type == CapType.Wing  ? "cap_wing.rgba" : "cap_vanish.rgba";
                var tex = LoadEmbedded(res, FilterMode.Bilinear);
                mat = SpriteMat(tex, type == CapType.Vanish
                    ? new Color(1, 1, 1, 0.55f) : Color.white);
                capMats[type] = mat;
                // A height of 0 falls back to 1.5, so the division below stays finite.
                capAspect[type] = tex.height > 0 ? (float)tex.width / tex.height : 1.5f;
            }
            var go = MeshObject("Mario Cap Pickup", Quad(), mat);
            go.transform.position = pos;
            float hw = size * 1.6f;
            // Width is 1.6 x size and height keeps the bitmap's aspect. For example, size 0.1 and
            // a 2:1 bitmap give 0.16 by 0.08.
            go.transform.localScale = new Vector3(hw, hw / capAspect[type], 1f);
            // basePos is kept so UpdateCaps can bob the cap around it without drift.
            Caps.Add(new CapItem { go = go, type = type, basePos = pos });
        }

        public class CapItem
        {
            public GameObject go;
            public CapType type;
            public float t;               // bob clock
            public Vector3 basePos;
        }
        private static readonly Dictionary<CapType, Material> capMats = new();
        private static readonly Dictionary<CapType, float> capAspect = new();
        public static readonly List<CapItem> Caps = new();

        // === 3D coins ==============================================================
        public static void SpawnCoins(Vector3 center, float size, int count)
        {
            if (coinMat == null)
                coinMat = SpriteMat(LoadEmbedded("coin.rgba", FilterMode.Point), Color.white);
            // Coins are spaced evenly on a circle of radius 4 x size. Count 4 places them at 0,
            // 90, 180 and 270 degrees, and count 0 adds none. Each coin starts spinning from its
            // own angle, so they turn out of step.
            float ring = size * 4f;
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                var go = MeshObject("Mario Coin", Quad(), coinMat);
                go.transform.position = center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * ring;
                go.transform.localScale = Vector3.one * size;
                Coins.Add(new Coin { go = go, spin = a, size = size });
            }
        }

        public static void UpdateCoins(float dt)
        {
            var head = Player.Head;
            // Walks backwards so that removing a destroyed coin does not skip the next one.
            for (int i = Coins.Count - 1; i >= 0; i--)
            {
                var c = Coins[i];
                if (c.go == null) { Coins.RemoveAt(i); continue; }
                c.spin += dt * 6f;
                if (head != null)
                {
                    // Turns the quad about the vertical only, facing along the line from the head.
                    // The turn is skipped when the head is directly above or below, where the
                    // flattened direction is near zero.
                    Vector3 to = c.go.transform.position - head.position; to.y = 0;
                    if (to.sqrMagnitude > 1e-6f) c.go.transform.rotation = Quaternion.LookRotation(to);
                }
                // Spin is faked by squeezing the width by |cos(spin)| at 6 rad/s. It is floored at
                // 0.12 so the coin never vanishes edge-on; spin = π/2, for example, gives width
                // 0.12 x size.
                float k = Mathf.Max(0.12f, Mathf.Abs(Mathf.Cos(c.spin)));
                c.go.transform.localScale = new Vector3(c.size * k, c.size, c.size);
            }
            // Caps are animated only through this call.
            UpdateCaps(dt);
        }

        public static void ClearCoins()
        {
            // Destroys and forgets both the coins and the caps.
            foreach (var c in Coins) if (c.go != null) UnityEngine.Object.Destroy(c.go);
            Coins.Clear();
            foreach (var c in Caps) if (c.go != null) UnityEngine.Object.Destroy(c.go);
            Caps.Clear();
        }

        // Gently bob the caps and yaw them toward the player's head.
        private static void UpdateCaps(float dt)
        {
            for (int i = Caps.Count - 1; i >= 0; i--)
            {
                var c = Caps[i];
                if (c.go == null) { Caps.RemoveAt(i); continue; }
                c.t += dt;
                // Bob amplitude is 0.15 of the cap's height scale, and the motion repeats about
                // every 2.1 s (2π/3).
                c.go.transform.position = c.basePos + Vector3.up * (Mathf.Sin(c.t * 3f) * 0.15f * c.go.transform.localScale.y);
                var head = Player.Head;
                if (head != null)
                {
                    Vector3 to = c.go.transform.position - head.position; to.y = 0;
                    if (to.sqrMagnitude > 1e-6f) c.go.transform.rotation = Quaternion.LookRotation(to);
                }
            }
        }
    }
}
