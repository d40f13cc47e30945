/* Stand-in for the game's Il2CppSLZ.Marrow.Combat written for this project: an attack, and the
   impact properties of a body, which keep every attack received and the damage they add up to. */
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Combat;

public class Attack
{
    public float damage;
    public Vector3 normal, origin, direction;
    public Collider collider;
    public AttackType attackType;
}

public class ImpactProperties : MonoBehaviour
{
    public readonly List<Attack> attacks = new List<Attack>();

    public void ReceiveAttack(Attack attack) => attacks.Add(attack);
}
