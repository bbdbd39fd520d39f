/*
 * Calls the shared helpers directly. These cover easing modes, the radiation ramp and its clamps,
 * list normalizing, and the broadcaster that maps module and element indexes to list values. The
 * tests also exercise nearest-point radiation lookup, panel builders, extrusion, meshing and
 * surface evaluation. Each expected value comes from small plates at tolerance 0.001.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Xunit;
using static Elytra.Tests.Host;
using U = Elytra.ElytraUtils;

namespace Elytra.Tests
{
    public class UtilsTests
    {
        private static Point3d P(double x, double y, double z = 0) => new Point3d(x, y, z);

        [Fact]
        public void Ease_modes_clamp_and_shape_the_openness()
        {
            // Expected outputs at 0.25, by mode: 0 linear 0.25, 1 smoothstep 0.15625, 2 square
            // 0.0625, 3 is 1 − 0.75² = 0.4375, 4 in-out 2 · 0.25² = 0.125, 5 bounce. Mode 9 gives
            // the linear value.
            Assert.Equal(new[] { 0.25, 0.15625, 0.0625, 0.4375, 0.125, 0.47265625, 0.25 },
                new[] { 0, 1, 2, 3, 4, 5, 9 }.Select(m => U.ApplyEasing(0.25, m)));
            // The second half of the in-out curve: 1 − 2 · 0.25² = 0.875.
            Assert.Equal(0.875, U.EaseInOutQuad(0.75), 12);
            Assert.Equal(1.0, U.Bounce(1.0), 12);
            Assert.Equal(0.9375, U.Bounce(2.25 / 2.75), 12);
            // Inputs are clamped first, so −1 eases as 0 and 2 as 1.
            Assert.Equal(0.0, U.ApplyEasing(-1, 3));
            Assert.Equal(1.0, U.ApplyEasing(2, 2));
            Assert.Contains("5=Bounce", U.GetEaseDescription());
        }

        [Fact]
        public void Radiation_ramp_clamps_to_its_ends()
        {
            // 600 is half-way through 200–1000, so the output is half-way from 0.2 to 0.8. Values
            // outside the range clamp to the ends.
            Assert.Equal(0.5, U.SolarRemap(600, 200, 1000, 0.2, 0.8), 12);
            Assert.Equal(0.2, U.SolarRemap(100, 200, 1000, 0.2, 0.8), 12);
            Assert.Equal(0.8, U.SolarRemap(5000, 200, 1000, 0.2, 0.8), 12);
            // A reversed output range works: 625 is a quarter of the way, giving 1 − 0.25 = 0.75.
            Assert.Equal(0.75, U.SolarRemap(625, 500, 1000, 1, 0), 12);
            // Non-finite radiation reads as 0.
            Assert.Equal(0.0, U.SafeRad(double.NaN));
            Assert.Equal(0.0, U.SafeRad(double.PositiveInfinity));
            Assert.Equal(3.0, U.Clamp(7, -1, 3));
            Assert.Equal(0.0, U.Clamp01(-2));
        }

        [Fact]
        public void Normalizes_radiation_and_openness_lists()
        {
            // Min–max scaling. Equal values all become 1, and null gives an empty list.
            Assert.Equal(new[] { 0, 0.5, 1 }, U.NormalizeRadiation(new List<double> { 200, 600, 1000 }));
            Assert.Equal(new[] { 1.0, 1.0 }, U.NormalizeRadiation(new List<double> { 300, 300 }));
            Assert.Empty(U.NormalizeRadiation(null));
            // Values over 1 are read as percentages and then clamped: 120 becomes 1. Negative
            // values clamp to 0.
            Assert.Equal(new[] { 0.5, 0.2, 1.0 }, U.NormalizeOpenness(new List<double> { 50, 20, 120 }));
            Assert.Equal(new[] { 0, 0.4, 1.0 }, U.NormalizeOpenness(new List<double> { -0.2, 0.4, 1.0 }));
        }

        [Fact]
        public void Broadcaster_maps_one_value_per_module_and_per_element()
        {
            // A single value is broadcast to every module and element.
            Assert.Equal(7.0, U.MakeBroadcaster(new List<double> { 7 }, 4, 3)(3, 2));
            var perModule = U.MakeBroadcaster(new List<double> { 0, 1, 2, 3 }, 4, 3);
            // With one value per module, the module index picks the value.
            Assert.Equal(2.0, perModule(2, 1));
            var perElement = U.MakeBroadcaster(Enumerable.Range(0, 12).Select(i => (double)i).ToList(), 4, 3);
            // With one value per element, the index is module · 3 + element = 2 · 3 + 1 = 7.
            Assert.Equal(7.0, perElement(2, 1));
            var other = U.MakeBroadcaster(new List<double> { 0, 1, 2, 3, 4 }, 4, 3);
            // Five values match neither count. (1, 0) reads flat index 3; (3, 2) would be 11 and
            // gives the last value, 4. An empty list gives 0.
            Assert.Equal(3.0, other(1, 0));
            Assert.Equal(4.0, other(3, 2));
            Assert.Equal(0.0, U.MakeBroadcaster(new List<double>(), 4, 3)(0, 0));
        }

        [Fact]
        public void Spatial_lookup_takes_the_nearest_point_else_the_index()
        {
            var pts = new List<Point3d> { P(0, 0), Point3d.Unset, P(10, 0) };
            var rads = new List<double> { 100, 200, 300 };
            var tree = U.BuildRadTree(pts);
            // An empty point list builds no tree.
            Assert.Null(U.BuildRadTree(new List<Point3d>()));
            // (9, 0.5) lies within 2 of (10, 0), so it gets 300 whatever its index.
            Assert.Equal(300.0, U.GetRadSpatial(P(9, 0.5), 0, rads, pts, true, tree, 2));
            Assert.Equal(100.0, U.GetRadSpatial(P(1, 0), 2, rads, pts, true, tree, 2));
            // Nothing lies within 2 of (5, 0), so index 1 is used and gives 200.
            Assert.Equal(200.0, U.GetRadSpatial(P(5, 0), 1, rads, pts, true, tree, 2));
            // With spatial lookup off, the out-of-range index 9 gives the last value.
            Assert.Equal(300.0, U.GetRadSpatial(P(0, 0), 9, rads, pts, false, tree, 2));
            Assert.Equal(0.0, U.GetRadSpatial(P(0, 0), 0, new List<double>(), pts, true, tree, 2));
        }

        [Fact]
        public void Builds_flat_panels_and_rejects_degenerate_ones()
        {
            // Collinear corners and a repeated corner are rejected with null.
            Assert.Null(U.MakeTri(P(0, 0), P(1, 0), P(2, 0), 0.001));
            Assert.Null(U.MakeQuad(P(0, 0), P(0, 0), P(1, 1), P(0, 1), 0.001));
            Assert.Equal(0.5, Area(U.MakeTri(P(0, 0), P(1, 0), P(0, 1), 0.001)), 9);
            Assert.Equal(2.0, Area(U.MakeQuad(P(0, 0), P(2, 0), P(2, 1), P(0, 1), 0.001)), 9);
            // The kite's diagonals are 2 and 3, so its area is 2 · 3 / 2 = 3.
            Assert.Equal(3.0, Area(U.MakeKite(P(-1, 0), P(1, 0), P(0, 2), P(0, -1), 0.001)), 9);
            Assert.Null(U.MakeKite(P(0, 2), P(1, 0), P(0, 2), P(0, -1), 0.001));

            // A triangle with base 2 and height 2 has area 2; a bulge of 0.2 curves its sides but
            // keeps three edges.
            var flat = U.MakeCurvedPetal(P(-1, 0), P(1, 0), P(0, 2), Vector3d.ZAxis, 0, 0.001);
            var curved = U.MakeCurvedPetal(P(-1, 0), P(1, 0), P(0, 2), Vector3d.ZAxis, 0.2, 0.001);
            Assert.Equal(2.0, Area(flat), 9);
            Assert.Equal(3, U.GetAllEdges(new List<Brep> { curved }).Count);
            // Two circular segments of sagitta 0.2·√5 on the √5 sides add about 0.685 each.
            Assert.InRange(Area(curved), 3.35, 3.39);

            // The 2 × 1 ellipse approaches 2π ≈ 6.283.
            Assert.InRange(Area(U.MakeEllipse(P(0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), 2, 1, 0.001)), 6.25, 6.29);
            var hex = U.MakeHexagon(P(0, 0), new Vector3d(1, 0, 0), Vector3d.ZAxis, 1, 0.001);
            // The unit hexagon has area 1.5√3 ≈ 2.598 and edges totalling 6; the null entry is
            // skipped.
            Assert.Equal(1.5 * Math.Sqrt(3), Area(hex), 9);
            Assert.Equal(6.0, U.CalculateTotalEdgeLength(new List<Brep> { hex, null }), 9);
        }

        [Fact]
        public void Extrudes_one_sided_and_symmetric_slabs()
        {
            var square = U.MakeQuad(P(0, 0), P(1, 0), P(1, 1), P(0, 1), 0.001);
            // A 0.5 extrusion of the unit square gives three faces and a total area of 2 + 4 · 0.5
            // = 4.
            var one = U.ExtrudeBrep(square, new Vector3d(0, 0, 0.5), 0.001);
            Assert.Equal(3, one.Faces.Count);
            Assert.Equal(4.0, U.CalculateTotalArea(new List<Brep> { one, null }), 9);
            Assert.Equal(new[] { 0, 0.5 }, one.Vertices.Select(v => v.Location.Z).Distinct().OrderBy(z => z));
            // A zero extrusion vector yields null.
            Assert.Null(U.ExtrudeBrep(square, Vector3d.Zero, 0.001));

            var sym = U.ExtrudeBrepSymmetric(square, Vector3d.ZAxis, 0.2, 0.001);
            // A 0.2 symmetric extrusion spans ±0.1, with area 2 + 4 · 0.2 = 2.8.
            Assert.Equal(2.8, U.CalculateTotalArea(new List<Brep> { sym }), 9);
            Assert.Equal(new[] { -0.1, 0.1 }, sym.Vertices.Select(v => Math.Round(v.Location.Z, 9)).Distinct().OrderBy(z => z));
            // Zero thickness returns the input brep itself.
            Assert.Same(square, U.ExtrudeBrepSymmetric(square, Vector3d.ZAxis, 0, 0.001));
        }

        [Fact]
        public void Meshes_breps_and_evaluates_surfaces()
        {
            var a = U.MakeQuad(P(0, 0), P(1, 0), P(1, 1), P(0, 1), 0.001);
            var two = new Brep();
            two.Append(a);
            two.Append(U.MakeTri(P(0, 0), P(1, 0), P(0, 1), 0.001));
            var one = U.BrepToMesh(a);
            Assert.NotEmpty(one.Faces);
            // The appended triangle adds four vertices to the single quad's count, so both pieces
            // are meshed.
            Assert.Equal(one.Vertices.Count + 4, U.BrepToMesh(two).Vertices.Count);
            Assert.Null(U.BrepToMesh(null));
            // Null entries are skipped, leaving two meshes.
            Assert.Equal(2, U.BrepsToMeshes(new List<Brep> { a, null, two }).Count);

            // Parameters are normalized: (0.25, 0.5) on the 4 × 2 plane lands at (1, 1).
            Assert.True(U.EvaluateSurface(Rect(4, 2), 0.25, 0.5, out var pt, out var n, out var tu, out var tv));
            Assert.Equal(P(1, 1), pt);
            Assert.Equal(Vector3d.ZAxis, n);
            Assert.Equal(new Vector3d(0, 1, 0), tv);
            Assert.False(U.EvaluateSurface(null, 0, 0, out pt, out n, out tu, out tv));
            Assert.Equal(0.001, U.GetTolerance());
        }
    }
}
