/* Stand-in for FluidLab written for this project: a liquid volume, a box given by its local center
   and size. A wrapper made from a volume's pointer shares that volume's fields, so it reads (and
   writes) the same values. */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using UnityEngine;

namespace FluidLab;

public class LiquidVolume : MonoBehaviour
{
    public Il2CppValueField<Vector3> center;
    public Il2CppValueField<Vector3> size;

    public LiquidVolume()
    {
        center = new Il2CppValueField<Vector3> { Value = Vector3.zero };
        size = new Il2CppValueField<Vector3> { Value = Vector3.one };
    }

    public LiquidVolume(IntPtr pointer) : base(pointer)
    {
        var volume = Il2CppObjectBase.FromPointer(pointer) as LiquidVolume
            ?? throw new ArgumentException("No LiquidVolume at this pointer");
        center = volume.center;
        size = volume.size;
    }
}
