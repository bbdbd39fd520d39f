/*
 * Static helpers for geometry components: clamping and easing curves over 0..1, builders for flat
 * Brep panels (triangle, quad, kite, arc-sided petal, ellipse, hexagon), thickening those panels,
 * normalizing and broadcasting input lists, measuring and meshing Brep lists, surface evaluation
 * at normalized parameters, and nearest-point lookup of radiation values. The methods keep no
 * state of their own; only GetTolerance reads the active Rhino document. Geometry builders return
 * null, or the input Brep for ExtrudeBrepSymmetric, instead of throwing, and MakeCurvedPetal falls
 * back to MakeTri. BuildRadTree and GetRadSpatial must be given the same point list, kept
 * index-aligned with the radiation values.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Elytra
{
    public static class ElytraUtils
    {
        // ---------------------------
        // Generic math / utilities
        // ---------------------------
        public static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);

        public static double Clamp(double x, double min, double max) =>
            x < min ? min : (x > max ? max : x);

        // Easing functions for animation control
        public static double ApplyEasing(double x, int easeType)
        {
            // Clamping here means the easing helpers that do not clamp themselves (EaseInQuad,
            // EaseOutQuad, EaseInOutQuad, Bounce) still get input in 0..1 when called through this
            // method.
            x = Clamp01(x);
            switch (easeType)
            {
                case 0: return x;                    // Linear
                case 1: return Smoothstep(x);        // Smoothstep
                case 2: return EaseInQuad(x);        // Quadratic ease-in
                case 3: return EaseOutQuad(x);       // Quadratic ease-out
                case 4: return EaseInOutQuad(x);     // Quadratic ease-in-out
                case 5: return Bounce(x);            // Bounce
                // Unknown ease codes, including negatives, behave as linear rather than failing.
                default: return x;
            }
        }

        public static double Smoothstep(double x)
        {
            x = Clamp01(x);
            // Cubic 3x² − 2x³ with zero slope at both ends; for example x = 0.25 gives 0.0625 ×
            // 2.5 = 0.15625.
            return x * x * (3.0 - 2.0 * x);
        }

        public static double EaseInQuad(double x)
        {
            return x * x;
        }

        public static double EaseOutQuad(double x)
        {
            return 1.0 - (1.0 - x) * (1.0 - x);
        }

        public static double EaseInOutQuad(double x)
        {
            // The two halves meet at x = 0.5: the first gives 2 × 0.25 = 0.5 and the second gives
            // 1 − 1²/2 = 0.5, so the curve is continuous.
            return x < 0.5 
                ? 2.0 * x * x 
                : 1.0 - Math.Pow(-2.0 * x + 2.0, 2.0) / 2.0;
        }

        public static double Bounce(double x)
        {
            const double n1 = 7.5625;
            const double d1 = 2.75;

            // Four parabolic segments split at 1/d1, 2/d1 and 2.5/d1; each later segment is
            // shifted right and raised so it starts where the previous one ends. At x = 1 the last
            // branch gives x − 2.625/2.75 ≈ 0.0455, so 7.5625 × 0.00207 + 0.984375 ≈ 1.0.
            if (x < 1.0 / d1)
                return n1 * x * x;
            else if (x < 2.0 / d1)
            {
                x -= 1.5 / d1;
                return n1 * x * x + 0.75;
            }
            else if (x < 2.5 / d1)
            {
                x -= 2.25 / d1;
                return n1 * x * x + 0.9375;
            }
            else
            {
                x -= 2.625 / d1;
                return n1 * x * x + 0.984375;
            }
        }

        public static string GetEaseDescription()
        {
            // Keep this text in step with the case numbers in ApplyEasing.
            return "0=Linear, 1=Smoothstep, 2=EaseIn, 3=EaseOut, 4=EaseInOut, 5=Bounce";
        }

        // ---------------------------
        // Brep helpers (petal / plate)
        // ---------------------------
        public static Brep MakeTri(Point3d a, Point3d b, Point3d c, double tolerance)
        {
            // A near-zero cross product means the three points are collinear, which would give no
            // area, so null is returned before Rhino is asked to build the face.
            if (Vector3d.CrossProduct(b - a, c - a).Length < 1e-10) return null;
            if (a.DistanceTo(b) < 1e-6 || b.DistanceTo(c) < 1e-6 || c.DistanceTo(a) < 1e-6) return null;
            // Any exception from Rhino is turned into null, so callers must check the result.
            try { return Brep.CreateFromCornerPoints(a, b, c, tolerance); }
            catch { return null; }
        }

        public static Brep MakeQuad(Point3d a, Point3d b, Point3d c, Point3d d, double tolerance)
        {
            // Only consecutive corners are checked for coincidence; unlike MakeTri there is no
            // collinearity or planarity test here.
            if (a.DistanceTo(b) < 1e-6 || b.DistanceTo(c) < 1e-6 || c.DistanceTo(d) < 1e-6 || d.DistanceTo(a) < 1e-6) return null;
            try { return Brep.CreateFromCornerPoints(a, b, c, d, tolerance); }
            catch { return null; }
        }

        public static Brep MakeKite(Point3d baseLeft, Point3d baseRight, Point3d apex, Point3d tail, double tolerance)
        {
            if (baseLeft.DistanceTo(apex) < 1e-6 ||
                apex.DistanceTo(baseRight) < 1e-6 ||
                baseRight.DistanceTo(tail) < 1e-6 ||
                tail.DistanceTo(baseLeft) < 1e-6) return null;

            // The corners go around the outline as baseLeft, apex, baseRight, tail, so the kite
            // does not cross itself; the distance checks above follow the same ring.
            try { return Brep.CreateFromCornerPoints(baseLeft, apex, baseRight, tail, tolerance); }
            catch { return null; }
        }

        public static Brep MakeCurvedPetal(Point3d baseLeft, Point3d baseRight, Point3d apex, Vector3d normal, double bulgeFactor, double tolerance)
        {
            // Each curved side is an arc through a base point, a control point pushed sideways
            // from that side's midpoint, and the apex.
            Point3d leftMid = (baseLeft + apex) * 0.5;
            Point3d rightMid = (baseRight + apex) * 0.5;

            Vector3d leftDir = apex - baseLeft;
            Vector3d rightDir = apex - baseRight;
            Vector3d leftOffset = Vector3d.CrossProduct(normal, leftDir); leftOffset.Unitize();
            // The cross products use opposite operand order, so the two offsets are mirrored
            // between the left and right sides.
            Vector3d rightOffset = Vector3d.CrossProduct(rightDir, normal); rightOffset.Unitize();

            // Both sides bulge by the left side's length times bulgeFactor. For example, a left
            // side of length 10 with factor 0.2 moves each control point 2 units off its midpoint.
            double bulgeScale = leftDir.Length * bulgeFactor;
            Point3d leftControl = leftMid + leftOffset * bulgeScale;
            Point3d rightControl = rightMid + rightOffset * bulgeScale;

            try
            {
                Arc leftArc = new Arc(baseLeft, leftControl, apex);
                Arc rightArc = new Arc(apex, rightControl, baseRight);

                // With zero bulge, or an offset that could not be unitized, the three points are
                // collinear and the arc is invalid, so a flat triangle is used instead.
                if (!leftArc.IsValid || !rightArc.IsValid)
                    return MakeTri(baseLeft, baseRight, apex, tolerance);

                // The straight base from baseRight back to baseLeft closes the loop left arc →
                // right arc → base, so the joined curve can be filled as a planar region.
                LineCurve centerLine = new LineCurve(baseRight, baseLeft);
                Curve[] joined = Curve.JoinCurves(new List<Curve>
                {
                    new ArcCurve(leftArc),
                    new ArcCurve(rightArc),
                    centerLine
                }, tolerance);

                if (joined == null || joined.Length == 0)
                    return MakeTri(baseLeft, baseRight, apex, tolerance);

                // Only the first joined curve is filled; any failure here falls back to the
                // triangle, so this method returns null only when MakeTri does.
                Brep[] breps = Brep.CreatePlanarBreps(joined[0], tolerance);
                return (breps != null && breps.Length > 0) ? breps[0] : MakeTri(baseLeft, baseRight, apex, tolerance);
            }
            catch
            {
                return MakeTri(baseLeft, baseRight, apex, tolerance);
            }
        }

        public static Brep MakeEllipse(Point3d center, Vector3d xAxis, Vector3d yAxis, double radiusX, double radiusY, double tolerance)
        {
            try
            {
                Plane plane = new Plane(center, xAxis, yAxis);
                Ellipse ellipse = new Ellipse(plane, radiusX, radiusY);
                // The ellipse is converted to NURBS so it can be filled as a closed planar
                // boundary; any failure returns null.
                Brep[] breps = Brep.CreatePlanarBreps(ellipse.ToNurbsCurve(), tolerance);
                if (breps != null && breps.Length > 0)
                    return breps[0];
            }
            catch { }
            return null;
        }

        public static Brep MakeHexagon(Point3d center, Vector3d xAxis, Vector3d normal, double radius, double tolerance)
        {
            try
            {
                List<Point3d> points = new List<Point3d>();
                for (int i = 0; i < 6; i++)
                {
                    // Vertices are 60° apart, found by rotating xAxis about normal. xAxis is not
                    // unitized, so the actual vertex distance is radius times its length.
                    double angle = i * Math.PI / 3.0;
                    Vector3d offset = xAxis;
                    offset.Rotate(angle, normal);
                    points.Add(center + offset * radius);
                }
                // Seven points, the last repeating the first, make the polyline closed, which
                // CreatePlanarBreps needs.
                points.Add(points[0]); // close the polygon

                Curve polyline = new PolylineCurve(points);
                Brep[] breps = Brep.CreatePlanarBreps(polyline, tolerance);
                if (breps != null && breps.Length > 0)
                    return breps[0];
            }
            catch { }
            return null;
        }

        // ---------------------------
        // Plate Thickness Utilities
        // ---------------------------
        public static Brep ExtrudeBrep(Brep basePlane, Vector3d direction, double tolerance)
        {
            if (basePlane == null || direction.IsZero)
                return null;

            // Get the outer boundary of the base plane for extrusion
            var edges = new List<Curve>();
            // Every edge of the Brep is collected and joined, and only the first joined curve is
            // extruded, so for a panel with holes only one loop gets side walls.
            foreach (BrepEdge edge in basePlane.Edges)
            {
                edges.Add(edge.DuplicateCurve());
            }

            if (edges.Count == 0)
                return null;

            // Join edges to get closed boundary
            Curve[] joined = Curve.JoinCurves(edges, tolerance);
            if (joined == null || joined.Length == 0)
                return null;

            // Create extruded surface
            Surface extruded = Surface.CreateExtrusion(joined[0], direction);
            if (extruded == null)
                return null;

            Brep extrudedBrep = extruded.ToBrep();

            // Create a simple two-sided structure instead of complex boolean
            // This avoids "invalid brep" errors from boolean union
            Transform offset = Transform.Translation(direction);
            Brep topBrep = basePlane.DuplicateBrep();
            // The top is a translated copy of the base. The base itself is appended, not copied,
            // and is left unmoved.
            topBrep.Transform(offset);

            try
            {
                // Simple approach: create a box-like structure
                Brep combined = new Brep();

                // Add base (bottom)
                if (basePlane != null && basePlane.IsValid)
                    combined.Append(basePlane);

                // Add extruded surface (sides)
                if (extrudedBrep != null && extrudedBrep.IsValid)
                    combined.Append(extrudedBrep);

                // Add top
                if (topBrep != null && topBrep.IsValid)
                    combined.Append(topBrep);

                if (combined.Faces.Count > 0)
                    return combined;
            }
            catch { }

            // Fallback: no result if all else fails
            return null;
        }

        public static Brep ExtrudeBrepSymmetric(Brep basePlane, Vector3d normal, double thickness, double tolerance)
        {
            // Unlike ExtrudeBrep, every failure path here returns the unthickened input, so the
            // caller always gets a Brep back when one was passed in.
            if (basePlane == null || thickness <= 0)
                return basePlane;

            // Panels are thickened about their own plane: with thickness 2 and a unit normal, the
            // copies sit at −1 and +1. A non-unit normal scales both offsets by its length.
            double halfThickness = thickness / 2.0;

            // Create offset planes on both sides
            Brep minusPlane = basePlane.DuplicateBrep();
            Transform minusOffset = Transform.Translation(-normal * halfThickness);
            minusPlane.Transform(minusOffset);

            Brep plusPlane = basePlane.DuplicateBrep();
            Transform plusOffset = Transform.Translation(normal * halfThickness);
            plusPlane.Transform(plusOffset);

            // Get boundary edges from minus plane for extrusion
            var edges = new List<Curve>();
            foreach (BrepEdge edge in minusPlane.Edges)
            {
                edges.Add(edge.DuplicateCurve());
            }

            if (edges.Count == 0)
                return basePlane;

            // Join edges to get closed boundary
            Curve[] joined = Curve.JoinCurves(edges, tolerance);
            if (joined == null || joined.Length == 0)
                return basePlane;

            // Create extruded surface from minus to plus plane
            Surface extruded = Surface.CreateExtrusion(joined[0], normal * thickness);
            if (extruded == null)
                return basePlane;

            Brep extrudedBrep = extruded.ToBrep();

            // Avoid boolean union - manually combine without boolean operations
            try
            {
                Brep combined = new Brep();

                // Add all three components
                if (minusPlane != null && minusPlane.IsValid)
                    combined.Append(minusPlane);

                if (extrudedBrep != null && extrudedBrep.IsValid)
                    combined.Append(extrudedBrep);

                if (plusPlane != null && plusPlane.IsValid)
                    combined.Append(plusPlane);

                if (combined.Faces.Count > 0)
                    return combined;
            }
            catch { }

            // Fallback: return base plane if all else fails
            return basePlane;
        }

        // ---------------------------
        // List/parameter helpers
        // ---------------------------
        public static List<double> NormalizeRadiation(List<double> vals)
        {
            if (vals == null || vals.Count == 0) return new List<double>();
            double minVal = vals.Min();
            double maxVal = vals.Max();
            double range = maxVal - minVal;
            // A constant list, where min equals max, becomes all 1.0 instead of dividing by zero;
            // otherwise it is min-max scaled, so [2, 4, 6] becomes [0, 0.5, 1].
            if (range < 1e-10) return vals.Select(v => 1.0).ToList();
            return vals.Select(v => (v - minVal) / range).ToList();
        }

        public static List<double> NormalizeOpenness(List<double> vals)
        {
            if (vals == null || vals.Count == 0) return new List<double>();
            // Handle percentage or fraction inputs
            if (vals.Max() > 1.0) return vals.Select(v => Clamp01(v / 100.0)).ToList();
            return vals.Select(v => Clamp01(v)).ToList();
        }

        public static Func<int, int, double> MakeBroadcaster(List<double> vals, int totalModules, int perModule)
        {
            // Returns a function that, given global module index and sub-index, 
            // returns the appropriate value from the list
            return (gm, k) =>
            {
                // The lambda holds the list itself, so it is read each time the function is
                // called, not when the broadcaster is made.
                if (vals == null || vals.Count == 0) return 0.0;

                // If only one value, broadcast to all
                if (vals.Count == 1) return vals[0];

                // If list count matches total modules, one value per module
                if (vals.Count == totalModules)
                    return vals[Math.Min(vals.Count - 1, gm)];

                // If list count matches total elements, use direct index
                if (vals.Count == totalModules * perModule)
                {
                    // With 3 modules of 4 items, a 12-value list maps module 1, item 2 to index 6.
                    // A 3-value list instead uses vals[gm], ignoring k.
                    int directIndex = gm * perModule + k;
                    return vals[Math.Min(vals.Count - 1, directIndex)];
                }

                // Fallback: direct index, clamped to the last value
                int fallbackIndex = gm * perModule + k;
                // Any other length uses the same flat index, clamped: with 5 values, module 1 item
                // 2 gives index 6, which becomes index 4.
                return vals[Math.Min(vals.Count - 1, fallbackIndex)];
            };
        }

        // ---------------------------
        // Area calculation helpers
        // ---------------------------
        public static double CalculateTotalArea(List<Brep> breps)
        {
            double totalArea = 0.0;
            foreach (var brep in breps)
            {
                // Null entries are skipped; Breps whose area cannot be computed add nothing.
                if (brep == null) continue;
                AreaMassProperties amp = AreaMassProperties.Compute(brep);
                if (amp != null)
                    totalArea += amp.Area;
            }
            return totalArea;
        }

        public static double CalculateTotalEdgeLength(List<Brep> breps)
        {
            double totalLength = 0.0;
            foreach (var brep in breps)
            {
                if (brep == null) continue;
                foreach (BrepEdge edge in brep.Edges)
                {
                    // Edges shared by two faces are counted once, because this walks Brep edges
                    // rather than face boundaries.
                    totalLength += edge.GetLength();
                }
            }
            return totalLength;
        }

        public static List<Curve> GetAllEdges(List<Brep> breps)
        {
            var edges = new List<Curve>();
            foreach (var brep in breps)
            {
                if (brep == null) continue;
                foreach (BrepEdge edge in brep.Edges)
                {
                    // Each curve is a separate copy, so changing it does not alter the source
                    // Brep.
                    edges.Add(edge.DuplicateCurve());
                }
            }
            return edges;
        }

        // ---------------------------
        // Mesh conversion helpers
        // ---------------------------
        public static Mesh BrepToMesh(Brep brep, MeshingParameters mp = null)
        {
            if (brep == null)
                return null;

            if (mp == null)
                mp = MeshingParameters.FastRenderMesh;

            var meshes = Mesh.CreateFromBrep(brep, mp);
            if (meshes != null && meshes.Length > 0)
            {
                // Join all meshes into one
                var combined = new Mesh();
                foreach (var m in meshes)
                {
                    combined.Append(m);
                }
                return combined;
            }

            return null;
        }

        public static List<Mesh> BrepsToMeshes(List<Brep> breps, MeshingParameters mp = null)
        {
            var meshes = new List<Mesh>();
            foreach (var brep in breps)
            {
                var mesh = BrepToMesh(brep, mp);
                if (mesh != null)
                    meshes.Add(mesh);
            }
            return meshes;
        }

        // ---------------------------
        // Document tolerance wrapper
        // ---------------------------
        public static double GetTolerance()
        {
            // 0.001 is used when no Rhino document is open, for example when running outside an
            // open model.
            if (Rhino.RhinoDoc.ActiveDoc == null) return 0.001;
            return Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
        }

        // Surface and normal evaluation for panel transformation
        public static bool EvaluateSurface(Surface srf, double u01, double v01, out Point3d point, out Vector3d normal, out Vector3d uTangent, out Vector3d vTangent)
        {
            // Outputs start as Unset, so a false return leaves them marked unusable.
            point = Point3d.Unset;
            normal = Vector3d.Unset;
            uTangent = Vector3d.Unset;
            vTangent = Vector3d.Unset;
            if (srf == null) return false;
            Interval domU = srf.Domain(0);
            Interval domV = srf.Domain(1);
            // u01 and v01 are fractions of each domain; ParameterAt does not clamp them, so values
            // outside 0..1 go past the domain ends.
            double u = domU.ParameterAt(u01);
            double v = domV.ParameterAt(v01);
            // Asking for first derivatives returns the u partial in derivs[0] and the v partial in
            // derivs[1].
            srf.Evaluate(u, v, 1, out point, out Vector3d[] derivs);
            if (derivs == null || derivs.Length < 2) return false;
            uTangent = derivs[0];
            vTangent = derivs[1];
            uTangent.Unitize();
            vTangent.Unitize();
            // The normal is the cross product of the unit u and v tangents, so it follows the
            // surface's u-then-v orientation.
            normal = Vector3d.CrossProduct(uTangent, vTangent);
            normal.Unitize();
            return true;
        }
        public static double SafeRad(double v)
        {
            // Non-finite radiation readings count as 0 so they cannot spread NaN into later
            // calculations.
            if (double.IsNaN(v) || double.IsInfinity(v))
                return 0;
            return v;
        }
        public static double SolarRemap(double rad, double radLo, double radHi, double oLo, double oHi)
        {
            // Linear remap clamped to the output range: with radLo 100, radHi 500, oLo 0.2 and oHi
            // 0.8, rad 300 gives norm 0.5 and returns 0.5; rad 600 clamps to 0.8.
            double norm = Clamp01((rad - radLo) / (radHi - radLo));
            return oLo + norm * (oHi - oLo);
        }
        public static RTree BuildRadTree(List<Point3d> pts)
        {
            if (pts == null || pts.Count == 0)
                return null;
            var tree = new RTree();
            for (int i = 0; i < pts.Count; i++)
            {
                // Invalid points are skipped, but each inserted id is still the point's position
                // in the list, so ids stay aligned with the radiation values.
                if (!pts[i].IsValid) continue;
                tree.Insert(new BoundingBox(pts[i], pts[i]), i);
            }
            return tree;
        }
        public static double GetRadSpatial(Point3d probe, int fallbackIndex, List<double> rads, List<Point3d> radPts, bool hasSpatial, RTree radTree, double searchRadius)
        {
            if (rads == null || rads.Count == 0) return 0.0;

            if (hasSpatial && radTree != null)
            {
                int best = -1;
                double bd = double.MaxValue;
                // The tree is searched with the sphere's bounding box, a cube, so points slightly
                // beyond searchRadius in its corners can also be chosen.
                var sphere = new Sphere(probe, searchRadius);
                radTree.Search(sphere.BoundingBox, (s, e) =>
                {
                    // Among the candidates, the one at the smallest true distance wins; e.Id is
                    // used for both radPts and rads, so the two lists must line up.
                    double d = probe.DistanceTo(radPts[e.Id]);
                    if (d < bd) { bd = d; best = e.Id; }
                });
                if (best >= 0) return SafeRad(rads[best]);
            }

            // With no spatial data, or no point in range, the value at fallbackIndex is used,
            // clamped to the last entry.
            return SafeRad(rads[Math.Min(rads.Count - 1, fallbackIndex)]);
        }

    }

}
