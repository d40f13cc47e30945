/* Stand-in for BoneLib written for this project: the BoneMenu tree. Pages keep their elements by
   name in order (creating a name again replaces it); the host finds an element by its path from
   Root and presses or sets it, which calls the mod's callback. */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu;

public abstract class Element
{
    public string Name { get; }

    protected Element(string name) { Name = name; }
}

public class Page : Element
{
    public static Page Root { get; } = new Page("Root");

    public OrderedDictionary<string, Element> Elements { get; } = new();

    private Page(string name) : base(name) { }

    private T Add<T>(T e) where T : Element { Elements[e.Name] = e; return e; }

    public Page CreatePage(string name, Color color, int maxElements, bool createLink) => Add(new Page(name));
    public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));
    public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, value, callback));
    public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, value, callback));

    public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
        => Add(new FloatElement(name, value, min, max, callback));

    // Resolves a path such as "Mario 64/Config/Size" from Root; names may hold '/' themselves, so
    // each split point is tried. Null when nothing matches.
    public static Element Find(string path) => Root.FindIn(path);

    private Element FindIn(string path)
    {
        if (Elements.TryGetValue(path, out var e)) return e;
        for (int i = path.IndexOf('/'); i >= 0; i = path.IndexOf('/', i + 1))
            if (Elements.TryGetValue(path[..i], out var sub) && sub is Page p && p.FindIn(path[(i + 1)..]) is Element found)
                return found;
        return null;
    }
}

public class FunctionElement : Element
{
    private readonly Action callback;

    internal FunctionElement(string name, Action callback) : base(name) { this.callback = callback; }

    public void Press() => callback?.Invoke();
}

public class BoolElement : Element
{
    private readonly Action<bool> callback;
    public bool Value { get; private set; }

    internal BoolElement(string name, bool value, Action<bool> callback) : base(name) { Value = value; this.callback = callback; }

    public void SetValue(bool value) { Value = value; callback?.Invoke(value); }
}

public class EnumElement : Element
{
    private readonly Action<Enum> callback;
    public Enum Value { get; private set; }

    internal EnumElement(string name, Enum value, Action<Enum> callback) : base(name) { Value = value; this.callback = callback; }

    public void SetValue(Enum value) { Value = value; callback?.Invoke(value); }
}

public class FloatElement : Element
{
    private readonly Action<float> callback;
    private readonly float min, max;
    public float Value { get; private set; }

    internal FloatElement(string name, float value, float min, float max, Action<float> callback) : base(name)
    {
        Value = value; this.min = min; this.max = max; this.callback = callback;
    }

    public void SetValue(float value) { Value = Mathf.Clamp(value, min, max); callback?.Invoke(Value); }
}
