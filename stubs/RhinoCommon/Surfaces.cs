// Stand-in for the host: the surfaces of Rhino.Geometry that Elytra calls, evaluated exactly:
// a bilinear patch from four corners, and the extrusion of a (polyline) curve.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        public abstract Interval Domain(int direction);

        public abstract Point3d PointAt(double u, double v);

        /// <summary>The first partial derivatives Su and Sv at (u, v).</summary>
        internal abstract void Derivatives(double u, double v, out Vector3d su, out Vector3d sv);

        /// <summary>The four sides, counter-clockwise in (u, v) from the (T0, T0) corner.</summary>
        internal abstract List<Curve> Sides();

        public bool Evaluate(double u, double v, int numberDerivatives, out Point3d point, out Vector3d[] derivatives)
        {
            point = PointAt(u, v);
            Derivatives(u, v, out Vector3d su, out Vector3d sv);
            derivatives = new[] { su, sv };
            return point.IsValid;
        }

        public Vector3d NormalAt(double u, double v)
        {
            Derivatives(u, v, out Vector3d su, out Vector3d sv);
            Vector3d n = Vector3d.CrossProduct(su, sv);
            n.Unitize();
            return n;
        }

        /// <summary>The area: |Su × Sv| integrated over the domain by the midpoint rule.</summary>
        internal virtual double Area()
        {
            const int n = 16;
            Interval du = Domain(0), dv = Domain(1);
            double sum = 0;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    Derivatives(du.ParameterAt((i + 0.5) / n), dv.ParameterAt((j + 0.5) / n), out Vector3d su, out Vector3d sv);
                    sum += Vector3d.CrossProduct(su, sv).Length;
                }
            return sum * (du.T1 - du.T0) * (dv.T1 - dv.T0) / (n * n);
        }

        /// <summary>One untrimmed face, its four sides as edges and its corners as vertices.</summary>
        public Brep ToBrep()
        {
            var brep = new Brep();
            brep.AddFace(new BrepFace(Duplicate(), null), Sides());
            return brep;
        }

        /// <summary>A copy. Surfaces are replaced, never changed in place, when they are
        /// transformed, so a shallow copy is independent.</summary>
        internal Surface Duplicate() => (Surface)MemberwiseClone();

        /// <summary>The surface profile(t) + s·direction, s in 0..1.</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction) =>
            profile == null || profile.Points.Count < 2 || direction.IsZero ? null : new ExtrusionSurface(profile, direction);
    }

    /// <summary>The bilinear patch through four corners, domain 0..1 in both directions.</summary>
    public class NurbsSurface : Surface
    {
        private Point3d[] c;

        private NurbsSurface(Point3d[] corners) { c = corners; }

        public static NurbsSurface CreateFromCorners(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4) =>
            new NurbsSurface(new[] { corner1, corner2, corner3, corner4 });

        public override Interval Domain(int direction) => new Interval(0, 1);

        public override Point3d PointAt(double u, double v) =>
            c[0] + (c[1] - c[0]) * u + (c[3] - c[0]) * v + (c[2] - c[3] - (c[1] - c[0])) * (u * v);

        internal override void Derivatives(double u, double v, out Vector3d su, out Vector3d sv)
        {
            Vector3d twist = c[2] - c[3] - (c[1] - c[0]);
            su = c[1] - c[0] + twist * v;
            sv = c[3] - c[0] + twist * u;
        }

        internal override List<Curve> Sides() => Enumerable.Range(0, 4).Select(i => (Curve)new LineCurve(c[i], c[(i + 1) % 4])).ToList();

        public override bool IsValid => c.All(p => p.IsValid);

        public override bool Transform(Transform xform)
        {
            c = c.Select(p => xform.Apply(p, 1.0)).ToArray();
            return true;
        }
    }

    /// <summary>An extruded polyline: u runs along the profile, one unit per profile segment.</summary>
    internal class ExtrusionSurface : Surface
    {
        private Curve profile;
        private Vector3d dir;

        internal ExtrusionSurface(Curve profile, Vector3d direction) { this.profile = profile.DuplicateCurve(); dir = direction; }

        private List<Point3d> P => profile.Points;

        public override Interval Domain(int direction) => new Interval(0, direction == 0 ? P.Count - 1 : 1);

        private int Segment(double u) => Math.Max(0, Math.Min(P.Count - 2, (int)Math.Floor(u)));

        public override Point3d PointAt(double u, double v)
        {
            int i = Segment(u);
            return P[i] + (P[i + 1] - P[i]) * (u - i) + dir * v;
        }

        internal override void Derivatives(double u, double v, out Vector3d su, out Vector3d sv)
        {
            int i = Segment(u);
            su = P[i + 1] - P[i];
            sv = dir;
        }

        /// <summary>Exact: |Su × Sv| is constant along each profile segment.</summary>
        internal override double Area()
        {
            double area = 0;
            for (int i = 1; i < P.Count; i++) area += Vector3d.CrossProduct(P[i] - P[i - 1], dir).Length;
            return area;
        }

        internal override List<Curve> Sides()
        {
            var top = profile.DuplicateCurve();
            top.Transform(Geometry.Transform.Translation(dir));
            return new List<Curve>
            {
                profile.DuplicateCurve(), new LineCurve(profile.PointAtEnd, top.PointAtEnd),
                top.Reversed(), new LineCurve(profile.PointAtStart + dir, profile.PointAtStart),
            };
        }

        public override bool IsValid => profile.IsValid && dir.IsValid;

        public override bool Transform(Transform xform)
        {
            profile = profile.DuplicateCurve();
            profile.Transform(xform);
            dir.Transform(xform);
            return true;
        }
    }
}
