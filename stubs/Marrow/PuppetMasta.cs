/* Stand-in for the game's Il2CppSLZ.Marrow.PuppetMasta written for this project: an NPC's
   behaviour and its health (hit points; Kill takes them all). */
namespace Il2CppSLZ.Marrow.PuppetMasta;

public class BehaviourBaseNav
{
    public SubBehaviourHealth health = new SubBehaviourHealth();
}

public class SubBehaviourHealth
{
    public float cur_hp = 100f;

    public void Kill() => cur_hp = 0f;
}
