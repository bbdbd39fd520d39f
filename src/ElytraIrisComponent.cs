/*
 * Builds a Grasshopper component that fills each input surface with a staggered grid of radial
 * petal modules and folds every petal by an angle driven by radiation values, an openness ceiling,
 * or both. SolveInstance reads and clamps the inputs, then walks surfaces, rows, columns and
 * petals in that order, with one running module index that links each module to its broadcast
 * openness and radiation values. Each petal is built flat, optionally thickened, then rotated
 * about its outer edge. The results are gathered into flat lists or per-module data trees, along
 * with totals for panel count, area, edge length and mean closedness. HexBoundaryRadius supplies
 * the outer radius for petal counts other than six.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;
using Elytra.Properties;

namespace Elytra
{
    public class ElytraIrisComponent : GH_Component
    {
        /// <summary>
        /// Registers the component's display name, nickname, description, and the Elytra tab and
        /// Panel group it appears under.
        /// </summary>
        public ElytraIrisComponent()
            : base("Elytra Iris", "EIris", "Radial petal aperture screen. Triangle, curved, or kite leaves fold from a central hub, driven by solar radiation.", "Elytra", "Panel") { }

        /// <summary>
        /// Grasshopper uses this fixed GUID to find the component again in saved definitions, so
        /// changing it would break existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F3A7B2C1-D4E5-6F78-9A0B-1C2D3E4F5A6B");
        protected override Bitmap Icon => Resources.IrisIcon;
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Input order matters because SolveInstance reads by index (0 to 25) and marks optional
        /// inputs through pManager[n]. Inserting or reordering a parameter means updating every
        /// index below and in SolveInstance.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddSurfaceParameter("Surfaces", "S", "Façade surface(s)", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Rows", "R", "Rows per surface", GH_ParamAccess.item, 10);
            pManager.AddIntegerParameter("Columns", "C", "Columns per surface", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("PanelSize", "PS", "Module diameter (0 = auto-fit to grid spacing)", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("PetalCount", "PC", "Petals per module (3-12). Full tiling coverage is only achieved with PetalCount=6. Other counts are decorative.", GH_ParamAccess.item, 6);
            pManager.AddNumberParameter("Clearance", "CL", "Gap between modules", GH_ParamAccess.item, 0.05);
            pManager.AddNumberParameter("InnerRadiusRatio", "IR", "Central opening ratio (0-1)", GH_ParamAccess.item, 0.15);
            pManager.AddIntegerParameter("PetalShape", "Shape", "0=Triangle, 1=Curved, 2=Kite", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("CurveBulge", "CB", "Bulge factor for curved petals (0-1)", GH_ParamAccess.item, 0.15);
            pManager.AddNumberParameter("BoundaryOffset", "BO", "Inset from surface edges (0-0.5)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Thickness", "T", "Petal thickness for 3D fabrication (0 = flat)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("MaxFoldAngle", "MA", "Max fold angle in degrees", GH_ParamAccess.item, 80.0);
            pManager.AddIntegerParameter("Ease", "E", ElytraUtils.GetEaseDescription(), GH_ParamAccess.item, 1);

            // Index 13. This and the next two list inputs are made optional, so SolveInstance
            // receives empty lists when nothing is connected.
            pManager.AddNumberParameter("Radiation", "Rads", "Radiation values (broadcasting: 1, R×C, or R×C×Petals)", GH_ParamAccess.list);
            pManager[13].Optional = true;
            pManager.AddPointParameter("RadPoints", "RPts", "Test points for Radiation (spatial matching)", GH_ParamAccess.list);
            pManager[14].Optional = true;
            pManager.AddNumberParameter("Openness%", "Open", "Openness ceiling 0–1 (caps how open panels can be)", GH_ParamAccess.list);
            pManager[15].Optional = true;

            pManager.AddNumberParameter("RadLow", "RL", "Low radiation threshold (kWh/m²)", GH_ParamAccess.item, 500.0);
            pManager.AddNumberParameter("RadHigh", "RH", "High radiation threshold (kWh/m²)", GH_ParamAccess.item, 1000.0);
            pManager.AddNumberParameter("OpenAtLow", "OL", "Openness at low rad (1 = open, let light in)", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("OpenAtHigh", "OH", "Openness at high rad (0 = folded, block sun)", GH_ParamAccess.item, 0.0);

            // Indices 20 to 25 follow. Only FlipNormal (25) is explicitly marked optional, and the
            // others rely on their defaults.
            pManager.AddBooleanParameter("JoinPetals", "Join", "Join petals into single Brep per module", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("OutputMesh", "Mesh", "Output mesh instead of brep (faster preview)", GH_ParamAccess.item, false);
            pManager.AddVectorParameter("AlignVector", "AV", "Petal orientation reference direction", GH_ParamAccess.item, new Vector3d(1, 0, 0));
            pManager.AddBooleanParameter("InvertRadResponse", "Inv", "Invert radiation→openness mapping (high radiation = closed instead of open).", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("GroupByPanel", "GP",
                "When true, per-element outputs are emitted as data trees where branch {i} holds module i's items. When false (default), outputs are flat lists. Default: false.",
                GH_ParamAccess.item, false);
            pManager.AddBooleanParameter(
                "FlipNormal", "FN",
                "Negate the surface normal before geometry. Use when the input surface has a flipped normal so the pattern populates on the wrong side.",
                GH_ParamAccess.item, false);
            pManager[25].Optional = true;
        }

        /// <summary>
        /// Per-element outputs 0 to 10 become either lists or data trees depending on GroupByPanel,
        /// while outputs 11 to 14 are always single items.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Panels", "P", "Petal geometry (Brep or Mesh)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Angles", "Ang", "Fold angle per petal (degrees)", GH_ParamAccess.list);
            pManager.AddPointParameter("Hubs", "H", "Hub center points", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Frames", "F", "Module center frames", GH_ParamAccess.list);
            pManager.AddVectorParameter("Normals", "N", "Surface normal at each module", GH_ParamAccess.list);
            pManager.AddCurveParameter("Edges", "E", "All petal edge curves", GH_ParamAccess.list);
            pManager.AddPointParameter("UVCoords", "UV", "UV coordinates per module (X=U, Y=V, Z=0)", GH_ParamAccess.list);
            pManager.AddIntegerParameter("ModuleIndex", "Mi", "Global module index per petal", GH_ParamAccess.list);
            pManager.AddIntegerParameter("PetalIndex", "Pi", "Petal index within module (0 to PetalCount-1)", GH_ParamAccess.list);
            pManager.AddIntegerParameter("RowIndex", "Ri", "Row index per module", GH_ParamAccess.list);
            pManager.AddIntegerParameter("ColIndex", "Ci", "Column index per module", GH_ParamAccess.list);
            pManager.AddIntegerParameter("PanelCount", "Count", "Total number of panels", GH_ParamAccess.item);
            pManager.AddNumberParameter("TotalArea", "Area", "Total panel area", GH_ParamAccess.item);
            pManager.AddNumberParameter("TotalEdgeLength", "EdgeLen", "Total edge length (for cutting)", GH_ParamAccess.item);
            pManager.AddNumberParameter("CoverageRatio", "Cov", "Average coverage ratio (0-1, based on openness)", GH_ParamAccess.item);
        }

        /// <summary>
        /// Any exception from here on is caught at the end and reported as an error message. In
        /// that case the outputs are not set during this solve.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                var surfaces = new List<Surface>();
                // An unconnected input or an empty list ends the solve with only a warning, so no
                // outputs are written.
                if (!DA.GetDataList(0, surfaces) || surfaces.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No surfaces provided");
                    return;
                }

                int rows = 10;
                DA.GetData(1, ref rows);
                if (rows < 1) { rows = 1; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Rows clamped to minimum 1"); }

                int cols = 10;
                DA.GetData(2, ref cols);
                if (cols < 1) { cols = 1; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Columns clamped to minimum 1"); }

                double panelSizeInput = 0.0;
                DA.GetData(3, ref panelSizeInput);
                // Negative sizes become 0, which selects auto-fit. The later check uses panelSize
                // > 0.01, so positive sizes up to 0.01 also fall back to auto-fit.
                double panelSize = Math.Max(0.0, panelSizeInput);

                int petalCount = 6;
                DA.GetData(4, ref petalCount);
                // Petal count is forced into 3 to 12. Only the value 6 takes the true-hexagon
                // branch in the petal loop.
                petalCount = Math.Max(3, Math.Min(12, petalCount));

                double clearance = 0.05;
                DA.GetData(5, ref clearance);
                clearance = Math.Max(0.0, clearance);

                double innerRatio = 0.15;
                DA.GetData(6, ref innerRatio);
                innerRatio = ElytraUtils.Clamp01(innerRatio);

                int petalShape = 0;
                DA.GetData(7, ref petalShape);
                petalShape = Math.Max(0, Math.Min(2, petalShape));

                double curveBulge = 0.15;
                DA.GetData(8, ref curveBulge);
                curveBulge = ElytraUtils.Clamp01(curveBulge);

                double boundaryOffset = 0.0;
                DA.GetData(9, ref boundaryOffset);
                // The cap of 0.49 leaves a usable band of at least 0.02 of each normalized
                // direction, so the cell spacing never becomes zero or negative.
                boundaryOffset = ElytraUtils.Clamp(boundaryOffset, 0.0, 0.49);

                double thickness = 0.0;
                DA.GetData(10, ref thickness);
                thickness = Math.Max(0.0, thickness);

                double maxFoldAngleInput = 80.0;
                DA.GetData(11, ref maxFoldAngleInput);
                maxFoldAngleInput = ElytraUtils.Clamp(maxFoldAngleInput, 0.0, 180.0);
                // The clamped degree value is converted to radians once. Each petal's fold angle
                // is then openness times this value.
                double maxFoldAngle = RhinoMath.ToRadians(maxFoldAngleInput);

                int ease = 1;
                DA.GetData(12, ref ease);
                // Easing mode is clamped to 0 to 5 before being passed to ElytraUtils.ApplyEasing.
                ease = Math.Max(0, Math.Min(5, ease));

                var radValues = new List<double>();
                DA.GetDataList(13, radValues);

                var radPoints = new List<Point3d>();
                DA.GetDataList(14, radPoints);

                var opennessInput = new List<double>();
                DA.GetDataList(15, opennessInput);

                double radLow = 500.0;
                DA.GetData(16, ref radLow);
                double radHigh = 1000.0;
                DA.GetData(17, ref radHigh);
                double openAtLow = 1.0;
                DA.GetData(18, ref openAtLow);
                double openAtHigh = 0.0;
                DA.GetData(19, ref openAtHigh);

                // This keeps the threshold range non-empty before remapping. For example, RadLow
                // 800 with RadHigh 600 becomes 800 to 801.
                if (radHigh <= radLow) radHigh = radLow + 1.0;
                openAtLow = ElytraUtils.Clamp01(openAtLow);
                openAtHigh = ElytraUtils.Clamp01(openAtHigh);

                bool joinPetals = true;
                DA.GetData(20, ref joinPetals);

                bool outputMesh = false;
                DA.GetData(21, ref outputMesh);

                Vector3d alignVector = new Vector3d(1, 0, 0);
                DA.GetData(22, ref alignVector);
                // A zero align vector has no direction to project, so it is reset to world X.
                if (alignVector.IsZero) alignVector = new Vector3d(1, 0, 0);

                bool inverseResponse = false;
                DA.GetData(23, ref inverseResponse);

                bool groupByPanel = false;
                DA.GetData(24, ref groupByPanel);

                bool flipNormal = false;
                DA.GetData(25, ref flipNormal);

                // This counts every grid slot on every surface, including slots that are later
                // skipped. The running globalModuleIndex is advanced to match, so broadcast
                // lookups stay aligned.
                int totalModules = rows * cols * surfaces.Count;
                var normalizedOpenness = ElytraUtils.NormalizeOpenness(opennessInput);
                // Returns a lookup from (module index, petal index) to a ceiling value. It is
                // built from the normalized openness list sized for totalModules modules of
                // petalCount petals.
                Func<int, int, double> useOpenness = ElytraUtils.MakeBroadcaster(normalizedOpenness, totalModules, petalCount);

                bool hasRad = radValues != null && radValues.Count > 0;
                // Spatial matching needs exactly one point per radiation value. With unequal
                // counts the tree stays null, and GetRadSpatial is told spatial matching is off.
                bool canSpatialMatch = hasRad && radPoints != null && radPoints.Count == radValues.Count;

                RTree radTree = canSpatialMatch ? ElytraUtils.BuildRadTree(radPoints) : null;

                // Flat outputs (used when GroupByPanel == false)
                var panels = new List<Brep>();
                // Flat per-petal lists (angles and index lists) receive one entry per built petal.
                // Per-module lists (planes, hubs, normals, UV) receive one entry per module that
                // produced at least one petal.
                var outGeometry = new List<GeometryBase>();
                var outPlanes = new List<Plane>();
                var outHubs = new List<Point3d>();
                var outAngles = new List<double>();
                var outEdges = new List<Curve>();
                var outNormals = new List<Vector3d>();
                var outUV = new List<Point3d>();
                var outModuleIndices = new List<int>();
                var outPetalIndices = new List<int>();
                var outRowIndices = new List<int>();
                var outColIndices = new List<int>();

                // Tree outputs (used when GroupByPanel == true)
                var dtPanels = new DataTree<Brep>();
                var dtAngles = new DataTree<double>();
                var dtHubs = new DataTree<Point3d>();
                var dtFrames = new DataTree<Plane>();
                var dtNormals = new DataTree<Vector3d>();
                var dtEdges = new DataTree<Curve>();
                var dtUV = new DataTree<Point3d>();
                var dtModuleIndices = new DataTree<int>();
                var dtPetalIndices = new DataTree<int>();
                var dtRowIndices = new DataTree<int>();
                var dtColIndices = new DataTree<int>();

                // One tolerance value is shared by every petal-building, extrusion and meshing
                // call below.
                double tolerance = ElytraUtils.GetTolerance();

                // globalModuleIndex counts grid slots across all surfaces in surface, row, column
                // order. It serves as the broadcast index, the tree branch path and the
                // ModuleIndex output.
                int globalModuleIndex = 0;
                double closednessSum = 0.0;
                int builtPetalCount = 0;

                foreach (Surface surface in surfaces)
                {
                    // A null surface still consumes its rows*cols slots, so modules on later
                    // surfaces keep the indices that their radiation and openness values expect.
                    if (surface == null) { globalModuleIndex += rows * cols; continue; }

                    Interval du = surface.Domain(0);
                    Interval dv = surface.Domain(1);

                    // These bounds are normalized 0 to 1 parameters, mapped to the real domain
                    // later by Interval.ParameterAt.
                    double usableMinU = boundaryOffset;
                    double usableMaxU = 1.0 - boundaryOffset;
                    double usableMinV = boundaryOffset;
                    double usableMaxV = 1.0 - boundaryOffset;

                    // Example: BoundaryOffset 0.1 with 10 columns gives a usable width of 0.8 and
                    // a spacing of 0.08, so the first column centre is at u = 0.14.
                    double spacingU = (usableMaxU - usableMinU) / cols;
                    double spacingV = (usableMaxV - usableMinV) / rows;

                    // These samples measure the real size of one grid cell at the first cell. p00
                    // and p10 are the same point, so cellWidth spans one column step along U and
                    // cellHeight spans one row step along V.
                    Point3d p00 = surface.PointAt(du.ParameterAt(usableMinU + spacingU * 0.5), dv.ParameterAt(usableMinV + spacingV * 0.5));
                    Point3d p01 = surface.PointAt(du.ParameterAt(usableMinU + spacingU * 1.5), dv.ParameterAt(usableMinV + spacingV * 0.5));
                    Point3d p10 = surface.PointAt(du.ParameterAt(usableMinU + spacingU * 0.5), dv.ParameterAt(usableMinV + spacingV * 0.5));
                    Point3d p11 = surface.PointAt(du.ParameterAt(usableMinU + spacingU * 0.5), dv.ParameterAt(usableMinV + spacingV * 1.5));

                    double cellWidth = p00.DistanceTo(p01);
                    double cellHeight = p10.DistanceTo(p11);
                    // The smaller cell dimension sets the auto-fit radius. Cells that are not
                    // square are therefore fitted by their narrower side.
                    double cellMin = Math.Min(cellWidth, cellHeight);

                    // In auto-fit mode (panelSize == 0), the module radius is half the cell size.
                    // Clearance then controls the actual gap.
                    if (cellMin < 0.01) cellMin = 2.0;
                    // Example: cells 2.0 by 1.5 with PanelSize 0 give circumR = 0.75. PanelSize
                    // 1.2 gives circumR = 0.6 regardless of the cell size.
                    double circumR = panelSize > 0.01 ? panelSize / 2.0 : cellMin / 2.0;

                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < cols; c++)
                        {
                            // Odd rows shift by half a column so modules stagger like a hexagonal
                            // packing. Even rows sit on the plain grid.
                            double uOffset = (r % 2 == 1) ? (spacingU * 0.5) : 0.0;
                            double u = usableMinU + (c + 0.5) * spacingU + uOffset;

                            // V is never shifted, so rows stay evenly spaced even though columns
                            // stagger.
                            double v = usableMinV + (r + 0.5) * spacingV;

                            // A shifted cell that reaches the end of the usable U range wraps back
                            // by the usable width. For example, with 10 columns and no offset,
                            // column 9 on an odd row lands at u = 1.0 and is wrapped to 0.0.
                            if (u > usableMaxU - 1e-10)
                            {
                                // Example with BoundaryOffset 0.1 and 10 columns: odd-row column 9
                                // gives u = 0.1 + 9.5 × 0.08 + 0.04 = 0.9. That wraps to 0.1, the
                                // start edge of the usable band.
                                u -= (usableMaxU - usableMinU);
                            }

                            Point3d center;
                            Vector3d normal, tangentU, tangentV;
                            // If evaluation fails, the module is skipped but its index is still
                            // consumed, which keeps broadcast alignment.
                            if (!ElytraUtils.EvaluateSurface(surface, u, v, out center, out normal, out tangentU, out tangentV))
                            {
                                globalModuleIndex++;
                                continue;
                            }

                            // Flipping here affects everything downstream: the petal layout
                            // handedness through the cross products, the petal and hinge
                            // orientation, any thickness extrusion, and the Normals output.
                            if (flipNormal) normal = -normal;

                            // The frame is built from the surface tangents, not from the flipped
                            // normal or petalDir. The Frames output therefore follows the surface
                            // parameterization.
                            Plane framePlane = new Plane(center, tangentU, tangentV);
                            Point3d uvCoord = new Point3d(u, v, 0);

                            // RhinoCommon's Vector3d * Vector3d is a dot product, so this
                            // subtracts the normal component and, for a unit normal, projects the
                            // align vector into the tangent plane. A vector parallel to the normal
                            // projects to zero and falls back to tangentU.
                            Vector3d petalDir = alignVector - alignVector * normal * normal;
                            if (petalDir.IsZero || !petalDir.Unitize())
                            {
                                petalDir = tangentU;
                            }

                            var modulePanels = new List<Brep>();
                            // Angular pitch between petals. For example, 6 petals give 60° and 4
                            // petals give 90°.
                            double anglePerPetal = 2 * Math.PI / petalCount;

                            // Perpendicular in the panel plane for hex vertex direction
                            Vector3d perpDir = Vector3d.CrossProduct(normal, petalDir);
                            // petalDir and perpDir form an in-plane basis. Angles measured from
                            // petalDir toward perpDir place the hexagon vertices and petal
                            // directions.
                            perpDir.Unitize();

                            for (int p = 0; p < petalCount; p++)
                            {
                                double petalAngle = anglePerPetal * p;

                                // petalDir is rotated by the petal's angle about the normal to
                                // give this petal's radial direction. localTang is the in-plane
                                // direction across it.
                                Vector3d localPerp = petalDir;
                                localPerp.Rotate(petalAngle, normal);
                                localPerp.Unitize();

                                Vector3d localTang = Vector3d.CrossProduct(normal, localPerp);
                                localTang.Unitize();

                                Point3d p1, p2, p3;
                                Brep basePet = null;

                                if (petalCount == 6)
                                {
                                    // TRUE HEXAGONAL TILING:
                                    // Each petal spans from one hexagon VERTEX to the next.
                                    // For petalIndex p: edge1 = vertex(p), edge2 = vertex(p+1)
                                    double angle1 = (Math.PI / 3.0) * p;           // vertex 1
                                    double angle2 = (Math.PI / 3.0) * (p + 1);     // vertex 2

                                    // Example for petal 0: dir1 points along petalDir (0°) and
                                    // dir2 points at 60°. Petal 5 spans 300° to 360°, which closes
                                    // the hexagon so the six triangles share edges.
                                    Vector3d dir1 = petalDir * Math.Cos(angle1) + perpDir * Math.Sin(angle1);
                                    Vector3d dir2 = petalDir * Math.Cos(angle2) + perpDir * Math.Sin(angle2);
                                    dir1.Unitize();
                                    dir2.Unitize();

                                    // Vertices at the module radius, inset by half the clearance
                                    double hexRadius = circumR - clearance * 0.5;
                                    // The 0.01 floor keeps vertices off the hub when the clearance
                                    // is large compared to the radius.
                                    if (hexRadius < 0.01) hexRadius = 0.01;

                                    p1 = center + dir1 * hexRadius;
                                    p2 = center + dir2 * hexRadius;

                                    // Apex: mid-angle, at innerRatio of the module radius, inset by half the clearance
                                    double midAngle = (angle1 + angle2) / 2.0;
                                    Vector3d dirMid = petalDir * Math.Cos(midAngle) + perpDir * Math.Sin(midAngle);
                                    dirMid.Unitize();
                                    double apexRadius = circumR * innerRatio;
                                    // Example: circumR 0.5, clearance 0.05 and InnerRadiusRatio
                                    // 0.15 give hexRadius 0.475. The apex distance is 0.075 −
                                    // 0.025 = 0.05, and the 0.01 floor keeps the apex away from
                                    // the centre.
                                    p3 = center + dirMid * Math.Max(0.01, apexRadius - clearance * 0.5);
                                }
                                else
                                {
                                    // FALLBACK: non-6 counts, use boundary-aware radius
                                    double localR = HexBoundaryRadius(circumR, petalAngle) - clearance * 0.5;
                                    if (localR < 0.01) localR = 0.01;

                                    // Compute minimum useful width
                                    double minWidth = localR * Math.Sin(Math.PI / petalCount) - clearance * 0.5;
                                    minWidth = Math.Max(0.01, minWidth);

                                    Point3d edgeMid = center + localPerp * localR;
                                    p1 = edgeMid - localTang * minWidth;
                                    p2 = edgeMid + localTang * minWidth;

                                    double apexDist = localR * innerRatio;
                                    // The apex sits on the petal's own radial line at
                                    // InnerRadiusRatio of localR. Unlike the six-petal branch, no
                                    // clearance is subtracted here.
                                    p3 = center + localPerp * apexDist;
                                }

                                basePet = null;
                                switch (petalShape)
                                {
                                    case 0:
                                        basePet = ElytraUtils.MakeTri(p1, p2, p3, tolerance);
                                        break;
                                    case 1:
                                        // The bulge is capped to half the module radius times
                                        // sin(π/n) so neighbouring curved petals stay apart. For
                                        // example, 6 petals with circumR 0.5 give a cap of 0.125.
                                        double maxSag = Math.PI / petalCount;
                                        double maxBulge = circumR * Math.Sin(maxSag) * 0.5;
                                        double edgeLen = p1.DistanceTo(p3);
                                        double proposedBulge = curveBulge * edgeLen;
                                        // The value passed on is a fraction of edge length. For
                                        // example, edgeLen 0.43 with CurveBulge 0.15 proposes
                                        // 0.0645, which is under the cap, so the fraction stays
                                        // 0.15. CurveBulge 0.5 proposes 0.215, which is capped at
                                        // 0.125, giving a fraction of about 0.29.
                                        double actualBulge = edgeLen > 1e-10 ? Math.Min(proposedBulge, maxBulge) / edgeLen : 0.0;
                                        basePet = ElytraUtils.MakeCurvedPetal(p1, p2, p3, normal, actualBulge, tolerance);
                                        // If the curved petal cannot be built, a flat triangle is
                                        // used instead, so the slot still gets a petal.
                                        if (basePet == null)
                                        {
                                            basePet = ElytraUtils.MakeTri(p1, p2, p3, tolerance);
                                        }
                                        break;
                                    case 2:
                                        Point3d mid12 = new Point3d((p1.X + p2.X) * 0.5, (p1.Y + p2.Y) * 0.5, (p1.Z + p2.Z) * 0.5);
                                        // The kite tip p4 continues past the outer edge's
                                        // midpoint, along the line from the apex, by 70% of the
                                        // apex-to-edge distance. Two triangles sharing the edge p3
                                        // to p4 form the kite.
                                        Vector3d extDir = mid12 - p3;
                                        double extDist = extDir.Length;
                                        if (extDist > 0.001)
                                        {
                                            extDir.Unitize();
                                            Point3d p4 = mid12 + extDir * (extDist * 0.7);
                                            Brep petal1 = ElytraUtils.MakeTri(p3, p1, p4, tolerance);
                                            Brep petal2 = ElytraUtils.MakeTri(p3, p4, p2, tolerance);
                                            if (petal1 != null && petal2 != null)
                                            {
                                                var combined = new Brep();
                                                // Append places both triangles into one Brep object
                                                // without requiring them to be joined along the
                                                // shared edge.
                                                combined.Append(petal1);
                                                combined.Append(petal2);
                                                if (combined.Faces.Count > 0) basePet = combined;
                                            }
                                            // If only one triangle was built, that half-kite is
                                            // kept. If neither was built, or the apex is too close
                                            // to the edge, the code falls back to the plain
                                            // triangle.
                                            if (basePet == null) basePet = petal1 ?? petal2;
                                        }
                                        if (basePet == null)
                                        {
                                            basePet = ElytraUtils.MakeTri(p1, p2, p3, tolerance);
                                        }
                                        break;
                                }

                                if (basePet != null)
                                {
                                    // 3D Thickness: extrude symmetrically along Normal
                                    if (thickness > 0)
                                    {
                                        // The petal is thickened about its mid-plane, so it gains
                                        // half the thickness on each side. If the extrusion fails,
                                        // the flat petal is kept.
                                        Brep thickPet = ElytraUtils.ExtrudeBrepSymmetric(basePet, normal, thickness, tolerance);
                                        if (thickPet != null) basePet = thickPet;
                                    }

                                    // With no radiation input, the response starts at fully open,
                                    // or fully closed when Inv is true.
                                    double radValue = 1.0;
                                    if (hasRad)
                                    {
                                        // The search radius is six module radii. The module index
                                        // is also passed for the case where no spatial match is
                                        // used.
                                        double raw = ElytraUtils.GetRadSpatial(center, globalModuleIndex, radValues, radPoints, canSpatialMatch, radTree, circumR * 6.0);
                                        // The raw value is remapped using RadLow and RadHigh and
                                        // the openness endpoints at each threshold, giving this
                                        // petal's openness before any ceiling is applied.
                                        radValue = ElytraUtils.SolarRemap(raw, radLow, radHigh, openAtLow, openAtHigh);
                                    }
                                    // Inversion flips the radiation response alone, before the
                                    // ceiling caps it and before easing.
                                    if (inverseResponse) radValue = 1.0 - radValue;

                                    bool useCeiling = normalizedOpenness.Count > 0;
                                    double openness;
                                    // With both inputs connected, the ceiling can only lower the
                                    // radiation response. For example, a radiation response of 0.8
                                    // and a ceiling of 0.5 give 0.5.
                                    if (useCeiling && hasRad)
                                    {
                                        openness = Math.Min(ElytraUtils.Clamp01(radValue), ElytraUtils.Clamp01(useOpenness(globalModuleIndex, p)));
                                    }
                                    else if (useCeiling)
                                    {
                                        // Without radiation, the ceiling value is used directly as
                                        // openness, so any inversion of the default response has
                                        // no effect here.
                                        openness = ElytraUtils.Clamp01(useOpenness(globalModuleIndex, p));
                                    }
                                    else
                                    {
                                        openness = ElytraUtils.Clamp01(radValue);
                                    }

                                    // Easing is applied after the ceiling, and it shapes the
                                    // petal's actual state.
                                    openness = ElytraUtils.ApplyEasing(openness, ease);

                                    // Coverage is summed per petal, after easing, as 1 − openness.
                                    // A fully open petal adds 0 and a closed one adds 1, so the
                                    // final ratio is the mean closedness over all built petals.
                                    closednessSum += (1.0 - openness);
                                    builtPetalCount++;

                                    // Example: openness 0.5 with MaxFoldAngle 80° gives a fold of
                                    // 40°. Openness 0 leaves the petal flat.
                                    double currentAngle = openness * maxFoldAngle;
                                    double currentAngleDeg = RhinoMath.ToDegrees(currentAngle);

                                    // The hinge is the outer edge from p1 to p2, and the sign of
                                    // the rotation follows from that edge's direction. If p1 and
                                    // p2 coincide the vector cannot be unitized, so the petal
                                    // stays unrotated while its angle is still reported.
                                    Vector3d axisDirection = p2 - p1;
                                    if (axisDirection.Unitize())
                                    {
                                        Transform rotationMatrix = Transform.Rotation(currentAngle, axisDirection, p1);
                                        basePet.Transform(rotationMatrix);
                                    }

                                    // Each per-petal output gets exactly one entry here, so these
                                    // lists stay index-aligned with each other. They are not
                                    // aligned with Panels when petals are joined.
                                    modulePanels.Add(basePet);
                                    outAngles.Add(currentAngleDeg);
                                    outModuleIndices.Add(globalModuleIndex);
                                    outPetalIndices.Add(p);
                                    outRowIndices.Add(r);
                                    outColIndices.Add(c);

                                    if (groupByPanel)
                                    {
                                        // The branch path {globalModuleIndex} is shared by every
                                        // tree, so branch i in any output refers to module i.
                                        // Skipped modules simply have no branch.
                                        var panelPath = new GH_Path(globalModuleIndex);
                                        dtAngles.Add(currentAngleDeg, panelPath);
                                        dtModuleIndices.Add(globalModuleIndex, panelPath);
                                        dtPetalIndices.Add(p, panelPath);
                                        dtRowIndices.Add(r, panelPath);
                                        dtColIndices.Add(c, panelPath);
                                    }
                                }
                            }

                            // Per-module outputs are written only for modules that produced at
                            // least one petal, so hub count can be lower than rows × columns ×
                            // surfaces.
                            if (modulePanels.Count > 0)
                            {
                                outPlanes.Add(framePlane);
                                outHubs.Add(center);
                                outNormals.Add(normal);
                                outUV.Add(uvCoord);

                                if (groupByPanel)
                                {
                                    var panelPath = new GH_Path(globalModuleIndex);
                                    dtFrames.Add(framePlane, panelPath);
                                    dtHubs.Add(center, panelPath);
                                    dtNormals.Add(normal, panelPath);
                                    dtUV.Add(uvCoord, panelPath);
                                }
                            }

                            // Edges are taken from the petals after folding, so cut-edge output
                            // matches the folded geometry.
                            var edges = ElytraUtils.GetAllEdges(modulePanels);
                            outEdges.AddRange(edges);

                            if (groupByPanel)
                            {
                                var panelPath = new GH_Path(globalModuleIndex);
                                foreach (var edge in edges)
                                {
                                    dtEdges.Add(edge, panelPath);
                                }
                            }

                            if (joinPetals && modulePanels.Count > 0)
                            {
                                try
                                {
                                    // Only valid petals are appended into one Brep per module. If
                                    // none are valid, or Append throws, the module's petals are
                                    // output separately instead.
                                    var joined = new Brep();
                                    foreach (var petal in modulePanels)
                                    {
                                        if (petal != null && petal.IsValid)
                                        {
                                            joined.Append(petal);
                                        }
                                    }
                                    if (joined.Faces.Count > 0)
                                    {
                                        panels.Add(joined);
                                        if (groupByPanel) dtPanels.Add(joined, new GH_Path(globalModuleIndex));
                                    }
                                    else
                                    {
                                        panels.AddRange(modulePanels);
                                        if (groupByPanel) dtPanels.AddRange(modulePanels, new GH_Path(globalModuleIndex));
                                    }
                                }
                                catch
                                {
                                    panels.AddRange(modulePanels);
                                    if (groupByPanel) dtPanels.AddRange(modulePanels, new GH_Path(globalModuleIndex));
                                }
                            }
                            else
                            {
                                panels.AddRange(modulePanels);
                                if (groupByPanel) dtPanels.AddRange(modulePanels, new GH_Path(globalModuleIndex));
                            }

                            globalModuleIndex++;
                        }
                    }
                }

                // Meshing happens after all modules are gathered. Panels stays as Breps, so area
                // and edge totals are always measured on Brep geometry.
                if (outputMesh)
                {
                    foreach (Mesh m in ElytraUtils.BrepsToMeshes(panels, null))
                    {
                        outGeometry.Add(m);
                    }
                }
                else
                {
                    foreach (Brep p in panels)
                    {
                        outGeometry.Add(p);
                    }
                }

                double totalArea = ElytraUtils.CalculateTotalArea(panels);
                double totalEdgeLength = ElytraUtils.CalculateTotalEdgeLength(panels);
                // If no petals were built, the ratio is reported as 0 rather than dividing by
                // zero.
                double coverageRatio = builtPetalCount > 0 ? closednessSum / builtPetalCount : 0.0;

                if (groupByPanel)
                {
                    // Tree outputs (1:1 per-module branches)
                    if (outputMesh)
                    {
                        var dtGeom = new DataTree<Mesh>();
                        foreach (var path in dtPanels.Paths)
                        {
                            // Each branch is meshed separately so the meshes keep the same module
                            // path as their source Breps.
                            foreach (Mesh m in ElytraUtils.BrepsToMeshes(dtPanels.Branch(path).ToList(), null))
                            {
                                dtGeom.Add(m, path);
                            }
                        }
                        DA.SetDataTree(0, dtGeom);
                    }
                    else
                    {
                        DA.SetDataTree(0, dtPanels);
                    }
                    DA.SetDataTree(1, dtAngles);
                    DA.SetDataTree(2, dtHubs);
                    DA.SetDataTree(3, dtFrames);
                    DA.SetDataTree(4, dtNormals);
                    DA.SetDataTree(5, dtEdges);
                    DA.SetDataTree(6, dtUV);
                    DA.SetDataTree(7, dtModuleIndices);
                    DA.SetDataTree(8, dtPetalIndices);
                    DA.SetDataTree(9, dtRowIndices);
                    DA.SetDataTree(10, dtColIndices);
                }
                else
                {
                    // Flat outputs (classic list mode)
                    DA.SetDataList(0, outGeometry);
                    DA.SetDataList(1, outAngles);
                    DA.SetDataList(2, outHubs);
                    DA.SetDataList(3, outPlanes);
                    DA.SetDataList(4, outNormals);
                    DA.SetDataList(5, outEdges);
                    DA.SetDataList(6, outUV);
                    DA.SetDataList(7, outModuleIndices);
                    DA.SetDataList(8, outPetalIndices);
                    DA.SetDataList(9, outRowIndices);
                    DA.SetDataList(10, outColIndices);
                }
                // PanelCount counts entries in panels, which is one per module when petals are
                // joined and one per petal otherwise.
                DA.SetData(11, panels.Count);
                DA.SetData(12, totalArea);
                DA.SetData(13, totalEdgeLength);
                DA.SetData(14, coverageRatio);
            }
            catch (Exception ex)
            {
                // The message text carries the exception's message. Outputs keep no new data from
                // this solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Iris error: {ex.Message}");
            }
        }

        // Distance from the hexagon center to its boundary at a given angle.
        private static double HexBoundaryRadius(double circumR, double angle)
        {
            // The angle is first normalized into [0, 2π), so negative or large angles map to the
            // same sector.
            double a = angle % (2 * Math.PI);
            if (a < 0) a += 2 * Math.PI;

            double sixth = Math.PI / 3.0;           // 60 degrees (sector angle)
            double halfSector = Math.PI / 6.0;      // 30 degrees (edge midpoint)
            // relAngle is the distance from the middle of the current 60° sector. It is 30° at a
            // vertex direction (0°, 60°, …) and 0° at an edge midpoint (30°, 90°, …).
            double relAngle = Math.Abs((a % sixth) - sixth * 0.5);

            double cosHalf = Math.Cos(relAngle);
            if (cosHalf < 1e-10) return circumR;

            // A vertex direction returns circumR. A mid-edge direction returns circumR × cos 30° ≈
            // 0.866 × circumR, the hexagon's inradius. For example, a 90° petal angle with circumR
            // 0.5 gives about 0.433.
            return circumR * Math.Cos(halfSector) / cosHalf;
        }
    }
}
