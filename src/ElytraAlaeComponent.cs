/*
 * Places a grid of hexagonal shading modules on each input surface and folds three rigid kite
 * panels per module by an openness value taken from radiation data, an openness ceiling list, or
 * both. SolveInstance reads and clamps the inputs, then walks surfaces, rows and columns, keeping
 * one running module index that ties each module to its radiation and ceiling lookups and to its
 * branch path in grouped output. For each module it builds a hexagon frame on the surface, cuts
 * three kites into two triangles each, folds them about a hinge, then creases each kite along its
 * tip-to-hub diagonal. Panels, angles, hubs, masts and optional pipes and meshes go out as flat
 * lists or as one tree branch per module. The small static helpers handle midpoints, clearance
 * insets, ceiling lookup and pipe-edge de-duplication.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;

namespace Elytra
{
    /// <summary>
    /// Elytra Alae — radially hinged kite module screen.
    /// Hexagonal modules with 3 kite panels folding upward around a central mast via hinge rotation.
    /// Each kite is 2 triangles; the center edge acts as a hinge axis.
    /// Panels are rigid — they tilt via hinge rotation, not vertex warping. No fans, no radial ribs.
    /// </summary>
    public class ElytraAlaeComponent : GH_Component
    {
        /// <summary>
        /// Registers the component as "Elytra Alae" with nickname "EAlae" under the Elytra category
        /// and Panel subcategory.
        /// </summary>
        public ElytraAlaeComponent()
            : base(
                "Elytra Alae",
                "EAlae",
                "Hexagonal fan screen. Rigid kite panels fold per module, driven by solar radiation.",
                "Elytra", "Panel")
        { }

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so it must
        /// stay fixed and unique.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("4B2F3E5D-9C3A-4C8D-AF49-1D5E4C92D9AF");

        protected override System.Drawing.Bitmap Icon => Elytra.Properties.Resources.AlaeIcon;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        // ------------------------------------------------------------------
        // INPUTS
        // ------------------------------------------------------------------
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // 0. Surface(s) — List access
            pManager.AddSurfaceParameter("Surfaces", "S", "Façade surface(s)", GH_ParamAccess.list);

            // 1. Rows — modules per column (vertical)
            pManager.AddIntegerParameter("Rows", "R", "Rows per surface", GH_ParamAccess.item, 10);

            // 2. Columns — modules per row (horizontal)
            pManager.AddIntegerParameter("Columns", "C", "Columns per surface", GH_ParamAccess.item, 10);

            // 3. Cell size — module spacing (0 = auto-fit)
            pManager.AddNumberParameter("PanelSize", "PS", "Module size (0 = auto-fit to grid spacing)", GH_ParamAccess.item, 0.0);

            // 4. Clearance — inset of each kite vertex toward the kite centroid
            pManager.AddNumberParameter("Clearance", "CL", "Inset from kite centroid per vertex (0 = touching)", GH_ParamAccess.item, 0.03);

            // 5. Max fold angle (kite tilt angle in degrees)
            pManager.AddNumberParameter("MaxFoldAngle", "MA", "Max fold angle for panels (degrees)", GH_ParamAccess.item, 75.0);

            // 6. Mast length (center rod max distance)
            pManager.AddNumberParameter("MastLength", "ML", "Center mast max extension (world units)", GH_ParamAccess.item, 0.75);

            // 7. Fold Mode — 0=Normal (lift off surface), 1=Inward (toward hub), 2=Outward (from hub)
            pManager.AddIntegerParameter("FoldMode", "FM", "Fold direction: 0=Normal (panels lift off surface), " +
                "1=Inward (panels fold toward hub along surface), 2=Outward (panels fold away from hub along surface)",
                GH_ParamAccess.item, 0);

            // 8. Ease type
            pManager.AddIntegerParameter("Ease", "E", ElytraUtils.GetEaseDescription(), GH_ParamAccess.item, 1);

            // 9 & 10. Radiation inputs
            pManager.AddNumberParameter("Radiation", "Rads", "Radiation values (kWh/m²)", GH_ParamAccess.list);
            // Optional flags are set by index, so these numbers must keep matching the order of
            // the Add calls above; radiation values are index 9.
            pManager[9].Optional = true;

            pManager.AddPointParameter("RadPoints", "RPts", "Test points for Radiation", GH_ParamAccess.list);
            // RadPoints is index 10 and is optional; points only take effect when their count
            // equals the radiation value count.
            pManager[10].Optional = true;

            // 11. Openness ceiling
            pManager.AddNumberParameter("Openness%", "Open", "Openness ceiling 0–1 (caps how open panels can be)", GH_ParamAccess.list);
            // The openness ceiling list is index 11; when empty, radiation alone drives openness.
            pManager[11].Optional = true;

            // Radiation mapping
            pManager.AddNumberParameter("RadLow", "RL", "Low radiation threshold (kWh/m²)", GH_ParamAccess.item, 500.0);
            // RadLow and RadHigh are indices 12 and 13; SolveInstance raises RadHigh to RadLow + 1
            // when it is not larger.
            pManager.AddNumberParameter("RadHigh", "RH", "High radiation threshold (kWh/m²)", GH_ParamAccess.item, 1000.0);
            // OpenAtLow and OpenAtHigh (indices 14 and 15) are clamped to 0–1 before use.
            pManager.AddNumberParameter("OpenAtLow", "OL", "Openness at low rad (1 = open, let light in)", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("OpenAtHigh", "OH", "Openness at high rad (0 = folded, block sun)", GH_ParamAccess.item, 0.0);

            // Options
            pManager.AddBooleanParameter("JoinPanels", "Join", "Join 2 triangles per kite into single Brep", GH_ParamAccess.item, true);
            // When true, every panel Brep is also meshed with fast render settings and sent to the
            // Meshes output.
            pManager.AddBooleanParameter("OutputMesh", "OM", "Output lightweight mesh instead of Brep for faster preview", GH_ParamAccess.item, false);
            // Any radius above zero tolerance turns on pipe building for every edge of every panel
            // in each module.
            pManager.AddNumberParameter("PipeRadius", "PR", "Radius of structural edge pipes (0 = none). Expensive for large grids.", GH_ParamAccess.item, 0.0);

            // 19. Alignment Vector — direction anchor for hex orientation
            pManager.AddVectorParameter("AlignVector", "AV", "Direction the first hex vertex points toward",
                GH_ParamAccess.item, new Vector3d(1, 0, 0));

            // GroupByPanel — when true, outputs come out as grouped trees (one branch
            // per module) rather than flat lists. When false, per-item outputs are
            // flat lists and Modules is a scalar. Default false.
            pManager.AddBooleanParameter("GroupByPanel", "GP",
                "When true, per-element outputs are emitted as data trees where branch {i} holds module i's items. " +
                "When false (default), outputs are flat lists. Default: false.",
                GH_ParamAccess.item, false);

            // InvertRadResponse — flip openness: high rad → fold (block sun) instead of open.
            pManager.AddBooleanParameter("InvertRadResponse", "Inv",
                "Invert radiation→openness mapping (high radiation = closed instead of open).",
                GH_ParamAccess.item, false);
            // InvertRadResponse is index 21; its default of false applies when nothing is
            // connected.
            pManager[21].Optional = true;

            // FlipNormal — negate every surface normal before geometry construction. Fixes
            // the case where the input surface has a flipped normal so the module screen
            // populates on the wrong side.
            pManager.AddBooleanParameter("FlipNormal", "FN",
                "Negate the surface normal before geometry. Use when the input surface has " +
                "a flipped normal so the pattern populates on the wrong side.",
                GH_ParamAccess.item, false);
            // FlipNormal is index 22, the last input; SolveInstance reads 23 inputs in total,
            // indices 0 through 22.
            pManager[22].Optional = true;
        }

        // ------------------------------------------------------------------
        // OUTPUTS
        // ------------------------------------------------------------------
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Outputs 0 to 6 are filled in this order by SetDataList or SetDataTree, depending on
            // GroupByPanel.
            pManager.AddBrepParameter("Panels", "P", "Panel Breps", GH_ParamAccess.list);
            // Holds one angle per kite even when that kite is emitted as two separate triangles.
            pManager.AddNumberParameter("Angles", "Ang", "Fold angle per panel (degrees)", GH_ParamAccess.list);
            // A hub is listed only for modules that emitted at least one panel.
            pManager.AddPointParameter("Hubs", "H", "Module hub points", GH_ParamAccess.list);
            // Each rod runs along the surface normal from the hub, with length MastLength scaled
            // by eased openness.
            pManager.AddLineParameter("Rods", "Rd", "Mast lines (hub → mast top)", GH_ParamAccess.list);
            // Counts every module index used, including modules on null surfaces and failed
            // evaluations.
            pManager.AddIntegerParameter("ModuleCount", "N", "Total modules placed", GH_ParamAccess.item);
            // Empty unless OutputMesh is true.
            pManager.AddMeshParameter("Meshes", "M", "Mesh panels (populated when OutputMesh=true)", GH_ParamAccess.list);
            // Empty unless PipeRadius is above zero tolerance.
            pManager.AddBrepParameter("Pipes", "Pip", "Structural edge pipe geometry", GH_ParamAccess.list);
        }

        // ------------------------------------------------------------------
        // SOLVE
        // ------------------------------------------------------------------
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Any exception in the solve becomes an error message prefixed "Alae:", and no outputs
            // are set on that run.
            try
            {
                // ---- Inputs ----
                var surfaces      = new List<Surface>();
                // These locals repeat the registered defaults.
                int rows          = 10;
                int cols          = 10;
                double panelSize  = 0.0;
                double clearance  = 0.03;
                double maxFold   = 75.0;
                double mastLength = 0.75;
                int foldMode      = 0;
                int easeType      = 1;
                var radValues     = new List<double>();
                var radPts        = new List<Point3d>();
                var openMap       = new List<double>();
                double radLow     = 500.0;
                double radHigh    = 1000.0;
                double openLow    = 1.0;    // open (sun in) on low radiation
                double openHigh   = 0.0;    // folded (sun blocked) on high radiation
                bool joinPanels   = true;
                bool outputMesh   = false;
                double pipeRadius = 0.0;
                Vector3d alignVector = new Vector3d(1, 0, 0);
                bool invertRad = false;
                bool flipNormal = false;

                // A missing or empty surface list ends the solve with a warning before any output
                // is written.
                DA.GetDataList(0, surfaces);
                if (surfaces == null || surfaces.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No surfaces");
                    return;
                }

                DA.GetData(1, ref rows);
                DA.GetData(2, ref cols);
                DA.GetData(3, ref panelSize);
                DA.GetData(4, ref clearance);
                DA.GetData(5, ref maxFold);
                DA.GetData(6, ref mastLength);
                DA.GetData(7, ref foldMode);
                DA.GetData(8, ref easeType);
                DA.GetDataList(9,  radValues);
                DA.GetDataList(10, radPts);
                DA.GetDataList(11, openMap);
                DA.GetData(12, ref radLow);
                DA.GetData(13, ref radHigh);
                DA.GetData(14, ref openLow);
                DA.GetData(15, ref openHigh);
                DA.GetData(16, ref joinPanels);
                DA.GetData(17, ref outputMesh);
                DA.GetData(18, ref pipeRadius);
                DA.GetData(19, ref alignVector);
                // Input 20 decides between tree outputs and flat lists for the whole solve.
                bool groupByPanel = false;
                DA.GetData(20, ref groupByPanel);
                DA.GetData(21, ref invertRad);
                DA.GetData(22, ref flipNormal);

                // ---- Clamp ----
                rows        = Math.Max(1, rows);
                // Rows and columns are at least 1, so the divisions by rows and cols below never
                // divide by zero.
                cols        = Math.Max(1, cols);
                panelSize   = Math.Max(0.0, panelSize);
                clearance   = Math.Max(0.0, clearance);
                maxFold     = Math.Max(0.0, maxFold);
                mastLength  = Math.Max(0.0, mastLength);
                // Easing type is kept in 0–5 and fold mode in 0–2, so out-of-range integers pick
                // the nearest valid option.
                easeType    = Math.Max(0, Math.Min(5, easeType));
                foldMode    = Math.Max(0, Math.Min(2, foldMode));
                // With RadLow 800 and RadHigh 600, RadHigh becomes 801, so the mapping never has
                // an empty or reversed range.
                if (radHigh <= radLow) radHigh = radLow + 1.0;
                openLow     = ElytraUtils.Clamp01(openLow);
                openHigh    = ElytraUtils.Clamp01(openHigh);
                pipeRadius  = Math.Max(0.0, pipeRadius);
                // A zero alignment vector falls back to world X. Unitize comes afterwards so later
                // projections work on a unit vector.
                if (alignVector.IsZero) alignVector = new Vector3d(1, 0, 0);
                alignVector.Unitize();

                // This tolerance is reused for triangle construction and pipe creation.
                double tol = ElytraUtils.GetTolerance();

                // Determine radiation mode
                bool hasTestPts  = radValues != null && radValues.Count > 0;
                // Radiation values alone turn on radiation mode. Points are used only when there
                // is exactly one point per value, and only then is a point tree built.
                bool hasRadPts   = hasTestPts && radPts != null && radPts.Count == radValues.Count;
                // When points are unusable the tree stays null, and the lookup below gets only the
                // module index and hub.
                var  radTree     = hasRadPts ? ElytraUtils.BuildRadTree(radPts) : null;

                // Normalize openness ceiling
                var normOpen = ElytraUtils.NormalizeOpenness(openMap);

                // ---- Outputs ----
                var outPanels  = new List<Brep>();
                // These flat lists fill in module order across all surfaces; baseIdx and
                // basePipeIdx mark where each module's items start.
                var outLines   = new List<Line>();
                var outHubs    = new List<Point3d>();
                var outAngles  = new List<double>();
                var outPipes   = new List<Brep>();

                // Per-module tree outputs — populated when groupByPanel=true. Branch {i}
                // holds the items of module i.
                var modPanels = new DataTree<Brep>();
                // Each tree branch is keyed by the running module index, so branch numbers keep
                // counting across surfaces.
                var modAngles = new DataTree<double>();
                var modHubs   = new DataTree<Point3d>();
                var modLines  = new DataTree<Line>();
                var modPipes  = new DataTree<Brep>();

                // Global module index across all surfaces. It picks the radiation and ceiling
                // entries and the branch path, and it advances even for skipped modules.
                int totalModules = 0;

                // Every surface uses the same row and column counts, so each one adds rows × cols
                // indices.
                for (int s = 0; s < surfaces.Count; s++)
                {
                    // The sizing and placement below run separately for each surface.
                    var srf = surfaces[s];
                    // A null surface still uses up rows × cols module indices, so modules on
                    // later surfaces keep the same radiation/openness lookups and branch paths
                    // they would have if it were valid.
                    if (srf == null) { totalModules += rows * cols; continue; }

                    // Only the auto-fit step reads these domains; module placement uses normalized
                    // fractions instead.
                    var udom = srf.Domain(0);
                    var vdom = srf.Domain(1);

                    // Auto-fit cell size from surface domain extents.
                    double baseSize = panelSize;
                    // Any PanelSize under 0.01, including the default 0, switches to auto-fit.
                    if (baseSize < 0.01)
                    {
                        // Measures the straight-line distance across one column step of the first
                        // domain at mid height, and one row step of the second domain at mid
                        // width. The smaller one becomes the cell size. On a flat 10 × 10 surface
                        // with 10 columns and 10 rows, both come out as 1.
                        var hPlus  = srf.PointAt(udom.ParameterAt(0),         vdom.ParameterAt(0.5));
                        var hPlus2 = srf.PointAt(udom.ParameterAt(1.0 / cols), vdom.ParameterAt(0.5));
                        var vPlus  = srf.PointAt(udom.ParameterAt(0.5),        vdom.ParameterAt(0));
                        var vPlus2 = srf.PointAt(udom.ParameterAt(0.5),        vdom.ParameterAt(1.0 / rows));
                        double gridSpacingH = hPlus.DistanceTo(hPlus2);
                        double gridSpacingV = vPlus.DistanceTo(vPlus2);
                        baseSize = Math.Min(gridSpacingH, gridSpacingV);
                        // A degenerate surface that gives spacing under 0.01 falls back to a
                        // 2-unit cell.
                        if (baseSize < 0.01) baseSize = 2.0;
                    }

                    // halfSize is the hexagon's circumradius: with a cell size of 1, vertices sit
                    // 0.5 from the hub and edge midpoints sit about 0.433 away.
                    double halfSize = baseSize * 0.5;

                    for (int row = 0; row < rows; row++)
                    {
                        // Cell-centre fraction for the row: row 0 of 10 gives 0.05 and row 9 gives
                        // 0.95.
                        double u0 = (row + 0.5) / rows;

                        for (int col = 0; col < cols; col++)
                        {
                            // Odd rows shift half a column so the hexes interlock like brickwork;
                            // with 10 columns, row 1 starts at v0 = 0.1 instead of 0.05.
                            double brickOffset = (row % 2 == 1) ? 0.5 / cols : 0.0;
                            // For odd rows, (col + 0.5)/cols + 0.5/cols equals (col + 1)/cols, so
                            // the last column lands exactly on 1.0.
                            double v0 = (col + 0.5) / cols + brickOffset;
                            if (v0 > 1.0) v0 -= 1.0;

                            Point3d hub;
                            Vector3d normal, uTan, vTan;

                            // The column fraction is passed first and the row fraction second,
                            // matching auto-fit, which measures column spacing along the first
                            // domain.
                            if (!ElytraUtils.EvaluateSurface(srf, v0, u0,
                                    out hub, out normal, out uTan, out vTan))
                            { totalModules++; continue; }   // keep modules grid-aligned

                            // Flipping the normal here also flips the mast direction, the hexagon
                            // frame handedness and every fold sign below.
                            if (flipNormal) normal = -normal;

                            // The fold-axis reference is projected
                            // onto the surface plane using AlignVector.
                            Vector3d projAlign = alignVector - normal * (alignVector * normal);
                            // AlignVector has its normal component removed so the first hex vertex
                            // points along it within the tangent plane. If AlignVector is parallel
                            // to the normal, the surface's first tangent is used instead.
                            if (!projAlign.Unitize()) projAlign = uTan;
                            // normal × projAlign is the second in-plane axis, at right angles to
                            // projAlign, so the two form the hexagon's local frame.
                            Vector3d radialDir = Vector3d.CrossProduct(normal, projAlign);
                            radialDir.Unitize();
                            // Without radiation values effRad stays 1.0, which means fully open,
                            // or 0.0 after inversion.
                            double effRad = 1.0;
                            if (hasTestPts)
                            {
                                // The lookup gets the hub, the running module index and a search
                                // radius of three cell sizes, and its result is remapped between
                                // the low/high openness values.
                                effRad = ElytraUtils.SolarRemap(
                                    ElytraUtils.GetRadSpatial(
                                        hub, totalModules, radValues, radPts, hasRadPts, radTree,
                                        baseSize * 3.0),
                                    radLow, radHigh, openLow, openHigh);
                            }
                            // Inversion flips the radiation response alone, before the ceiling
                            // caps it and before easing; the mast length and fold angle below
                            // follow it.
                            if (invertRad) effRad = 1.0 - effRad;

                            // Openness = optional ceiling (cap on how open the domain
                            // allows) × radiation response. When both are provided,
                            // the minimum wins: radiation never opens more than the
                            // ceiling allows. Without a ceiling, radiation drives raw.
                            bool hasCeiling = normOpen.Count > 0;
                            // Example with both inputs: radiation response 0.8 and ceiling 0.5
                            // give rawOpen 0.5. With a ceiling only, radiation and inversion are
                            // ignored.
                            double rawOpen;
                            if (hasCeiling && hasTestPts)
                                rawOpen = Math.Min(ElytraUtils.Clamp01(effRad), GetOpen(totalModules, normOpen));
                            else if (hasCeiling)
                                rawOpen = GetOpen(totalModules, normOpen);
                            else
                                rawOpen = ElytraUtils.Clamp01(effRad);

                            // Easing reshapes the 0–1 openness before it drives both the fold
                            // angle and the mast length.
                            double openT = ElytraUtils.ApplyEasing(rawOpen, easeType);
                            // Openness scales the fold linearly: openT 0.5 with MaxFoldAngle 75
                            // gives 37.5°, converted to radians for the rotations.
                            double foldAngle = RhinoMath.ToRadians(openT * maxFold);

                            // The mast grows with openness: MastLength 0.75 at openT 0.5 puts the
                            // tip 0.375 along the normal.
                            Point3d mastTip = hub + normal * (mastLength * openT);

                            // --- Build 6-vertex hexagonal module ---
                            // 6 vertices at 60° intervals.
                            // 3 kite panels, each = 2 triangles meeting at a hinge edge.
                            Point3d[] hexVerts = new Point3d[6];
                            // Vertex 0 lies along projAlign and the rest follow at 60° steps
                            // counter-clockwise about the normal, all at halfSize from the hub.
                            for (int v = 0; v < 6; v++)
                            {
                                double hexAngle = (2.0 * Math.PI / 6.0) * v;
                                hexVerts[v] = hub
                                    + (projAlign * Math.Cos(hexAngle)
                                    +  radialDir * Math.Sin(hexAngle))
                                    * halfSize;
                            }

                            // Edge midpoints
                            Point3d[] midpoints = new Point3d[6];
                            // midpoints[v] is the middle of edge v→v+1, so midpoints[5] closes the
                            // loop between vertex 5 and vertex 0.
                            for (int v = 0; v < 6; v++)
                                midpoints[v] = Mid(hexVerts[v], hexVerts[(v + 1) % 6]);

                            // --- 3 kite panels → 6 triangles ---
                            int baseIdx = outPanels.Count;
                            // Kites sit on vertices 0, 2 and 4, each covering
                            // hub–midpoint–vertex–midpoint, so the areas around vertices 1, 3 and
                            // 5 stay open.
                            for (int tri = 0; tri < 3; tri++)
                            {
                                // Even hexVert = kite tip, neighbouring midpoints = hinge ends,
                                // hub = center.
                                Point3d kiteTip    = hexVerts[tri * 2];
                                // For tri 0 this picks midpoints[5] (edge 5–0) and midpoints[0]
                                // (edge 0–1), the two edge midpoints next to the tip vertex.
                                Point3d hingeStart = midpoints[(tri * 2 + 5) % 6];
                                Point3d hingeEnd   = midpoints[(tri * 2)];
                                Point3d kiteHub    = hub;

                                // Clearance inset — shift each vertex toward the kite's
                                // own centroid so adjacent panels don't touch at shared
                                // vertices.
                                if (clearance > 1e-10)
                                {
                                    // The centroid is the plain average of the four kite corners,
                                    // taken before any of them move.
                                    var kiteCentroid = new Point3d(
                                        (kiteTip.X + hingeStart.X + hingeEnd.X + kiteHub.X) * 0.25,
                                        (kiteTip.Y + hingeStart.Y + hingeEnd.Y + kiteHub.Y) * 0.25,
                                        (kiteTip.Z + hingeStart.Z + hingeEnd.Z + kiteHub.Z) * 0.25);
                                    kiteTip    = Inset(kiteTip,    kiteCentroid, clearance);
                                    hingeStart = Inset(hingeStart, kiteCentroid, clearance);
                                    hingeEnd   = Inset(hingeEnd,   kiteCentroid, clearance);
                                    kiteHub    = Inset(kiteHub,    kiteCentroid, clearance);
                                }

                                // The two triangles split the kite along the tip-to-hub diagonal.
                                // Both share kiteTip and kiteHub, which is the axis the spin step
                                // below rotates about.
                                Brep triA = ElytraUtils.MakeTri(kiteTip, hingeStart, kiteHub, tol);
                                Brep triB = ElytraUtils.MakeTri(kiteTip, kiteHub, hingeEnd, tol);

                                // A kite with both triangles degenerate adds neither panels nor an
                                // angle.
                                if (triA == null && triB == null) continue;

                                // The fold transform stays identity when there is no fold or the
                                // hinge is degenerate, so the spin step can still apply it.
                                Transform tFold = Transform.Identity;

                                // Rotation axis along the hinge edge.
                                if (foldAngle > RhinoMath.ZeroTolerance)
                                {
                                    // The hinge is the chord between the two edge midpoints; if
                                    // they coincide, Unitize fails and the kite is not folded.
                                    Vector3d hingeEdge = hingeEnd - hingeStart;
                                    if (hingeEdge.Unitize())
                                    {
                                        if (foldMode == 0)
                                        {
                                            // A positive rotation moves the tip along hingeEdge ×
                                            // hingeToApex, so this sign choice lifts the tip
                                            // toward the surface normal.
                                            Vector3d hingeToApex = kiteTip - hingeStart;
                                            double hingeDir = (Vector3d.Multiply(
                                                Vector3d.CrossProduct(hingeEdge, hingeToApex),
                                                normal) >= 0) ? 1.0 : -1.0;
                                            tFold = Transform.Rotation(
                                                hingeDir * foldAngle, hingeEdge, hingeStart);
                                        }
                                        else
                                        {
                                            Point3d hingeMid = Mid(hingeStart, hingeEnd);
                                            // The hub-to-tip direction, flattened into the surface
                                            // plane, sets which way the kite faces; if it cannot
                                            // be unitized the fold stays identity.
                                            Vector3d outDir = kiteTip - hub;
                                            outDir -= normal * Vector3d.Multiply(outDir, normal);
                                            if (outDir.Unitize())
                                            {
                                                // Rotating about normal × outDir tilts the kite in
                                                // the plane containing the normal and the hub-to-tip
                                                // direction, pivoting at the hinge chord's midpoint.
                                                Vector3d hingeAxis = Vector3d.CrossProduct(normal, outDir);
                                                hingeAxis.Unitize();

                                                // Inward vs outward selector for module tilt.
                                                Vector3d effOut = foldMode == 1 ? -outDir : outDir;

                                                // The sign is chosen so the panel's face turns toward
                                                // effOut: toward the hub in mode 1 (the tip rises),
                                                // away from it in mode 2 (the hub corner rises).
                                                double modDir = (Vector3d.Multiply(
                                                    Vector3d.CrossProduct(hingeAxis, normal),
                                                    effOut) >= 0) ? 1.0 : -1.0;
                                                // hingeAxis × normal reduces to outDir, so modDir is
                                                // −1 in mode 1 and +1 in mode 2.
                                                tFold = Transform.Rotation(
                                                    modDir * foldAngle, hingeAxis, hingeMid);
                                            }
                                        }

                                        // Both triangles get the same rigid fold, so they stay
                                        // joined along the diagonal.
                                        if (triA != null) triA.Transform(tFold);
                                        if (triB != null) triB.Transform(tFold);
                                    }
                                }

                                // Each triangle turns by half the fold angle in opposite
                                // directions about the tip-to-hub diagonal, creasing the kite: a
                                // 37.5° fold gives ±18.75°.
                                double halfFold = foldAngle * 0.5;
                                if (halfFold > RhinoMath.ZeroTolerance)
                                {
                                    // The axis comes from the unfolded diagonal. Transforming it
                                    // and the pivot by tFold moves them onto the folded kite
                                    // before spinning.
                                    Vector3d spinAxis = kiteHub - kiteTip;
                                    if (spinAxis.Unitize())
                                    {
                                        // The spin axis and pivot follow the folded kite.
                                        Point3d spinPivot = kiteTip;
                                        if (foldAngle > RhinoMath.ZeroTolerance)
                                        {
                                            spinAxis.Transform(tFold);
                                            spinPivot.Transform(tFold);
                                        }

                                        Transform spinFwd = Transform.Rotation(-halfFold, spinAxis, spinPivot);
                                        Transform spinBwd = Transform.Rotation( halfFold, spinAxis, spinPivot);

                                        if (triA != null) triA.Transform(spinFwd);
                                        if (triB != null) triB.Transform(spinBwd);
                                    }
                                }

                                // Panels added from here on belong to this kite, whether one
                                // joined Brep or up to two triangles.
                                int idxBeforeKite = outPanels.Count;
                                // Append gathers both triangles into one Brep. If the result has
                                // no faces or Append throws, they are added separately instead.
                                if (joinPanels && triA != null && triB != null)
                                {
                                    try
                                    {
                                        var joined = new Brep();
                                        joined.Append(triA);
                                        joined.Append(triB);
                                        if (joined.Faces.Count > 0) outPanels.Add(joined);
                                        else { outPanels.Add(triA); outPanels.Add(triB); }
                                    }
                                    catch { outPanels.Add(triA); outPanels.Add(triB); }
                                }
                                else
                                {
                                    // Without joining, or when one triangle is null, each
                                    // surviving triangle is its own panel, so the Panels and
                                    // Angles lists may not line up one-to-one.
                                    if (triA != null) outPanels.Add(triA);
                                    if (triB != null) outPanels.Add(triB);
                                }

                                // One angle per emitted kite.
                                outAngles.Add(RhinoMath.ToDegrees(foldAngle));

                                // Per-module tagging (identified by GH path {totalModules})
                                if (groupByPanel)
                                {
                                    // The module index is the branch key, so a module's kites,
                                    // angles, hub, mast and pipes all share one path.
                                    var kiteKey = new GH_Path(totalModules);
                                    for (int pp = idxBeforeKite; pp < outPanels.Count; pp++)
                                        modPanels.Add(outPanels[pp], kiteKey);
                                    modAngles.Add(RhinoMath.ToDegrees(foldAngle), kiteKey);
                                }
                            }

                            // One hub + mast per module-per-surface. Skip if no panels emitted.
                            if (outPanels.Count > baseIdx)
                            {
                                outHubs.Add(hub);
                                outLines.Add(new Line(hub, mastTip));

                                if (groupByPanel)
                                {
                                    var hubKey = new GH_Path(totalModules);
                                    modHubs.Add(hub, hubKey);
                                    modLines.Add(new Line(hub, mastTip), hubKey);
                                }
                            }

                            // Pipes (structural edges)
                            int basePipeIdx = outPipes.Count;
                            if (pipeRadius > RhinoMath.ZeroTolerance)
                            {
                                // De-duplication runs within one module only, so an edge repeated
                                // inside a module gets one pipe, while matching edges in different
                                // modules each get their own.
                                var seen = new HashSet<string>();
                                for (int pi = baseIdx; pi < outPanels.Count; pi++)
                                {
                                    Brep pb = outPanels[pi];
                                    if (pb == null) continue;

                                    foreach (BrepEdge edge in pb.Edges)
                                    {
                                        // Each edge is piped as a straight line between its
                                        // endpoints, which fits the straight edges of triangle
                                        // panels.
                                        Point3d v1 = edge.PointAtStart;
                                        Point3d v2 = edge.PointAtEnd;
                                        // Keys are built from coordinates rounded to three
                                        // decimals, and the endpoints are ordered, so an edge seen
                                        // in either direction gives the same key.
                                        string key = EdgeKey(v1, v2);
                                        if (seen.Contains(key)) continue;
                                        seen.Add(key);

                                        // Each pipe has radius PipeRadius and flat caps;
                                        // CreatePipe can return several Breps, and all of them are
                                        // kept.
                                        var pipes = Brep.CreatePipe(
                                            new LineCurve(v1, v2),
                                            pipeRadius,
                                            false,
                                            PipeCapMode.Flat,
                                            true,
                                            tol,
                                            tol);
                                        if (pipes != null)
                                            outPipes.AddRange(pipes);
                                    }
                                }
                            }

                            // Per-module pipe bucket
                            if (groupByPanel && outPipes.Count > basePipeIdx)
                            {
                                // Pipes made since basePipeIdx belong to this module and share its
                                // branch key.
                                var pipeKey = new GH_Path(totalModules);
                                for (int pp = basePipeIdx; pp < outPipes.Count; pp++)
                                    modPipes.Add(outPipes[pp], pipeKey);
                            }

                            // Advanced once per processed module, after all its outputs, so the
                            // branch keys above matched this module.
                            totalModules++;
                        }
                    }
                }

                // Grouped output: one branch per module.
                if (groupByPanel)
                {
                    // Grouped output sends trees for panels, angles, hubs and rods, while
                    // ModuleCount stays a single number.
                    DA.SetDataTree(0, modPanels);
                    DA.SetDataTree(1, modAngles);
                    DA.SetDataTree(2, modHubs);
                    DA.SetDataTree(3, modLines);
                    DA.SetData(4, totalModules);

                    var modMeshes = new DataTree<Mesh>();
                    if (outputMesh)
                    {
                        // Meshing walks the panel tree branch by branch, so each mesh stays in its
                        // module's branch.
                        var mp = MeshingParameters.FastRenderMesh;
                        foreach (GH_Path branchPath in modPanels.Paths)
                        {
                            foreach (Brep panelBrep in modPanels.Branch(branchPath))
                            {
                                if (panelBrep == null) continue;
                                // A Brep can give several meshes, and each one is added under the
                                // same path.
                                var meshes = Mesh.CreateFromBrep(panelBrep, mp);
                                if (meshes != null)
                                    foreach (var m in meshes) modMeshes.Add(m, branchPath);
                            }
                        }
                    }
                    // The mesh tree is set even when empty, so the output is cleared rather than
                    // left stale.
                    DA.SetDataTree(5, modMeshes);
                    DA.SetDataTree(6, modPipes);
                }
                else
                {
                    // Flat output sends the lists in the same module order, with no branch
                    // structure.
                    DA.SetDataList(0, outPanels);
                    DA.SetDataList(1, outAngles);
                    DA.SetDataList(2, outHubs);
                    DA.SetDataList(3, outLines);
                    DA.SetData(4, totalModules);

                    var meshList = new List<Mesh>();
                    if (outputMesh)
                    {
                        var mp = MeshingParameters.FastRenderMesh;
                        // Each panel is meshed with the same fast render settings as in grouped
                        // mode; null results are skipped.
                        foreach (Brep panel in outPanels)
                        {
                            if (panel == null) continue;
                            var meshes = Mesh.CreateFromBrep(panel, mp);
                            if (meshes != null) meshList.AddRange(meshes);
                        }
                    }
                    DA.SetDataList(5, meshList);
                    DA.SetDataList(6, outPipes);
                }
            }
            catch (Exception ex)
            {
                // The solve's error message carries the exception text.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Alae: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        private static double GetOpen(int idx, List<double> normOpen)
        {
            // Returns the ceiling value for module idx; without a ceiling list this returns 1.0,
            // meaning no cap.
            if (normOpen == null || normOpen.Count == 0) return 1.0;
            // Indices past the end reuse the last entry: with 3 ceiling values, module 7 reads
            // normOpen[2]. Each value is clamped to 0–1.
            return ElytraUtils.Clamp01(normOpen[Math.Min(normOpen.Count - 1, idx)]);
        }

        /// <summary>
        /// Component-wise average of two points, used for edge midpoints and the hinge pivot.
        /// </summary>
        private static Point3d Mid(Point3d a, Point3d b) =>
            new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);

        /// <summary>
        /// Shift a vertex toward the given centre, capped at 30% of its
        /// distance to the centre. Used for per-kite clearance.
        /// </summary>
        private static Point3d Inset(Point3d pt, Point3d centroid, double amount)
        {
            // Example: a vertex 0.5 from the centroid with clearance 0.03 moves 0.03, while one
            // 0.05 away moves only 0.015 because of the 30% cap.
            Vector3d toC = centroid - pt;
            double len = toC.Length;
            // A point already at the centroid is returned unchanged, which avoids unitizing a zero
            // vector.
            if (len < RhinoMath.ZeroTolerance) return pt;
            toC.Unitize();
            return pt + toC * Math.Min(amount, len * 0.3);
        }

        /// <summary>
        /// Builds a direction-independent key for an edge by formatting both endpoints to three
        /// decimals and putting them in ordinal string order joined by "|".
        /// </summary>
        private static string EdgeKey(Point3d a, Point3d b)
        {
            string ka = string.Format("{0:F3},{1:F3},{2:F3}", a.X, a.Y, a.Z);
            string kb = string.Format("{0:F3},{1:F3},{2:F3}", b.X, b.Y, b.Z);
            return string.Compare(ka, kb, StringComparison.Ordinal) < 0 ? ka + "|" + kb : kb + "|" + ka;
        }
    }
}
