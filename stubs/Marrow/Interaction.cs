/* Stand-in for the game's Il2CppSLZ.Marrow.Interaction written for this project: the marker of a
   whole game entity (a prop or NPC) that networked sync looks up from its rigidbodies. */
using UnityEngine;

namespace Il2CppSLZ.Marrow.Interaction;

public class MarrowEntity : MonoBehaviour
{
}
