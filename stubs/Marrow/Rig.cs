/* Stand-in for the game's Il2CppSLZ.Marrow written for this project: the player's rig as
   components the host's level builds and wires (remap rig, physics rig with its feet, hands,
   controllers). The rig's health drops by the damage taken; Teleport moves the rig so its feet
   stand at the point. */
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public class RigManager : MonoBehaviour
{
    public RemapRig remapHeptaRig;
    public PhysicsRig physicsRig;
    public Health health = new Health();

    // Moves the rig's root by the offset from its feet to the point (the root itself when it has
    // no feet); zeroVelocity stops every rigidbody of the rig.
    public void Teleport(Vector3 feetPosition, bool zeroVelocity)
    {
        var feet = physicsRig != null && physicsRig.feet != null ? physicsRig.feet.transform.position : transform.position;
        transform.position += feetPosition - feet;
        if (zeroVelocity)
            foreach (var rb in GetComponentsInChildren<Rigidbody>(true)) rb.velocity = Vector3.zero;
    }
}

// The player's health; it never goes below zero.
public class Health
{
    public float curr_Health = 100f;

    public void TAKEDAMAGE(float damage) => curr_Health = Mathf.Max(0f, curr_Health - damage);
}

public class RemapRig : MonoBehaviour
{
    public float maxVelocity = 2.5f;
    public bool jumpEnabled = true;
}

public class PhysicsRig : MonoBehaviour
{
    public GameObject feet;
}

public class Hand : MonoBehaviour
{
    public GameObject m_CurrentAttachedGO;
}

// One controller; the host sets its input fields each frame.
public class BaseController : MonoBehaviour
{
    public float _solvedGrip;
    public float gripForce;
    public Vector2 thumbstick;
    public bool aButton, primaryButton, secondaryButton;

    public float GetGripForce() => gripForce;
    public Vector2 GetThumbStickAxis() => thumbstick;
    public bool GetAButton() => aButton;
    public bool GetPrimaryInteractionButton() => primaryButton;
    public bool GetSecondaryInteractionButton() => secondaryButton;
}
