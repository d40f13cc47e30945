/* Stand-in for UnityEngine written for this project: the UnityEngine.Rendering enums a renderer keeps. */
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off = 0, On = 1 }
public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
