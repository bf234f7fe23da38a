// Stand-in for the Unity engine: Mesh and BoneWeight. A mesh holds its vertex data and
// sub-mesh index lists; nothing is uploaded or drawn. Getters hand out copies, as Unity does.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
    }

    public sealed class Mesh : Object
    {
        // Arrays are replaced, never changed in place, so a copy made by Instantiate may share them.
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Vector2[] _uv = new Vector2[0];
        Vector2[] _uv2 = new Vector2[0];
        Color[] _colors = new Color[0];
        BoneWeight[] _boneWeights = new BoneWeight[0];
        Matrix4x4[] _bindposes = new Matrix4x4[0];
        int[][] _subMeshes = { new int[0] };

        public Mesh() { }

        // Read without copying by the physics queries (the arrays are never changed in place).
        internal Vector3[] VerticesNoCopy => _vertices;
        internal int[][] SubMeshesNoCopy => _subMeshes;

        /// <summary>
        /// In Unity a mesh imported without Read/Write enabled reports false.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = Copy(value); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])_boneWeights.Clone(); set => _boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = Copy(value); }

        public int subMeshCount
        {
            get => _subMeshes.Length;
            set
            {
                var next = new int[Mathf.Max(0, value)][];
                for (int i = 0; i < next.Length; i++) next[i] = i < _subMeshes.Length ? _subMeshes[i] : new int[0];
                _subMeshes = next;
            }
        }

        /// <summary>All sub-meshes' triangles in one list; setting it leaves one sub-mesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                _subMeshes = new[] { Copy(value) };
                RecalculateBounds();
            }
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // A sub-mesh index past the end adds empty sub-meshes here; Unity reports it out of
            // bounds and sets nothing, so subMeshCount must be raised first there.
            if (submesh >= _subMeshes.Length) subMeshCount = submesh + 1;
            var next = (int[][])_subMeshes.Clone();
            // Indices are not checked against the vertex count here; Unity rejects indices that
            // refer to vertices out of range.
            next[submesh] = Copy(triangles);
            _subMeshes = next;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) =>
            SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => _tangents = inTangents.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Channels other than 0 and 1 are dropped silently here; Unity keeps UV channels 0 to
            // 7.
            if (channel == 0) _uv = uvs.ToArray();
            else if (channel == 1) _uv2 = uvs.ToArray();
        }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _tangents = new Vector4[0];
            _uv = new Vector2[0];
            _uv2 = new Vector2[0];
            _colors = new Color[0];
            _boneWeights = new BoneWeight[0];
            _subMeshes = new[] { new int[0] };
            bounds = new Bounds();
        }

        /// <summary>
        /// In Unity this is only a GPU buffer hint, so the empty body changes nothing that can be
        /// read back.
        /// </summary>
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Each vertex normal is the normalised sum of the face normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]).normalized;
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>Tangents along the U direction of each triangle, w = handedness.</summary>
        public void RecalculateTangents()
        {
            var t = new Vector3[_vertices.Length];
            var b = new Vector3[_vertices.Length];
            bool hasUv = _uv.Length == _vertices.Length;
            foreach (var tris in _subMeshes)
            {
                for (int i = 0; hasUv && i + 2 < tris.Length; i += 3)
                {
                    int i0 = tris[i], i1 = tris[i + 1], i2 = tris[i + 2];
                    Vector3 e1 = _vertices[i1] - _vertices[i0], e2 = _vertices[i2] - _vertices[i0];
                    Vector2 d1 = _uv[i1] - _uv[i0], d2 = _uv[i2] - _uv[i0];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 sdir = (e1 * d2.y - e2 * d1.y) * r, tdir = (e2 * d1.x - e1 * d2.x) * r;
                    t[i0] += sdir; t[i1] += sdir; t[i2] += sdir;
                    b[i0] += tdir; b[i1] += tdir; b[i2] += tdir;
                }
            }
            var result = new Vector4[_vertices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 n = i < _normals.Length ? _normals[i] : Vector3.up;
                Vector3 tan = (t[i] - n * Vector3.Dot(n, t[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t[i]), b[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(tan.x, tan.y, tan.z, w);
            }
            _tangents = result;
        }
    }
}
