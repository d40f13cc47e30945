/* Stand-in for the game's Il2CppSLZ.Marrow.Pool written for this project: the mod names this
   namespace in a using but takes no type from it; C# has no empty namespaces, so this placeholder
   makes it exist. */
namespace Il2CppSLZ.Marrow.Pool;

internal class Placeholder
{
}
