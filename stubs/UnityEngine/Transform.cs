/* Stand-in for UnityEngine written for this project: Transform, a local pose (position, rotation,
   scale) under an optional parent; world = parent.localToWorld * (T * R * S), as in Unity. */
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    private Transform parentT;

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => parentT; set => SetParent(value); }

    // The world pose stays as it was.
    public void SetParent(Transform p)
    {
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        parentT?.children.Remove(this);
        // No check keeps p from being this transform or one of its descendants, which Unity
        // refuses; a loop made here sends recursive getters such as root and position round it
        // without end.
        parentT = p;
        p?.children.Add(this);
        position = pos;
        rotation = rot;
        var ps = p == null ? Vector3.one : p.lossyScale;
        localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
    }

    private static float Div(float a, float b) => b == 0f ? 0f : a / b;

    public Vector3 position
    {
        get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
        set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentT == null ? localRotation : parentT.rotation * localRotation;
        set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
    }

    public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

    /// <summary>
    /// These four are read-only here, while Unity's Transform lets eulerAngles, forward, up and
    /// right each be set.
    /// </summary>
    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;
    public Transform root => parentT == null ? this : parentT.root;

    public bool IsChildOf(Transform p)
    {
        for (var t = this; t != null; t = t.parentT) if (t == p) return true;
        return false;
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
            return parentT == null ? local : parentT.localToWorldMatrix * local;
        }
    }

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (parentT != null) p = parentT.InverseTransformPoint(p);
        var q = Quaternion.Inverse(localRotation) * (p - localPosition);
        return new Vector3(Div(q.x, localScale.x), Div(q.y, localScale.y), Div(q.z, localScale.z));
    }
}
