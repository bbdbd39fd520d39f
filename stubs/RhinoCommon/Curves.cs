// Stand-in for the host: the curves of Rhino.Geometry that Elytra calls. Every curve is held as
// a polyline: lines and polylines exactly, arcs and ellipses sampled into Curve.Samples pieces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : IDisposable
    {
        public abstract bool Transform(Transform xform);

        public abstract bool IsValid { get; }

        /// <summary>
        /// Dispose here only suppresses finalization, whereas RhinoCommon's also releases the
        /// native geometry.
        /// </summary>
        public void Dispose() => GC.SuppressFinalize(this);
    }

    public class Curve : GeometryBase
    {
        internal const int Samples = 64;
        internal List<Point3d> Points = new List<Point3d>();
        /// <summary>The pieces a joined curve was made from, each running in the joined direction.</summary>
        internal List<Curve> Pieces;

        internal Curve(IEnumerable<Point3d> points) { Points.AddRange(points); }

        public Point3d PointAtStart => Points[0];
        public Point3d PointAtEnd => Points[Points.Count - 1];

        internal bool IsClosed(double tolerance) => Points.Count > 2 && PointAtStart.DistanceTo(PointAtEnd) <= tolerance;

        public double GetLength()
        {
            double length = 0;
            for (int i = 1; i < Points.Count; i++) length += Points[i - 1].DistanceTo(Points[i]);
            return length;
        }

        public override bool IsValid => Points.Count > 1 && Points.All(p => p.IsValid) && GetLength() > 0;

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Points.Count; i++) Points[i] = xform.Apply(Points[i], 1.0);
            Pieces?.ForEach(p => p.Transform(xform));
            return true;
        }

        public Curve DuplicateCurve()
        {
            var copy = (Curve)MemberwiseClone();
            copy.Points = new List<Point3d>(Points);
            copy.Pieces = Pieces?.Select(p => p.DuplicateCurve()).ToList();
            return copy;
        }

        internal Curve Reversed()
        {
            var copy = DuplicateCurve();
            copy.Points.Reverse();
            if (copy.Pieces != null)
            {
                copy.Pieces.Reverse();
                copy.Pieces = copy.Pieces.Select(p => p.Reversed()).ToList();
            }
            return copy;
        }

        /// <summary>The pieces a Brep built on this curve gets as edges: the joined pieces, or a
        /// polyline's sides.</summary>
        internal virtual List<Curve> EdgePieces() => Pieces ?? new List<Curve> { this };

        /// <summary>Chains the curves whose ends meet within the tolerance, reversing where needed,
        /// and returns one curve per chain.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            var left = inputCurves.Where(c => c != null && c.Points.Count > 1).Select(c => c.DuplicateCurve()).ToList();
            var result = new List<Curve>();
            while (left.Count > 0)
            {
                var chain = new List<Curve> { left[0] };
                left.RemoveAt(0);
                for (bool grew = true; grew;)
                {
                    grew = false;
                    for (int i = 0; i < left.Count && !grew; i++)
                    {
                        Curve c = left[i], next = null;
                        Point3d head = chain[0].PointAtStart, tail = chain[chain.Count - 1].PointAtEnd;
                        if (head.DistanceTo(tail) <= joinTolerance && (chain.Count > 1 || chain[0].Points.Count > 2)) break;
                        if (c.PointAtStart.DistanceTo(tail) <= joinTolerance) chain.Add(next = c);
                        else if (c.PointAtEnd.DistanceTo(tail) <= joinTolerance) chain.Add(next = c.Reversed());
                        else if (c.PointAtEnd.DistanceTo(head) <= joinTolerance) chain.Insert(0, next = c);
                        else if (c.PointAtStart.DistanceTo(head) <= joinTolerance) chain.Insert(0, next = c.Reversed());
                        if (next != null) { left.RemoveAt(i); grew = true; }
                    }
                }
                if (chain.Count == 1) { result.Add(chain[0]); continue; }
                var joined = new Curve(chain[0].Points) { Pieces = chain };
                foreach (var piece in chain.Skip(1)) joined.Points.AddRange(piece.Points.Skip(1));
                result.Add(joined);
            }
            return result.ToArray();
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }

        internal override List<Curve> EdgePieces() =>
            Enumerable.Range(1, Points.Count - 1).Select(i => (Curve)new LineCurve(Points[i - 1], Points[i])).ToList();
    }

    public class ArcCurve : Curve
    {
        /// <summary>
        /// RhinoCommon's ArcCurve is an exact arc, but this stub samples it into a polyline, so
        /// GetLength gives the sum of the chords, a little short of the true arc length.
        /// </summary>
        public ArcCurve(Arc arc) : base(SampleArc(arc)) { }

        private static IEnumerable<Point3d> SampleArc(Arc arc)
        {
            Vector3d x = arc.Start - arc.Center, y = Vector3d.CrossProduct(arc.Normal, x);
            int n = Math.Max(2, (int)Math.Ceiling(Samples * arc.Sweep / (2 * Math.PI)));
            yield return arc.Start;
            for (int i = 1; i < n; i++)
            {
                double t = arc.Sweep * i / n;
                yield return arc.Center + x * Math.Cos(t) + y * Math.Sin(t);
            }
            yield return arc.End;
        }
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> points) : base(points) { }
    }
}
