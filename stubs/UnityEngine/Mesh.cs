/* Stand-in for UnityEngine written for this project: Mesh keeps what it is given (vertices,
   normals, uv, triangles per submesh, bounds) and answers it back; Instantiate copies it. */
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class Mesh : Object
{
    private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
    private Vector2[] uvs = new Vector2[0];
    private List<int[]> subs = new() { new int[0] };

    public Il2CppStructArray<Vector3> vertices { get => verts.ToArray(); set => verts = value.ToArray(); }
    public Il2CppStructArray<Vector3> normals { get => norms.ToArray(); set => norms = value.ToArray(); }
    public Il2CppStructArray<Vector2> uv { get => uvs.ToArray(); set => uvs = value.ToArray(); }
    public Bounds bounds { get; set; }
    public bool isReadable { get; set; } = true;

    public int subMeshCount
    {
        get => subs.Count;
        set
        {
            while (subs.Count > value && subs.Count > 1) subs.RemoveAt(subs.Count - 1);
            while (subs.Count < value) subs.Add(new int[0]);
        }
    }

    // All submeshes' indices in order; setting replaces submesh 0.
    public Il2CppStructArray<int> triangles { get => subs.SelectMany(s => s).ToArray(); set => SetTriangles(value, 0); }

    public void SetTriangles(Il2CppStructArray<int> indices, int submesh)
    {
        subs[submesh] = indices.ToArray();
        RecalculateBounds();
    }

    public int[] GetTriangles(int submesh) => subs[submesh].ToArray();

    public void MarkDynamic() { }

    internal void RecalculateBounds()
    {
        if (verts.Length == 0) { bounds = default; return; }
        var b = new Bounds(verts[0], Vector3.zero);
        foreach (var v in verts) b.Encapsulate(v);
        bounds = b;
    }

    // Area-weighted vertex normals from the faces (Unity's winding: normal = (b - a) x (c - a)).
    public void RecalculateNormals()
    {
        var n = new Vector3[verts.Length];
        foreach (var s in subs)
            for (int i = 0; i + 2 < s.Length; i += 3)
            {
                var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
            }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        norms = n;
    }

    internal Mesh Copy() => new()
    {
        name = name, verts = verts.ToArray(), norms = norms.ToArray(), uvs = uvs.ToArray(),
        subs = subs.Select(s => s.ToArray()).ToList(), bounds = bounds, isReadable = isReadable,
    };
}
