using System.Collections.Generic;
using UnityEngine;

namespace ZalveZo
{
    /// <summary>
    /// Geometry grouped per material: every builder call for one material lands in the same
    /// MeshBuilder, and FlushAll turns each group into objects under the root. Lit batches
    /// cast shadows; unlit ones (the neon) don't.
    /// </summary>
    public class BatchSet
    {
        // Vertices per object: a batch past this is split so each piece keeps 16-bit indices.
        const int MaxVertices = 65000;

        readonly Transform root;
        readonly string name;
        readonly bool lit;
        readonly Dictionary<Material, MeshBuilder> batches = new Dictionary<Material, MeshBuilder>();
        readonly List<Material> order = new List<Material>();

        public BatchSet(Transform root, string name, bool lit)
        {
            this.root = root;
            this.name = name;
            this.lit  = lit;
        }

        /// <summary>The MeshBuilder collecting this material's geometry.</summary>
        public MeshBuilder For(Material material)
        {
            if (!batches.TryGetValue(material, out var mb))
            {
                mb = new MeshBuilder();
                batches.Add(material, mb);
                order.Add(material);
            }
            return mb;
        }

        /// <summary>Turns every batch into objects under the root and starts empty again.</summary>
        public void FlushAll()
        {
            foreach (var material in order)
            {
                var parts = Split(batches[material]);
                for (int k = 0; k < parts.Count; k++)
                {
                    string part = parts.Count > 1 ? $"{name}_{material.name}_{k}" : $"{name}_{material.name}";
                    parts[k].Emit(root, part, material, lit);
                }
            }
            batches.Clear();
            order.Clear();
        }

        // The batch in pieces of at most MaxVertices vertices, whole triangles to a piece.
        private static List<MeshBuilder> Split(MeshBuilder mb)
        {
            var parts = new List<MeshBuilder>();
            if (mb.Triangles.Count == 0) return parts;
            if (mb.VertexCount <= MaxVertices) { parts.Add(mb); return parts; }
            var map = new int[mb.VertexCount];
            var owner = new int[mb.VertexCount];
            var part = new MeshBuilder();
            parts.Add(part);
            for (int t = 0; t < mb.Triangles.Count; t += 3)
            {
                int fresh = 0;
                for (int k = 0; k < 3; k++) if (owner[mb.Triangles[t + k]] != parts.Count) fresh++;
                if (part.VertexCount + fresh > MaxVertices)
                {
                    part = new MeshBuilder();
                    parts.Add(part);
                }
                for (int k = 0; k < 3; k++)
                {
                    int v = mb.Triangles[t + k];
                    if (owner[v] != parts.Count)
                    {
                        owner[v] = parts.Count;
                        map[v] = part.VertexCount;
                        part.Vertices.Add(mb.Vertices[v]);
                        part.Normals.Add(mb.Normals[v]);
                        part.UVs.Add(mb.UVs[v]);
                    }
                    part.Triangles.Add(map[v]);
                }
            }
            return parts;
        }
    }
}
