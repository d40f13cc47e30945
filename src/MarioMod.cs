/*
 * Runs the mod: it registers preferences, level and gun hooks and a BoneMenu page, loads the
 * bundled native sm64 library and a checked ROM image once, then creates Mario instances and
 * drives them every frame. Spawn always clears everything, resets the shared scale in Space and
 * builds a new player Mario, while buddies reuse whatever World and scale already exist. The
 * static Marios list is shared by menu callbacks, the gun hook, Space.Rebase and the update loop,
 * and a player Mario, when there is one, is inserted at index 0. Despawn tears down every Mario,
 * the World and the audio output; it runs on level load, level unload and every respawn. Audio is
 * ticked at a fixed 30 steps per second, independent of frame rate.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;

[assembly: MelonInfo(typeof(MarioBL.MarioMod), "MarioBL", "1.0.0", "MarioBL")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace MarioBL;

public class MarioMod : MelonMod
{
    /// <summary>
    /// Set once in OnInitializeMelon so static code can reach instance methods such as Spawn.
    /// </summary>
    public static MarioMod I;

    /// <summary>
    /// Every live Mario, with the player's first when present; SpawnBuddy refuses to add more once
    /// the list holds 8.
    /// </summary>
    public static readonly List<Mario> Marios = new();
    /// <summary>
    /// Alias of PlayerMario, so "Bring Mario to me", SetCam and SetSize act only on the player's
    /// Mario, never on buddies.
    /// </summary>
    public static Mario Current => PlayerMario;
    public static Mario PlayerMario;
    private static AudioOut audio;
    /// <summary>
    /// Unspent seconds for the fixed 30 Hz audio step in OnUpdate.
    /// </summary>
    private static float audioAcc;

    internal static MelonPreferences_Category cat;
    internal static MelonPreferences_Entry<int> prefCam, prefSize;
    internal static MelonPreferences_Entry<float> prefVolume;
    internal static MelonPreferences_Entry<bool> prefShowDebug;
    internal static MelonPreferences_Entry<bool> prefEnabled, prefInfiniteCap, prefCapMusic;
    internal static MelonPreferences_Entry<int> prefCap, prefColor;
    internal static MelonPreferences_Entry<bool> prefShowHealth, prefSync, prefHideBody;
    internal static string DataDir;

    internal static bool LibReady;
    /// <summary>
    /// Unmanaged copy of the ROM passed to sm64_global_init and sm64_audio_init; LibReady keeps
    /// InitLib from allocating it again after success.
    /// </summary>
    internal static unsafe byte* RomPtr;
    /// <summary>
    /// 704 x 64 pixels at 4 bytes each (180,224 bytes), handed to sm64_global_init as its texture
    /// output.
    /// </summary>
    internal static byte[] RawTexture;
    /// <summary>
    /// Both delegates live in static fields so the garbage collector cannot reclaim them while
    /// native code holds the function pointers made from them.
    /// </summary>
    private static SM64.DebugPrintFn debugFn;
    private static SM64.PlaySoundFn soundFn;
    /// <summary>
    /// A DllImport resolver can be set only once per assembly; a second call throws, hence this
    /// guard.
    /// </summary>
    private static bool resolverSet;
    private bool menuMade;
    private static int buddyCount;

    public static CamMode Cam => (CamMode)prefCam.Value;
    public static MarioSize Size => (MarioSize)prefSize.Value;
    public static CapType Cap => (CapType)prefCap.Value;
    public static MarioColor Color64 => (MarioColor)prefColor.Value;

    /// <summary>
    /// Returns Space.S in SM64 units per meter; larger means a smaller Mario. At 120 su tall, Small
    /// (320) gives 0.375 m, Normal (130) about 0.92 m, Big (65) about 1.85 m; the default arm also
    /// catches out-of-range saved values.
    /// </summary>
    public static float ScaleFor(MarioSize s) => s switch {
        MarioSize.Tiny => 640f, MarioSize.Small => 320f,
        MarioSize.Normal => 130f, _ => 65f
    };

    /// <summary>
    /// Preferences are created first because InitLib reads prefShowDebug, and DataDir must exist
    /// before InitLib unpacks the DLL and searches for the ROM there.
    /// </summary>
    public override void OnInitializeMelon()
    {
        I = this;
        cat = MelonPreferences.CreateCategory("Mario64BL");
        prefCam = cat.CreateEntry("CameraMode", (int)CamMode.ActionFigure, "Camera mode (0 action figure, 1 third person, 2 first person)");
        prefSize = cat.CreateEntry("Size", (int)MarioSize.Small, "Mario size (0 tiny, 1 small, 2 normal, 3 big)");
        prefVolume = cat.CreateEntry("Volume", 0.6f, "Mario sound volume");
        prefShowDebug = cat.CreateEntry("DebugLog", false, "Extra logging");
        prefEnabled = cat.CreateEntry("Enabled", true, "Mod enabled");
        prefCap = cat.CreateEntry("Cap", (int)CapType.None, "Cap (0 normal, 1 wing, 2 metal, 3 vanish)");
        prefInfiniteCap = cat.CreateEntry("InfiniteCap", true, "Power-up caps never run out");
        prefCapMusic = cat.CreateEntry("CapMusic", true, "Play the power-up music when a cap is put on");
        prefColor = cat.CreateEntry("Color", (int)MarioColor.Mario, "Your skin (0 Mario, 1 Luigi, 2 Wario, 3 Waluigi)");
        prefShowHealth = cat.CreateEntry("ShowHealth", true, "Show the health meter above Mario when he's hurt");
        prefSync = cat.CreateEntry("MultiplayerSync", true, "Show your Mario to other LabFusion players");
        prefHideBody = cat.CreateEntry("HideMyBody", true, "Hide your avatar, holsters and body log while you're Mario");

        DataDir = Path.Combine(MelonEnvironment.UserDataDirectory, "Mario64BL");
        Directory.CreateDirectory(DataDir);

        // Both level hooks drop all Marios and coins so nothing outlives its scene; only a load
        // also resets Water.
        BoneLib.Hooking.OnLevelLoaded += _ => { Despawn(); Effects.ClearCoins(); Water.Reset(); Puppets.Clear(); };
        BoneLib.Hooking.OnLevelUnloaded += () => { Despawn(); Effects.ClearCoins(); Puppets.Clear(); };

        // Every Mario listens for BoneLib's post-fire-gun hook.
        BoneLib.Hooking.OnPostFireGun += gun => {
            // One try wraps the whole loop, so an exception in one Mario skips the rest for that
            // shot but never escapes into the gun's firing path.
            try { foreach (var m in Marios) m.OnGunFired(gun); } catch (Exception e) { LoggerInstance.Error(e.ToString()); }
        };

        // May fail when no valid ROM is present yet; Spawn and SpawnBuddy call InitLib again and
        // retry from scratch.
        InitLib();

        FusionHook.TryInit();
    }

    public override void OnLateInitializeMelon()
    {
        // MakeMenu is also called from Spawn; menuMade is set only after every item is created, so
        // a failed build is retried on the next call.
        MakeMenu();
    }

    // -------------------- menu
    private void MakeMenu()
    {
        if (menuMade) return;
        try {
            var page = Page.Root.CreatePage("Mario 64", new Color(1f, 0.25f, 0.25f), 0, true);
            page.CreateBool("Mod Enabled", Color.green, prefEnabled.Value, v => {
                // Disabling despawns everything at once, and Spawn and SpawnBuddy refuse to run
                // while this is off.
                prefEnabled.Value = v; cat.SaveToFile(false); if (!v) Despawn();
            });
            page.CreateFunction("Spawn / Respawn Mario", Color.green, () => Spawn());
            page.CreateFunction("Remove All Marios", Color.red, () => Despawn());
            page.CreateFunction("Spawn Buddy Mario", new Color(0.3f, 1f, 0.4f), () => SpawnBuddy());
            page.CreateFunction("Spawn Evil Mario", new Color(0.6f, 0.05f, 0.05f), () => SpawnBuddy(evil: true));
            page.CreateFunction("Spawn Coins", new Color(1f, 0.85f, 0.1f), () => SpawnCoins());
            page.CreateFunction("Bring Mario to me", Color.white, () => Current?.TeleportToPlayer());
            page.CreateFunction("Heal Mario", new Color(1f, 0.6f, 0.2f), () => { foreach (var m in Marios) m.Heal(); });

            var skins = page.CreatePage("Skins", new Color(0.3f, 1f, 0.4f), 0, true);
            skins.CreateFunction("Mario", new Color(1f, 0.2f, 0.2f), () => SetSkin(MarioColor.Mario));
            skins.CreateFunction("Luigi", new Color(0.2f, 0.85f, 0.25f), () => SetSkin(MarioColor.Luigi));
            skins.CreateFunction("Wario", new Color(1f, 0.85f, 0.1f), () => SetSkin(MarioColor.Wario));
            skins.CreateFunction("Waluigi", new Color(0.6f, 0.3f, 0.9f), () => SetSkin(MarioColor.Waluigi));

            var cfg = page.CreatePage("Config", Color.yellow, 0, true);
            cfg.CreateEnum("Camera", Color.yellow, Cam, v => SetCam((CamMode)v));
            cfg.CreateEnum("Size", Color.cyan, Size, v => SetSize((MarioSize)v));
            cfg.CreateFunction("Spawn Wing Cap", new Color(1f, 0.3f, 0.3f), () => SpawnCapItem(CapType.Wing));
            cfg.CreateFunction("Spawn Metal Cap", new Color(0.8f, 0.8f, 0.85f), () => SpawnCapItem(CapType.Metal));
            cfg.CreateFunction("Spawn Vanish Cap", new Color(0.4f, 0.55f, 1f), () => SpawnCapItem(CapType.Vanish));
            cfg.CreateEnum("Cap", new Color(1f, 0.85f, 0.2f), Cap, v => SetCap((CapType)v));
            cfg.CreateBool("Infinite Cap Time", new Color(1f, 0.85f, 0.2f), prefInfiniteCap.Value, v => { prefInfiniteCap.Value = v; cat.SaveToFile(false); });
            cfg.CreateBool("Cap Music", new Color(1f, 0.85f, 0.2f), prefCapMusic.Value, v => SetCapMusic(v));
            cfg.CreateBool("Health Meter", Color.white, prefShowHealth.Value, v => { prefShowHealth.Value = v; cat.SaveToFile(false); });
            cfg.CreateBool("Hide My Body", Color.white, prefHideBody.Value, v => {
                prefHideBody.Value = v; cat.SaveToFile(false);
                // Always unhides first and hides again only when enabled, so every toggle starts
                // from a visible avatar.
                PlayerMario?.HideAvatar(false);
                if (v) PlayerMario?.HideAvatar(true);
            });
            cfg.CreateBool("Multiplayer Sync", new Color(0.5f, 0.7f, 1f), prefSync.Value, v => { prefSync.Value = v; cat.SaveToFile(false); });
            cfg.CreateFloat("Volume", Color.white, prefVolume.Value, 0.1f, 0f, 1f, v => { prefVolume.Value = v; cat.SaveToFile(false); });
            menuMade = true;
        } catch (Exception e) { LoggerInstance.Error("BoneMenu setup failed: " + e); }
    }

    public void SetCam(CamMode m)
    {
        // Camera mode only takes effect through a respawn, since Spawn derives Space.S from it.
        prefCam.Value = (int)m; cat.SaveToFile(false);
        if (Current != null) Spawn();
    }

    public void SetCap(CapType c)
    {
        prefCap.Value = (int)c; cat.SaveToFile(false);
        // The preference is saved before this check, so it is kept even when no player Mario
        // exists.
        if (PlayerMario == null) return;
        // Taking the cap off respawns your Mario in place; any other cap goes on every Mario.
        if (c == CapType.None) { var p = PlayerMario.Pos; Spawn(); PlayerMario?.TeleportTo(p); }
        else foreach (var m in Marios) m.ApplyCap(m == PlayerMario);
    }

    private void SetCapMusic(bool on)
    {
        prefCapMusic.Value = on; cat.SaveToFile(false);
        // With the library not loaded there is no music to stop or restart; the saved preference
        // is all that changes.
        if (!LibReady) return;
        if (!on) {
            // stop the cap track that's already playing, or it'd run till its timer ends
            try {
                var id = SM64.sm64_get_current_background_music();
                if (id != 0 && id != 0xFFFF) SM64.sm64_stop_background_music(id);
            } catch { }
        } else PlayerMario?.ApplyCap(true);
    }

    public void SpawnCoins()
    {
        Vector3 at;
        // Falls back to a spawn point raised by half a Mario height, and spawns nothing without a
        // player head. Eight coins go out with a radius of 0.3 heights, never under 0.05 m: at
        // 0.375 m tall that is 0.1125 m.
        if (PlayerMario != null && PlayerMario.Alive) at = PlayerMario.Center;
        else if (Player.Head != null) at = Mario.PickSpawnPoint(0f) + Vector3.up * (Mario.HeightM * 0.5f);
        else return;
        Effects.SpawnCoins(at, Mathf.Max(0.05f, Mario.HeightM * 0.3f), 8);
    }

    // Respawn with the new skin. The body state does not carry over.
    private void SetSkin(MarioColor c)
    {
        prefColor.Value = (int)c; cat.SaveToFile(false);
        if (PlayerMario == null) return;
        // Only the position carries over; Space.S and the World are left as they are, unlike in
        // Spawn.
        var p = PlayerMario.Pos;
        PlayerMario.Destroy(); Marios.Remove(PlayerMario);
        var m = new Mario(true, c, p);
        // On failure PlayerMario becomes null while buddies remain in Marios.
        if (m.Alive) { PlayerMario = m; Marios.Insert(0, m); }
        else { m.Destroy(); PlayerMario = null; }
    }

    public void SpawnCapItem(CapType t)
    {
        if (!LibReady || Player.Head == null) return;
        // Without a World the height is estimated from the size preference: Small gives 160 / 320
        // = 0.5 m.
        float height = World.I != null ? Mario.HeightM : 160f / ScaleFor(Size);
        Vector3 at;
        if (PlayerMario != null && PlayerMario.Alive)
            at = PlayerMario.Pos + PlayerMario.FaceDir * Mathf.Max(0.3f, height * 1.5f);
        else at = Mario.PickSpawnPoint(0f);
        // The cap lands 1.5 heights in front of a live Mario (at least 0.3 m), raised 0.35
        // heights, sized 0.32 heights with a 0.07 m minimum.
        Effects.SpawnCap(t, at + Vector3.up * (height * 0.35f), Mathf.Max(0.07f, height * 0.32f));
    }

    // Spawns an extra Mario a short way off, running over to you.
    public void SpawnBuddy() => SpawnBuddy(false);

    public void SpawnBuddy(bool evil)
    {
        try {
            if (!prefEnabled.Value || !InitLib() || Player.Head == null) return;
            // The limit counts the player's Mario as well as buddies.
            if (Marios.Count >= 8) { LoggerInstance.Msg("That's a lot of Marios already!"); return; }
            // With a World already present the scale is left alone so a buddy matches the existing
            // Marios.
            if (World.I == null) Space.S = ScaleFor(Size);
            // (buddyCount + 1) % 4 cycles 1, 2, 3, 0, so successive buddies are Luigi, Wario,
            // Waluigi, then Mario.
            var col = evil ? MarioColor.Evil : (MarioColor)((buddyCount++ + 1) % 4);
            var m = new Mario(false, col,
                Mario.PickSpawnPoint(Mario.HeightM * (evil ? 6 : 1 + (Marios.Count % 3))), evil);
            if (m.Alive) { Marios.Add(m); EnsureAudio(); }
            else m.Destroy();
        } catch (Exception e) { LoggerInstance.Error("Buddy spawn failed: " + e); }
    }

    /// <summary>
    /// Created lazily by the first successful spawn; Despawn destroys it and sets it back to null.
    /// </summary>
    public static void EnsureAudio() { if (audio == null) audio = new AudioOut(); }

    private void SetSize(MarioSize s)
    {
        prefSize.Value = (int)s; cat.SaveToFile(false);
        if (Current != null) Spawn();
    }

    /// <summary>
    /// Order matters: unpack and load the DLL, route the "sm64" import name to it, find the ROM,
    /// copy it to unmanaged memory, run global init before audio init, then register the sound
    /// callback. LibReady is set only at the end, so a failure at any step leaves it false and the
    /// next call starts over.
    /// </summary>
    private unsafe bool InitLib()
    {
        if (LibReady) return true;
        try {
            string libPath = Path.Combine(DataDir, "sm64.dll");
            ExtractNative(libPath);
            if (!File.Exists(libPath)) { LoggerInstance.Error("Missing " + libPath); return false; }

            nint handle = NativeLibrary.Load(libPath);
            if (!resolverSet) {
                NativeLibrary.SetDllImportResolver(Assembly.GetExecutingAssembly(), (name, asm, path) =>
                    name == "sm64" ? handle : nint.Zero);
                resolverSet = true;
            }

            byte[] rom = FindRom();
            if (rom == null) return false;

            // Read only at init, so changing DebugLog later has no effect on the library.
            if (prefShowDebug.Value) {
                debugFn = p => LoggerInstance.Msg("[libsm64] " + Marshal.PtrToStringAnsi(p));
                SM64.sm64_register_debug_print_function(Marshal.GetFunctionPointerForDelegate(debugFn));
            }

            RomPtr = (byte*)Marshal.AllocHGlobal(rom.Length);
            Marshal.Copy(rom, 0, (nint)RomPtr, rom.Length);
            RawTexture = new byte[SM64.TEX_W * SM64.TEX_H * 4];
            fixed (byte* tp = RawTexture)
                SM64.sm64_global_init(RomPtr, tp);
            SM64.sm64_audio_init(RomPtr);

            // Sounds libsm64 plays are queued for SoundSync unless they are a replay.
            soundFn = (bits, pos) => { if (!SoundSync.Replaying) SoundSync.Queue(bits); };
            SM64.sm64_register_play_sound_function(Marshal.GetFunctionPointerForDelegate(soundFn));
            SM64.sm64_set_sound_volume(1f);
            LibReady = true;
            LoggerInstance.Msg("libsm64 ready. Open BoneMenu > Mario 64 to spawn Mario.");
            return true;
        } catch (Exception e) {
            LoggerInstance.Error("Failed to start libsm64: " + e);
            return false;
        }
    }

    /// <summary>
    /// Reads the embedded DLL in a loop because Stream.Read may return fewer bytes than asked. A
    /// missing resource or any error leaves the file as it is, and InitLib then checks whether it
    /// exists.
    /// </summary>
    private void ExtractNative(string path)
    {
        try {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("sm64.dll");
            if (s == null) return;
            byte[] bytes = new byte[s.Length];
            int off = 0;
            while (off < bytes.Length) { int r = s.Read(bytes, off, bytes.Length - off); if (r <= 0) break; off += r; }
            // Rewrite whenever it differs.
            if (File.Exists(path))
            {
                var old = File.ReadAllBytes(path);
                // An identical file is left untouched instead of being rewritten on every start.
                if (old.Length == bytes.Length && System.Linq.Enumerable.SequenceEqual(old, bytes))
                    return;
            }
            File.WriteAllBytes(path, bytes);
        } catch (Exception e) { LoggerInstance.Warning("Could not unpack sm64.dll: " + e.Message); }
    }

    /// <summary>
    /// Scans only the top level of DataDir and returns the first file that passes every check;
    /// GetFiles gives no guaranteed order. Returns null, with an error logged, when none qualifies.
    /// </summary>
    private byte[] FindRom()
    {
        foreach (var f in Directory.GetFiles(DataDir))
        {
            string ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext != ".z64" && ext != ".n64" && ext != ".v64") continue;
            byte[] b = File.ReadAllBytes(f);
            // 8 * 1024 * 1024 = 8,388,608 bytes minimum.
            if (b.Length < 8 * 1024 * 1024) continue;

            // normalize byte order to .z64
            if (b[0] == 0x37 && b[1] == 0x80)       // .v64 byte swapped
                for (int i = 0; i + 1 < b.Length; i += 2) { (b[i], b[i + 1]) = (b[i + 1], b[i]); }
            else if (b[0] == 0x40 && b[1] == 0x12)  // .n64 little endian
                for (int i = 0; i + 3 < b.Length; i += 4) {
                    (b[i], b[i + 1], b[i + 2], b[i + 3]) = (b[i + 3], b[i + 2], b[i + 1], b[i]);
                }

            if (b[0] != 0x80 || b[1] != 0x37) { LoggerInstance.Warning(Path.GetFileName(f) + " is not an N64 ROM, skipping"); continue; }

            string sha1;
            // The hash is taken after byte-order normalization, so all three dump formats of the
            // same image match one digest.
            using (var sha = SHA1.Create()) sha1 = BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
            if (sha1 != "9bef1128717f958171a4afac3ed78ee2bb4e86ce")
            {
                LoggerInstance.Warning(Path.GetFileName(f) + " is not the US Super Mario 64 ROM (sha1 " + sha1 + "), skipping");
                continue;
            }
            LoggerInstance.Msg("Using ROM " + Path.GetFileName(f));
            return b;
        }
        LoggerInstance.Error("No Super Mario 64 (USA) ROM found. Put your own legally dumped ROM " +
                             "(.z64/.n64/.v64) in " + DataDir);
        return null;
    }

    // -------------------- world
    public void Spawn()
    {
        try {
            if (!prefEnabled.Value) { LoggerInstance.Msg("Mario mod is disabled in BoneMenu"); return; }
            if (!InitLib()) return;
            MakeMenu();
            // Despawn first, so a respawn always starts from an empty list and no World.
            Despawn();
            if (Player.Head == null) return;

            Space.S = ScaleFor(Size);
            if (Cam == CamMode.FirstPerson) {
                // a first person Mario is eye sized, otherwise you see nothing but the inside of his head
                float eyeHeight = 1.6f;
                // Eye height above the feet sets the scale: a 1.6 m height gives S = 75, making
                // the 120 su Mario 1.6 m tall. The height is clamped to 0.8–2.2 m and stays 1.6 m
                // if the rig lookup throws.
                try { eyeHeight = Mathf.Clamp(Player.Head.position.y - Player.PhysicsRig.feet.transform.position.y, 0.8f, 2.2f); }
                catch { }
                Space.S = 120f / eyeHeight;   // Mario is 120 su tall
            }

            var m = new Mario(true, Color64, Mario.PickSpawnPoint(0f));
            // A Mario that fails to come alive is destroyed and never registered.
            if (!m.Alive) { m.Destroy(); return; }
            PlayerMario = m;
            Marios.Insert(0, m);
            EnsureAudio();
            LoggerInstance.Msg($"Mario spawned: {Cam}, {Mario.HeightM:0.00} m tall, {World.I.StaticCount} collision triangles nearby");
        } catch (Exception e) {
            LoggerInstance.Error("Spawn failed: " + e);
            // Rolls back whatever part of the spawn had already been created.
            Despawn();
        }
    }

    public static void Despawn()
    {
        // Each Destroy has its own try so one failure cannot leave the other Marios undestroyed.
        foreach (var m in Marios) { try { m.Destroy(); } catch (Exception e) { MelonLogger.Error(e.ToString()); } }
        Marios.Clear();
        PlayerMario = null;
        // World.I is nulled even when Dispose throws.
        if (World.I != null) { try { World.I.Dispose(); } catch { } World.I = null; }
        if (audio != null) { audio.Destroy(); audio = null; }
    }

    // -------------------- loop
    public override void OnUpdate()
    {
        KeyboardInput.Hotkeys();

        float dt = Time.deltaTime;
        try {
            Effects.UpdateCoins(dt);
            Puppets.Update(dt);
            FusionHook.Update();
            for (int i = Marios.Count - 1; i >= 0; i--) Marios[i].FrameUpdate(dt);
            if (audio != null) {
                // Each frame adds at most 0.25 s and runs at most 3 ticks; leftover above one step
                // is dropped. A 0.2 s hitch adds 0.2, three ticks use 0.1, and the remaining 0.1
                // is reset to 0 instead of catching up.
                audioAcc += Mathf.Min(dt, 0.25f);
                for (int i = 0; audioAcc >= 1f / 30f && i < 3; i++) {
                    audioAcc -= 1f / 30f;
                    audio.Tick();
                }
                if (audioAcc > 1f / 30f) audioAcc = 0f;
            }
        } catch (Exception e) {
            // Logs at most one error every 2 seconds; the timestamp is shared with OnLateUpdate.
            if (Time.realtimeSinceStartup - lastErr > 2f) { lastErr = Time.realtimeSinceStartup; LoggerInstance.Error(e.ToString()); }
        }
    }

    public override void OnLateUpdate()
    {
        // Only the player's Mario gets a late-frame pass; buddies do not.
        if (PlayerMario == null) return;
        try { PlayerMario.LateFrame(); }
        catch (Exception e) { if (Time.realtimeSinceStartup - lastErr > 2f) { lastErr = Time.realtimeSinceStartup; LoggerInstance.Error(e.ToString()); } }
    }

    private float lastErr;
}
