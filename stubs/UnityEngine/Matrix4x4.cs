/* Stand-in for UnityEngine written for this project: Matrix4x4 for transform poses (TRS, product
   and MultiplyPoint3x4). Elements are mRC (row R, column C). */
namespace UnityEngine;

public struct Matrix4x4
{
    public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

    /// <summary>
    /// This indexer is internal here, and an out-of-range row or column falls to index 3. Unity's
    /// indexer is public and throws IndexOutOfRangeException.
    /// </summary>
    internal float this[int r, int c]
    {
        get => r switch
        {
            0 => c switch { 0 => m00, 1 => m01, 2 => m02, _ => m03 },
            1 => c switch { 0 => m10, 1 => m11, 2 => m12, _ => m13 },
            2 => c switch { 0 => m20, 1 => m21, 2 => m22, _ => m23 },
            _ => c switch { 0 => m30, 1 => m31, 2 => m32, _ => m33 },
        };
        set
        {
            switch (r * 4 + c)
            {
                case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
                case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
                case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
                case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break;
            }
        }
    }

    public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
    {
        var r = q * Vector3.right;
        var u = q * Vector3.up;
        var f = q * Vector3.forward;
        return new Matrix4x4
        {
            m00 = r.x * s.x, m01 = u.x * s.y, m02 = f.x * s.z, m03 = t.x,
            m10 = r.y * s.x, m11 = u.y * s.y, m12 = f.y * s.z, m13 = t.y,
            m20 = r.z * s.x, m21 = u.z * s.y, m22 = f.z * s.z, m23 = t.z,
            m33 = 1f,
        };
    }

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
        var m = new Matrix4x4();
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
        return m;
    }

    public Vector3 MultiplyPoint3x4(Vector3 p) => new(
        m00 * p.x + m01 * p.y + m02 * p.z + m03,
        m10 * p.x + m11 * p.y + m12 * p.z + m13,
        m20 * p.x + m21 * p.y + m22 * p.z + m23);
}
