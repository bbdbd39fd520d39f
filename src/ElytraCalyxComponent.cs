/*
 * Turns one or more surfaces into a field of triangular kinetic modules and outputs their geometry
 * to Grasshopper. SolveInstance reads and clamps the inputs. For each surface it samples a
 * staggered grid of points keyed by row and column, and TryAddTri turns three neighbouring grid
 * vertices into a TriModule with a centroid and a surface normal. Modules are sorted by distance
 * from an optional start point. Each module then gets an openness from radiation or pinned values,
 * a hub lift derived from that openness, and panels, actuators and frames built around the lifted
 * hub. Results are written either as flat lists or as data trees with one branch per module index.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;

// ==============================
// Elytra.Calyx — Grasshopper Component
// Triangular modular kinetic screen, same architecture as Elytra panels.
// Each module: staggered triangular grid on a surface
// Central hub lifts along the normal, actuator lines to vertices and edge midpoints fold the panels
// Grow from start point via distance sort
// ==============================

namespace Elytra
{
    /// <summary>
    /// Grasshopper component with all of its state held in locals of SolveInstance, so each solve
    /// starts fresh and nothing carries over between runs.
    /// </summary>
    public class ElytraCalyxComponent : GH_Component
    {
        public ElytraCalyxComponent()
            : base("Elytra Calyx", "ECalyx",
                   "Triangular kinetic screen. Tessellated panels open and close, driven by solar radiation.",
                   "Elytra", "Panel") { }

        /// <summary>
        /// The fixed Guid is how Grasshopper recognises this component in saved definitions, so it
        /// has to stay constant across builds.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("A7C3D8E2-F194-4B6A-8E5C-2D7F9A1B3C4E");

        protected override System.Drawing.Bitmap Icon =>
            Properties.Resources.CalyxIcon;

        public override Grasshopper.Kernel.GH_Exposure Exposure =>
            Grasshopper.Kernel.GH_Exposure.secondary;

        // ------------------------------------------
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input order matters: SolveInstance reads every input by its numeric index (0 to 23),
            // and the Optional flags below also address inputs by index, so inserting or
            // reordering a parameter means updating all of those numbers.
            pManager.AddSurfaceParameter("Surfaces", "S", "Façade surface(s)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Spacing", "Sp", "Triangle side length (world units)", GH_ParamAccess.item, 4.0);
            pManager.AddNumberParameter("Clearance", "CL", "Gap between adjacent panels", GH_ParamAccess.item, 0.03);
            pManager.AddNumberParameter("ActuatorLength", "AL", "Max hub travel (0 = auto)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("MinAngle", "MA", "Minimum fold angle in degrees (mechanical stop)", GH_ParamAccess.item, 12.0);
            pManager.AddIntegerParameter("Ease", "E", "0 = Linear  1 = Smoothstep", GH_ParamAccess.item, 1);

            pManager.AddNumberParameter("Radiation", "Rads", "Radiation values (kWh/m²)", GH_ParamAccess.list);
            // Index 6 is Radiation. When it is left empty, hasRad is false and every module keeps
            // the default openness of 1.0 before any pin or inversion is applied.
            pManager[6].Optional = true;
            pManager.AddPointParameter("RadPoints", "RPts", "Test points for Radiation", GH_ParamAccess.list);
            pManager[7].Optional = true;
            // Values above 1 are read as percentages by GetOpenness, so both 0.4 and 40 give a
            // floor of 0.4. One value per module is matched by module index, and the last value is
            // reused for any extra modules.
            pManager.AddNumberParameter("Openness%", "Open", "Minimum openness floor 0–1 (solar can push higher; 1=all open, 0=pure solar)", GH_ParamAccess.list);
            pManager[8].Optional = true;
            pManager.AddNumberParameter("RadLow", "RL", "Low radiation threshold (kWh/m²)", GH_ParamAccess.item, 500.0);
            pManager.AddNumberParameter("RadHigh", "RH", "High radiation threshold (kWh/m²)", GH_ParamAccess.item, 1000.0);
            pManager.AddNumberParameter("OpenAtLow", "OL", "Openness at low rad (0 = folded, lets light in)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("OpenAtHigh", "OH", "Openness at high rad (1 = flat/deployed, blocks sun)", GH_ParamAccess.item, 1.0);

            // When StartPoint is absent, the point stays Point3d.Unset, hasSP becomes false, and
            // modules keep their generation order instead of being sorted by distance.
            pManager.AddPointParameter("StartPoint", "SP", "Grow modules from this point", GH_ParamAccess.item);
            pManager[13].Optional = true;
            pManager.AddNumberParameter("GrowRadius", "GR", "Max distance from StartPoint (0 = fill)", GH_ParamAccess.item, 0.0);

            pManager.AddBooleanParameter("JoinPanels", "Join", "Merge panels per module", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("ShowFrame", "Frame", "Output structural frame", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("ShowActuators", "SAct", "Output actuator lines", GH_ParamAccess.item, true);
            pManager.AddNumberParameter("FrameRadius", "FR", "Pipe radius for structural frame (0 = curves only)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("ActuatorRadius", "AR", "Pipe radius for actuator (0 = lines only)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("PanelThickness", "PT", "Panel extrusion thickness (0 = flat)", GH_ParamAccess.item, 0.0);
            // Index 21. The per-module branches use the module index after the start-point sort,
            // so branch {i} lines up with item i of the flat outputs in the other mode.
            pManager.AddBooleanParameter("GroupByPanel", "GP", "When true, per-element outputs are emitted as data trees where branch {i} holds module i's items. When false (default), outputs are flat lists. Default: false.", GH_ParamAccess.item, false);
            pManager[21].Optional = true;
            pManager.AddBooleanParameter("InvertRadResponse", "Inv", "Invert radiation→openness mapping (high radiation = closed instead of open).", GH_ParamAccess.item, false);
            pManager[22].Optional = true;
            // Only the normal used for geometry in the build loop is negated. The normal stored in
            // TriModule is left as computed, so radiation lookup and grid construction are
            // unaffected.
            pManager.AddBooleanParameter("FlipNormal", "FN", "Negate the surface normal before geometry. Flips hub lift, panel face winding, and thickening direction (pattern populates on the opposite side of the surface).", GH_ParamAccess.item, false);
            pManager[23].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output indices 0 to 10 are written in the same order in both the tree branch and the
            // list branch at the end of SolveInstance, so any change here must be made in both
            // places.
            pManager.AddBrepParameter("Panels", "P", "Panel Breps", GH_ParamAccess.list);
            pManager.AddLineParameter("Actuators", "Act", "Actuator lines", GH_ParamAccess.list);
            pManager.AddCurveParameter("Frames", "Fr", "Structural triangle outlines", GH_ParamAccess.list);
            pManager.AddPointParameter("Hubs", "H", "Module centroids", GH_ParamAccess.list);
            pManager.AddNumberParameter("Heights", "Ht", "Hub lift per module", GH_ParamAccess.list);
            pManager.AddPointParameter("HubLifted", "HL", "Lifted hub positions", GH_ParamAccess.list);
            pManager.AddNumberParameter("SolarOpenness", "SO", "Solar openness 0–1 (1=open/flat 0=closed/folded)", GH_ParamAccess.list);
            pManager.AddNumberParameter("RadPerModule", "RPM", "Radiation per module", GH_ParamAccess.list);
            pManager.AddIntegerParameter("ModuleCount", "N", "Total modules placed", GH_ParamAccess.item);
            pManager.AddBrepParameter("FramePipes", "FP", "Piped structural frame Breps", GH_ParamAccess.list);
            pManager.AddBrepParameter("ActuatorPipes", "AP", "Piped actuator Breps", GH_ParamAccess.list);
        }

        // ------------------------------------------
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // A single try wraps the whole solve. Any exception that escapes the inner pipe and
            // merge guards becomes one error message prefixed with "Calyx:", and no outputs are
            // set.
            try
            {
                var surfaces = new List<Surface>();
                double spacing = 4.0, clearance = 0.03, manualAL = 0.0, minAngle = 12.0;
                int ease = 1;
                var radValues = new List<double>();
                var radPoints = new List<Point3d>();
                var openValues = new List<double>();
                double radLow = 500.0, radHigh = 1000.0;
                double openAtLow = 0.0, openAtHigh = 1.0;
                var startPt = Point3d.Unset;
                double growR = 0.0;
                bool doJoin = true, showFrame = true, showAct = true;
                double frameR = 0.0, actR = 0.0, panelThk = 0.0;
                bool groupByPanel = false;
                bool invertRad = false;
                bool flipNormal = false;

                // The surface list is the only required input. Every other GetData call leaves its
                // local at the default declared above when the input supplies nothing.
                DA.GetDataList(0, surfaces);
                if (surfaces == null || surfaces.Count == 0)
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No surfaces"); return; }
                DA.GetData(1, ref spacing);
                DA.GetData(2, ref clearance);
                DA.GetData(3, ref manualAL);
                DA.GetData(4, ref minAngle);
                DA.GetData(5, ref ease);
                DA.GetDataList(6, radValues);
                DA.GetDataList(7, radPoints);
                DA.GetDataList(8, openValues);
                DA.GetData(9, ref radLow);
                DA.GetData(10, ref radHigh);
                DA.GetData(11, ref openAtLow);
                DA.GetData(12, ref openAtHigh);
                DA.GetData(13, ref startPt);
                DA.GetData(14, ref growR);
                DA.GetData(15, ref doJoin);
                DA.GetData(16, ref showFrame);
                DA.GetData(17, ref showAct);
                DA.GetData(18, ref frameR);
                DA.GetData(19, ref actR);
                DA.GetData(20, ref panelThk);
                DA.GetData(21, ref groupByPanel);
                DA.GetData(22, ref invertRad);
                DA.GetData(23, ref flipNormal);

                // Sanitising the inputs. Spacing has a floor of 0.5 so the grid count stays
                // bounded. MinAngle is limited to 0 to 60 degrees. Any ease value other than 1
                // becomes linear. Forcing radHigh above radLow keeps the divisor in the radiation
                // mapping positive: for example, low 500 and high 400 become low 500 and high 501.
                spacing = Math.Max(0.5, spacing);
                clearance = Math.Max(0.0, clearance);
                manualAL = Math.Max(0.0, manualAL);
                minAngle = Math.Max(0.0, Math.Min(60.0, minAngle));
                ease = ease == 1 ? 1 : 0;
                if (radHigh <= radLow) radHigh = radLow + 1.0;
                openAtLow = Clamp01(openAtLow);
                openAtHigh = Clamp01(openAtHigh);
                growR = Math.Max(0.0, growR);
                frameR = Math.Max(0.0, frameR);
                actR = Math.Max(0.0, actR);
                panelThk = Math.Max(0.0, panelThk);

                // minAngle is converted to radians here only because Math.Sin at the hub floor
                // expects radians.
                double minAngleRad = minAngle * Math.PI / 180.0;
                bool hasSP = startPt.IsValid;
                // A grow radius counts only when there is also a valid start point. A radius of 0
                // means no distance limit.
                bool hasGR = hasSP && growR > RhinoMath.ZeroTolerance;
                // The document's absolute tolerance is passed to every pipe call. Without an
                // active document, 0.01 is used instead.
                double tol = RhinoDoc.ActiveDoc != null ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance : 0.01;
                bool hasRad = radValues != null && radValues.Count > 0;
                // Radiation is matched to modules by nearest point only when there is exactly one
                // point per value. Otherwise GetRad falls back to matching by module index.
                bool spatialMapping = hasRad
                                   && radPoints != null && radPoints.Count == radValues.Count;

                // Spatial index for radiation lookup
                RTree ptTree = null;
                if (spatialMapping)
                {
                    ptTree = new RTree();
                    // Invalid points are left out of the tree, but each inserted point keeps its
                    // list index as its id, so rads[e.Id] in GetRad still pairs each point with
                    // its own value.
                    for (int i = 0; i < radPoints.Count; i++)
                        if (radPoints[i].IsValid)
                            ptTree.Insert(new BoundingBox(radPoints[i], radPoints[i]), i);
                }

                // ---- Per-module outputs ----
                // Flat-list storage (default)
                var allPanels = new List<Brep>(); var allActs = new List<Line>();
                var allFrames = new List<Curve>(); var allHubs = new List<Point3d>();
                var allHeights = new List<double>(); var allHubMoved = new List<Point3d>();
                var allOpenness = new List<double>(); var allRad = new List<double>();
                var framePipes = new List<Brep>(); var actPipes = new List<Brep>();

                // ---- Build triangle modules ----
                var modules = new List<TriModule>();

                // Per-panel tree storage (active when groupByPanel is true).
                // Branch {i} holds module i's elements.
                DataTree<Brep> tPanels = new DataTree<Brep>();
                // Each tree receives items on path {gm}, so even modules that produce no actuators
                // or frames keep their own index in the hubs, heights and openness trees.
                DataTree<Line> tActs = new DataTree<Line>();
                DataTree<Curve> tFrames = new DataTree<Curve>();
                DataTree<Point3d> tHubs = new DataTree<Point3d>();
                DataTree<double> tHeights = new DataTree<double>();
                DataTree<Point3d> tHubMoved = new DataTree<Point3d>();
                DataTree<double> tOpenness = new DataTree<double>();
                DataTree<double> tRad = new DataTree<double>();
                DataTree<Brep> tFramePipes = new DataTree<Brep>();
                DataTree<Brep> tActPipes = new DataTree<Brep>();

                // Row pitch of an equilateral triangle grid: spacing 4 gives 4·√3/2 ≈ 3.464
                // between rows.
                double triHeight = spacing * Math.Sqrt(3.0) / 2.0;

                foreach (var srf in surfaces)
                {
                    if (srf == null) continue;

                    // The surface is converted to a Brep only to get a face for the trim test. The
                    // conversion is disposed at the end of the loop body.
                    var srfBrep = srf.ToBrep();
                    BrepFace bFace = srfBrep != null && srfBrep.Faces.Count > 0 ? srfBrep.Faces[0] : null;
                    Interval domU = srf.Domain(0), domV = srf.Domain(1);

                    // Approximate surface extents (used for both grid count and parameter mapping).
                    double mapW = 0.0, mapH = 0.0;
                    // Estimates the surface width as the largest straight distance between the
                    // U-start and U-end edges over 11 evenly spaced V values. The second loop
                    // measures height the same way in V. These are chord lengths, not arc lengths.
                    for (int k = 0; k <= 10; k++)
                    {
                        double t = domV.ParameterAt(k / 10.0);
                        double len = srf.PointAt(domU.T0, t).DistanceTo(srf.PointAt(domU.T1, t));
                        if (len > mapW) mapW = len;
                    }
                    for (int k = 0; k <= 10; k++)
                    {
                        double t = domU.ParameterAt(k / 10.0);
                        double len = srf.PointAt(t, domV.T0).DistanceTo(srf.PointAt(t, domV.T1));
                        if (len > mapH) mapH = len;
                    }
                    // A collapsed direction gets an extent of 1.0 so the divisions nx and ny below
                    // never divide by zero.
                    if (mapW < RhinoMath.ZeroTolerance) mapW = 1.0;
                    if (mapH < RhinoMath.ZeroTolerance) mapH = 1.0;

                    // Two extra columns and rows let the grid run past the measured extent; the
                    // range check below removes the surplus. For example, width 20 with spacing 4
                    // gives 5 + 2 = 7. Both counts are capped at 300.
                    int colCount = Math.Min(300, (int)Math.Ceiling(mapW / spacing) + 2);
                    int rowCount = Math.Min(300, (int)Math.Ceiling(mapH / triHeight) + 2);

                    // Build vertex grid in world-length units
                    // vk(row,col) = key for shared vertex
                    // Surface parameter = grid position normalized by the surface extents
                    var vtx = new Dictionary<long, VtxData>();
                    for (int row = 0; row <= rowCount; row++)
                    {
                        // Odd rows are shifted by half a spacing, which makes the grid staggered
                        // so three neighbours from adjacent rows form equilateral triangles.
                        bool off = (row & 1) != 0;
                        for (int col = 0; col <= colCount; col++)
                        {
                            double cx = col * spacing + (off ? spacing * 0.5 : 0.0);
                            double cy = row * triHeight;
                            // Grid positions are divided by the surface extents to get fractions
                            // of the U and V domains. World spacing on the surface is therefore
                            // only approximate where the parameterisation is uneven.
                            double nx = cx / mapW;
                            double ny = cy / mapH;
                            // Points beyond the surface extents are never stored, so any triangle
                            // that would use them fails its dictionary lookup in TryAddTri.
                            if (nx < 0.0 || nx > 1.0 || ny < 0.0 || ny > 1.0) continue;
                            double su = domU.ParameterAt(nx);
                            double sv = domV.ParameterAt(ny);
                            // On trimmed surfaces, vertices whose parameters fall outside the face
                            // boundary are dropped as well, which removes every triangle that
                            // touches them.
                            if (bFace != null && bFace.IsPointOnFace(su, sv) == PointFaceRelation.Exterior) continue;
                            vtx[VKey(row, col)] = new VtxData
                            {
                                Pt = srf.PointAt(su, sv), U = su, V = sv
                            };
                        }
                    }

                    // Triangle strip
                    for (int row = 0; row < rowCount; row++)
                    {
                        // Vertex choice depends on the stagger. On even rows the row above is
                        // shifted right, so its col vertex sits over the gap between col and
                        // col+1. On odd rows it is the col+1 vertex above that sits over that gap.
                        // Each cell therefore yields one upward and one downward triangle.
                        bool even = (row & 1) == 0;
                        for (int col = 0; col < colCount; col++)
                        {
                            if (even)
                            {
                                // Upward: (row,col), (row,col+1), (row+1,col)
                                TryAddTri(vtx, VKey(row, col), VKey(row, col + 1), VKey(row + 1, col),
                                    srf, modules, startPt, hasSP, hasGR, growR);
                                // Downward: (row,col+1), (row+1,col+1), (row+1,col)
                                TryAddTri(vtx, VKey(row, col + 1), VKey(row + 1, col + 1), VKey(row + 1, col),
                                    srf, modules, startPt, hasSP, hasGR, growR);
                            }
                            else
                            {
                                // Upward: (row,col), (row,col+1), (row+1,col+1)
                                TryAddTri(vtx, VKey(row, col), VKey(row, col + 1), VKey(row + 1, col + 1),
                                    srf, modules, startPt, hasSP, hasGR, growR);
                                // Downward: (row,col), (row+1,col+1), (row+1,col)
                                TryAddTri(vtx, VKey(row, col), VKey(row + 1, col + 1), VKey(row + 1, col),
                                    srf, modules, startPt, hasSP, hasGR, growR);
                            }
                        }
                    }

                    // Disposing here releases the temporary Brep made for the trim test; the
                    // surface itself is still owned by the input.
                    if (srfBrep != null) srfBrep.Dispose();
                }

                // Sort by distance from start
                if (hasSP)
                    modules.Sort((a, b) => a.DistToStart.CompareTo(b.DistToStart));

                // A count of zero usually means spacing is larger than the surface, the grow
                // radius excludes every centroid, or the trim removed every vertex.
                int count = modules.Count;
                if (count == 0)
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No modules placed. Check Spacing or surface size."); return; }

                // ---- Build geometry per module ----
                for (int gm = 0; gm < count; gm++)
                {
                    var mod = modules[gm];
                    Point3d centroid = mod.Centroid;
                    Vector3d normal = mod.Normal;
                    // Flipping here reverses hub lift, panel winding in SafeTri and the thickening
                    // side in ThickenTri together, because all three use this normal.
                    if (flipNormal) normal = -normal;

                    var verts = mod.Verts;
                    // mids[i] is the midpoint of the edge from vertex i to vertex i+1, so mids[2]
                    // closes the loop from vertex 2 back to vertex 0.
                    var mids = new Point3d[] { Mid(verts[0], verts[1]), Mid(verts[1], verts[2]), Mid(verts[2], verts[0]) };

                    // Radial rays from centroid through each vertex and edge midpoint
                    var vRad = new Vector3d[3]; var vLen = new double[3];
                    var mRad = new Vector3d[3]; var mLen = new double[3];

                    for (int i = 0; i < 3; i++)
                    {
                        // Each ray keeps its full 3D length, and its direction is projected into
                        // the plane perpendicular to the normal. A ray parallel to the normal gets
                        // a zero direction, so its connection point collapses onto the centroid.
                        Vector3d dv = verts[i] - centroid;
                        vLen[i] = dv.Length;
                        Vector3d on = dv - normal * (dv * normal);
                        double onLen = on.Length;
                        vRad[i] = onLen > 1e-10 ? on / onLen : Vector3d.Zero;

                        Vector3d dm = mids[i] - centroid;
                        mLen[i] = dm.Length;
                        Vector3d mn = dm - normal * (dm * normal);
                        double mnLen = mn.Length;
                        mRad[i] = mnLen > 1e-10 ? mn / mnLen : Vector3d.Zero;
                    }

                    // Radiation
                    double moduleRad = 0.0;
                    double openness = 1.0;

                    if (hasRad)
                    {
                        // gm is the index after sorting, so the index-based fallback in GetRad
                        // pairs values with modules in their distance order. Example: with low 500
                        // and high 1000, a radiation of 750 gives t = 0.5 and openness 0.5 for the
                        // default output range of 0 to 1.
                        moduleRad = GetRad(centroid, gm, radValues, radPoints, spatialMapping, ptTree, spacing);
                        double t = Clamp01((moduleRad - radLow) / (radHigh - radLow));
                        openness = openAtLow + t * (openAtHigh - openAtLow);
                    }

                    // min floor from connected sensor, stronger signal always wins
                    bool hasOpenPin = openValues != null && openValues.Count > 0;
                    double finalOpen;
                    // Inversion flips the solar openness alone, so the pin stays a floor.
                    double solarOpen = invertRad ? 1.0 - openness : openness;
                    // Without radiation, openness is 1.0. If Inv is also set, solarOpen becomes 0,
                    // so a pin alone decides the result whenever one is given.
                    if (hasOpenPin && hasRad)
                        finalOpen = Math.Max(Clamp01(solarOpen), Clamp01(GetOpenness(gm, openValues)));
                    else if (hasOpenPin)
                        finalOpen = Clamp01(GetOpenness(gm, openValues));
                    else
                        finalOpen = Clamp01(solarOpen);

                    // Ease curve
                    double easedFrac = (ease == 1)
                        ? finalOpen * finalOpen * (3.0 - 2.0 * finalOpen)
                        : finalOpen;

                    double closedFrac = 1.0 - easedFrac;

                    // The openness output records the radiation mapping before inversion and
                    // before the pin, not the finalOpen value that drives the geometry.
                    allOpenness.Add(openness);
                    allRad.Add(moduleRad);

                    // Auto hub lift: use the shortest centroid distance across all three
                    // vertices and all three edge midpoints. This ensures every ray on
                    // every triangle can still fold.
                    double shortestVertDist = double.MaxValue;
                    for (int i = 0; i < 3; i++)
                    {
                        if (vLen[i] < shortestVertDist) shortestVertDist = vLen[i];
                        if (mLen[i] < shortestVertDist) shortestVertDist = mLen[i];
                    }
                    // Capping at 95% of the shortest ray keeps activeHub below every ray length,
                    // so each square-root term in the connection-point loop stays positive. For a
                    // flat equilateral triangle with spacing 4, the vertex rays are about 2.309
                    // and the midpoint rays about 1.155, giving a ceiling of about 1.097.
                    double maxHubMove = shortestVertDist * 0.95; // stay inside the shortest ray
                    double hubMove = (manualAL > 0.0) ? Math.Min(manualAL, maxHubMove) : maxHubMove;

                    // hubMove is the ceiling — min angle sets the floor so the panel never goes fully flat
                    //           → minHubMove = shortest ray * sin(minAngle)
                    double minHubMove = shortestVertDist * Math.Sin(minAngleRad);
                    // The floor is reduced to the ceiling when a small manual ActuatorLength would
                    // otherwise put it above the ceiling. Continuing the example, sin 12° ≈ 0.208
                    // gives a floor of about 0.240, so fully open gives a lift of 0.240 and fully
                    // closed gives 1.097.
                    minHubMove = Math.Min(minHubMove, hubMove);
                    double activeHub = minHubMove + (hubMove - minHubMove) * closedFrac;

                    Point3d hubPos = centroid + normal * activeHub;

                    allHubs.Add(centroid);
                    allHeights.Add(activeHub);
                    allHubMoved.Add(hubPos);

                    if (groupByPanel)
                    {
                        GH_Path pathM = new GH_Path(gm);
                        tOpenness.Add(openness, pathM);
                        tRad.Add(moduleRad, pathM);
                        tHubs.Add(centroid, pathM);
                        tHeights.Add(activeHub, pathM);
                        tHubMoved.Add(hubPos, pathM);
                    }

                    // Actuator line: centroid to lifted hub
                    int actLineStart = allActs.Count;
                    int actPipeStart = actPipes.Count;
                    if (showAct)
                        allActs.Add(new Line(centroid, hubPos));
                    // Skipping near-zero lifts avoids asking CreatePipe for a pipe along a
                    // zero-length line. Pipe failures are ignored, so a module can end up with
                    // fewer actuator pipes than lines.
                    if (showAct && actR > RhinoMath.ZeroTolerance && activeHub > 1e-6)
                    {
                        try
                        {
                            var pipes = Brep.CreatePipe(new LineCurve(centroid, hubPos),
                                actR, false, PipeCapMode.Flat, false, tol, tol);
                            if (pipes != null)
                                foreach (var p in pipes)
                                    if (p != null && p.IsValid) actPipes.Add(p);
                        }
                        catch { }
                    }

                    // Panel connection points: rays of fixed length vLen[i] / mLen[i] pivot
                    // as the hub lifts, so their in-plane reach is sqrt(len² - lift²)
                    var panelVerts = new Point3d[3];
                    var panelMids = new Point3d[3];
                    for (int i = 0; i < 3; i++)
                    {
                        // A rigid ray of length L with its inner end raised by h reaches sqrt(L² −
                        // h²) across the plane. With a vertex ray of 2.309 and a lift of 1.097,
                        // that is about 2.032. The midpoint ray of 1.155 reaches only about 0.36,
                        // so panels pull inward as the hub rises.
                        double discForOuter = vLen[i] * vLen[i] - activeHub * activeHub;
                        panelVerts[i] = centroid + vRad[i] * (discForOuter > 0 ? Math.Sqrt(discForOuter) : 0.0);
                        double discForMid = mLen[i] * mLen[i] - activeHub * activeHub;
                        panelMids[i] = centroid + mRad[i] * (discForMid > 0 ? Math.Sqrt(discForMid) : 0.0);
                    }

                    if (showAct)
                    {
                        // Structural lines: hub → all 6 connection points (3 vertices + 3 edge midpoints)
                        // provides more mechanical redundancy than vertex-only connection
                        for (int i = 0; i < 3; i++)
                        {
                            // Six lines per module follow the centroid-to-hub line, all starting
                            // at the lifted hub, giving seven actuator lines per module when
                            // ShowActuators is on.
                            allActs.Add(new Line(hubPos, panelVerts[i]));
                            allActs.Add(new Line(hubPos, panelMids[i]));
                        }
                        if (actR > RhinoMath.ZeroTolerance)
                        {
                            for (int i = 0; i < 3; i++)
                            {
                                try
                                {
                                    // to vertex
                                    if (hubPos.DistanceTo(panelVerts[i]) > 1e-6)
                                    {
                                        var p = Brep.CreatePipe(new LineCurve(hubPos, panelVerts[i]), actR, false, PipeCapMode.Flat, false, tol, tol);
                                        if (p != null)
                                            foreach (var pb in p)
                                                if (pb != null && pb.IsValid) actPipes.Add(pb);
                                    }
                                    // to edge midpoint
                                    if (hubPos.DistanceTo(panelMids[i]) > 1e-6)
                                    {
                                        var pm = Brep.CreatePipe(new LineCurve(hubPos, panelMids[i]), actR, false, PipeCapMode.Flat, false, tol, tol);
                                        if (pm != null)
                                            foreach (var pb in pm)
                                                if (pb != null && pb.IsValid) actPipes.Add(pb);
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    if (groupByPanel)
                    {
                        // Distribute the Act lines/pipes from this module into branch {gm}
                        GH_Path pathActM = new GH_Path(gm);
                        // Copies only the items this module appended since the start indices, so
                        // branch {gm} holds its seven lines and whatever pipes were created for
                        // it.
                        for (int i = actLineStart; i < allActs.Count; i++)
                            tActs.Add(allActs[i], pathActM);
                        for (int i = actPipeStart; i < actPipes.Count; i++)
                            tActPipes.Add(actPipes[i], pathActM);
                    }

                    // Panels: quad from vertex, adjacent edge midpoints + hub
                    int panelStart = allPanels.Count;
                    var faces = new List<Brep>();
                    for (int i = 0; i < 3; i++)
                    {
                        // Each quad is a kite around one vertex: the vertex, the midpoint of its
                        // outgoing edge, the hub, and the midpoint of its incoming edge. For i = 0
                        // that is v0, mid01, hub, mid20, so the three quads together cover the
                        // module.
                        var P0 = panelVerts[i];
                        var P1 = panelMids[i];
                        var P2 = hubPos;
                        var P3 = panelMids[(i + 2) % 3];

                        // Inset toward centroid for mechanical clearance between adjacent cells
                        Point3d visCenter = new Point3d(
                            (P0.X + P1.X + P2.X + P3.X) * 0.25,
                            (P0.Y + P1.Y + P2.Y + P3.Y) * 0.25,
                            (P0.Z + P1.Z + P2.Z + P3.Z) * 0.25);
                        // All four corners move toward the quad's own average point by the
                        // clearance, limited by Inset, so neighbouring kites and neighbouring
                        // modules separate without sharing edges.
                        var vA = Inset(P0, visCenter, clearance);
                        var vB = Inset(P1, visCenter, clearance);
                        var vHub = Inset(P2, visCenter, clearance);
                        var vD = Inset(P3, visCenter, clearance);

                        // Split quad into 2 triangles: A→B→HUB ; A→HUB→D
                        var tri1 = SafeTri(vA, vB, vHub, normal);
                        var tri2 = SafeTri(vA, vHub, vD, normal);

                        // extrude after flat build
                        if (panelThk > RhinoMath.ZeroTolerance)
                        {
                            // Thickening is applied to each triangle separately, before joining,
                            // and uses the same normal, so every solid sits on the same side of
                            // its face.
                            tri1 = ThickenTri(tri1, panelThk, normal);
                            tri2 = ThickenTri(tri2, panelThk, normal);
                        }

                        if (tri1 != null) faces.Add(tri1);
                        if (tri2 != null) faces.Add(tri2);
                    }

                    // A failed merge falls back to adding the separate triangles, so a module can
                    // contribute either one Brep or up to six Breps, or more when thickened.
                    if (doJoin && faces.Count > 1)
                    {
                        var joined = SafeMerge(faces);
                        if (joined != null) allPanels.Add(joined);
                        else allPanels.AddRange(faces);
                    }
                    else allPanels.AddRange(faces);

                    if (groupByPanel)
                    {
                        // Only add newly appended panel Breps to the tree (skip merged-away inputs)
                        GH_Path pathPanel = new GH_Path(gm);
                        // The range from panelStart covers either the single merged Brep or the
                        // loose triangles, whichever was appended for this module.
                        for (int i = panelStart; i < allPanels.Count; i++)
                            tPanels.Add(allPanels[i], pathPanel);
                    }

                    // Structural frame: triangle outline for all modules
                    int frStart = allFrames.Count;
                    int fpStart = framePipes.Count;
                    if (showFrame)
                    {
                        // The frame follows the original surface-sampled triangle, not the moved
                        // connection points, so it stays fixed while the panels move.
                        var fCrv = new PolylineCurve(new Point3d[] { verts[0], verts[1], verts[2], verts[0] });
                        allFrames.Add(fCrv);
                        if (frameR > RhinoMath.ZeroTolerance)
                        {
                            try
                            {
                                // The closed polyline is piped in one call with flat caps. Any
                                // exception is swallowed, so a module may have a frame curve but
                                // no pipe.
                                var pipes = Brep.CreatePipe(fCrv, frameR, false, PipeCapMode.Flat, false, tol, tol);
                                if (pipes != null)
                                    foreach (var p in pipes)
                                        if (p != null && p.IsValid) framePipes.Add(p);
                            }
                            catch { }
                        }
                    }

                    if (groupByPanel)
                    {
                        GH_Path pathM = new GH_Path(gm);
                        for (int i = frStart; i < allFrames.Count; i++)
                            tFrames.Add(allFrames[i], pathM);
                        for (int i = fpStart; i < framePipes.Count; i++)
                            tFramePipes.Add(framePipes[i], pathM);
                    }
                }

                // Output
                if (groupByPanel)
                {
                    DA.SetDataTree(0, tPanels);
                    DA.SetDataTree(1, tActs);
                    DA.SetDataTree(2, tFrames);
                    DA.SetDataTree(3, tHubs);
                    DA.SetDataTree(4, tHeights);
                    DA.SetDataTree(5, tHubMoved);
                    DA.SetDataTree(6, tOpenness);
                    DA.SetDataTree(7, tRad);
                    // ModuleCount is a single item in both modes and equals the number of modules
                    // left after grid, trim and grow-radius filtering.
                    DA.SetData(8, count);
                    DA.SetDataTree(9, tFramePipes);
                    DA.SetDataTree(10, tActPipes);
                }
                else
                {
                    DA.SetDataList(0, allPanels);
                    DA.SetDataList(1, allActs);
                    DA.SetDataList(2, allFrames);
                    DA.SetDataList(3, allHubs);
                    DA.SetDataList(4, allHeights);
                    DA.SetDataList(5, allHubMoved);
                    DA.SetDataList(6, allOpenness);
                    DA.SetDataList(7, allRad);
                    DA.SetData(8, count);
                    DA.SetDataList(9, framePipes);
                    DA.SetDataList(10, actPipes);
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Calyx: " + ex.Message);
            }
        }

        // ==============================
        // Grid vertex data
        // ==============================
        private struct VtxData
        {
            /// <summary>
            /// The surface U and V are stored with the point so TryAddTri can evaluate the normal
            /// at the average parameter of the triangle's corners.
            /// </summary>
            public Point3d Pt;
            public double U, V;
        }

        // ==============================
        // Vertex key for dictionary (packs row,col into long)
        // ==============================
        private static long VKey(int r, int c) { return r * 100000L + c; }

        // ==============================
        // Triangle module data
        // ==============================
        private class TriModule
        {
            /// <summary>
            /// Verts keep the winding order in which TryAddTri received them. The midpoints and
            /// panel quads in SolveInstance rely on that order.
            /// </summary>
            public Point3d[] Verts;
            public Point3d Centroid;
            public Vector3d Normal;
            public double DistToStart;
        }

        /// <summary>
        /// Adds a module only when all three keys are present in the grid, the triangle has
        /// non-zero area, and its centroid lies within the grow radius when one applies. Otherwise
        /// it returns silently.
        /// </summary>
        static void TryAddTri(Dictionary<long, VtxData> vtx, long kA, long kB, long kC,
            Surface surf, List<TriModule> modules, Point3d startPt, bool hasSP,
            bool hasGR, double growR)
        {
            VtxData a, b, c;
            if (!vtx.TryGetValue(kA, out a)) return;
            if (!vtx.TryGetValue(kB, out b)) return;
            if (!vtx.TryGetValue(kC, out c)) return;

            // Check non-degenerate
            Vector3d cross = Vector3d.CrossProduct(b.Pt - a.Pt, c.Pt - a.Pt);
            // Area check: the cross product's length is twice the triangle area, so points that
            // coincided or lie in a line after mapping onto the surface are rejected.
            if (cross.Length < 1e-10) return;

            Point3d centroid = new Point3d(
                (a.Pt.X + b.Pt.X + c.Pt.X) / 3.0,
                (a.Pt.Y + b.Pt.Y + c.Pt.Y) / 3.0,
                (a.Pt.Z + b.Pt.Z + c.Pt.Z) / 3.0);

            // The grow filter uses straight-line distance from the centroid, not distance along
            // the surface.
            if (hasGR && centroid.DistanceTo(startPt) > growR) return;

            double u = (a.U + b.U + c.U) / 3.0;
            double v = (a.V + b.V + c.V) / 3.0;
            // The normal is taken at the average of the corner parameters, not at the projection
            // of the 3D centroid. If the surface returns an invalid or zero normal, world Z is
            // used instead.
            Vector3d n = surf.NormalAt(u, v);
            if (!n.IsValid || n.Length < 1e-10) n = Vector3d.ZAxis;
            n.Unitize();

            modules.Add(new TriModule
            {
                Verts = new Point3d[] { a.Pt, b.Pt, c.Pt },
                Centroid = centroid,
                Normal = n,
                DistToStart = hasSP ? centroid.DistanceTo(startPt) : 0.0
            });
        }

        // ==============================
        // Helpers
        // ==============================
        static double Clamp01(double x) { return x < 0.0 ? 0.0 : (x > 1.0 ? 1.0 : x); }
        /// <summary>
        /// Replaces NaN or infinite radiation values with 0, so they map to the low end of the
        /// radiation range instead of poisoning the openness arithmetic.
        /// </summary>
        static double SafeRad(double v) { return double.IsNaN(v) || double.IsInfinity(v) ? 0.0 : v; }

        static Point3d Mid(Point3d a, Point3d b)
        {
            return new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
        }

        static Point3d Inset(Point3d pt, Point3d centroid, double amount)
        {
            // Moves a point toward a centre by the clearance amount, but never more than 30% of
            // its distance to that centre. Example: a corner 0.1 from the centre with clearance
            // 0.03 moves the full 0.03, but with clearance 0.05 it moves only 0.03.
            Vector3d d = centroid - pt;
            double dl = d.Length;
            if (dl < RhinoMath.ZeroTolerance) return pt;
            d.Unitize();
            // Cap inset so triangles don't collapse
            double maxInset = dl * 0.3;
            return pt + d * Math.Min(amount, maxInset);
        }

        /// <summary>
        /// Takes the nearest radiation point inside the bounding box of a sphere of radius three
        /// spacings around the module centroid. If none lies there, or spatial mapping is off, it
        /// uses the value at the module index, reusing the last value for extra modules. For
        /// example, 5 values and module 8 gives rads[4].
        /// </summary>
        static double GetRad(Point3d hub, int gm, List<double> rads, List<Point3d> pts, bool spatial, RTree tree, double spacing)
        {
            if (rads == null || rads.Count == 0) return 0.0;
            if (spatial && tree != null)
            {
                int best = -1; double bd = double.MaxValue;
                var sphere = new Sphere(hub, spacing * 3.0);
                tree.Search(sphere.BoundingBox, (object s, RTreeEventArgs e) =>
                {
                    // The search visits every point in the box and keeps the one with the smallest
                    // true distance, so ties go to whichever point the tree reports first.
                    double d = hub.DistanceTo(pts[e.Id]);
                    if (d < bd) { bd = d; best = e.Id; }
                });
                if (best >= 0) return SafeRad(rads[best]);
            }
            return SafeRad(rads[Math.Min(rads.Count - 1, gm)]);
        }

        static double GetOpenness(int gm, List<double> opens)
        {
            if (opens == null || opens.Count == 0) return 1.0;
            double o = opens[Math.Min(opens.Count - 1, gm)];
            // Any value above 1 is treated as a percentage: 40 gives 0.4, and 150 gives 1.5, which
            // is clamped to 1. Negative values are clamped to 0.
            return o > 1.0 ? Clamp01(o / 100.0) : Clamp01(o);
        }

        static Brep ThickenTri(Brep flat, double thickness, Vector3d fallbackDir)
        {
            // Builds a prism by offsetting the first three vertices of the flat triangle by the
            // thickness. The direction is the triangle's own normal, flipped if needed so it
            // points the same way as the module normal.
            if (flat == null || flat.Vertices.Count < 3) return flat;
            try
            {
                var a = flat.Vertices[0].Location;
                var b = flat.Vertices[1].Location;
                var c = flat.Vertices[2].Location;
                Vector3d nrm = Vector3d.CrossProduct(b - a, c - a);
                if (nrm.Length < 1e-10) return flat; // zero-area triangle — skip thickening
                nrm.Unitize();
                if (nrm * fallbackDir < 0) nrm = -nrm;
                var dir = nrm * thickness;
                var an = a + dir;
                var bn = b + dir;
                var cn = c + dir;
                var brep = new Brep();
                brep.Append(flat);
                // The top triangle is given in reverse order so it faces away from the bottom. The
                // three quads form the side walls. All faces are appended into one Brep rather
                // than joined, so edges are not shared between faces.
                var t1 = Brep.CreateFromCornerPoints(cn, bn, an, 0.001);
                if (t1 != null) brep.Append(t1);
                var t2 = Brep.CreateFromCornerPoints(a, b, bn, an, 0.001);
                if (t2 != null) brep.Append(t2);
                var t3 = Brep.CreateFromCornerPoints(b, c, cn, bn, 0.001);
                if (t3 != null) brep.Append(t3);
                var t4 = Brep.CreateFromCornerPoints(c, a, an, cn, 0.001);
                if (t4 != null) brep.Append(t4);
                // If nothing could be appended, or an exception occurs, the flat triangle is
                // returned unchanged, so a thickening failure never removes a panel.
                return brep.Faces.Count > 0 ? brep : flat;
            }
            catch { return flat; }
        }

        static Brep SafeTri(Point3d a, Point3d b, Point3d c, Vector3d surfNormal)
        {
            Vector3d cross = Vector3d.CrossProduct(b - a, c - a);
            if (cross.Length < 1e-10) return null;
            // Besides zero area, any edge shorter than 1e-6 rejects the triangle. Returning null
            // tells the caller to skip it.
            if (a.DistanceTo(b) < 1e-6 || b.DistanceTo(c) < 1e-6 || c.DistanceTo(a) < 1e-6) return null;
            try
            {
                // Orient consistently with the surface normal
                bool flip = Vector3d.Multiply(cross, surfNormal) < 0;
                return flip
                    ? Brep.CreateFromCornerPoints(a, c, b, 0.001)
                    : Brep.CreateFromCornerPoints(a, b, c, 0.001);
            }
            catch { return null; }
        }

        /// <summary>
        /// Combines breps by appending them into one Brep, skipping null or invalid inputs. Faces
        /// are not joined along shared edges. It returns null when no faces result, which makes the
        /// caller keep the separate pieces.
        /// </summary>
        static Brep SafeMerge(List<Brep> breps)
        {
            if (breps == null || breps.Count == 0) return null;
            if (breps.Count == 1) return breps[0];
            try
            {
                var m = new Brep();
                foreach (var b in breps) if (b != null && b.IsValid) m.Append(b);
                return m.Faces.Count > 0 ? m : null;
            }
            catch { return null; }
        }
    }
}
