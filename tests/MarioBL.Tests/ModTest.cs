/*
 * Test helper. The ROM check stays in force and nothing may pass it, so the tests begin behind it:
 * LibBehindRomCheck does what MarioMod.InitLib does once FindRom has returned (sets LibReady,
 * makes RawTexture, runs sm64_global_init and sm64_audio_init with no ROM, which only the
 * stand-in library accepts, and registers a sound callback that queues into SoundSync unless
 * replaying). ModTest gives each test a fresh level and a freshly loaded mod, as examples/Host
 * does, and catches what the mod logs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BoneLib;
using LabFusion.Network;
using MarioBL.Host;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarioBL.Tests;

public abstract class ModTest : IDisposable
{
    static readonly string dir = Directory.CreateTempSubdirectory("mariobl").FullName;
    static SM64.PlaySoundFn soundFn;
    protected readonly StringWriter Log = new();
    readonly TextWriter console = Console.Out;

    protected ModTest() : this(true) { }

    protected ModTest(bool lib)
    {
        Hooking.RaiseLevelUnloaded();
        foreach (var f in typeof(Hooking).GetFields(BindingFlags.NonPublic | BindingFlags.Static)) f.SetValue(null, null);
        foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>()) UnityEngine.Object.Destroy(go);
        typeof(MarioMod).GetField("buddyCount", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        Directory.SetCurrentDirectory(dir);
        Directory.CreateDirectory("UserData");
        File.Delete("UserData/MelonPreferences.cfg");
        Keyboard.current = new Keyboard();
        NetworkInfo.HasServer = false;
        StandInServer.TakeSent();
        Console.SetOut(Log);
        MarioMod.LibReady = false;
        Game.BuildLevel();
        Game.LoadMod();
        if (lib) LibBehindRomCheck();
    }

    public void Dispose() => Console.SetOut(console);

    static unsafe void LibBehindRomCheck()
    {
        MarioMod.RawTexture = new byte[SM64.TEX_W * SM64.TEX_H * 4];
        fixed (byte* tp = MarioMod.RawTexture) SM64.sm64_global_init(null, tp);
        SM64.sm64_audio_init(null);
        soundFn = (bits, pos) => { if (!SoundSync.Replaying) SoundSync.Queue(bits); };
        SM64.sm64_register_play_sound_function(Marshal.GetFunctionPointerForDelegate(soundFn));
        MarioMod.LibReady = true;
    }

    protected static Mario Me => MarioMod.PlayerMario;

    protected static Mario SpawnMario()
    {
        Game.Menu("Mario 64/Spawn / Respawn Mario");
        Assert.NotNull(Me);
        Game.Frames(2);
        return Me;
    }

    protected static GameObject Box(string name, Vector3 pos, Vector3 size, float mass = 0f)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        go.AddComponent<BoxCollider>().size = size;
        if (mass > 0f) go.AddComponent<Rigidbody>().mass = mass;
        return go;
    }

    protected static GameObject Named(string name)
    {
        foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>()) if (go.name == name) return go;
        return null;
    }

    protected static int Wedges(Mario m) => m.State.health >> 8;
}
