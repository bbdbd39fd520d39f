/*
 * Solves Tergite once on a 4 × 2 plane with 2 rows, 4 columns and radiation 750. It expects eight
 * panels at half of 75°, the last centre at (3.5, 1.5), the first hinge on the cell's left edge,
 * and no meshes by default.
 */
using System.Linq;
using Rhino.Geometry;
using Xunit;
using static Elytra.Tests.Host;

namespace Elytra.Tests
{
    public class TergiteTests
    {
        [Fact]
        public void Solves_grid_of_hinged_panels_from_radiation()
        {
            var c = Solve(new ElytraTergiteComponent(), "S", Rect(4, 2), "R", 2, "C", 4, "Rads", 750.0);
            Assert.Equal(8, c.One<int>("N"));
            Assert.Equal(8, c.Out<Brep>("P").Count);
            Assert.All(c.Out<double>("Ang"), a => Assert.Equal(37.5, a, 9));
            Assert.Equal(new Point3d(3.5, 1.5, 0), c.Out<Point3d>("C")[7]);
            Assert.Equal(new Line(new Point3d(0, 0, 0), new Point3d(0, 1, 0)), c.Out<Line>("HL")[0]);
            Assert.Empty(c.Out<Mesh>("M"));
        }
    }
}
