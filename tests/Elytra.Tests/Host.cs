/*
 * Runs a Grasshopper component without a canvas. Solve fills inputs by name or nickname into
 * branch {0}, calls ComputeData once, and returns the same component. The extension readers then
 * flatten its output trees, list branch sizes or read warnings. Rect, Area and Smooth supply the
 * planes and expected values used across the tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;

namespace Elytra.Tests
{
    /// <summary>Joins a component as the host does: inputs set by name or nickname, one solve,
    /// outputs read back.</summary>
    internal static class Host
    {
        /// <summary>
        /// The corners run counterclockwise in XY, so the normal is +Z and U runs along world X.
        /// </summary>
        internal static NurbsSurface Rect(double w, double h) =>
            NurbsSurface.CreateFromCorners(new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(w, h, 0), new Point3d(0, h, 0));

        internal static T Solve<T>(T component, params object[] nameValuePairs) where T : GH_Component
        {
            // Arguments alternate key then value. Each key must match exactly one input, because
            // Single throws on none or several.
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                string key = (string)nameValuePairs[i];
                var param = component.Params.Input.Single(p => p.Name == key || p.NickName == key);
                // Clearing first means a key given twice keeps only its last value.
                param.VolatileData.Clear();
                var value = nameValuePairs[i + 1];
                // Any IList becomes several items, one per entry; any other value, such as a
                // surface or point, becomes one item. Everything goes into path {0}.
                param.VolatileData.AddRange(value is System.Collections.IList list ? list.Cast<object>() : new[] { value }, new GH_Path(0));
            }
            // ComputeData runs the solve and leaves the results in each output's VolatileData.
            component.ComputeData();
            return component;
        }

        private static GH_Param Output(GH_Component c, string key) => c.Params.Output.Single(p => p.Name == key || p.NickName == key);

        internal static List<T> Out<T>(this GH_Component c, string key)
        {
            var tree = Output(c, key).VolatileData;
            // Branches are concatenated in path order, so indexes run across modules.
            return tree.Paths.SelectMany(p => tree.Branch(p)).Cast<T>().ToList();
        }

        /// <summary>
        /// Throws unless the whole tree holds exactly one item.
        /// </summary>
        internal static T One<T>(this GH_Component c, string key) => c.Out<T>(key).Single();

        /// <summary>Each branch as "{path}:count".</summary>
        internal static string Branches(this GH_Component c, string key)
        {
            var tree = Output(c, key).VolatileData;
            // Two modules grouped by panel read, for example, "{0}:1 {1}:1".
            return string.Join(" ", tree.Paths.Select(p => p + ":" + tree.Branch(p).Count));
        }

        internal static IList<string> Warnings(this GH_Component c) => c.RuntimeMessages(GH_RuntimeMessageLevel.Warning);

        internal static double Area(Brep b) => AreaMassProperties.Compute(b).Area;

        /// <summary>
        /// Smoothstep 3x² − 2x³. For example, Smooth(0.6) = 0.648, Smooth(0.25) = 0.15625 and
        /// Smooth(0.5) = 0.5.
        /// </summary>
        internal static double Smooth(double x) => x * x * (3 - 2 * x);
    }
}
