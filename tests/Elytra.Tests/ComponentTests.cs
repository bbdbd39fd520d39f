/*
 * Each test solves one panel component once, on a flat rectangle with a single radiation value of
 * 750. It then checks counts, hub points, angles, areas and optional outputs against values worked
 * out by hand. Lift reproduces the Calyx hub-lift range so that RulesTests can compare heights
 * with it.
 */
using System;
using System.Linq;
using Rhino.Geometry;
using Xunit;
using static Elytra.Tests.Host;

namespace Elytra.Tests
{
    /// <summary>One solve per panel component, on a small plane with radiation 750 (half way up the
    /// default 500–1000 ramp, so openness 0.5, which smoothstep leaves at 0.5).</summary>
    public class ComponentTests
    {
        /// <summary>Calyx hub lift for a side-4 triangle: the shortest ray is the midpoint ray 2/√3,
        /// the floor is that times sin 12°, the ceiling 0.95 times it.</summary>
        internal static double Lift(double closedFrac)
        {
            // Worked numbers: ray ≈ 1.1547, floor ≈ 1.1547 · 0.2079 ≈ 0.2401, ceiling ≈ 0.95 ·
            // 1.1547 ≈ 1.0970.
            double ray = 2 / Math.Sqrt(3), min = ray * Math.Sin(12 * Math.PI / 180), max = 0.95 * ray;
            // Linear between floor and ceiling. closedFrac 0 gives the floor and 1 gives the
            // ceiling; 0.5 gives (0.2401 + 1.0970) / 2 ≈ 0.6685.
            return min + (max - min) * closedFrac;
        }

        [Fact]
        public void Calyx_lifts_hub_of_each_triangle_module()
        {
            // A 4.2 × 3.6 plane holds only one side-4 triangle, so N is 1. Its hub sits at (2,
            // 2/√3), the triangle's centroid.
            var c = Solve(new ElytraCalyxComponent(), "S", Rect(4.2, 3.6), "Rads", 750.0);
            Assert.Equal(1, c.One<int>("N"));
            // The distance is compared with 0 to nine places because Point3d equality would be
            // exact.
            Assert.Equal(0, new Point3d(2, 2 / Math.Sqrt(3), 0).DistanceTo(c.One<Point3d>("H")), 9);
            Assert.Equal(Lift(0.5), c.One<double>("Ht"), 9);
            Assert.Equal(Lift(0.5), c.One<Point3d>("HL").Z, 9);
            Assert.Equal(0.5, c.One<double>("SO"), 9);
            Assert.Equal(750.0, c.One<double>("RPM"));
            Assert.Equal(6, c.One<Brep>("P").Faces.Count);
            // Seven actuator lines per module. The frame length of 12 is the perimeter of the
            // side-4 triangle, 3 · 4.
            Assert.Equal(7, c.Out<Line>("Act").Count);
            Assert.Equal(12.0, c.One<Curve>("Fr").GetLength(), 9);
            // No FR or AR radius is given here, so both pipe outputs stay empty; the pipe test in
            // RulesTests sets them.
            Assert.Empty(c.Out<Brep>("FP"));
            Assert.Empty(c.Out<Brep>("AP"));
        }

        [Fact]
        public void Alae_folds_three_kites_per_hexagonal_module()
        {
            // Two rows by four columns on the 4 × 2 plane gives 8 modules, and three kites each
            // gives 24 panels.
            var c = Solve(new ElytraAlaeComponent(), "S", Rect(4, 2), "R", 2, "C", 4, "Rads", 750.0);
            Assert.Equal(8, c.One<int>("N"));
            Assert.Equal(24, c.Out<Brep>("P").Count);
            Assert.All(c.Out<Brep>("P"), b => Assert.Equal(2, b.Faces.Count));
            // 37.5 is openness 0.5 times the 75° maximum, which is the angle Tergite reaches fully
            // open at radiation 400.
            Assert.All(c.Out<double>("Ang"), a => Assert.Equal(37.5, a, 9));
            // Module 4 is row 1, column 0. The second row is shifted half a cell, so its hub is at
            // x = 1 rather than 0.5.
            Assert.Equal(new Point3d(1, 1.5, 0), c.Out<Point3d>("H")[4]);
            // The ridge rises 0.75 when fully open, so half-open gives 0.75 · 0.5 = 0.375.
            Assert.All(c.Out<Line>("Rd"), l => Assert.Equal(0.375, l.To.Z - l.From.Z, 9));
            Assert.Empty(c.Out<Mesh>("M"));
            Assert.Empty(c.Out<Brep>("Pip"));
        }

        [Fact]
        public void Iris_folds_six_petals_per_module()
        {
            var c = Solve(new ElytraIrisComponent(), "S", Rect(4, 2), "R", 2, "C", 4, "Rads", 750.0);
            Assert.Equal(8, c.One<int>("Count"));
            Assert.Equal(8, c.Out<Brep>("P").Count);
            // 8 modules times 6 petals gives 48 angles, each 0.5 of the 80° Iris maximum.
            Assert.Equal(48, c.Out<double>("Ang").Count);
            Assert.All(c.Out<double>("Ang"), a => Assert.Equal(40, a, 9));
            Assert.Equal(new Point3d(1, 1.5, 0), c.Out<Point3d>("H")[4]);
            // UV holds normalized surface parameters: u 0.25 and v 0.75 on the 4 × 2 plane map to
            // the hub (1, 1.5).
            Assert.Equal(new Point3d(0.25, 0.75, 0), c.Out<Point3d>("UV")[4]);
            // Pi counts petals 0–5 within a module. Mi and Ri end at module 7 and row 1.
            Assert.Equal(Enumerable.Range(0, 6), c.Out<int>("Pi").Take(6));
            Assert.Equal(7, c.Out<int>("Mi").Last());
            Assert.Equal(1, c.Out<int>("Ri").Last());
            // Coverage is 1 minus the eased openness, so 0.5 here.
            Assert.Equal(0.5, c.One<double>("Cov"), 9);
            // Each petal: base at radius 0.475 (cell radius 0.5 less half the 0.05 clearance),
            // apex at 0.05 from the hub, so its height is 0.475·cos 30° − 0.05.
            double r = 0.475, petal = 0.5 * r * (r * Math.Cos(Math.PI / 6) - 0.05);
            // Worked numbers: 0.475 · 0.8660 − 0.05 ≈ 0.3614, one petal ≈ 0.5 · 0.475 · 0.3614 ≈
            // 0.0858, and 48 petals ≈ 4.1195.
            Assert.Equal(48 * petal, c.One<double>("Area"), 9);
            // Three edge curves per petal.
            Assert.Equal(48 * 3, c.Out<Curve>("E").Count);
        }

        [Fact]
        public void Chitin_turns_each_louver_about_its_axis()
        {
            var c = Solve(new ElytraChitinComponent(), "S", Rect(4, 2), "R", 2, "C", 4, "Rads", 750.0);
            Assert.Equal(8, c.One<int>("Count"));
            Assert.All(c.Out<double>("Ang"), a => Assert.Equal(37.5, a, 9));
            Assert.Equal(new Point3d(1, 1.5, 0), c.Out<Point3d>("C")[4]);
            Assert.All(c.Out<Vector3d>("N"), n => Assert.Equal(Vector3d.ZAxis, n));
            // The axis spans both half-diagonals along Y: 2 · 0.395 = 0.79.
            Assert.Equal(new Vector3d(0, 0.79, 0), c.Out<Line>("Ax")[0].To - c.Out<Line>("Ax")[0].From);
            // Two connection points per louver, 8 · 2 = 16.
            Assert.Equal(16, c.Out<Point3d>("Conn").Count);
            // Diamonds with half-diagonals 0.5·0.85 − 0.03 = 0.395 each way.
            Assert.Equal(8 * 2 * 0.395 * 0.395, c.One<double>("Area"), 9);
            Assert.Equal(0.5, c.One<double>("Cov"), 9);
            // Open area is the louver area scaled by the 0.5 openness.
            Assert.Equal(0.5 * c.One<double>("Area"), c.One<double>("OArea"), 9);
        }
    }
}
