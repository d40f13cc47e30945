/* Stand-in for the game's Il2CppSLZ.Marrow written for this project: a gun with its fire point,
   and a destructible prop whose health drops with each hit and which is destroyed at zero. */
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public class Gun : MonoBehaviour
{
    public Transform firePointTransform;
}

public class ObjectDestructible : MonoBehaviour
{
    public float health = 100f;

    public void TakeDamage(Vector3 normal, float damage, bool crit, AttackType type)
    {
        if (health <= 0f) return;
        health -= damage;
        if (health <= 0f) { health = 0f; Destroy(gameObject); }
    }
}
