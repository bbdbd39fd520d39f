// Stand-in for the host: Rhino's Mesh, MeshingParameters and RTree as far as Elytra calls them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class MeshingParameters
    {
        internal int Divisions { get; private set; }

        /// <summary>A coarse density: two divisions each way on surface faces.</summary>
        public static MeshingParameters FastRenderMesh => new MeshingParameters { Divisions = 2 };
    }

    /// <summary>A triangle mesh: vertices, and faces as triples of vertex indices.</summary>
    public class Mesh : GeometryBase
    {
        public List<Point3d> Vertices { get; } = new List<Point3d>();
        public List<int[]> Faces { get; } = new List<int[]>();

        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            Vertices.AddRange(other.Vertices);
            Faces.AddRange(other.Faces.Select(f => f.Select(i => i + offset).ToArray()));
        }

        /// <summary>One mesh per face of the Brep.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
            brep?.Faces.Select(f => f.ToMesh(meshingParameters.Divisions)).ToArray();

        public override bool IsValid => Faces.Count > 0 && Vertices.All(v => v.IsValid);

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = xform.Apply(Vertices[i], 1.0);
            return true;
        }
    }

    public class RTreeEventArgs : EventArgs
    {
        public int Id { get; internal set; }
    }

    /// <summary>A spatial index of boxes; searching scans them all.</summary>
    public class RTree
    {
        private readonly List<KeyValuePair<BoundingBox, int>> items = new List<KeyValuePair<BoundingBox, int>>();

        public bool Insert(BoundingBox box, int elementId)
        {
            items.Add(new KeyValuePair<BoundingBox, int>(box, elementId));
            return true;
        }

        /// <summary>Calls back once for each stored box that meets the search box; true when any did.</summary>
        public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        {
            bool found = false;
            foreach (var item in items.Where(i => i.Key.Intersects(box)))
            {
                callback(this, new RTreeEventArgs { Id = item.Value });
                found = true;
            }
            return found;
        }
    }
}
