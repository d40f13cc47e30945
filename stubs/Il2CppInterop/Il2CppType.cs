/* Stand-in for Il2CppInterop.Runtime written for this project: Il2CppType.From turns a managed type
   into the game-side Il2CppSystem.Type, which here just wraps the System.Type. */
namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(System.Type type) => new(type);
    }
}

namespace Il2CppSystem
{
    public class Type : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type(System.Type type) { ManagedType = type; }
        public System.Type ManagedType { get; }
    }
}
