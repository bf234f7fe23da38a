// Stand-in for the Unity engine: GameObject.CreatePrimitive. A primitive is an object named after
// its type with a MeshFilter holding Unity's built-in mesh of that shape (shared by all
// primitives, as the built-in meshes are), a MeshRenderer with the default material, and the
// matching collider.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only three of Unity's primitive types are declared here, with Unity's values; Unity also has
    /// Capsule (1), Cube (3) and Plane (4).
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Quad = 5 }

    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_PrimitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_DefaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!s_PrimitiveMeshes.TryGetValue(type, out var mesh) || mesh == null)
                s_PrimitiveMeshes[type] = mesh = BuildPrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_DefaultMaterial == null) s_DefaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        /// <summary>Quad: 1x1 in the XY plane facing -Z. Sphere: radius 0.5. Cylinder: radius 0.5, height 2, along Y.</summary>
        static Mesh BuildPrimitiveMesh(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            // The sphere and cylinder are built here from 24 segments (and 16 rings for the
            // sphere), so their vertex counts and order need not match Unity's built-in meshes.
            const int seg = 24, rings = 16;
            if (type == PrimitiveType.Quad)
            {
                v.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) });
                uv.AddRange(new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) });
                tris.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
            }
            else if (type == PrimitiveType.Sphere)
            {
                for (int r = 0; r <= rings; r++)
                    for (int s = 0; s <= seg; s++)
                    {
                        float lat = Mathf.PI * r / rings, lon = 2f * Mathf.PI * s / seg;
                        v.Add(new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), -Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon)) * 0.5f);
                        uv.Add(new Vector2(s / (float)seg, r / (float)rings));
                    }
                for (int r = 0; r < rings; r++)
                    for (int s = 0; s < seg; s++)
                    {
                        int a = r * (seg + 1) + s, b = a + seg + 1;
                        // The triangles that would collapse onto a pole are left out.
                        if (r > 0) tris.AddRange(new[] { a, b, a + 1 });
                        if (r < rings - 1) tris.AddRange(new[] { a + 1, b, b + 1 });
                    }
            }
            else
            {
                for (int s = 0; s <= seg; s++)
                {
                    float lon = 2f * Mathf.PI * s / seg, x = Mathf.Cos(lon) * 0.5f, z = Mathf.Sin(lon) * 0.5f;
                    v.Add(new Vector3(x, -1f, z)); uv.Add(new Vector2(s / (float)seg, 0f));
                    v.Add(new Vector3(x, 1f, z)); uv.Add(new Vector2(s / (float)seg, 1f));
                }
                for (int s = 0; s < seg; s++)
                    tris.AddRange(new[] { 2 * s, 2 * s + 1, 2 * s + 2, 2 * s + 2, 2 * s + 1, 2 * s + 3 });
                foreach (float y in new[] { -1f, 1f })
                {
                    int centre = v.Count;
                    v.Add(new Vector3(0f, y, 0f)); uv.Add(new Vector2(0.5f, 0.5f));
                    for (int s = 0; s <= seg; s++)
                    {
                        float lon = 2f * Mathf.PI * s / seg;
                        v.Add(new Vector3(Mathf.Cos(lon) * 0.5f, y, Mathf.Sin(lon) * 0.5f));
                        uv.Add(new Vector2(0.5f + Mathf.Cos(lon) * 0.5f, 0.5f + Mathf.Sin(lon) * 0.5f));
                    }
                    for (int s = 0; s < seg; s++) tris.AddRange(new[] { centre, centre + 1 + s, centre + 2 + s });
                }
            }
            // Every shape is convex around the origin: a triangle whose front face (clockwise, as
            // Unity winds them) looks inwards is turned round.
            for (int i = 0; type != PrimitiveType.Quad && i < tris.Count; i += 3)
            {
                Vector3 a = v[tris[i]], b = v[tris[i + 1]], c = v[tris[i + 2]];
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), a + b + c) < 0f)
                {
                    int t = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = t;
                }
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
