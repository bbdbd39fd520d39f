// Stand-in for the host: the value types of Rhino.Geometry that Elytra calls.
using System;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public bool IsValid => Vector3d.Valid(X) && Vector3d.Valid(Y) && Vector3d.Valid(Z);

        public double DistanceTo(Point3d other) => (this - other).Length;

        public void Transform(Transform xform) => this = xform.Apply(this, 1.0);

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
    }

    public struct Vector3d
    {
        public double X, Y, Z;

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        internal static bool Valid(double d) => !double.IsNaN(d) && !double.IsInfinity(d) && d != RhinoMath.UnsetValue;

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsValid => Valid(X) && Valid(Y) && Valid(Z);

        /// <summary>Scales to length 1; false, and unchanged, for a zero or invalid vector.</summary>
        public bool Unitize()
        {
            double len = Length;
            if (!IsValid || len <= 0 || double.IsInfinity(len)) return false;
            X /= len; Y /= len; Z /= len;
            return true;
        }

        public bool Rotate(double angleRadians, Vector3d rotationAxis)
        {
            if (!rotationAxis.Unitize()) return false;
            Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, new Point3d(0, 0, 0)));
            return true;
        }

        public void Transform(Transform xform)
        {
            Point3d p = xform.Apply(new Point3d(X, Y, Z), 0.0);
            X = p.X; Y = p.Y; Z = p.Z;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static double operator *(Vector3d a, Vector3d b) => Multiply(a, b);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator *(double t, Vector3d v) => v * t;
        public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
    }

    public struct Interval
    {
        public double T0, T1;

        internal Interval(double t0, double t1) { T0 = t0; T1 = t1; }

        /// <summary>The parameter at a normalized position: 0 gives T0, 1 gives T1.</summary>
        public double ParameterAt(double normalizedParameter) => T0 + normalizedParameter * (T1 - T0);
    }

    /// <summary>An orthonormal frame: XAxis along xDirection, YAxis in the plane of both directions.</summary>
    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection;
            XAxis.Unitize();
            ZAxis = Vector3d.CrossProduct(xDirection, yDirection);
            ZAxis.Unitize();
            YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
        }

        internal Point3d PointAt(double x, double y) => Origin + XAxis * x + YAxis * y;
    }

    public struct Line
    {
        public Point3d From, To;

        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public double Length => From.DistanceTo(To);
    }

    /// <summary>The arc through three points: it starts at the first, passes the second and ends at the third.</summary>
    public struct Arc
    {
        internal Point3d Start, End, Center;
        internal Vector3d Normal;
        internal double Radius, Sweep;

        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
        {
            Start = startPoint; End = endPoint;
            Vector3d a = startPoint - endPoint, b = pointOnInterior - endPoint;
            Vector3d axb = Vector3d.CrossProduct(a, b);
            double d = 2.0 * (axb * axb);
            Center = d > 1e-20
                ? endPoint + Vector3d.CrossProduct(b * (a * a) - a * (b * b), axb) / d
                : Point3d.Unset;
            Normal = Vector3d.CrossProduct(pointOnInterior - startPoint, endPoint - startPoint);
            Normal.Unitize();
            Radius = d > 1e-20 ? Center.DistanceTo(startPoint) : 0.0;
            // Counter-clockwise about Normal, start to end; the interior point lies on the way.
            Vector3d v1 = startPoint - Center, v3 = endPoint - Center;
            Sweep = Math.Atan2(Vector3d.CrossProduct(v1, v3) * Normal, v1 * v3);
            if (Sweep <= 0) Sweep += 2 * Math.PI;
        }

        public bool IsValid => Center.IsValid && Radius > RhinoMath.ZeroTolerance && !double.IsInfinity(Radius);
    }

    public struct Ellipse
    {
        private readonly Plane plane;
        private readonly double r1, r2;

        public Ellipse(Plane plane, double radius1, double radius2) { this.plane = plane; r1 = radius1; r2 = radius2; }

        /// <summary>The closed ellipse, sampled into a fine polyline.</summary>
        public NurbsCurve ToNurbsCurve()
        {
            // RhinoCommon gives an exact rational curve, but this stub gives a 64-segment
            // polyline, so its length falls a little short of the ellipse's perimeter.
            var pts = new Point3d[Curve.Samples + 1];
            for (int i = 0; i <= Curve.Samples; i++)
            {
                double t = 2 * Math.PI * (i % Curve.Samples) / Curve.Samples;
                pts[i] = plane.PointAt(r1 * Math.Cos(t), r2 * Math.Sin(t));
            }
            return new NurbsCurve(pts);
        }
    }

    public struct Sphere
    {
        private readonly Point3d center;
        private readonly double radius;

        public Sphere(Point3d center, double radius) { this.center = center; this.radius = radius; }

        public BoundingBox BoundingBox => new BoundingBox(
            center - new Vector3d(radius, radius, radius), center + new Vector3d(radius, radius, radius));
    }

    public struct BoundingBox
    {
        /// <summary>
        /// Min and Max are hidden in this stub, while RhinoCommon's BoundingBox exposes them as
        /// public properties.
        /// </summary>
        private readonly Point3d Min, Max;

        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        internal bool Intersects(BoundingBox o) =>
            Min.X <= o.Max.X && o.Min.X <= Max.X && Min.Y <= o.Max.Y && o.Min.Y <= Max.Y && Min.Z <= o.Max.Z && o.Min.Z <= Max.Z;
    }

    /// <summary>An affine transformation held as a 4 × 4 row-major matrix.</summary>
    public struct Transform
    {
        /// <summary>
        /// A default Transform in this stub has a null matrix, so applying it throws, whereas in
        /// RhinoCommon a default Transform is a matrix of zeros.
        /// </summary>
        private double[] m;

        public static Transform Identity => new Transform { m = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 } };

        public static Transform Translation(Vector3d motion)
        {
            Transform t = Identity;
            t.m[3] = motion.X; t.m[7] = motion.Y; t.m[11] = motion.Z;
            return t;
        }

        /// <summary>Rotation by the right-hand rule about the axis through the center point.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            Transform t = Identity;
            Vector3d k = rotationAxis;
            if (!k.Unitize()) return t;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), C = 1 - c;
            double[] r =
            {
                c + k.X * k.X * C, k.X * k.Y * C - k.Z * s, k.X * k.Z * C + k.Y * s,
                k.Y * k.X * C + k.Z * s, c + k.Y * k.Y * C, k.Y * k.Z * C - k.X * s,
                k.Z * k.X * C - k.Y * s, k.Z * k.Y * C + k.X * s, c + k.Z * k.Z * C,
            };
            Point3d p = rotationCenter;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) t.m[i * 4 + j] = r[i * 3 + j];
                t.m[i * 4 + 3] = (i == 0 ? p.X : i == 1 ? p.Y : p.Z) - (r[i * 3] * p.X + r[i * 3 + 1] * p.Y + r[i * 3 + 2] * p.Z);
            }
            return t;
        }

        /// <summary>Applies the matrix; w is 1 for a point and 0 for a vector.</summary>
        internal Point3d Apply(Point3d p, double w) => new Point3d(
            m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3] * w,
            m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7] * w,
            m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11] * w);
    }
}
