/* Stand-in for the game's Il2CppSLZ.Marrow.Data written for this project: kinds of attack. */
namespace Il2CppSLZ.Marrow.Data;

public enum AttackType
{
    None,
    Blunt
}
