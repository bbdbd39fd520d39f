// Stand-in for the host: Rhino's RhinoMath and RhinoDoc, as far as Elytra calls them.
using System;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;
        internal const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
    }

    /// <summary>
    /// The open model. No document is ever opened by the example host, so ActiveDoc stays null
    /// and Elytra's own tolerance fallbacks apply.
    /// </summary>
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; private set; }

        public double ModelAbsoluteTolerance { get; } = 0.001;
    }
}
