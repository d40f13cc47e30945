/*
 * Builds and caches, per palette, a 704x640 RGBA atlas held as a CPU byte array, plus the
 * materials that sample it. AtlasUv recolours a model colour, then either paints a 16x16 solid
 * swatch in the top 80 rows or bakes a tinted copy of the raw strip into one of seven 80-row bands
 * below. Painting only marks the atlas dirty, so ApplyIfDirty must run afterwards to upload the
 * bytes. GetMaterial picks a lit shader and binds the atlas, and the wing and vanish materials
 * reuse that texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarioBL
{
    // Per-palette atlas texture + material. Wing + vanish materials share the
    // palette's atlas texture.
    internal class MarioLook
    {
        private const int W = 704;
        private const int BAND = 80;
        private const int BANDS = 8;
        private const int H = 640;
        private const int SW = 16;
        private const int SWX = 44;
        private const int SWY = 5;

        /// <summary>
        /// Shared by all palettes and built from the raw 704x64 strip, so it shows no recolouring.
        /// </summary>
        private static Material wingMat;
        public static Material WingMat()
        {
            if (wingMat != null) return wingMat;
            byte[] raw = MarioMod.RawTexture;
            // LoadRawTextureData expects RawTexture to hold 704*64*4 = 180,224 bytes for this
            // RGBA32 size.
            Texture2D t = new Texture2D(SM64.TEX_W, SM64.TEX_H, TextureFormat.RGBA32, false);
            t.LoadRawTextureData(raw);
            t.Apply();
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            wingMat = Effects.SpriteMat(t, Color.white);
            return wingMat;
        }

        /// <summary>
        /// Created once and shared by every palette; GetMaterial binds it to slots whose names
        /// contain metal or mas.
        /// </summary>
        private static Texture2D mas;
        public static Texture2D Mas
        {
            get
            {
                if (mas != null) return mas;
                mas = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                mas.hideFlags = HideFlags.DontUnloadUnusedAsset;
                byte[] px = new byte[4 * 4 * 4];
                for (int i = 0; i < 16; i++) { px[i*4]=0; px[i*4+1]=255; px[i*4+2]=70; px[i*4+3]=255; }
                mas.LoadRawTextureData(px);
                mas.Apply();
                return mas;
            }
        }

        /// <summary>
        /// One instance per palette, created on first request, so its atlas and slot tables persist
        /// across calls.
        /// </summary>
        private static readonly Dictionary<MarioColor, MarioLook> looks = new Dictionary<MarioColor, MarioLook>();
        public static MarioLook For(MarioColor c)
        {
            MarioLook l;
            if (!looks.TryGetValue(c, out l)) { l = new MarioLook(c); looks[c] = l; }
            return l;
        }

        /// <summary>
        /// Each palette's first GetMaterial call overwrites this, so it holds the last shader
        /// chosen.
        /// </summary>
        public static Shader ShaderUsed;

        private Texture2D tex;
        private Material mat;
        private byte[] px; // CPU copy of the atlas; swatches/bands are baked into it
        private bool dirty;

        // swatch (solid color) slot indices; dictionary maps swatch-hue key -> slot
        private readonly Dictionary<int, int> swatches = new Dictionary<int, int>();
        // shaded band indices, same idea: key = full color, >=1 per band
        private readonly Dictionary<int, int> bands = new Dictionary<int, int>();

        private readonly MarioColor palette;
        private MarioLook(MarioColor c) { palette = c; }

        // swaps the three recognised hues for this palette's colors
        private void Recolor(ref float r, ref float g, ref float b)
        {
            if (palette == MarioColor.Mario) return;
            // The tests run red, blue, then the third hue, so the first match wins; the third test
            // ignores blue.
            bool redShirt = (r > 0.9f && g < 0.1f && b < 0.1f);
            bool blueCap  = (r < 0.1f && g < 0.1f && b > 0.9f);
            bool yellowSkin = (Mathf.Abs(r - 0.447f) < 0.03f && Mathf.Abs(g - 0.11f) < 0.03f); // #722C1C
            if (palette == MarioColor.Evil)
            {
                if (redShirt) { r = 0.08f; g = 0.06f; b = 0.07f; }   // red -> near black
                else if (blueCap) { r = 0.45f; g = 0.02f; b = 0.03f; } // blue -> dark maroon
                else if (yellowSkin) { r = 0.05f; g = 0.05f; b = 0.05f; } // -> black
            }
            else if (palette == MarioColor.Waluigi)
            {
                if (redShirt) { r = 0.4f; g = 0.12f; b = 0.62f; }
                else if (blueCap) { r = 0.1f; g = 0.08f; b = 0.14f; }
                else if (yellowSkin) { r = 0.95f; g = 0.5f; b = 0.08f; }
            }
            else if (palette == MarioColor.Luigi)
            {
                if (redShirt) { r = 0.05f; g = 0.62f; b = 0.12f; }
                else if (blueCap) { r = 0.12f; g = 0.14f; b = 0.55f; }
            }
            else // any other palette
            {
                if (redShirt) { r = 1f; g = 0.85f; b = 0.05f; }
                else if (blueCap) { r = 0.45f; g = 0.12f; b = 0.58f; }
                else if (yellowSkin) { r = 0.1f; g = 0.45f; b = 0.12f; }
            }
        }

        private void EnsureTex()
        {
            if (tex != null) return;
            // 704*640*4 = 1,802,240 zeroed bytes, so unbaked areas stay transparent black.
            px = new byte[W * H * 4];
            tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.name = "MarioAtlas_" + palette; // atlas is generated at runtime
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Slot numbers only mean something for pixels already in px, so the tables reset with
            // the buffer.
            swatches.Clear(); bands.Clear();
            dirty = true;
        }

        // write one pixel into the CPU atlas (y counted from the TOP of the texture)
        private void Set(int x, int yTop, byte r, byte g, byte b)
        {
            // Raw data starts at the bottom row, so yTop 0 lands in stored row 639, byte offset
            // 639*704*4 = 1,799,424.
            int yFromTop = H - 1 - yTop;
            int i = (yFromTop * W + x) * 4;
            px[i] = r; px[i + 1] = g; px[i + 2] = b; px[i + 3] = 255;
        }

        private static int Key(float r, float g, float b)
        {
            // Packs to 24 bits, e.g. (1,0,0) gives 255<<16 = 16,711,680; colours within one 1/255
            // step share a key and a slot.
            return Mathf.Clamp(Mathf.RoundToInt(r * 255f), 0, 255) << 16
                 | Mathf.Clamp(Mathf.RoundToInt(g * 255f), 0, 255) << 8
                 | Mathf.Clamp(Mathf.RoundToInt(b * 255f), 0, 255);
        }

        // Returns the atlas UV for a world-vertex color. Solid colors become one
        // of the 220 swatch slots (sampled at the swatch center); anything else
        // gets one of the 7 shaded-band copies and keeps v as its gradient axis.
        public Vector2 AtlasUv(float r, float g, float b, float u, float v)
        {
            EnsureTex();
            // Keying after recolouring means two source colours mapped to the same palette colour
            // share one slot.
            Recolor(ref r, ref g, ref b);
            int key = Key(r, g, b);
            bool solid = (u >= 0.999f && v >= 0.999f);
            if (solid)
            {
                int slot;
                if (!swatches.TryGetValue(key, out slot))
                {
                    // Slots follow first-seen order; from the 221st distinct colour on, slot 219
                    // is returned unstored and unpainted, so those colours show slot 219's colour.
                    slot = swatches.Count;
                    if (slot >= SWX * SWY) slot = SWX * SWY - 1; // sheet full
                    else
                    {
                        swatches[key] = slot;
                        // 44 slots of 16 px span the 704 px width and 220 slots fill five rows,
                        // the 80 px above band 1; slot 45 starts at x0 16, y0 16.
                        int x0 = (slot % SWX) * SW, y0 = (slot / SWX) * SW;
                        byte rr = (byte)(key >> 16), gg = (byte)(key >> 8), bb = (byte)key;
                        for (int y = 0; y < SW; y++)
                            for (int x = 0; x < SW; x++)
                                Set(x0 + x, y0 + y, rr, gg, bb);
                        dirty = true;
                    }
                }
                // Sampling the centre keeps bilinear filtering inside the swatch: slot 45 gives
                // (24, 24), uv (24/704, 1 - 24/640) = (0.034, 0.9625).
                float sx = (slot % SWX) * SW + 8, sy = (slot / SWX) * SW + 8;
                return new Vector2(sx / W, 1f - sy / H);
            }
            int band;
            if (!bands.TryGetValue(key, out band))
            {
                // Band 0 is the swatch area; the eighth and later new colours reuse band 7 unbaked
                // and show its tint.
                band = 1 + bands.Count;
                if (band >= BANDS) band = BANDS - 1;
                else { bands[key] = band; BakeBand(band, key); }
            }
            // The 8 skips the spill rows and v picks one of 64 source rows: band 2 at v 0.5 gives
            // row 200, v = 1 - 200/640 = 0.6875; u indexes the strip directly.
            float yRow = band * BAND + 8 + Mathf.Clamp01(v) * SM64.TEX_H;
            return new Vector2(u, 1f - yRow / H);
        }

        // Tints the 64 source rows of the raw texture with one color, blending
        // by the source alpha, with an 8-row spill above and below the band.
        private void BakeBand(int band, int key)
        {
            byte[] raw = MarioMod.RawTexture;
            float tr = ((key >> 16) & 0xFF) / 255f, tg = ((key >> 8) & 0xFF) / 255f, tb = (key & 0xFF) / 255f;
            // Rows -8 to 71 fill the band's 80 rows; clamping srcY repeats source rows 0 and 63
            // into the spill so edge sampling stays within this band's tint.
            for (int yy = -8; yy < SM64.TEX_H + 8; yy++)
            {
                int srcY = Mathf.Clamp(yy, 0, SM64.TEX_H - 1);
                for (int x = 0; x < W; x++)
                {
                    int si = (srcY * SM64.TEX_W + x) * 4;
                    float a = raw[si + 3] / 255f;
                    // Alpha 0 gives pure tint, alpha 1 the source: tint (1,0,0) over grey 0.5 at
                    // alpha 0.5 gives (0.75, 0.25, 0.25).
                    float or = tr + (raw[si] / 255f - tr) * a;
                    float og = tg + (raw[si + 1] / 255f - tg) * a;
                    float ob = tb + (raw[si + 2] / 255f - tb) * a;
                    Set(x, band * BAND + 8 + yy, (byte)(or * 255), (byte)(og * 255), (byte)(ob * 255));
                    // Set always writes alpha 255, so these columns overwrite it again.
                    if (x >= 576) // keep the source alpha in the right-hand columns
                        px[((H - 1 - (band * BAND + 8 + yy)) * W + x) * 4 + 3] = raw[si + 3];
                }
            }
            dirty = true;
        }

        public void ApplyIfDirty()
        {
            if (!dirty || tex == null) return;
            // Each upload sends the whole buffer; Apply(false, false) skips mipmaps and keeps the
            // texture readable.
            dirty = false;
            tex.LoadRawTextureData(px);
            tex.Apply(false, false);
        }

        /// <summary>
        /// Per palette, unlike the static WingMat, so wings see this palette's baked atlas.
        /// </summary>
        private Material paletteWingMat;
        public Material GetWingMaterial()
        {
            if (paletteWingMat != null) return paletteWingMat;
            GetMaterial(); // force tex creation
            paletteWingMat = Effects.SpriteMat(tex, Color.white);
            return paletteWingMat;
        }
        private Material vanishMat;
        public Material GetVanishMaterial()
        {
            if (vanishMat != null) return vanishMat;
            GetMaterial();
            vanishMat = Effects.SpriteMat(tex, new Color(1f, 1f, 1f, 0.55f));
            return vanishMat;
        }
        public Material GetMaterial()
        {
            EnsureTex();
            if (mat != null) return mat;
            string[] tryList = {
                "SLZ/LitMAS/LitMAS Standard", "SLZ/LitMAS/LitMAS Opaque",
                "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit",
                "Universal Render Pipeline/Unlit", "Unlit/Texture",
            };
            Shader sh = null;
            foreach (string s in tryList) { sh = Shader.Find(s); if (sh != null) break; }
            if (sh == null)
            {
                // Fallback: borrow the shader of the first loaded renderer material whose shader
                // name contains Lit.
                foreach (var r in Object.FindObjectsOfType<MeshRenderer>())
                {
                    Material m = r.sharedMaterial;
                    if (m != null && m.shader != null && m.shader.name.Contains("Lit")) { sh = m.shader; break; }
                }
            }
            mat = new Material(sh); ShaderUsed = sh; mat.name = "MarioMat"; mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (palette == MarioColor.Mario) MelonLoader.MelonLogger.Msg("Mario material shader: " + sh.name);
            Texture2D mt = Mas;
            try
            {
                var pn = mat.GetTexturePropertyNames();
                System.Collections.Generic.List<string> nm = new System.Collections.Generic.List<string>();
                foreach (string s in pn) nm.Add(s);
                foreach (string p in nm)
                {
                    // Matched case-insensitively; a name matching both groups gets the atlas
                    // because that test runs first.
                    string ln = p.ToLowerInvariant();
                    if (ln.Contains("base") || ln.Contains("main") || ln.Contains("albedo"))
                        mat.SetTexture(p, tex);
                    else if (ln.Contains("metal") || ln.Contains("mas"))
                        mat.SetTexture(p, mt);
                }
            }
            catch (System.Exception ex) { MelonLoader.MelonLogger.Warning("texture slots: " + ex.Message); }
            // Set even if the slot scan threw, so mainTexture always points at the atlas.
            mat.mainTexture = tex;
            string[] cols = { "_BaseColor", "_Color" };
            // White keeps colour properties from tinting the atlas; each property is set only if
            // the shader has it.
            foreach (string pc in cols) if (mat.HasProperty(pc)) mat.SetColor(pc, Color.white);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.25f);
            return mat;
        }

    }
}
