/*
 * Lays a rows-by-columns grid of rectangular plates across each input surface and rotates each
 * plate about one of its edges by an angle set from radiation and openness inputs. Plate size
 * comes from the PanelWidth and PanelHeight inputs, or is measured from one grid cell on the
 * surface. Openness is worked out in a fixed order: radiation is remapped between thresholds,
 * optionally inverted, capped by the openness list, eased, and then scaled by MaxAngle. Results go
 * into parallel flat lists, and also into index-keyed trees when grouping is on. Meshes are built
 * from the finished Breps only after the other outputs are set. A single panelIndex runs across
 * all surfaces and ties each grid cell to its radiation entry, openness entry and tree branch.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using RhinoMath = Rhino.RhinoMath;

namespace Elytra
{
    /// <summary>
    /// Grasshopper component whose whole computation runs in SolveInstance, reading inputs and
    /// writing outputs by the positions they are registered at.
    /// </summary>
    public class ElytraTergiteComponent : GH_Component
    {
        public ElytraTergiteComponent() : base(
            "Elytra Tergite", "ETergite",
            "Hinged panel screen. Rectangular plates rotate about one edge, driven by solar radiation.",
            "Elytra", "Panel") { }

        public override Guid ComponentGuid => new Guid("D5E6F7A8-B9C0-4D2E-8F4A-5B6C7D8E9F0A");

        protected override System.Drawing.Bitmap Icon => Properties.Resources.TergiteIcon;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// SolveInstance reads these inputs by position (0 to 22), so adding or reordering a
        /// parameter here shifts every index used there, including the Optional flags set just
        /// below.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddSurfaceParameter("Surfaces", "S", "Façade surface(s)", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Rows", "R", "Rows", GH_ParamAccess.item, 8);
            pManager.AddIntegerParameter("Columns", "C", "Columns", GH_ParamAccess.item, 8);
            pManager.AddNumberParameter("PanelWidth", "PW", "Panel width (0 = auto-fit to grid spacing)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("PanelHeight", "PH", "Panel height (0 = auto-fit to grid spacing)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("HSpacing", "HSp", "Horizontal gap between panels", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("VSpacing", "VSp", "Vertical gap between panels", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("PanelThickness", "PT", "Extrusion thickness (0 = flat)", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("HingeSide", "HSd", "Hinge edge selection in the local tangent frame. 0=Left (U-low), 1=Right (U-high), 2=Top (V-high), 3=Bottom (V-low). For world-anchored orientation regardless of surface UV, wire AlignVector.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("MaxAngle", "MA", "Max hinge rotation (degrees)", GH_ParamAccess.item, 75.0);
            pManager.AddIntegerParameter("Ease", "E", ElytraUtils.GetEaseDescription(), GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Radiation", "Rads", "Radiation values (kWh/m²)", GH_ParamAccess.list);
            // Indexes 11, 12 and 13 are Radiation, RadPoints and Openness%, each made optional
            // right after it is added, so any of them may arrive empty.
            pManager[11].Optional = true;
            pManager.AddPointParameter("RadPoints", "RPts", "Test points for Radiation", GH_ParamAccess.list);
            pManager[12].Optional = true;
            pManager.AddNumberParameter("Openness%", "Open", "Openness ceiling 0–1 (caps how open panels can be)", GH_ParamAccess.list);
            pManager[13].Optional = true;
            pManager.AddNumberParameter("RadLow", "RL", "Low radiation threshold (kWh/m²)", GH_ParamAccess.item, 500.0);
            pManager.AddNumberParameter("RadHigh", "RH", "High radiation threshold (kWh/m²)", GH_ParamAccess.item, 1000.0);
            pManager.AddNumberParameter("OpenAtLow", "OL", "Openness at low rad (1 = open, let light in)", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("OpenAtHigh", "OH", "Openness at high rad (0 = closed, block sun)", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("OutputMesh", "OM", "Output lightweight mesh instead of Brep for faster preview", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("GroupByPanel", "GP", "When true, per-element outputs are emitted as data trees where branch {i} holds element i's items. When false (default), outputs are flat lists. Default: false.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("InvertRadResponse", "Inv", "Invert radiation→openness mapping (high radiation = closed instead of open).", GH_ParamAccess.item, false);
            pManager[20].Optional = true;
            pManager.AddVectorParameter("AlignVector", "AV", "World-anchored direction for the panel's local frame. When set, rebuilds the tangent basis from this world direction, so HingeSide Left/Right/Top/Bottom map to the corresponding world edges regardless of surface UV orientation. Default zero: the surface UV frame.", GH_ParamAccess.item, Vector3d.Zero);
            pManager[21].Optional = true;
            pManager.AddBooleanParameter("InvertDirection", "InvD", "Flip rotation direction (panels open the other way)", GH_ParamAccess.item, false);
            pManager[22].Optional = true;
        }

        /// <summary>
        /// Outputs are written by position: 0 Panels, 1 Meshes, 2 HingeLines, 3 Angles, 4 Centers,
        /// 5 Frames, 6 PanelCount.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Panels", "P", "Panel Breps", GH_ParamAccess.list);
            pManager.AddMeshParameter("Meshes", "M", "Mesh panels (populated when OutputMesh=true)", GH_ParamAccess.list);
            pManager.AddLineParameter("HingeLines", "HL", "Hinge axis per panel", GH_ParamAccess.list);
            pManager.AddNumberParameter("Angles", "Ang", "Rotation angle per panel (deg)", GH_ParamAccess.list);
            pManager.AddPointParameter("Centers", "C", "Panel center points", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Frames", "F", "Surface frame per panel", GH_ParamAccess.list);
            pManager.AddIntegerParameter("PanelCount", "N", "Total panels placed", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                var surfaces = new List<Surface>();
                int rows = 8, cols = 8;
                // These starting values only survive if a GetData call yields nothing; otherwise
                // the registered defaults replace them, so the spacings normally start at 0.0, not
                // 0.05.
                double panelWidth = 0.0, panelHeight = 0.0, hSpacing = 0.05, vSpacing = 0.05;
                double panelThickness = 0.0;
                int hingeSide = 0;
                double maxAngle = 75.0;
                int easeMode = 1;
                var radList = new List<double>();
                var radPts = new List<Point3d>();
                var opennessList = new List<double>();
                double radLo = 500.0, radHi = 1000.0;
                double openLow = 1.0, openHigh = 0.0;
                bool groupByPanel = false;
                bool invert = false;
                Vector3d alignVec = Vector3d.Zero;
                bool invertDirection = false;

                // With no surfaces, the method returns after the warning without setting any
                // output.
                DA.GetDataList(0, surfaces);
                if (surfaces == null || surfaces.Count == 0)
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No surfaces"); return; }
                DA.GetData(1, ref rows);
                DA.GetData(2, ref cols);
                DA.GetData(3, ref panelWidth);
                DA.GetData(4, ref panelHeight);
                DA.GetData(5, ref hSpacing);
                DA.GetData(6, ref vSpacing);
                DA.GetData(7, ref panelThickness);
                DA.GetData(8, ref hingeSide);
                DA.GetData(9, ref maxAngle);
                DA.GetData(10, ref easeMode);
                DA.GetDataList(11, radList);
                DA.GetDataList(12, radPts);
                DA.GetDataList(13, opennessList);
                DA.GetData(14, ref radLo);
                DA.GetData(15, ref radHi);
                DA.GetData(16, ref openLow);
                DA.GetData(17, ref openHigh);
                // Index 18 (OutputMesh) is skipped here and read only after the other outputs have
                // been set, just before meshing.
                DA.GetData(19, ref groupByPanel);
                DA.GetData(20, ref invert);
                DA.GetData(21, ref alignVec);
                DA.GetData(22, ref invertDirection);

                // Out-of-range inputs are corrected silently: counts are at least 1, sizes are at
                // least 0, HingeSide is 0–3, MaxAngle is 0–90 and the ease mode is 0–5.
                rows = Math.Max(1, rows);
                cols = Math.Max(1, cols);
                panelWidth = Math.Max(0.0, panelWidth);
                panelHeight = Math.Max(0.0, panelHeight);
                hSpacing = Math.Max(0.0, hSpacing);
                vSpacing = Math.Max(0.0, vSpacing);
                panelThickness = Math.Max(0.0, panelThickness);
                hingeSide = Math.Max(0, Math.Min(3, hingeSide));
                maxAngle = ElytraUtils.Clamp(maxAngle, 0.0, 90.0);
                easeMode = Math.Max(0, Math.Min(5, easeMode));
                // A reversed or empty radiation range is widened to one unit above RadLow, e.g. RL
                // 800 and RH 600 become 800 and 801, so the remap always has a positive span.
                if (radHi <= radLo) radHi = radLo + 1.0;
                openLow = ElytraUtils.Clamp01(openLow);
                openHigh = ElytraUtils.Clamp01(openHigh);
                double maxAngleRad = RhinoMath.ToRadians(maxAngle);
                double tol = ElytraUtils.GetTolerance();

                bool hasRad = radList != null && radList.Count > 0;
                // Points are used only when their count equals the value count, e.g. 64 values
                // with 60 points builds no tree, and the lookup falls back without the points.
                bool useSpatial = hasRad && radPts != null && radPts.Count == radList.Count;
                var radTree = useSpatial ? ElytraUtils.BuildRadTree(radPts) : null;
                var normOpen = ElytraUtils.NormalizeOpenness(opennessList);

                var panels = new List<Brep>();
                var hingeLines = new List<Line>();
                var angles = new List<double>();
                var centers = new List<Point3d>();
                var frames = new List<Plane>();

                // Tree outputs (index-mapped)
                var treePanels = new DataTree<Brep>();
                var treeLines = new DataTree<Line>();
                var treeAngles = new DataTree<double>();
                var treeCenters = new DataTree<Point3d>();
                var treeFrames = new DataTree<Plane>();

                // Counts every grid cell visited, including cells skipped later, so radiation,
                // openness and branch indices follow grid position rather than successful plates.
                int panelIndex = 0;
                foreach (var srf in surfaces)
                {
                    // A null surface is skipped without advancing panelIndex, so its cells take up
                    // no indices.
                    if (srf == null)
                        continue;

                    var domU = srf.Domain(0);
                    var domV = srf.Domain(1);

                    double panelW = panelWidth;
                    double panelH = panelHeight;
                    // Any size under 0.01 means auto-fit: the distance between surface points at
                    // the start and at 1/cols (or 1/rows) of the domain, measured along the middle
                    // of the other direction, e.g. an 8-unit-wide flat surface with 8 columns
                    // gives 1.0. The result is floored at 0.1, and that single measurement sizes
                    // every plate on the surface.
                    if (panelW < 0.01 || panelH < 0.01)
                    {
                        var pt00 = srf.PointAt(domU.ParameterAt(0.0), domV.ParameterAt(0.5));
                        var pt10 = srf.PointAt(domU.ParameterAt(1.0 / cols), domV.ParameterAt(0.5));
                        var pt01 = srf.PointAt(domU.ParameterAt(0.5), domV.ParameterAt(0.0));
                        var pt11 = srf.PointAt(domU.ParameterAt(0.5), domV.ParameterAt(1.0 / rows));
                        double gridDx = pt00.DistanceTo(pt10);
                        double gridDy = pt01.DistanceTo(pt11);
                        if (panelW < 0.01) panelW = Math.Max(0.1, gridDx);
                        if (panelH < 0.01) panelH = Math.Max(0.1, gridDy);
                    }

                    for (int r = 0; r < rows; r++)
                    {
                        // Normalized cell centres, e.g. rows 8 and r 0 gives v 0.0625; with u,
                        // this picks the middle of each cell.
                        double v = (r + 0.5) / rows;
                        for (int c = 0; c < cols; c++)
                        {
                            double u = (c + 0.5) / cols;

                            // A failed evaluation still advances panelIndex, keeping later cells
                            // aligned with their radiation and openness entries.
                            if (!ElytraUtils.EvaluateSurface(srf, u, v, out var center, out var normal, out var tangentU, out var tangentV))
                            { panelIndex++; continue; }

                            // Optional world-anchor: rebuild tangent frame from AlignVector projected into the surface tangent plane.
                            if (alignVec.Length > 1e-10)
                            {
                                var nUnit = normal;
                                if (nUnit.Unitize())
                                {
                                    // Removes the normal component of AlignVector so that the new
                                    // edge direction lies in the tangent plane.
                                    var worldEdge = alignVec - (alignVec * nUnit) * nUnit;
                                    if (worldEdge.Length > 1e-10 && worldEdge.Unitize())
                                    {
                                        // Normal crossed with the edge gives the in-plane
                                        // perpendicular. If AlignVector is parallel to the normal,
                                        // or any step fails, the surface UV tangents are kept.
                                        var worldEdgePerp = Vector3d.CrossProduct(nUnit, worldEdge);
                                        if (worldEdgePerp.Length > 1e-10 && worldEdgePerp.Unitize())
                                        {
                                            tangentU = worldEdge;
                                            tangentV = worldEdgePerp;
                                        }
                                    }
                                }
                            }

                            // The plate is the cell minus the gap, e.g. panelW 1.0 with hSpacing
                            // 0.1 gives plateW 0.9 and halfW 0.45. The 0.01 floor below keeps an
                            // over-spaced plate from collapsing to zero.
                            double plateW = panelW - hSpacing;
                            double plateH = panelH - vSpacing;
                            // This check runs inside the cell loop, so the warning may be added
                            // once per plate.
                            if (hSpacing >= panelW || vSpacing >= panelH)
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Spacing exceeds panel size; geometry may be degenerate");
                            double halfW = Math.Max(0.01, plateW) * 0.5;
                            double halfH = Math.Max(0.01, plateH) * 0.5;

                            // Corners run counter-clockwise in the tangent frame: p0 low-U/low-V,
                            // p1 high-U/low-V, p2 high/high, p3 low-U/high-V.
                            var p0 = center - tangentU * halfW - tangentV * halfH;
                            var p1 = center + tangentU * halfW - tangentV * halfH;
                            var p2 = center + tangentU * halfW + tangentV * halfH;
                            var p3 = center - tangentU * halfW + tangentV * halfH;

                            Point3d lineA, lineB;
                            // Left is edge p0–p3, Right is p2–p1, Top is p3–p2, and Bottom is
                            // p1–p0: each hinge runs the same way round the plate, so every side
                            // opens off the surface. HingeSide was clamped to 0–3, so the default
                            // case only ever handles 3.
                            switch (hingeSide)
                            {
                                case 0: lineA = p0; lineB = p3; break;
                                case 1: lineA = p2; lineB = p1; break;
                                case 2: lineA = p3; lineB = p2; break;
                                default: lineA = p1; lineB = p0; break;
                            }

                            // With no radiation input, remap stays 1.0, so plates are fully open
                            // unless the openness list or inversion says otherwise.
                            double remap = 1.0;
                            if (hasRad)
                            {
                                // Search radius is three times the larger cell size, e.g. a 1.0 by
                                // 0.5 cell searches within 3.0.
                                double searchRadius = Math.Max(panelW, panelH) * 3.0;
                                double rad = ElytraUtils.GetRadSpatial(center, panelIndex, radList, radPts, useSpatial, radTree, searchRadius);
                                remap = ElytraUtils.SolarRemap(rad, radLo, radHi, openLow, openHigh);
                            }
                            // Inversion flips the radiation response alone, before the openness
                            // list caps it and before easing.
                            if (invert) remap = 1.0 - remap;

                            // With both inputs present, the stricter value wins, e.g. remap 0.8
                            // with a cap of 0.5 gives 0.5. The openness list alone replaces the
                            // remap, and radiation alone uses the clamped remap. Inversion without
                            // radiation turns the default 1.0 into 0, but only matters when there
                            // is no openness list.
                            double effectiveOpen;
                            bool useNormOpen = normOpen.Count > 0;
                            if (useNormOpen && hasRad)
                                effectiveOpen = Math.Min(ElytraUtils.Clamp01(remap), GetOpen(panelIndex, normOpen));
                            else if (useNormOpen)
                                effectiveOpen = GetOpen(panelIndex, normOpen);
                            else
                                effectiveOpen = ElytraUtils.Clamp01(remap);

                            // Easing reshapes openness before it becomes an angle, e.g. targetOpen
                            // 0.5 with MaxAngle 75 gives 37.5 degrees.
                            double targetOpen = ElytraUtils.ApplyEasing(effectiveOpen, easeMode);

                            double angle = targetOpen * maxAngleRad;

                            // A plate that cannot be built is skipped but still uses an index, so
                            // it leaves no entry in the flat lists and no branch at its path in
                            // the trees.
                            var panelBrep = ElytraUtils.MakeQuad(p0, p1, p2, p3, tol);
                            if (panelBrep == null) { panelIndex++; continue; }

                            if (panelThickness > 0.0)
                            {
                                // The flat plate is thickened along the surface normal before it
                                // turns, so the slab stays rigid. The slab is centred on the plate,
                                // and if extrusion fails, the flat plate is kept.
                                var thick = ElytraUtils.ExtrudeBrepSymmetric(panelBrep, normal, panelThickness, tol);
                                if (thick != null) panelBrep = thick;
                            }

                            // Rotation turns about the hinge line through lineA. The default sign
                            // is negative and InvertDirection makes it positive. Near-zero angles
                            // and degenerate hinges leave the plate in place.
                            var axisDir = lineB - lineA;
                            if (axisDir.Length > 1e-10 && angle > 1e-10)
                            {
                                var rotXform = Transform.Rotation((invertDirection ? 1.0 : -1.0) * angle, axisDir, lineA);
                                panelBrep.Transform(rotXform);
                            }

                            // All five lists are appended together, so entry k in each describes
                            // the same plate.
                            panels.Add(panelBrep);
                            hingeLines.Add(new Line(lineA, lineB));
                            angles.Add(RhinoMath.ToDegrees(angle));
                            centers.Add(center);
                            // The frame uses the tangents after any AlignVector rebuild, so it
                            // matches the hinge edges that were chosen.
                            frames.Add(new Plane(center, tangentU, tangentV));

                            if (groupByPanel)
                            {
                                // Branch {panelIndex} follows grid position across all surfaces,
                                // so skipped cells leave gaps in the branch numbers rather than
                                // shifting later plates.
                                var path = new GH_Path(panelIndex);
                                treePanels.Add(panelBrep, path);
                                treeLines.Add(new Line(lineA, lineB), path);
                                treeAngles.Add(RhinoMath.ToDegrees(angle), path);
                                treeCenters.Add(center, path);
                                treeFrames.Add(new Plane(center, tangentU, tangentV), path);
                            }

                            panelIndex++;
                        }
                    }
                }

                // Each output is set as either a tree or a list, never both, depending on
                // GroupByPanel.
                if (groupByPanel)
                {
                    DA.SetDataTree(0, treePanels);
                    DA.SetDataTree(2, treeLines);
                    DA.SetDataTree(4, treeCenters);
                    DA.SetDataTree(3, treeAngles);
                    DA.SetDataTree(5, treeFrames);
                }
                else
                {
                    DA.SetDataList(0, panels);
                    DA.SetDataList(2, hingeLines);
                    DA.SetDataList(4, centers);
                    DA.SetDataList(3, angles);
                    DA.SetDataList(5, frames);
                }
                // PanelCount is the number of grid cells visited on non-null surfaces, including
                // cells skipped after a failed evaluation or plate build, not the number of plates
                // output.
                DA.SetData(6, panelIndex);

                bool outputMesh = false;
                // Meshing uses the final rotated Breps already collected above, so meshes match
                // the Panels output.
                DA.GetData(18, ref outputMesh);

                if (groupByPanel)
                {
                    var meshTree = new DataTree<Mesh>();
                    if (outputMesh)
                    {
                        // One Brep may give several meshes, and all of them go under that plate's
                        // branch.
                        var fastMeshParams = MeshingParameters.FastRenderMesh;
                        foreach (var path in treePanels.Paths)
                        {
                            foreach (var b in treePanels.Branch(path))
                            {
                                if (b == null) continue;
                                var meshes = Mesh.CreateFromBrep(b, fastMeshParams);
                                if (meshes != null)
                                    foreach (var m in meshes) meshTree.Add(m, path);
                            }
                        }
                    }
                    // The mesh output is always set, as an empty tree or list when OutputMesh is
                    // false.
                    DA.SetDataTree(1, meshTree);
                }
                else
                {
                    var meshPanels = new List<Mesh>();
                    if (outputMesh)
                    {
                        var fastMeshParams = MeshingParameters.FastRenderMesh;
                        foreach (var b in panels)
                        {
                            if (b == null) continue;
                            var meshes = Mesh.CreateFromBrep(b, fastMeshParams);
                            if (meshes != null) meshPanels.AddRange(meshes);
                        }
                    }
                    DA.SetDataList(1, meshPanels);
                }
            }
            catch (Exception ex)
            {
                // Any exception raised during the solve becomes one error message. Outputs already
                // set before the throw are not cleared.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Tergite: {ex.Message}");
            }
        }

        /// <summary>
        /// An index past the end reuses the last value, e.g. three values and index 7 give
        /// normOpen[2]. An empty or null list means fully open (1.0).
        /// </summary>
        private static double GetOpen(int idx, List<double> normOpen)
        {
            if (normOpen == null || normOpen.Count == 0) return 1.0;
            return ElytraUtils.Clamp01(normOpen[Math.Min(normOpen.Count - 1, idx)]);
        }
    }
}
