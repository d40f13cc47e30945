/*
 * The host's part for a user: the level as the game would have it (a floor box and the player's
 * rig), MelonLoader's part (load the LabFusion and FluidLab assemblies, find the mod through its
 * MelonInfo attribute, create and initialise it), BoneLib's level hook, then commands read from
 * standard input until it ends: menu PATH[=VALUE], key K, hold K ..., release, frames N, level,
 * state. The tests drive the mod through the same Game class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace MarioBL.Host;

public static class Game
{
    public static MelonMod Mod;
    static readonly List<KeyControl> held = new();

    // A floor box 20 m across with its top at y = 0, and the player's rig with its feet at the origin.
    public static void BuildLevel()
    {
        var floor = new GameObject("Floor");
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);

        var rig = new GameObject("Player Rig");
        var rm = rig.AddComponent<RigManager>();
        rm.remapHeptaRig = Child(rig, "RemapRig", Vector3.zero).AddComponent<RemapRig>();
        var phys = Child(rig, "PhysicsRig", Vector3.zero).AddComponent<PhysicsRig>();
        phys.feet = Child(phys.gameObject, "Feet", Vector3.zero);
        rm.physicsRig = phys;
        var body = Child(rig, "Body", new Vector3(0f, 0.8f, 0f));
        body.AddComponent<MeshRenderer>();
        body.AddComponent<BoxCollider>().size = new Vector3(0.4f, 1.6f, 0.3f);
        body.AddComponent<Rigidbody>().mass = 70f;
        Player.RigManager = rm;
        Player.PhysicsRig = phys;
        Player.Head = Child(rig, "Head", new Vector3(0f, 1.6f, 0f)).transform;
        Player.LeftHand = MakeHand(rig, "Left Hand", -0.3f, out var left);
        Player.LeftController = left;
        Player.RightHand = MakeHand(rig, "Right Hand", 0.3f, out var right);
        Player.RightController = right;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.transform.localPosition = localPos;
        return go;
    }

    static Hand MakeHand(GameObject rig, string name, float x, out BaseController controller)
    {
        var hand = Child(rig, name, new Vector3(x, 1.1f, 0.3f));
        controller = Child(hand, name + " Controller", Vector3.zero).AddComponent<BaseController>();
        return hand.AddComponent<Hand>();
    }

    // MelonLoader's part, then BoneLib's level-loaded hook.
    public static MelonMod LoadMod()
    {
        Assembly.Load("LabFusion");
        Assembly.Load("FluidLab");
        var info = Assembly.Load("MarioBL").GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.Type);
        Mod.OnInitializeMelon();
        Mod.OnLateInitializeMelon();
        Hooking.RaiseLevelLoaded(new LevelInfo());
        return Mod;
    }

    // One frame of 1/60 s: the mod's update, then its late update; a key counts as pressed for one frame.
    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            Time.deltaTime = 1f / 60f;
            Time.time += Time.deltaTime;
            Time.realtimeSinceStartup += Time.deltaTime;
            Mod.OnUpdate();
            Mod.OnLateUpdate();
            foreach (var p in typeof(Keyboard).GetProperties())
                if (p.GetValue(Keyboard.current) is KeyControl k) k.wasPressedThisFrame = false;
        }
    }

    public static KeyControl Key(string name) =>
        (KeyControl)typeof(Keyboard).GetProperty(name + "Key", BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance).GetValue(Keyboard.current);

    // A player's press: down for four frames (two of his ticks), pressed this frame on the first only.
    public static void Press(string name)
    {
        var k = Key(name);
        k.isPressed = k.wasPressedThisFrame = true;
        Frames(4);
        k.isPressed = false;
    }

    public static void Hold(params string[] names)
    {
        foreach (var name in names) { var k = Key(name); k.isPressed = k.wasPressedThisFrame = true; held.Add(k); }
    }

    public static void Release()
    {
        foreach (var k in held) k.isPressed = false;
        held.Clear();
    }

    // Presses a BoneMenu function, or sets a bool, enum or float element to the value.
    public static void Menu(string path, string value = null)
    {
        var e = Page.Find(path);
        switch (e)
        {
            case FunctionElement f: f.Press(); break;
            case BoolElement b: b.SetValue(bool.Parse(value)); break;
            case EnumElement en: en.SetValue((Enum)Enum.Parse(en.Value.GetType(), value, true)); break;
            case FloatElement fl: fl.SetValue(float.Parse(value, CultureInfo.InvariantCulture)); break;
            default: Console.WriteLine("no menu item " + path); break;
        }
    }

    public static void Level()
    {
        Hooking.RaiseLevelUnloaded();
        SceneManager.activeSceneHandle++;
        Hooking.RaiseLevelLoaded(new LevelInfo());
    }

    public static void State()
    {
        foreach (var m in MarioMod.Marios)
            Console.WriteLine($"{m.palette}{(m.evil ? " (evil)" : "")}: at {m.Pos}, {m.State.health >> 8} wedges, action 0x{m.State.action:X8}");
        int coins = 0, caps = 0;
        foreach (var go in UnityEngine.Object.FindObjectsOfType<GameObject>())
        {
            if (go.name == "Mario Coin") coins++;
            if (go.name == "Mario Cap Pickup") caps++;
        }
        Console.WriteLine($"{MarioMod.Marios.Count} Marios, {coins} coins, {caps} cap pickups");
    }

    public static void Run(string line)
    {
        var words = line.Trim().Split(' ', 2);
        string arg = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0])
        {
            case "menu":
                int eq = arg.IndexOf('=');
                if (eq < 0) Menu(arg); else Menu(arg.Substring(0, eq), arg.Substring(eq + 1));
                break;
            case "key": Press(arg); break;
            case "hold": Hold(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)); break;
            case "release": Release(); break;
            case "frames": Frames(int.Parse(arg)); break;
            case "level": Level(); break;
            case "state": State(); break;
            case "": break;
            default: Console.WriteLine("unknown command: " + line); break;
        }
    }

    static void PrintMenu(Page page, string indent)
    {
        foreach (var e in page.Elements.Values)
        {
            Console.WriteLine(indent + e.Name);
            if (e is Page sub) PrintMenu(sub, indent + "  ");
        }
    }

    public static void Main()
    {
        BuildLevel();
        LoadMod();
        Console.WriteLine("BoneMenu:");
        PrintMenu(Page.Root, "  ");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            Run(line);
        }
    }
}
