// Stand-in for the host: Rhino's boundary representation as far as Elytra calls it. A Brep is a
// list of faces with their edges and vertices; faces are not joined to one another.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum PointFaceRelation { Exterior, Interior }

    public enum PipeCapMode { None, Flat }

    public class Brep : GeometryBase
    {
        private readonly List<BrepFace> faces = new List<BrepFace>();
        private readonly List<BrepEdge> edges = new List<BrepEdge>();
        private readonly List<BrepVertex> vertices = new List<BrepVertex>();

        public IReadOnlyList<BrepFace> Faces => faces;
        public IEnumerable<BrepEdge> Edges => edges;
        public IReadOnlyList<BrepVertex> Vertices => vertices;

        /// <summary>Adds a face with one edge per curve and one vertex at the start of each edge.</summary>
        internal void AddFace(BrepFace face, IEnumerable<Curve> edgeCurves)
        {
            faces.Add(face);
            foreach (var c in edgeCurves)
            {
                edges.Add(new BrepEdge(c));
                vertices.Add(new BrepVertex { Location = c.PointAtStart });
            }
        }

        /// <summary>Adds copies of the other Brep's faces, edges and vertices.</summary>
        public void Append(Brep other)
        {
            faces.AddRange(other.faces.Select(f => (BrepFace)f.Duplicate()));
            edges.AddRange(other.edges.Select(e => (BrepEdge)e.DuplicateCurve()));
            vertices.AddRange(other.vertices.Select(v => new BrepVertex { Location = v.Location }));
        }

        public Brep DuplicateBrep()
        {
            var copy = new Brep();
            copy.Append(this);
            return copy;
        }

        public override bool IsValid => faces.Count > 0 && faces.All(f => f.IsValid);

        public override bool Transform(Transform xform)
        {
            faces.ForEach(f => f.Transform(xform));
            edges.ForEach(e => e.Transform(xform));
            vertices.ForEach(v => v.Location = xform.Apply(v.Location, 1.0));
            return true;
        }

        /// <summary>A flat triangle; null when two corners meet or the three lie on a line.</summary>
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, double tolerance)
        {
            var loop = new List<Point3d> { corner1, corner2, corner3 };
            if (Enumerable.Range(0, 3).Any(i => loop[i].DistanceTo(loop[(i + 1) % 3]) <= tolerance)) return null;
            if (!BrepFace.PlaneOf(loop, tolerance, out Plane plane)) return null;
            var brep = new Brep();
            brep.AddFace(new BrepFace(loop, plane), Enumerable.Range(0, 3).Select(i => new LineCurve(loop[i], loop[(i + 1) % 3])));
            return brep;
        }

        /// <summary>The bilinear face on four corners; null when a side or the area vanishes.</summary>
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            var c = new[] { corner1, corner2, corner3, corner4 };
            if (Enumerable.Range(0, 4).Any(i => c[i].DistanceTo(c[(i + 1) % 4]) <= tolerance)) return null;
            var surface = NurbsSurface.CreateFromCorners(corner1, corner2, corner3, corner4);
            return surface.Area() <= tolerance * tolerance ? null : surface.ToBrep();
        }

        /// <summary>One planar face bounded by the curve, its pieces as edges; null when the curve
        /// is open or not planar.</summary>
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            if (inputLoop == null || !inputLoop.IsClosed(tolerance)) return null;
            var loop = inputLoop.Points.Take(inputLoop.Points.Count - 1).ToList();
            if (!BrepFace.PlaneOf(loop, tolerance, out Plane plane)) return null;
            if (loop.Any(p => Math.Abs((p - plane.Origin) * plane.ZAxis) > tolerance)) return null;
            var brep = new Brep();
            brep.AddFace(new BrepFace(loop, plane), inputLoop.EdgePieces().Select(c => c.DuplicateCurve()));
            return new[] { brep };
        }

        /// <summary>A tube of the given radius around each straight piece of the rail, with flat
        /// end discs on each tube when the cap mode is Flat and the rail is open.</summary>
        public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail,
            double absoluteTolerance, double angleToleranceRadians)
        {
            if (rail == null || radius <= 0) return null;
            bool open = !rail.IsClosed(absoluteTolerance);
            var tubes = new List<Brep>();
            for (int i = 1; i < rail.Points.Count; i++)
            {
                Point3d a = rail.Points[i - 1];
                Vector3d axis = rail.Points[i] - a;
                if (axis.Length <= absoluteTolerance) continue;
                Vector3d x = Vector3d.CrossProduct(axis, Math.Abs(axis.Z) < 0.9 * axis.Length ? Vector3d.ZAxis : new Vector3d(1, 0, 0));
                var circle = new Ellipse(new Plane(a, x, Vector3d.CrossProduct(axis, x)), radius, radius).ToNurbsCurve();
                var tube = Surface.CreateExtrusion(circle, axis).ToBrep();
                var disc = cap == PipeCapMode.Flat && open ? CreatePlanarBreps(circle, absoluteTolerance)?[0] : null;
                if (disc != null)
                {
                    tube.Append(disc);
                    disc.Transform(Geometry.Transform.Translation(axis));
                    tube.Append(disc);
                }
                tubes.Add(tube);
            }
            return tubes.ToArray();
        }
    }

    /// <summary>A face: an untrimmed surface, or a planar region bounded by a closed loop (its
    /// surface is then the loop's bounding rectangle in its plane).</summary>
    public class BrepFace : Surface
    {
        private Surface surface;
        private List<Point3d> loop;

        internal BrepFace(Surface surface, List<Point3d> loop) { this.surface = surface; this.loop = loop; }

        internal BrepFace(List<Point3d> loop, Plane plane)
        {
            this.loop = loop;
            var xs = loop.Select(p => (p - plane.Origin) * plane.XAxis).ToList();
            var ys = loop.Select(p => (p - plane.Origin) * plane.YAxis).ToList();
            surface = NurbsSurface.CreateFromCorners(plane.PointAt(xs.Min(), ys.Min()), plane.PointAt(xs.Max(), ys.Min()),
                plane.PointAt(xs.Max(), ys.Max()), plane.PointAt(xs.Min(), ys.Max()));
        }

        /// <summary>The plane of a loop from its Newell normal; false when the loop has no area.</summary>
        internal static bool PlaneOf(List<Point3d> loop, double tolerance, out Plane plane)
        {
            Vector3d n = VectorArea(loop);
            var origin = new Point3d(loop.Average(p => p.X), loop.Average(p => p.Y), loop.Average(p => p.Z));
            Vector3d x = loop[0] - origin;
            plane = new Plane(origin, x, Vector3d.CrossProduct(n, x));
            return loop.Count > 2 && n.Length > tolerance * tolerance && x.Length > 0;
        }

        private static Vector3d VectorArea(List<Point3d> loop)
        {
            var sum = Vector3d.Zero;
            for (int i = 0; i < loop.Count; i++)
                sum += Vector3d.CrossProduct(loop[i] - loop[0], loop[(i + 1) % loop.Count] - loop[0]);
            return sum * 0.5;
        }

        public PointFaceRelation IsPointOnFace(double u, double v)
        {
            Interval du = Domain(0), dv = Domain(1);
            bool inside = u >= du.T0 && u <= du.T1 && v >= dv.T0 && v <= dv.T1;
            return inside ? PointFaceRelation.Interior : PointFaceRelation.Exterior;
        }

        public override Interval Domain(int direction) => surface.Domain(direction);
        public override Point3d PointAt(double u, double v) => surface.PointAt(u, v);
        internal override void Derivatives(double u, double v, out Vector3d su, out Vector3d sv) => surface.Derivatives(u, v, out su, out sv);
        internal override List<Curve> Sides() => surface.Sides();
        internal override double Area() => loop != null ? VectorArea(loop).Length : surface.Area();

        public override bool IsValid => surface.IsValid && (loop == null || loop.All(p => p.IsValid));

        public override bool Transform(Transform xform)
        {
            surface = surface.Duplicate();
            surface.Transform(xform);
            loop = loop?.Select(p => xform.Apply(p, 1.0)).ToList();
            return true;
        }

        /// <summary>Triangles covering the face: a fan from the loop's centre, or a grid on the surface.</summary>
        internal Mesh ToMesh(int divisions)
        {
            var mesh = new Mesh();
            if (loop != null)
            {
                mesh.Vertices.AddRange(loop);
                mesh.Vertices.Add(new Point3d(loop.Average(p => p.X), loop.Average(p => p.Y), loop.Average(p => p.Z)));
                for (int i = 0; i < loop.Count; i++) mesh.Faces.Add(new[] { i, (i + 1) % loop.Count, loop.Count });
                return mesh;
            }
            Interval du = Domain(0), dv = Domain(1);
            for (int j = 0; j <= divisions; j++)
                for (int i = 0; i <= divisions; i++)
                    mesh.Vertices.Add(PointAt(du.ParameterAt((double)i / divisions), dv.ParameterAt((double)j / divisions)));
            for (int j = 0; j < divisions; j++)
                for (int i = 0; i < divisions; i++)
                {
                    int a = j * (divisions + 1) + i, b = a + 1, c = a + divisions + 2, d = a + divisions + 1;
                    mesh.Faces.Add(new[] { a, b, c });
                    mesh.Faces.Add(new[] { a, c, d });
                }
            return mesh;
        }
    }

    public class BrepEdge : Curve
    {
        internal BrepEdge(Curve curve) : base(curve.Points) { }
    }

    public class BrepVertex
    {
        public Point3d Location { get; internal set; }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }

        /// <summary>The sum of the faces' true areas; null for no Brep.</summary>
        public static AreaMassProperties Compute(Brep brep) =>
            brep == null ? null : new AreaMassProperties { Area = brep.Faces.Sum(f => f.Area()) };
    }
}
