/* Stand-in for Unity's Input System written for this project: the keyboard and the keys the mod
   reads; the host sets isPressed and wasPressedThisFrame each frame. */
namespace UnityEngine.InputSystem;

public class KeyControl
{
    public bool isPressed { get; set; }
    public bool wasPressedThisFrame { get; set; }
}

public class Keyboard
{
    public static Keyboard current { get; set; } = new();

    public KeyControl wKey { get; } = new();
    public KeyControl aKey { get; } = new();
    public KeyControl sKey { get; } = new();
    public KeyControl dKey { get; } = new();
    public KeyControl upArrowKey { get; } = new();
    public KeyControl downArrowKey { get; } = new();
    public KeyControl leftArrowKey { get; } = new();
    public KeyControl rightArrowKey { get; } = new();
    public KeyControl spaceKey { get; } = new();
    public KeyControl fKey { get; } = new();
    public KeyControl cKey { get; } = new();
    public KeyControl leftCtrlKey { get; } = new();
    public KeyControl mKey { get; } = new();
    public KeyControl nKey { get; } = new();
    public KeyControl jKey { get; } = new();
    public KeyControl lKey { get; } = new();
    public KeyControl kKey { get; } = new();
}
