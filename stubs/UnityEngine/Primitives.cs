// Stand-in for GameObject.CreatePrimitive: a GameObject with a MeshFilter holding a coarse mesh of
// the shape (unit size, centred, as in Unity), a MeshRenderer and the matching collider.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject shape = new GameObject(type.ToString());
            Mesh mesh = PrimitiveMesh(type);
            shape.AddComponent<MeshFilter>().sharedMesh = mesh;
            shape.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: shape.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: shape.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: shape.AddComponent<BoxCollider>(); break;
                // In this stub a plane or quad only gets a MeshCollider on the coarse mesh.
                default: shape.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return shape;
        }

        // Rings of eight points around the y axis: a sphere of radius 0.5, a cylinder or capsule
        // of radius 0.5 from y -1 to 1; a cube of side 1; a quad of side 1 facing -z.
        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            List<Vector3> points = new List<Vector3>();
            List<int> triangles = new List<int>();
            if (type == PrimitiveType.Cube)
            {
                for (int i = 0; i < 8; i++) points.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                triangles.AddRange(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
            }
            else if (type == PrimitiveType.Quad || type == PrimitiveType.Plane)
            {
                float half = type == PrimitiveType.Plane ? 5f : 0.5f;
                for (int i = 0; i < 4; i++)
                {
                    float a = (i & 1) == 0 ? -half : half, b = (i & 2) == 0 ? -half : half;
                    points.Add(type == PrimitiveType.Plane ? new Vector3(a, 0f, b) : new Vector3(a, b, 0f));
                }
                triangles.AddRange(new[] { 0, 3, 1, 0, 2, 3 });
            }
            else
            {
                // The capsule gets the same flat-capped cylinder as Cylinder. Unity's capsule has
                // hemispherical ends, though its collider is also a CapsuleCollider.
                float[] heights = type == PrimitiveType.Sphere ? new[] { -0.35f, 0f, 0.35f } : new[] { -1f, 1f };
                foreach (float y in heights)
                {
                    float radius = type == PrimitiveType.Sphere ? Mathf.Sqrt(0.25f - y * y) : 0.5f;
                    for (int i = 0; i < 8; i++) points.Add(new Vector3(Mathf.Cos(i * Mathf.PI / 4f) * radius, y, Mathf.Sin(i * Mathf.PI / 4f) * radius));
                }
                float end = type == PrimitiveType.Sphere ? 0.5f : 1f;
                points.Add(new Vector3(0f, -end, 0f));
                points.Add(new Vector3(0f, end, 0f));
                int rings = heights.Length, bottom = rings * 8, top = bottom + 1;
                for (int r = 0; r + 1 < rings; r++)
                    for (int i = 0; i < 8; i++)
                    {
                        int a = r * 8 + i, b = r * 8 + (i + 1) % 8;
                        triangles.AddRange(new[] { a, a + 8, b, b, a + 8, b + 8 });
                    }
                for (int i = 0; i < 8; i++)
                {
                    triangles.AddRange(new[] { bottom, i, (i + 1) % 8 });
                    triangles.AddRange(new[] { top, (rings - 1) * 8 + (i + 1) % 8, (rings - 1) * 8 + i });
                }
            }
            // No UVs are set, so texture lookups on these meshes differ from Unity's primitives,
            // which carry UVs.
            Mesh mesh = new Mesh { name = type.ToString(), vertices = points.ToArray() };
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
