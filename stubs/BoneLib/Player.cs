/* Stand-in for BoneLib written for this project: the local player's head, rig, hands and
   controllers, set by the host's level. */
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib;

public static class Player
{
    public static Transform Head { get; set; }
    public static RigManager RigManager { get; set; }
    public static PhysicsRig PhysicsRig { get; set; }
    public static Hand LeftHand { get; set; }
    public static Hand RightHand { get; set; }
    public static BaseController LeftController { get; set; }
    public static BaseController RightController { get; set; }
}
