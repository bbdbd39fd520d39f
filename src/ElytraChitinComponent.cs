using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;

namespace Elytra
{
    /// <summary>
    /// Elytra Chitin - Rotating louver lattice.
    /// Creates a grid of shading elements (diamond, rectangle, ellipse, or hexagon) on a surface,
    /// each rotating around its rotation axis driven by solar radiation.
    /// </summary>
    public class ElytraChitinComponent : GH_Component
    {
        public ElytraChitinComponent()
            : base(
                "Elytra Chitin",
                "EChitin",
                "Rotating louver lattice. Diamond, rectangle, ellipse, or hexagon elements rotate on central axes, driven by solar radiation.",
                "Elytra",
                "Panel")
        {
        }

        /// <summary>
        /// This GUID identifies the component in saved Grasshopper definitions, so it has to stay
        /// fixed or existing files will no longer find it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B8C9D0E1-F2A3-4B5C-6D7E-8F9A0B1C2D3E");

        protected override System.Drawing.Bitmap Icon => Properties.Resources.ChitinIcon;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Inputs are read by index in SolveInstance, so the registration order here is the
        /// contract; inserting or reordering a parameter shifts every later DA.GetData index.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // 0: Surfaces
            pManager.AddSurfaceParameter("Surfaces", "S", "Façade surface(s)", GH_ParamAccess.list);

            // 1: Rows
            pManager.AddIntegerParameter("Rows", "R", "Rows", GH_ParamAccess.item, 12);

            // 2: Columns
            pManager.AddIntegerParameter("Columns", "C", "Columns", GH_ParamAccess.item, 12);

            // 3: CellWidth
            pManager.AddNumberParameter("CellWidth", "CW", "Cell width (0 = auto-fit to grid spacing)",
                GH_ParamAccess.item, 0.0);

            // 4: CellHeight
            pManager.AddNumberParameter("CellHeight", "CH", "Cell height (0 = auto-fit to grid spacing)",
                GH_ParamAccess.item, 0.0);

            // 5: LouverWidthRatio (fraction of cell width)
            pManager.AddNumberParameter("LouverWidthRatio", "LW", "Louver size relative to cell width (1.0 = full cell coverage when closed)",
                GH_ParamAccess.item, 0.85);

            // 6: LouverHeightRatio (fraction of cell height)
            pManager.AddNumberParameter("LouverHeightRatio", "LH", "Louver size relative to cell height (1.0 = full cell coverage when closed)",
                GH_ParamAccess.item, 0.85);

            // 7: Clearance between louvers
            pManager.AddNumberParameter("Clearance", "CL", "Gap between elements. Set to 0 for full solar coverage when closed.",
                GH_ParamAccess.item, 0.03);

            // 8: Louver Shape
            pManager.AddIntegerParameter("LouverShape", "Shape", "0=Diamond, 1=Rectangle, 2=Ellipse (decorative — cannot achieve full tiling coverage), 3=Hexagon (decorative — cannot achieve full tiling on rectangular grid)",
                GH_ParamAccess.item, 0);

            // 9: Brick Offset
            pManager.AddBooleanParameter("BrickOffset", "BO", "Offset alternate rows by half cell", GH_ParamAccess.item, true);

            // 10: Boundary Offset (inset from surface edges)
            pManager.AddNumberParameter("BoundaryOffset", "BndO", "Inset from surface edges (0-0.5)",
                GH_ParamAccess.item, 0.0);

            // 11: Panel Thickness
            pManager.AddNumberParameter("Thickness", "T", "Panel thickness for extrusion (0 = flat)", GH_ParamAccess.item, 0.0);

            // 12: Extrude Both Sides
            pManager.AddBooleanParameter("ExtrudeBothSides", "Sym", "Extrude symmetrically from center", GH_ParamAccess.item, true);

            // 13: Max Rotation Angle (degrees)
            pManager.AddNumberParameter("MaxRotAngle", "MA", "Max rotation angle (degrees)",
                GH_ParamAccess.item, 75.0);

            // 14: Rotation Axis (0=Vertical/V-dir, 1=Horizontal/U-dir)
            pManager.AddIntegerParameter("RotationAxis", "RA", "0=Vertical (V-dir), 1=Horizontal (U-dir)", GH_ParamAccess.item, 0);

            // 15: Alt Direction
            pManager.AddBooleanParameter("AlternateDirection", "Alt", "Alternate rotation direction for adjacent louvers",
                GH_ParamAccess.item, false);

            // 16: Ease Mode
            pManager.AddIntegerParameter("Ease", "E", ElytraUtils.GetEaseDescription(), GH_ParamAccess.item, 1);

            // 17: Radiation
            pManager.AddNumberParameter("Radiation", "Rads", "Radiation values (broadcasting: 1 or R×C)",
                GH_ParamAccess.list);
            // Radiation is optional; with no values, every louver falls back to the ceiling list
            // or to full openness.
            pManager[17].Optional = true;

            // 18: RadPoints
            pManager.AddPointParameter("RadPoints", "RPts", "Test points for Radiation (spatial matching)", GH_ParamAccess.list);
            // Points are only used when their count equals the radiation count, pairing each value
            // with a location.
            pManager[18].Optional = true;

            // 19: Openness Ceiling
            pManager.AddNumberParameter("Openness%", "Open", "Openness ceiling 0–1 (caps how open panels can be)",
                GH_ParamAccess.list);
            pManager[19].Optional = true;

            // 20: Low threshold
            pManager.AddNumberParameter("RadLow", "RL", "Low radiation threshold (kWh/m²)",
                GH_ParamAccess.item, 500);

            // 21: High threshold
            pManager.AddNumberParameter("RadHigh", "RH", "High radiation threshold (kWh/m²)",
                GH_ParamAccess.item, 1000);

            // 22: OpenAtLow
            pManager.AddNumberParameter("OpenAtLow", "OL", "Openness at low rad (1 = open, let light in)",
                GH_ParamAccess.item, 1.0);

            // 23: OpenAtHigh
            pManager.AddNumberParameter("OpenAtHigh", "OH", "Openness at high rad (0 = closed, block sun)",
                GH_ParamAccess.item, 0.0);

            // 24: Output Meshes
            pManager.AddBooleanParameter("OutputMesh", "Mesh", "Output mesh instead of brep (faster preview)", GH_ParamAccess.item, false);

            // 25: InvertRadResponse
            pManager.AddBooleanParameter("InvertRadResponse", "Inv", "Invert radiation→openness mapping (high radiation = closed instead of open).", GH_ParamAccess.item, false);

            // 26: GroupByPanel -- when true, per-element outputs become a data tree
            //     keyed by panel index {i}. When false (default), flat lists.
            pManager.AddBooleanParameter("GroupByPanel", "GP",
                "When true, per-element outputs are emitted as data trees where branch {i} holds element i's items. When false (default), outputs are flat lists. Default: false.",
                GH_ParamAccess.item, false);

            // 27: AlignVector — world-anchored vector used to derive the louver
            //     frame. When non-degenerate it replaces the surface UV-aligned frame.
            pManager.AddVectorParameter("AlignVector", "AV",
                "World-anchored direction for the U-tangent axis. Overrides surface UV when non-degenerate. RotationAxis then picks between U-tangent and V-tangent derived from this. Default world-X.",
                GH_ParamAccess.item,
                new Vector3d(1, 0, 0));
            // Optional with a world-X default, so the frame override is active unless a
            // zero-length vector is supplied.
            pManager[27].Optional = true;
        }

        /// <summary>
        /// Outputs 0–10 are per-louver and switch between flat lists and trees with GroupByPanel;
        /// outputs 11–15 are always single totals.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Panels", "P", "Louver geometry (Brep or Mesh)", GH_ParamAccess.list);
            pManager.AddLineParameter("Axes", "Ax", "Rotation axis per louver", GH_ParamAccess.list);
            pManager.AddNumberParameter("Angles", "Ang", "Rotation angle per louver (degrees)", GH_ParamAccess.list);
            pManager.AddPointParameter("Centers", "C", "Louver center points", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Frames", "F", "Local coordinate frame per louver", GH_ParamAccess.list);
            pManager.AddVectorParameter("Normals", "N", "Surface normal at each louver", GH_ParamAccess.list);
            // 6: EdgeOutlines
            pManager.AddCurveParameter("Edges", "E", "All louver edge curves", GH_ParamAccess.list);
            // 7: UVCoords
            pManager.AddPointParameter("UVCoords", "UV", "UV coordinates per louver (X=U, Y=V, Z=0)", GH_ParamAccess.list);
            // 8: ConnectionPoints
            pManager.AddPointParameter("ConnectionPoints", "Conn", "Connection points at rotation axis ends", GH_ParamAccess.list);
            // 9: RowIndex
            pManager.AddIntegerParameter("RowIndex", "Ri", "Row index per louver", GH_ParamAccess.list);
            // 10: ColIndex
            pManager.AddIntegerParameter("ColIndex", "Ci", "Column index per louver", GH_ParamAccess.list);
            // 11: PanelCount
            pManager.AddIntegerParameter("PanelCount", "Count", "Total number of panels", GH_ParamAccess.item);
            // 12: TotalArea
            pManager.AddNumberParameter("TotalArea", "Area", "Total panel area", GH_ParamAccess.item);
            // 13: TotalEdgeLength
            pManager.AddNumberParameter("TotalEdgeLength", "EdgeLen", "Total edge length (for cutting)", GH_ParamAccess.item);
            // 14: CoverageRatio
            pManager.AddNumberParameter("CoverageRatio", "Cov", "Average coverage ratio (0-1, based on openness)", GH_ParamAccess.item);
            // 15: OpenArea
            pManager.AddNumberParameter("OpenArea", "OArea", "Total open area (estimated from coverage)", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                // ========== INPUTS ==========

                List<Surface> surfaces = new List<Surface>();
                // An empty or missing surface list ends the solve with a warning and leaves every
                // output unset.
                if (!DA.GetDataList(0, surfaces) || surfaces.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No surfaces provided");
                    return;
                }

                // Rows & Columns
                int R = 12;
                DA.GetData(1, ref R);
                // Row and column counts are floored at 1 so the UV step sizes (range / R, range /
                // C) never divide by zero.
                if (R < 1) { R = 1; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Rows clamped to minimum 1"); }

                int C = 12;
                DA.GetData(2, ref C);
                if (C < 1) { C = 1; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Columns clamped to minimum 1"); }

                // Cell dimensions (0 = auto-calculated per surface from rows/columns)
                double cellWidth = 0;
                DA.GetData(3, ref cellWidth);
                // Negative cell sizes become 0, which triggers auto-fit below.
                cellWidth = Math.Max(0, cellWidth);

                double cellHeight = 0;
                DA.GetData(4, ref cellHeight);
                cellHeight = Math.Max(0, cellHeight);

                // Louver size ratios (fraction of cell width/height)
                double lwRatio = 0.85;
                DA.GetData(5, ref lwRatio);
                lwRatio = ElytraUtils.Clamp01(lwRatio);

                double lhRatio = 0.85;
                DA.GetData(6, ref lhRatio);
                lhRatio = ElytraUtils.Clamp01(lhRatio);

                double cl = 0.03;
                DA.GetData(7, ref cl);
                cl = Math.Max(0, cl);

                // Louver shape: 0 = Diamond, 1 = Rectangle, 2 = Ellipse, 3 = Hexagon
                int louverShape = 0;
                DA.GetData(8, ref louverShape);
                // Out-of-range shape codes snap to the nearest valid shape instead of producing no
                // geometry.
                louverShape = Math.Max(0, Math.Min(3, louverShape));

                bool brickOffset = true;
                DA.GetData(9, ref brickOffset);

                double boundaryOffset = 0.0;
                DA.GetData(10, ref boundaryOffset);
                // Capped below 0.5 so the UV grid range (1 − 2 × offset) stays positive; at 0.49
                // it is 0.02.
                boundaryOffset = ElytraUtils.Clamp(boundaryOffset, 0.0, 0.49);

                double thick = 0.0;
                DA.GetData(11, ref thick);
                thick = Math.Max(0, thick);

                bool symmetricExtrude = true;
                DA.GetData(12, ref symmetricExtrude);

                // Max rotation angle in degrees, converted to radians
                double maxAngleDeg = 75.0;
                DA.GetData(13, ref maxAngleDeg);
                // Capped at 90°; with 75° and openness 0.5 a louver turns 37.5°.
                maxAngleDeg = ElytraUtils.Clamp(maxAngleDeg, 0, 90);
                double maxAngle = Rhino.RhinoMath.ToRadians(maxAngleDeg);

                // Rotation axis: 0 = Vertical (V-dir), 1 = Horizontal (U-dir)
                int rotationAxis = 0;
                DA.GetData(14, ref rotationAxis);
                rotationAxis = Math.Max(0, Math.Min(1, rotationAxis));

                bool alternateRotation = false;
                DA.GetData(15, ref alternateRotation);

                int easeMode = 1;
                DA.GetData(16, ref easeMode);
                // Ease modes outside 0–5 are clamped into range before being passed to
                // ApplyEasing.
                easeMode = Math.Max(0, Math.Min(5, easeMode));

                List<double> radKWhm2 = new List<double>();
                DA.GetDataList(17, radKWhm2);

                List<Point3d> radPts = new List<Point3d>();
                DA.GetDataList(18, radPts);

                List<double> opennessCeil = new List<double>();
                DA.GetDataList(19, opennessCeil);

                double radLow = 500.0;
                DA.GetData(20, ref radLow);

                double radHigh = 1000.0;
                DA.GetData(21, ref radHigh);

                double opennessAtRadLow = 1.0;
                DA.GetData(22, ref opennessAtRadLow);

                double opennessAtRadHigh = 0.0;
                DA.GetData(23, ref opennessAtRadHigh);

                // Keeps the radiation span positive for the remap: Low 800 and High 600 become 800
                // and 801.
                if (radHigh <= radLow) radHigh = radLow + 1.0;
                opennessAtRadLow = ElytraUtils.Clamp01(opennessAtRadLow);
                opennessAtRadHigh = ElytraUtils.Clamp01(opennessAtRadHigh);

                // Output as mesh instead of brep (faster preview)
                bool outputMesh = false;
                DA.GetData(24, ref outputMesh);

                // Invert radiation response (high radiation = closed instead of open)
                bool invertRadResponse = false;
                DA.GetData(25, ref invertRadResponse);

                // GroupByPanel — when true, per-element outputs become a
                // data tree keyed by panel index {i}. Default false.
                bool groupByPanel = false;
                DA.GetData(26, ref groupByPanel);

                // AlignVector — world-anchored direction for the louver frame. Optional.
                Vector3d alignVector = new Vector3d(1, 0, 0);
                DA.GetData(27, ref alignVector);

                // ========== BROADCASTING ==========

                int totalCount = R * C * surfaces.Count;

                // Broadcast opennessCeil
                var normOpennessCeil = ElytraUtils.NormalizeOpenness(opennessCeil);
                // Broadcaster lookups use the running element index, so the ceiling list lines up
                // with cells across all surfaces (R × C per surface).
                Func<int, int, double> opennessCeilAt = ElytraUtils.MakeBroadcaster(normOpennessCeil, totalCount, 1);

                // Broadcast GlobalRadiation (scalar or per-panel)
                bool hasRad = (radKWhm2 != null && radKWhm2.Count > 0);

                // Build spatial index once for RadPoints (avoid O(n²) in loop)
                bool hasRadPts = hasRad && (radPts != null && radPts.Count == radKWhm2.Count);
                // The tree is built only when every point has a matching radiation value;
                // otherwise radiation is looked up by index.
                RTree ptRadTree = hasRadPts ? ElytraUtils.BuildRadTree(radPts) : null;

                // ========== OUTPUT LISTS ==========

                List<Brep> brepList = new List<Brep>();          // Closed breps (for area/edge calculations)
                List<GeometryBase> dispList = new List<GeometryBase>(); // Display geometry (meshes if outputMesh=true)
                List<Line> axList = new List<Line>();
                List<Point3d> pivotPtList = new List<Point3d>();  // Pivot points (at rotation axis center)
                List<double> angleList = new List<double>();
                List<Plane> frameList = new List<Plane>();
                List<Curve> allEdgeOutlines = new List<Curve>();
                List<Vector3d> normalList = new List<Vector3d>();
                List<Point3d> uvList = new List<Point3d>();
                List<Point3d> connPtList = new List<Point3d>();   // Connection points at axis ends
                List<int> rowIdxList = new List<int>();
                List<int> colIdxList = new List<int>();

                // Data trees for GroupByPanel mode (keyed by panel index).
                DataTree<GeometryBase> treeDispList = new DataTree<GeometryBase>();
                DataTree<Line> treeAxList = new DataTree<Line>();
                DataTree<double> treeAngleList = new DataTree<double>();
                DataTree<Point3d> treePivotPtList = new DataTree<Point3d>();
                DataTree<Plane> treeFrameList = new DataTree<Plane>();
                DataTree<Vector3d> treeNormalList = new DataTree<Vector3d>();
                DataTree<Curve> treeAllEdgeOutlines = new DataTree<Curve>();
                DataTree<Point3d> treeUvList = new DataTree<Point3d>();
                DataTree<Point3d> treeConnPtList = new DataTree<Point3d>();
                DataTree<int> treeRowIdxList = new DataTree<int>();
                DataTree<int> treeColIdxList = new DataTree<int>();

                // Tolerance for geometry operations
                double tol = ElytraUtils.GetTolerance();

                // Running element index (skipped cells also advance it)
                int cellIdx = 0;

                // Sum and count of per-louver closed fractions (1 − eased openness) feed the
                // CoverageRatio output.
                double closedFractionSum = 0.0;
                int closedFractionCount = 0;

                foreach (Surface srf in surfaces)
                {
                    // Null surfaces are skipped without advancing cellIdx, so later surfaces
                    // shift down in the broadcast index.
                    if (srf == null) continue;

                    Interval domU = srf.Domain(0);
                    Interval domV = srf.Domain(1);

                    // Auto-fit per surface: a cell size below 0.01 is replaced by the
                    // distance spanned by one column (width) or one row (height) on the
                    // surface, floored at 0.1.
                    double cw = cellWidth;
                    double ch = cellHeight;
                    // Auto-fit samples one column step along the middle V line and one row step
                    // along the middle U line. On a 6 × 3 plane with C = 12, that gives a width of
                    // 0.5.
                    if (cw < 0.01 || ch < 0.01)
                    {
                        Point3d colStepStart = srf.PointAt(domU.ParameterAt(0), domV.ParameterAt(0.5));
                        Point3d colStepEnd = srf.PointAt(domU.ParameterAt(1.0 / C), domV.ParameterAt(0.5));
                        Point3d rowStepStart = srf.PointAt(domU.ParameterAt(0.5), domV.ParameterAt(0.0));
                        Point3d rowStepEnd = srf.PointAt(domU.ParameterAt(0.5), domV.ParameterAt(1.0 / R));

                        double colStep = colStepStart.DistanceTo(colStepEnd);
                        double rowStep = rowStepStart.DistanceTo(rowStepEnd);

                        if (cw < 0.01)
                        {
                            cw = Math.Max(0.1, colStep);
                        }
                        if (ch < 0.01)
                        {
                            ch = Math.Max(0.1, rowStep);
                        }
                    }

                    // Boundary offset: inset grid area from surface edges by a fraction of each dimension.
                    // e.g. 0.1 = 10% inset on each side → grid spans 0.1 to 0.9 in UV space.
                    // This is independent of rows/columns — R and C stay in full effect.
                    double gridUMin = boundaryOffset;
                    // Grid bounds are fractions of the normalized domain; EvaluateSurface receives
                    // u and v in 0–1.
                    double gridUMax = 1.0 - boundaryOffset;
                    double gridVMin = boundaryOffset;
                    double gridVMax = 1.0 - boundaryOffset;

                    // Loop over rows and columns
                    for (int row = 0; row < R; row++)
                    {
                        for (int col = 0; col < C; col++)
                        {
                            // Cell center position in UV space (0-1); odd rows shift by half a cell in U when brick offset is on
                            double gridURange = gridUMax - gridUMin;
                            double gridVRange = gridVMax - gridVMin;
                            double baseU = gridURange / C;
                            double baseV = gridVRange / R;
                            // Brick offset shifts odd rows by half a column step in U. With C = 4
                            // and no inset, the step is 0.25, so the shift is 0.125.
                            double uOffset = (brickOffset && (row % 2 == 1)) ? 0.5 * baseU : 0.0;

                            // The cell centre sits at half a step past the column start. For
                            // column 0 with C = 4, u = 0.125.
                            double u = gridUMin + (col + 0.5) * baseU + uOffset;
                            double v = gridVMin + (row + 0.5) * baseV;

                            // Wrap u if it reaches gridUMax (for broken brick end columns)
                            if (u > gridUMax - 1e-10) u -= gridURange;

                            // Evaluate surface frame at this UV position
                            Point3d pivotPt;
                            Vector3d srfNormal, uDir, vDir;
                            // Cells that fail to evaluate still advance cellIdx, so radiation and
                            // ceiling indices keep tracking grid position and tree paths can have
                            // gaps.
                            if (!ElytraUtils.EvaluateSurface(srf, u, v, out pivotPt, out srfNormal, out uDir, out vDir))
                            {
                                cellIdx++;
                                continue;
                            }

                            // ----- AlignVector override -----
                            // Validate all candidates before mutating (uDir, vDir).
                            if (alignVector.Length > 1e-10)
                            {
                                // Projects AlignVector onto the plane normal to srfNormal, so the
                                // new uDir lies in that plane. With srfNormal = (1,0,0) and AV =
                                // (1,1,0), uDir = (0,1,0) and vDir = (0,0,1).
                                Vector3d nUnit = srfNormal;
                                if (nUnit.Unitize())
                                {
                                    Vector3d alignPerp = alignVector - alignVector * nUnit * nUnit;
                                    // If AV is parallel to srfNormal, the projection vanishes and
                                    // the surface frame is kept unchanged.
                                    if (alignPerp.Length > 1e-10 && alignPerp.Unitize())
                                    {
                                        Vector3d candidateV = Vector3d.CrossProduct(nUnit, alignPerp);
                                        if (candidateV.Length > 1e-10 && candidateV.Unitize())
                                        {
                                            // uDir and vDir are overwritten only after every
                                            // candidate has unitized, so a partial failure never
                                            // leaves a mixed frame.
                                            uDir = alignPerp;
                                            vDir = candidateV;
                                        }
                                    }
                                }
                            }

                            // ========== GEOMETRY CREATION ==========

                            // Creates Rhino geometry for this louver element
                            Brep louverGeo = null;

                            // Extents: louver fills lwRatio × cell width, etc.
                            double extentX = 0.01;
                            double extentY = 0.01;

                            switch (louverShape)
                            {
                                case 0: // Diamond (rhombus)
                                    // Half-extent equals half the cell times the ratio minus the
                                    // clearance. With cw = 1, ratio 0.85 and clearance 0.03, that
                                    // is 0.395. The 0.01 floor stops large clearances from
                                    // collapsing or inverting the shape.
                                    extentX = cw / 2.0 * lwRatio - cl;
                                    extentY = ch / 2.0 * lhRatio - cl;
                                    extentX = Math.Max(0.01, extentX);
                                    extentY = Math.Max(0.01, extentY);

                                    // Diamond tips lie on the vDir and uDir axes, so the two
                                    // diagonals are 2 × extentY and 2 × extentX.
                                    Point3d corner1 = pivotPt + vDir * extentY;
                                    Point3d corner2 = pivotPt - vDir * extentY;
                                    Point3d corner3 = pivotPt - uDir * extentX;
                                    Point3d corner4 = pivotPt + uDir * extentX;

                                    louverGeo = ElytraUtils.MakeQuad(corner1, corner4, corner2, corner3, tol);
                                    break;

                                case 1: // Rectangle
                                    extentX = cw / 2.0 * lwRatio - cl;
                                    extentY = ch / 2.0 * lhRatio - cl;
                                    extentX = Math.Max(0.01, extentX);
                                    extentY = Math.Max(0.01, extentY);

                                    Point3d rCorner1 = pivotPt + uDir * extentX + vDir * extentY;
                                    Point3d rCorner2 = pivotPt + uDir * extentX - vDir * extentY;
                                    Point3d rCorner3 = pivotPt - uDir * extentX - vDir * extentY;
                                    Point3d rCorner4 = pivotPt - uDir * extentX + vDir * extentY;

                                    louverGeo = ElytraUtils.MakeQuad(rCorner1, rCorner2, rCorner3, rCorner4, tol);
                                    break;

                                case 2: // Ellipse (decorative only — cannot achieve full tiling coverage)
                                    extentX = cw / 2.0 * lwRatio - cl;
                                    extentY = ch / 2.0 * lhRatio - cl;
                                    extentX = Math.Max(0.01, extentX);
                                    extentY = Math.Max(0.01, extentY);
                                    louverGeo = ElytraUtils.MakeEllipse(pivotPt, uDir, vDir, extentX, extentY, tol);
                                    break;

                                case 3: // Hexagon (decorative only — cannot achieve full tiling on rectangular grid)
                                    extentX = cw / 2.0 * lwRatio - cl;
                                    extentY = ch / 2.0 * lhRatio - cl;
                                    extentX = Math.Max(0.01, extentX);
                                    extentY = Math.Max(0.01, extentY);
                                    // Use smaller extent for circumradius to keep hexagon inside cell
                                    double hexRadius = Math.Min(extentX, extentY);
                                    louverGeo = ElytraUtils.MakeHexagon(pivotPt, uDir, srfNormal, hexRadius, tol);
                                    break;
                            }

                            // Shapes that fail to build are skipped but still advance cellIdx, as
                            // with evaluation failures.
                            if (louverGeo == null)
                            {
                                cellIdx++;
                                continue;
                            }

                                // Store base data for this louver
                                pivotPtList.Add(pivotPt);
                                // The Normals output receives srfNormal, and extrusion below uses
                                // it as well.
                                normalList.Add(srfNormal);
                                uvList.Add(new Point3d(u, v, 0));
                                rowIdxList.Add(row);
                                colIdxList.Add(col);
                                frameList.Add(new Plane(pivotPt, uDir, vDir));

                                // Parallel data tree branches for GroupByPanel=true.
                                if (groupByPanel)
                                {
                                    // Tree paths use cellIdx, so branch {i} matches the broadcast
                                    // index of that cell.
                                    GH_Path tg = new GH_Path(cellIdx);
                                    treePivotPtList.Add(pivotPt, tg);
                                    treeNormalList.Add(srfNormal, tg);
                                    treeUvList.Add(new Point3d(u, v, 0), tg);
                                    treeRowIdxList.Add(row, tg);
                                    treeColIdxList.Add(col, tg);
                                    treeFrameList.Add(new Plane(pivotPt, uDir, vDir), tg);
                                }

                                // Give the louver thickness along srfNormal (symmetric or one-sided)
                                if (thick > 0)
                                {
                                    Brep extruded;
                                    if (symmetricExtrude)
                                        extruded = ElytraUtils.ExtrudeBrepSymmetric(louverGeo, srfNormal, thick, tol);
                                    else
                                        extruded = ElytraUtils.ExtrudeBrep(louverGeo, srfNormal * thick, tol);
                                    if (extruded != null)
                                        louverGeo = extruded;
                                }

                                // ========== SOLAR ANGLE CALCULATION ==========

                                // Sample radiation at the pivot and remap it to openness
                                double radSpatial = 1.0;
                                if (hasRad)
                                {
                                    // Spatial lookup searches within three cell widths of the
                                    // pivot. Without RadPoints, the value comes from the list by
                                    // element index.
                                    radSpatial = ElytraUtils.GetRadSpatial(pivotPt, cellIdx, radKWhm2, radPts, hasRadPts, ptRadTree, cw * 3.0);
                                    radSpatial = ElytraUtils.SolarRemap(radSpatial, radLow, radHigh, opennessAtRadLow, opennessAtRadHigh);
                                }
                                // Inversion flips the radiation response alone, before the ceiling
                                // caps it and before easing.
                                if (invertRadResponse) radSpatial = 1.0 - radSpatial;

                                // Combine solar openness with openness ceiling
                                bool hasCeilList = normOpennessCeil.Count > 0;

                                double opennessBase;
                                // When both radiation and a ceiling exist, the smaller openness
                                // wins, so the ceiling can only close a louver further.
                                if (hasCeilList && hasRad)
                                {
                                    opennessBase = Math.Min(ElytraUtils.Clamp01(radSpatial), ElytraUtils.Clamp01(opennessCeilAt(cellIdx, 0)));
                                }
                                else if (hasCeilList)
                                {
                                    opennessBase = ElytraUtils.Clamp01(opennessCeilAt(cellIdx, 0));
                                }
                                else
                                {
                                    opennessBase = ElytraUtils.Clamp01(radSpatial);
                                }

                                opennessBase = ElytraUtils.ApplyEasing(opennessBase, easeMode);

                                // Accumulate closed fraction for the coverage ratio
                                closedFractionSum += 1.0 - opennessBase;
                                closedFractionCount++;
                                // Openness is in 0–1 after clamping and easing, so the angle stays
                                // between 0 and maxAngle.
                                double ang = opennessBase * maxAngle;

                                // Alternate direction for adjacent louvers (checkerboard pattern)
                                if (alternateRotation && ((row + col) % 2 == 1))
                                {
                                    ang = -ang;
                                }

                                double angDeg = Rhino.RhinoMath.ToDegrees(ang);

                                // Calculate rotation axis line for output
                                // The louver rotates around this axis - shows hinge location
                                Vector3d rotAxisDir = (rotationAxis == 0) ? vDir : uDir;
                                double rotHalfExtent = (rotationAxis == 0) ? extentY : extentX;
                                Point3d rotAxisStart = pivotPt - rotAxisDir * rotHalfExtent;
                                Point3d rotAxisEnd = pivotPt + rotAxisDir * rotHalfExtent;
                                Line rotAxis = new Line(rotAxisStart, rotAxisEnd);
                                axList.Add(rotAxis);
                                // Two connection points are added per louver, so the flat list is
                                // twice the panel count.
                                connPtList.Add(rotAxisStart);
                                connPtList.Add(rotAxisEnd);

                                // Rotate the louver about its axis through the pivot
                                if (Math.Abs(ang) > 1e-10)
                                {
                                    Transform rot = Transform.Rotation(
                                        ang,
                                        rotAxisDir,
                                        pivotPt);
                                    louverGeo.Transform(rot);
                                }

                                // ========== STORE RESULTS ==========

                                // Extract edges for visualization
                                allEdgeOutlines.AddRange(ElytraUtils.GetAllEdges(new List<Brep> { louverGeo }));

                                // Always add the Brep to brepList (used for area/edge calculations)
                                brepList.Add(louverGeo);
                                angleList.Add(angDeg);

                                if (groupByPanel)
                                {
                                    GH_Path tg = new GH_Path(cellIdx);
                                    treeAxList.Add(rotAxis, tg);
                                    treeConnPtList.Add(rotAxisStart, tg);
                                    treeConnPtList.Add(rotAxisEnd, tg);
                                    List<Brep> singletonBreps = new List<Brep> { louverGeo };
                                    foreach (Curve edgeCrv in ElytraUtils.GetAllEdges(singletonBreps))
                                    {
                                        treeAllEdgeOutlines.Add(edgeCrv, tg);
                                    }
                                    treeAngleList.Add(angDeg, tg);

                                    // Display geometry per element: meshes in mesh mode, otherwise the brep
                                    if (outputMesh)
                                    {
                                        // In tree mode each branch gets its own meshes here; the
                                        // flat list is meshed in bulk after the loop.
                                        Mesh[] meshes = Mesh.CreateFromBrep(louverGeo, MeshingParameters.FastRenderMesh);
                                        if (meshes != null)
                                        {
                                            foreach (Mesh m in meshes)
                                            {
                                                treeDispList.Add(m, tg);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        treeDispList.Add(louverGeo, tg);
                                    }
                                }

                                // Advanced only after a successful louver, on top of the skip
                                // paths above, so it counts every visited cell.
                                cellIdx++;
                        }
                    }
                }

                // Build dispList from brepList (flat display geometry).
                if (outputMesh)
                {
                    // Meshing happens once after the loop, from the already rotated breps.
                    List<Mesh> meshes = ElytraUtils.BrepsToMeshes(brepList, null);
                    foreach (Mesh m in meshes)
                    {
                        dispList.Add(m);
                    }
                }
                else
                {
                    foreach (Brep b in brepList)
                    {
                        dispList.Add(b);
                    }
                }

                // ========== CALCULATE OUTPUTS ==========

                double area = ElytraUtils.CalculateTotalArea(brepList);
                double edgeLength = ElytraUtils.CalculateTotalEdgeLength(brepList);

                // Coverage ratio: mean closed fraction over all generated louvers.
                double coverageRatio = closedFractionCount > 0 ? closedFractionSum / closedFractionCount : 0;

                // Open area: total area × mean open fraction
                double openArea = area * (1.0 - coverageRatio);

                // ========== OUTPUT ==========

                if (groupByPanel)
                {
                    DA.SetDataTree(0, treeDispList);
                    DA.SetDataTree(1, treeAxList);
                    DA.SetDataTree(2, treeAngleList);
                    DA.SetDataTree(3, treePivotPtList);
                    DA.SetDataTree(4, treeFrameList);
                    DA.SetDataTree(5, treeNormalList);
                    DA.SetDataTree(6, treeAllEdgeOutlines);
                    DA.SetDataTree(7, treeUvList);
                    DA.SetDataTree(8, treeConnPtList);
                    DA.SetDataTree(9, treeRowIdxList);
                    DA.SetDataTree(10, treeColIdxList);
                }
                else
                {
                    DA.SetDataList(0, dispList);
                    DA.SetDataList(1, axList);
                    DA.SetDataList(2, angleList);
                    DA.SetDataList(3, pivotPtList);
                    DA.SetDataList(4, frameList);
                    DA.SetDataList(5, normalList);
                    DA.SetDataList(6, allEdgeOutlines);
                    DA.SetDataList(7, uvList);
                    DA.SetDataList(8, connPtList);
                    DA.SetDataList(9, rowIdxList);
                    DA.SetDataList(10, colIdxList);
                }
                // Count comes from brepList, so skipped cells are excluded.
                DA.SetData(11, brepList.Count);
                DA.SetData(12, area);
                DA.SetData(13, edgeLength);
                DA.SetData(14, coverageRatio);
                DA.SetData(15, openArea);
            }
            catch (Exception ex)
            {
                // Any exception becomes a component error; outputs not yet set stay empty for this
                // solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Chitin: {ex.Message}");
            }
        }
    }
}
