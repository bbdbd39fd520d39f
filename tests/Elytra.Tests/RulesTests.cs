/*
 * Checks the rules the components share. Radiation is remapped over a ramp, optionally inverted,
 * eased, capped by an openness list and scaled by a maximum angle. Helpers prepend a 2 × 1 plane
 * with 1 row and 2 columns, while Calyx gets an 8.4 × 3.6 plane, and extra key/value pairs follow.
 * Later tests cover list broadcasting, lookup by position, per-panel branches, flipping,
 * thickness, meshing, pipes, shapes, hinges and warnings. Expected values are traced in the
 * comments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;
using static Elytra.Tests.ComponentTests;
using static Elytra.Tests.Host;

namespace Elytra.Tests
{
    /// <summary>The rules the components rest on. Two modules side by side on a 2 × 1 plane unless
    /// said otherwise; the default ramp opens fully at 500 and closes at 1000.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Extra pairs come after the defaults, and Solve clears each input before filling it, so a
        /// repeated key such as "R", 2 overrides the default row count.
        /// </summary>
        private static object[] Two(params object[] kv) => new object[] { "S", Rect(2, 1), "R", 1, "C", 2 }.Concat(kv).ToArray();
        private static GH_Component Tergite(params object[] kv) => Solve(new ElytraTergiteComponent(), Two(kv));
        private static GH_Component Alae(params object[] kv) => Solve(new ElytraAlaeComponent(), Two(kv));
        private static GH_Component Iris(params object[] kv) => Solve(new ElytraIrisComponent(), Two(kv));
        private static GH_Component Chitin(params object[] kv) => Solve(new ElytraChitinComponent(), Two(kv));
        /// <summary>
        /// This plane fits three side-4 triangles, with hubs near (2, 1.15), (4, 2.31) and (6,
        /// 1.15).
        /// </summary>
        private static GH_Component Calyx(params object[] kv) => Solve(new ElytraCalyxComponent(), new object[] { "S", Rect(8.4, 3.6) }.Concat(kv).ToArray());
        /// <summary>
        /// Reads the first angle, which belongs to module 0.
        /// </summary>
        private static double Ang(GH_Component c) => c.Out<double>("Ang")[0];
        private static IEnumerable<double> Zs(Brep b) => b.Vertices.Select(v => v.Location.Z);

        [Fact]
        public void Radiation_ramp_and_its_clamps()
        {
            // 400 is below the 500 low end, so it clamps to fully open (75°). 1200 clamps to
            // closed (0°).
            Assert.Equal(75, Ang(Tergite("Rads", 400.0)), 9);
            Assert.Equal(0, Ang(Tergite("Rads", 1200.0)), 9);
            // With linear easing (E 0), 625 gives openness (1000 − 625) / 500 = 0.75, and 0.75 ·
            // 75 = 56.25.
            Assert.Equal(56.25, Ang(Tergite("Rads", 625.0, "E", 0)), 9);
            // Even with RH below RL, 500.5 comes out half-open: 0.5 · 75 = 37.5.
            Assert.Equal(37.5, Ang(Tergite("Rads", 500.5, "E", 0, "RL", 500.0, "RH", 400.0)), 9);
            // 18.75 is 0.25 · 75. That matches half-way from 0.5 to a high end clamped to 0: 0.5 +
            // (0 − 0.5) · 0.5 = 0.25.
            Assert.Equal(18.75, Ang(Tergite("Rads", 750.0, "E", 0, "OL", 0.5, "OH", -3.0)), 9);
            // MA is capped at 90° for Tergite and Chitin and at 180° for Iris.
            Assert.Equal(90, Ang(Tergite("MA", 120.0)), 9);
            Assert.Equal(90, Ang(Chitin("MA", 120.0)), 9);
            Assert.Equal(180, Ang(Iris("MA", 200.0)), 9);
            // The Alae ridge length at openness 0.75 is 0.75 · 0.75 = 0.5625.
            Assert.Equal(0.5625, Alae("Rads", 625.0, "E", 0).Out<Line>("Rd")[0].Length, 9);
            // Calyx solar openness rises with radiation: (625 − 500) / 500 = 0.25, reported before
            // easing.
            Assert.Equal(0.25, Calyx("Rads", 625.0).Out<double>("SO")[0], 9);
        }

        [Fact]
        public void Openness_list_caps_radiation_in_Alae_Iris_Chitin_and_Tergite()
        {
            // Radiation 400 would open fully, and the 0.5 ceiling holds it at half: 37.5° of 75,
            // or 40° of Iris's 80.
            Assert.Equal(37.5, Ang(Tergite("Rads", 400.0, "Open", 0.5)), 9);
            Assert.Equal(37.5, Ang(Alae("Rads", 400.0, "Open", 0.5)), 9);
            Assert.Equal(40, Ang(Iris("Rads", 400.0, "Open", 0.5)), 9);
            Assert.Equal(37.5, Ang(Chitin("Rads", 400.0, "Open", 0.5)), 9);
            // The ceiling never opens wider than radiation allows: 900 gives 0.2, eased to 0.104.
            Assert.Equal(7.8, Ang(Tergite("Rads", 900.0, "Open", 0.5)), 9);
            // The Iris maximum of 80 gives 0.104 · 80 = 8.32.
            Assert.Equal(8.32, Ang(Iris("Rads", 900.0, "Open", 0.5)), 9);
            // Without radiation the list alone drives; values over 1 are percentages.
            Assert.Equal(7.8, Ang(Tergite("Open", 20.0)), 9);
            // Open 20 reads as 0.2, which eases to 0.104, and 0.104 · 75 = 7.8 for Chitin and Alae
            // as well.
            Assert.Equal(7.8, Ang(Chitin("Open", 20.0)), 9);
            Assert.Equal(7.8, Ang(Alae("Open", 20.0)), 9);
            // Inversion flips radiation alone: 1000 now opens fully, and the ceiling still caps it.
            Assert.Equal(37.5, Ang(Tergite("Rads", 1000.0, "Open", 0.5, "Inv", true)), 9);
            Assert.Equal(37.5, Ang(Alae("Rads", 1000.0, "Open", 0.5, "Inv", true)), 9);
            Assert.Equal(40, Ang(Iris("Rads", 1000.0, "Open", 0.5, "Inv", true)), 9);
            Assert.Equal(37.5, Ang(Chitin("Rads", 1000.0, "Open", 0.5, "Inv", true)), 9);
        }

        [Fact]
        public void Calyx_openness_is_a_floor_and_eases_linear_or_smooth()
        {
            // At 500 the solar openness is 0, so the hub sits at the ceiling, Lift(1).
            Assert.Equal(Lift(1), Calyx("Rads", 500.0).Out<double>("Ht")[0], 9);
            // The 0.6 floor lifts openness to 0.6, which smoothstep eases to 0.648, leaving 0.352
            // closed.
            Assert.Equal(Lift(1 - Smooth(0.6)), Calyx("Rads", 500.0, "Open", 0.6).Out<double>("Ht")[0], 9);
            // At 1000 solar openness is 1, already above the floor, so the hub drops to Lift(0).
            Assert.Equal(Lift(0), Calyx("Rads", 1000.0, "Open", 0.6).Out<double>("Ht")[0], 9);
            // 60 is read as a percentage, 0.6.
            Assert.Equal(Lift(1 - Smooth(0.6)), Calyx("Open", 60.0).Out<double>("Ht")[0], 9);
            // Inversion flips the solar openness alone, so the floor still holds.
            Assert.Equal(Lift(1 - Smooth(0.6)), Calyx("Rads", 1000.0, "Open", 0.6, "Inv", true).Out<double>("Ht")[0], 9);
            Assert.Equal(Lift(1 - Smooth(0.6)), Calyx("Open", 60.0, "Inv", true).Out<double>("Ht")[0], 9);
            // Calyx gives the same linear 0.75 closed for E 0 and E 3. The default, without E,
            // eases with smoothstep: 1 − 0.15625.
            Assert.Equal(Lift(0.75), Calyx("Rads", 625.0, "E", 0).Out<double>("Ht")[0], 9);
            Assert.Equal(Lift(0.75), Calyx("Rads", 625.0, "E", 3).Out<double>("Ht")[0], 9);
            Assert.Equal(Lift(1 - Smooth(0.25)), Calyx("Rads", 625.0).Out<double>("Ht")[0], 9);
            // A short actuator lowers the ceiling, and the floor follows it.
            Assert.Equal(0.1, Calyx("Rads", 500.0, "AL", 0.1).Out<double>("Ht")[0], 9);
            // MA 0 keeps the hub on the surface.
            Assert.Equal(0, Calyx("MA", 0.0).Out<double>("Ht")[0], 9);
        }

        [Fact]
        public void InvertRadResponse_flips_radiation_before_easing()
        {
            // Radiation 600 opens 0.8 (Calyx: 0.2), inverted to 0.2 (0.8), eased to 0.104 (0.896).
            Assert.Equal(7.8, Ang(Tergite("Rads", 600.0, "Inv", true)), 9);
            Assert.Equal(7.8, Ang(Chitin("Rads", 600.0, "Inv", true)), 9);
            Assert.Equal(8.32, Ang(Iris("Rads", 600.0, "Inv", true)), 9);
            var alae = Alae("Rads", 600.0, "Inv", true);
            Assert.Equal(7.8, Ang(alae), 9);
            // The Alae ridge at eased openness 0.104 is 0.75 · 0.104 = 0.078.
            Assert.Equal(0.75 * 0.104, alae.Out<Line>("Rd")[0].Length, 9);
            // Calyx: 600 gives 0.2, inversion gives 0.8, easing gives 0.896 open, leaving 0.104
            // closed.
            Assert.Equal(Lift(0.104), Calyx("Rads", 600.0, "Inv", true).Out<double>("Ht")[0], 9);
            // Coverage follows the eased, inverted openness.
            Assert.Equal(0.896, Iris("Rads", 600.0, "Inv", true).One<double>("Cov"), 9);
            Assert.Equal(0.896, Chitin("Rads", 600.0, "Inv", true).One<double>("Cov"), 9);
        }

        [Fact]
        public void Broadcasts_one_value_one_per_module_or_one_per_element()
        {
            // Twelve values equal 2 modules × 6 petals, so each petal takes its own value: 1 gives
            // 80° and 0.5 gives 40°.
            var perPetal = Iris("Open", new List<double> { 0.5, 1, 0.5, 1, 0.5, 1, 0, 0, 0, 0, 0, 0 }).Out<double>("Ang");
            Assert.Equal(new[] { 40.0, 80, 40, 80, 40, 80, 0, 0, 0, 0, 0, 0 }, perPetal.Select(a => Math.Round(a, 9)));
            // Two values equal the module count, so each module takes one value; every sixth angle
            // is a module's first petal.
            var perModule = Iris("Open", new List<double> { 0.5, 1 }).Out<double>("Ang");
            Assert.Equal(new[] { 40.0, 80 }, perModule.Where((a, i) => i % 6 == 0).Select(a => Math.Round(a, 9)));
            Assert.Equal(new[] { 37.5, 75 }, Chitin("Open", new List<double> { 0.5, 1 }).Out<double>("Ang").Select(a => Math.Round(a, 9)));
            // Three values match neither count. Read by flat index, they give 400 to module 0
            // (75°) and 1000 to module 1 (0°).
            Assert.Equal(new[] { 75.0, 0 }, Tergite("Rads", new List<double> { 400, 1000, 1000 }).Out<double>("Ang").Select(a => Math.Round(a, 9)));
        }

        [Fact]
        public void Radiation_points_are_looked_up_by_position_else_by_index()
        {
            // (1.5, 0.5) is the centre of module 1 and (0.5, 0.5) the centre of module 0. By
            // position, module 0 gets 500 (75°) and module 1 gets 1000 (0°).
            var rads = new List<double> { 1000, 500 };
            var pts = new List<Point3d> { new Point3d(1.5, 0.5, 0), new Point3d(0.5, 0.5, 0) };
            Assert.Equal(new[] { 75.0, 0 }, Tergite("Rads", rads, "RPts", pts).Out<double>("Ang").Select(a => Math.Round(a, 9)));
            // Without points, values go by index: module 0 gets 1000.
            Assert.Equal(new[] { 0.0, 75 }, Tergite("Rads", rads).Out<double>("Ang").Select(a => Math.Round(a, 9)));
            // With fewer points than values, lookup falls back to index order.
            Assert.Equal(new[] { 0.0, 75 }, Tergite("Rads", rads, "RPts", pts.Take(1).ToList()).Out<double>("Ang").Select(a => Math.Round(a, 9)));
            // Every third angle is a module's first kite: 750 gives 37.5 and 1000 gives 0.
            Assert.Equal(new[] { 37.5, 0 }, Alae("Rads", new List<double> { 1000, 750 }, "RPts", pts).Out<double>("Ang").Where((a, i) => i % 3 == 0).Select(a => Math.Round(a, 9)));

            // Calyx looks up its own way: hubs at (2,1.15), (4,2.31), (6,1.15).
            var calyxRads = new List<double> { 500, 1000, 750 };
            var calyxPts = new List<Point3d> { new Point3d(6, 1.2, 0), new Point3d(2, 1.2, 0), new Point3d(4, 2.3, 0) };
            // Each hub takes its nearest point's value: (2, 1.15) gets 1000, (4, 2.31) gets 750
            // and (6, 1.15) gets 500.
            Assert.Equal(new[] { 1000.0, 750, 500 }, Calyx("Rads", calyxRads, "RPts", calyxPts).Out<double>("RPM"));
            // Without points, RPM echoes the values in module order.
            Assert.Equal(calyxRads, Calyx("Rads", calyxRads).Out<double>("RPM"));
        }

        [Fact]
        public void GroupByPanel_puts_each_module_in_its_own_branch()
        {
            // A null first surface checks how branch paths continue after a skipped surface.
            var surfaces = new List<Surface> { null, Rect(2, 1) };
            Assert.Equal("{0}:1 {1}:1", Tergite("GP", true).Branches("P"));
            Assert.Equal("{0}:1 {1}:1", Tergite("GP", true, "OM", true).Branches("M"));
            Assert.Equal("{0}:1 {1}:1", Solve(new ElytraTergiteComponent(), "S", surfaces, "R", 1, "C", 2, "GP", true).Branches("Ang"));
            Assert.Equal("{0}:3 {1}:3", Alae("GP", true).Branches("P"));
            // Here the Alae paths start at {2}, while Tergite and Chitin start at {0}.
            Assert.Equal("{2}:1 {3}:1", Solve(new ElytraAlaeComponent(), "S", surfaces, "R", 1, "C", 2, "GP", true).Branches("H"));
            Assert.Equal(2, Alae("GP", true).One<int>("N"));
            Assert.Equal("{0}:6 {1}:6", Iris("GP", true).Branches("Ang"));
            Assert.Equal("{0}:1 {1}:1", Iris("GP", true).Branches("P"));
            // Eighteen edges per module: six petals with three edges each.
            Assert.Equal("{2}:18 {3}:18", Solve(new ElytraIrisComponent(), "S", surfaces, "R", 1, "C", 2, "GP", true).Branches("E"));
            Assert.Equal("{0}:2 {1}:2", Chitin("GP", true).Branches("Conn"));
            Assert.Equal("{0}:1 {1}:1", Solve(new ElytraChitinComponent(), "S", surfaces, "R", 1, "C", 2, "GP", true).Branches("Ax"));
            // AR 0.01 makes actuator pipes, giving seven actuators per module over three modules.
            var calyx = Calyx("GP", true, "AR", 0.01);
            Assert.Equal("{0}:7 {1}:7 {2}:7", calyx.Branches("Act"));
            Assert.Equal("{0}:7 {1}:7 {2}:7", calyx.Branches("AP"));
            Assert.Equal("{0}:1 {1}:1 {2}:1", calyx.Branches("Ht"));
            Assert.Equal(3, calyx.One<int>("N"));
        }

        [Fact]
        public void FlipNormal_builds_on_the_other_side()
        {
            // With no radiation input the hub sits at Lift(0); FN mirrors it below the surface.
            Assert.Equal(-Lift(0), Calyx("FN", true).Out<Point3d>("HL")[0].Z, 9);
            Assert.Equal(-0.75, Alae("FN", true).Out<Line>("Rd")[0].To.Z, 9);
            Assert.Equal(0.75, Alae().Out<Line>("Rd")[0].To.Z, 9);
            // Petal vertices lie at or above z = 0 normally and at or below it when flipped,
            // allowing 1e-9 for rounding.
            Assert.True(Zs(Iris().Out<Brep>("P")[0]).Min() > -1e-9);
            Assert.True(Zs(Iris("FN", true).Out<Brep>("P")[0]).Max() < 1e-9);
        }

        [Fact]
        public void Thickness_turns_plates_into_slabs()
        {
            // MA 0 lays the plate flat. Two 1 × 1 faces plus four 1 × 0.1 sides make 2.4.
            var plate = Tergite("PT", 0.1, "MA", 0.0).Out<Brep>("P")[0];
            Assert.Equal(3, plate.Faces.Count);
            Assert.Equal(2 + 4 * 0.1, Area(plate), 9);
            // Tilting the panel leaves its slab area unchanged.
            Assert.Equal(2 + 4 * 0.1, Area(Tergite("PT", 0.1).Out<Brep>("P")[0]), 9);
            Assert.Equal(30, Calyx("PT", 0.05).Out<Brep>("P")[0].Faces.Count);
            Assert.Equal(18, Iris("T", 0.02).Out<Brep>("P")[0].Faces.Count);
            var symmetric = Chitin("T", 0.2, "MA", 0.0).Out<Brep>("P")[0];
            var oneSided = Chitin("T", 0.2, "MA", 0.0, "Sym", false).Out<Brep>("P")[0];
            // Symmetric thickness splits ±0.1 about the surface; one-sided thickness runs from 0
            // to 0.2.
            Assert.Equal(new[] { -0.1, 0.1 }, Zs(symmetric).Select(z => Math.Round(z, 9)).Distinct().OrderBy(z => z));
            Assert.Equal(new[] { 0, 0.2 }, Zs(oneSided).Select(z => Math.Round(z, 9)).Distinct().OrderBy(z => z));
        }

        [Fact]
        public void OutputMesh_meshes_the_panels()
        {
            // One mesh per Tergite panel, and six per Alae module.
            Assert.Equal(2, Tergite("OM", true).Out<Mesh>("M").Count);
            Assert.Equal(12, Alae("OM", true).Out<Mesh>("M").Count);
            Assert.Equal("{0}:6 {1}:6", Alae("OM", true, "GP", true).Branches("M"));
            // Iris and Chitin put their meshes into P itself rather than into a separate M output.
            Assert.All(Iris("Mesh", true).Out<object>("P"), p => Assert.IsType<Mesh>(p));
            Assert.Equal("{0}:1 {1}:1", Iris("Mesh", true, "GP", true).Branches("P"));
            Assert.Equal(2, Chitin("Mesh", true).Out<Mesh>("P").Count);
            Assert.Equal("{0}:1 {1}:1", Chitin("Mesh", true, "GP", true).Branches("P"));
            // Meshing does not change the reported area.
            Assert.Equal(Chitin().One<double>("Area"), Chitin("Mesh", true).One<double>("Area"), 9);
        }

        [Fact]
        public void Pipes_follow_frames_actuators_and_edges()
        {
            var calyx = Calyx("FR", 0.05, "AR", 0.02);
            // Nine frame pipes are 3 triangles × 3 edges. Each is a single uncapped face whose
            // area is bounded above by 2π · 0.05 · 4 = 0.4π.
            Assert.Equal(9, calyx.Out<Brep>("FP").Count);
            Assert.All(calyx.Out<Brep>("FP"), p => Assert.Single(p.Faces));
            Assert.InRange(Area(calyx.Out<Brep>("FP")[0]), 0.99 * 0.4 * Math.PI, 0.4 * Math.PI);
            // Twenty-one actuator pipes are 3 modules × 7, each with three faces.
            Assert.Equal(21, calyx.Out<Brep>("AP").Count);
            Assert.All(calyx.Out<Brep>("AP"), p => Assert.Equal(3, p.Faces.Count));
            Assert.Empty(Calyx("FR", 0.05, "Frame", false).Out<Brep>("FP"));
            Assert.Empty(Calyx("AR", 0.02, "SAct", false).Out<Brep>("AP"));
            // Per kite: two triangles share their crease, so five pipes.
            Assert.Equal(30, Alae("PR", 0.01).Out<Brep>("Pip").Count);
        }

        [Fact]
        public void Petal_and_louver_shapes()
        {
            // One flat module (MA 0) on a 1 × 1 plane keeps the areas comparable.
            double Petals(params object[] kv) => Solve(new ElytraIrisComponent(), new object[] { "S", Rect(1, 1), "R", 1, "C", 1, "MA", 0.0 }.Concat(kv).ToArray()).One<double>("Area");
            double triangle = Petals();
            // Shape 2 petals are exactly 1.7 times the triangle area.
            Assert.Equal(1.7 * triangle, Petals("Shape", 2), 9);
            Assert.Equal(triangle, Petals("Shape", 1, "CB", 0.0), 9);
            // Shape 1 matches the triangle when CB is 0; its default bulge adds more than 5%.
            Assert.True(Petals("Shape", 1) > triangle * 1.05);
            var four = Solve(new ElytraIrisComponent(), "S", Rect(1, 1), "R", 1, "C", 1, "PC", 4);
            // PC 4 gives four petals, indexed 0–3.
            Assert.Equal(new[] { 0, 1, 2, 3 }, four.Out<int>("Pi"));

            double Louver(int shape) => Solve(new ElytraChitinComponent(), "S", Rect(1, 1), "R", 1, "C", 1, "Shape", shape, "MA", 0.0).One<double>("Area");
            // e is the product of the two 0.395 half-diagonals.
            double e = 0.395 * 0.395;
            // Shape 0 is a diamond, 2e; shape 1 a square, 4e; shape 2 a faceted ellipse just under
            // πe; shape 3 a hexagon, 1.5√3 · e. Shape 7 gives the same area as shape 3.
            Assert.Equal(2 * e, Louver(0), 9);
            Assert.Equal(4 * e, Louver(1), 9);
            Assert.InRange(Louver(2), 0.995 * Math.PI * e, Math.PI * e);
            Assert.Equal(1.5 * Math.Sqrt(3) * e, Louver(3), 9);
            Assert.Equal(Louver(3), Louver(7), 9);
        }

        [Fact]
        public void Hinges_axes_and_growth_follow_their_settings()
        {
            // HSd 2 hinges on the top edge (y = 1), and HSd 1 on the right edge running downward.
            Assert.Equal(new Line(new Point3d(0, 1, 0), new Point3d(1, 1, 0)), Tergite("HSd", 2).Out<Line>("HL")[0]);
            Assert.Equal(new Line(new Point3d(1, 1, 0), new Point3d(1, 0, 0)), Tergite("HSd", 1).Out<Line>("HL")[0]);
            // InvD folds the panel below the surface.
            Assert.True(Zs(Tergite("InvD", true).Out<Brep>("P")[0]).Max() < 1e-9);
            // Every hinge side opens off the surface.
            Assert.All(new[] { 1, 3 }, side => Assert.True(Zs(Tergite("HSd", side).Out<Brep>("P")[0]).Min() > -1e-9));
            // AV sets the frame's X axis directly.
            Assert.Equal(new Vector3d(0, 1, 0), Tergite("AV", new Vector3d(0, 1, 0)).Out<Plane>("F")[0].XAxis);
            // Without AlignVector the frame follows the surface's U, here along world Y.
            var turned = NurbsSurface.CreateFromCorners(new Point3d(0, 0, 0), new Point3d(0, 1, 0), new Point3d(-1, 1, 0), new Point3d(-1, 0, 0));
            Assert.Equal(new Vector3d(0, 1, 0), Solve(new ElytraTergiteComponent(), "S", turned, "R", 1, "C", 1).Out<Plane>("F")[0].XAxis);
            // Alae fold modes: the kite's tip (its first corner) rises in mode 1 and dips in mode 2.
            Assert.True(Zs(Alae("FM", 1).Out<Brep>("P")[0]).First() > 0);
            Assert.True(Zs(Alae("FM", 2).Out<Brep>("P")[0]).First() < 0);

            // Alt alternates the sign per module: 75 and −75.
            Assert.Equal(new[] { 75.0, -75 }, Chitin("Alt", true).Out<double>("Ang").Select(a => Math.Round(a, 9)));
            // RA 1 turns the louver axis to X, still 2 · 0.395 long.
            var axis = Chitin("RA", 1).Out<Line>("Ax")[0];
            Assert.Equal(new Vector3d(0.79, 0, 0), axis.To - axis.From);
            // Module 2 is row 1, column 0. BO false leaves it at the cell centre (0.5, 0.75); the
            // default shifts it half a cell to x = 1.
            Assert.Equal(new Point3d(0.5, 0.75, 0), Chitin("BO", false, "R", 2).Out<Point3d>("C")[2]);
            Assert.Equal(new Point3d(1, 0.75, 0), Chitin("R", 2).Out<Point3d>("C")[2]);

            // Seeding at (6, 1.2) with GR 2.5 keeps two modules, the first hub at x = 6.
            var grown = Calyx("SP", new Point3d(6, 1.2, 0), "GR", 2.5);
            Assert.Equal(2, grown.One<int>("N"));
            Assert.Equal(6, grown.Out<Point3d>("H")[0].X, 9);
            // Without joining, Calyx gives 6 breps per module over 3 modules, and Alae gives 2 per
            // kite over 6 kites.
            Assert.Equal(18, Calyx("Join", false).Out<Brep>("P").Count);
            Assert.Equal(12, Alae("Join", false).Out<Brep>("P").Count);
        }

        [Fact]
        public void Warnings_for_missing_surfaces_and_small_counts()
        {
            Assert.Equal(new[] { "No surfaces" }, Solve(new ElytraTergiteComponent()).Warnings());
            Assert.Equal(new[] { "No surfaces" }, Solve(new ElytraAlaeComponent()).Warnings());
            Assert.Equal(new[] { "No surfaces" }, Solve(new ElytraCalyxComponent()).Warnings());
            // Iris and Chitin word the warning differently, and the text is matched exactly.
            Assert.Equal(new[] { "No surfaces provided" }, Solve(new ElytraIrisComponent()).Warnings());
            Assert.Equal(new[] { "No surfaces provided" }, Solve(new ElytraChitinComponent()).Warnings());
            // No output is produced without surfaces.
            Assert.Empty(Solve(new ElytraChitinComponent()).Out<object>("P"));

            var iris = Iris("R", 0, "C", -2);
            // Each clamp adds its own warning, and 1 × 1 leaves one hub.
            Assert.Equal(new[] { "Rows clamped to minimum 1", "Columns clamped to minimum 1" }, iris.Warnings());
            Assert.Single(iris.Out<Point3d>("H"));
            var chitin = Chitin("R", 0);
            Assert.Equal(new[] { "Rows clamped to minimum 1" }, chitin.Warnings());
            // One row by the default two columns gives two louvers.
            Assert.Equal(2, chitin.One<int>("Count"));
            // Tergite also clamps to a single module.
            Assert.Equal(1, Tergite("R", 0, "C", 0).One<int>("N"));
            // A hinge spacing of 2 on a 1-wide cell triggers the spacing warning.
            Assert.Equal(new[] { "Spacing exceeds panel size; geometry may be degenerate" }, Tergite("HSp", 2.0).Warnings());
            // Spacing 100 on the 8.4 × 3.6 plane places no modules.
            Assert.Equal(new[] { "No modules placed. Check Spacing or surface size." }, Calyx("Sp", 100.0).Warnings());
        }
    }
}
