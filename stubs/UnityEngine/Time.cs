/* Stand-in for UnityEngine written for this project: Time, whose clocks the host sets each frame. */
namespace UnityEngine;

public static class Time
{
    public static float deltaTime { get; set; }
    public static float time { get; set; }
    public static float realtimeSinceStartup { get; set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
}
