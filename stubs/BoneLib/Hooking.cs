/* Stand-in for BoneLib written for this project: the game's level and gun events, which the host
   raises through the Raise methods. */
using System;
using Il2CppSLZ.Marrow;

namespace BoneLib;

public struct LevelInfo
{
}

public static class Hooking
{
    public static event Action<LevelInfo> OnLevelLoaded;
    public static event Action OnLevelUnloaded;
    public static event Action<Gun> OnPostFireGun;

    public static void RaiseLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
    public static void RaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();
    public static void RaisePostFireGun(Gun gun) => OnPostFireGun?.Invoke(gun);
}
