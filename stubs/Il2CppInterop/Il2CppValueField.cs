/* Stand-in for Il2CppInterop.Runtime written for this project: a value field of a wrapped object. */
namespace Il2CppInterop.Runtime.InteropTypes.Fields;

public class Il2CppValueField<T>
{
    public T Value { get; set; }
}
