// Stand-in for UnityEngine.Mesh: holds vertex data and computes normals (area-weighted face
// normals) and tangents (from the UV layout) as Unity does; nothing is uploaded or drawn.
namespace UnityEngine
{
    public class Mesh : Object
    {
        private int[] indices = new int[0];
        /// <summary>
        /// These arrays are handed out and stored as they are, so writing into a returned array
        /// changes the mesh; Unity's getters return copies and its setters copy the data in.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public int[] triangles
        {
            get => (int[])indices.Clone();
            set
            {
                // An index outside the vertices throws here, where Unity logs an error instead; a
                // count not divisible by three is accepted here, where Unity rejects it.
                foreach (int index in value) if (index < 0 || index >= vertices.Length) throw new System.ArgumentException("Mesh.triangles is out of bounds.");
                indices = (int[])value.Clone();
            }
        }
        public int vertexCount => vertices.Length;
        public bool isReadable { get; set; } = true;
        public void GetVertices(System.Collections.Generic.List<Vector3> list) { list.Clear(); list.AddRange(vertices); }
        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0) return default;
                Bounds box = new Bounds(vertices[0], Vector3.zero);
                foreach (Vector3 vertex in vertices) box.Encapsulate(vertex);
                return box;
            }
        }

        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                Vector3 face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                sums[a] += face; sums[b] += face; sums[c] += face;
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normals = sums;
        }

        public void RecalculateTangents()
        {
            Vector3[] sums = new Vector3[vertices.Length], bitangents = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < indices.Length && uv.Length == vertices.Length; i += 3)
            {
                int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                Vector3 e1 = vertices[b] - vertices[a], e2 = vertices[c] - vertices[a];
                Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
                float determinant = d1.x * d2.y - d2.x * d1.y;
                if (Mathf.Abs(determinant) < 1e-12f) continue;
                Vector3 tangent = (e1 * d2.y - e2 * d1.y) / determinant, bitangent = (e2 * d1.x - e1 * d2.x) / determinant;
                sums[a] += tangent; sums[b] += tangent; sums[c] += tangent;
                bitangents[a] += bitangent; bitangents[b] += bitangent; bitangents[c] += bitangent;
            }
            Vector4[] result = new Vector4[vertices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 normal = i < normals.Length ? normals[i] : Vector3.zero;
                Vector3 tangent = (sums[i] - normal * Vector3.Dot(normal, sums[i])).normalized;
                float handedness = Vector3.Dot(Vector3.Cross(normal, tangent), bitangents[i]) < 0 ? -1 : 1;
                result[i] = new Vector4(tangent.x, tangent.y, tangent.z, handedness);
            }
            tangents = result;
        }

        public void RecalculateBounds() { }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }
}
