/* Stand-in for the game's Il2CppSLZ.Marrow.AI written for this project: an NPC's brain, whose
   behaviour carries the health that damage lowers. */
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Il2CppSLZ.Marrow.AI;

public class AIBrain : MonoBehaviour
{
    public BehaviourBaseNav behaviour = new BehaviourBaseNav();

    public void DealDamage(float damage) => behaviour.health.cur_hp = Mathf.Max(0f, behaviour.health.cur_hp - damage);
}
