/* Stand-in for UnityEngine written for this project: MeshFilter, Renderer and MeshRenderer keep
   what they are given; nothing is drawn. */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Components that only store a mesh, materials and shadow and probe settings; setting
/// sharedMaterial replaces the whole array.
/// </summary>
public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new(0);

    public Material sharedMaterial
    {
        get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
        set => sharedMaterials = new[] { value };
    }

    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public Transform probeAnchor { get; set; }
    public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
    public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
}

public class MeshRenderer : Renderer
{
}
