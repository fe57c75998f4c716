/*
 * Drives the filler-part nesting round trip between a Rhino document and a remote nesting service.
 * One OptimizeCuttingPlan projects picked curves onto the world XY plane, splits off the sheet,
 * exports parts and sheet as SVG and uploads it; the other starts from an already uploaded
 * geometry id. Both then go through the same helper, which creates a cutting plan and an
 * optimization, confirms it and downloads the optimized SVG, and return it with the plan and
 * optimization ids. Those ids feed the dialog and part-list methods, while PlaceFillerParts
 * imports the returned SVG. Failures in the optimization path are logged and yield null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using Telletra.Api;
using Telletra.Commands;
using Telletra.Ui;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Svg;

namespace Telletra.Util
{
    /// <summary>
    /// Each instance keeps one API adapter bound to the access token passed at construction, so all
    /// of its calls share that token.
    /// </summary>
    public class FillerPartNestingHandler
    {
        private readonly Color SHEET_LAYER_COLOR = Color.FromArgb(220, 220, 220);
        private readonly Color FILLER_PART_LAYER_COLOR = Color.FromArgb(0, 150, 0);

        private const string SHEET_LAYER_NAME = "sheet";
        private const string FILLER_PART_LAYER_NAME = "TELLETRA filler parts";

        /// <summary>
        /// Tolerance passed to planar face creation when part outlines are merged into faces.
        /// </summary>
        private const float MERGE_THRESHOLD = 2.5f;
        /// <summary>
        /// Added on every side of the exported bounding box, so the SVG frame leaves room around
        /// the outermost curves.
        /// </summary>
        private const int EXPORT_MARGIN = 20; 

        private readonly RhinoSvgExporterImporter rhinoSvgExporterImporter = new RhinoSvgExporterImporter();
        
        private readonly Logger logger = new Logger();
        private readonly FillerPartNestingNestingApiAdapter fillerPartNestingNestingApiAdapter;

        public FillerPartNestingHandler(
            string accessToken)
        {
            fillerPartNestingNestingApiAdapter =
                new FillerPartNestingNestingApiAdapter(accessToken);
        }

        /// <summary>
        /// Returns the optimized SVG, the document point the exported area starts at, whether no
        /// sheet was detected, the cutting plan id and the optimization id, or null when nothing
        /// can be exported or any server or parse step fails.
        /// </summary>
        public async Task<Tuple<SvgDocument, Point3d, bool, Guid, Guid>> OptimizeCuttingPlan(
            IEnumerable<CurveObject> partsAndSheet, 
            RhinoDoc doc, 
            MaterialDto material,
            ToolDto tool,
            string clientPlatformVersion,
            NestingParamsDto nestingSettings = null)
        {
            // Every curve is flattened to z = 0, so curves at other heights export as if drawn in
            // plan. Select is deferred, so each enumeration of curves projects again.
            IEnumerable<Curve> curves = partsAndSheet.Select(curve => Curve.ProjectToPlane(curve.CurveGeometry, Plane.WorldXY)); 
            // A cancelled pick leaves nothing to optimize.
            if (!curves.Any())
            {
                return null;
            }
            // The sheet is the curve whose bounding box matches the box around all curves; every
            // other curve is treated as a part.
            var (sheet, parts) = parseSheetAndParts(curves);
            // Turns the part outlines into faces, then rebuilds them as joined outer edges, so
            // pieces that lie inside one another become single regions. Outlines that make no
            // face (none, or only open ones) give no part.
            var breps = Brep.CreatePlanarBreps(parts, MERGE_THRESHOLD) ?? new Brep[0];

            var exportCurveList = new CurveList();
            foreach (var brep in breps)
            {
                // Boundary edges of each face are joined back into closed loops, one per outer or
                // hole boundary, and those loops are what gets exported.
                foreach (var curve in Curve.JoinCurves(brep.DuplicateEdgeCurves(true)))
                {
                    exportCurveList.Add(curve);
                }
            }

            // The sheet bypasses face creation and is exported as drawn.
            if (sheet != null)
            {
                exportCurveList.Add(sheet);
            }
            // Only open outlines and no sheet leave nothing to export.
            if (exportCurveList.Count == 0)
            {
                return null;
            }

            // Bounds are taken after merging, so the frame fits exactly the curves that go into
            // the SVG.
            var boundingBox = RhinoUtilities.GetObjectsBoundingBox(exportCurveList, false);
            
            // add an additional margin to the bounding box
            boundingBox.Inflate(EXPORT_MARGIN);
            
            var svgDocument = rhinoSvgExporterImporter.Export(exportCurveList, boundingBox, doc);
            
            // Rectangles with near-zero stroke width are taken as an artboard from the export and
            // removed before upload.
            tryRemoveArtboard(ref svgDocument);

            RhinoApp.WriteLine($"Optimizing cutting plan (takes up to 10 seconds)...");
            // The document name titles the upload; a document without a name gets a fixed
            // fallback.
            string title = doc.Name ?? "unnamedRhinoFile";

            Guid? cuttingPlanGeometryId = null;
            string svgString = "";
            Guid cuttingPlanId;
            Guid cuttingPlanOptimizationId;
            
            try
            {
                // The upload runs on the thread pool and its id is captured by the lambda. If the
                // adapter gives no id, Value throws and the catch below returns null; a null
                // result from the helper also throws when deconstructed and ends there too.
                await Task.Run(async () => cuttingPlanGeometryId = await fillerPartNestingNestingApiAdapter.CreateCuttingPlanGeometry(
                    svgDocument, title, clientPlatformVersion));
                
                (svgString, cuttingPlanId, cuttingPlanOptimizationId) = await GetOptimizedCuttingPlanGeometry(
                    cuttingPlanGeometryId.Value, title, nestingSettings, material, tool);
                
                logger.Log("Optimized svg string: " + svgString, Logger.LogLevel.Debug);
            }
            catch (Exception e)
            {
                logger.Log("Error receiving optimization from server.", Logger.LogLevel.Error);
                logger.Log(e.ToString(), Logger.LogLevel.Error);
                return null;
            }
            
            // Parse SVG as a doc
            SvgDocument optimizedCuttingPlanSvgDoc;
            try
            {
                // A response that is not valid SVG is logged at Debug level only and yields null.
                optimizedCuttingPlanSvgDoc = SvgDocument.FromSvg<SvgDocument>(svgString);
            }
            catch (Exception e)
            {
                logger.Log("Could not parse response from server:", Logger.LogLevel.Debug);
                logger.Log(e.ToString(), Logger.LogLevel.Debug);
                return null;
            }

            // The origin comes from the left and top of the rectangle derived from the inflated
            // frame, anchoring the returned SVG to the exported area. For curves spanning X 0 to
            // 100, the margin of 20 makes Left -20.
            var exportedRect = NestingUtilities.RectFromPlanarBoundingBox(boundingBox);
            var origin = new Point3d(exportedRect.Left, exportedRect.Top, 0);
            return new Tuple<SvgDocument, Point3d, bool, Guid, Guid>(
                optimizedCuttingPlanSvgDoc, 
                origin, 
                sheet == null, 
                cuttingPlanId, 
                cuttingPlanOptimizationId);
        }
        
        /// <summary>
        /// Reuses geometry already stored on the server, so nothing is exported; the origin is the
        /// world origin and the no-sheet flag is always true.
        /// </summary>
        public async Task<Tuple<SvgDocument, Point3d, bool, Guid, Guid>> OptimizeCuttingPlan(
            Guid cuttingPlanGeometryId,
            string cuttingPlanName,
            MaterialDto material,
            ToolDto tool,
            NestingParamsDto nestingSettings = null)
        {
            RhinoApp.WriteLine($"Optimizing cutting plan (takes up to 10 seconds)...");
            
            var result = await GetOptimizedCuttingPlanGeometry(
                cuttingPlanGeometryId, cuttingPlanName, nestingSettings, material, tool);

            // The helper has already logged the failure; null is passed on to the caller.
            if (result == null)
            {
                return null;
            }

            var (svgString, cuttingPlanId, cuttingPlanOptimizationId) = result;
            // Parse SVG as a doc
            SvgDocument optimizedCuttingPlanSvgDoc;
            try
            {
                optimizedCuttingPlanSvgDoc = SvgDocument.FromSvg<SvgDocument>(svgString);
            }
            catch (Exception e)
            {
                logger.Log("Could not parse response from server:", Logger.LogLevel.Debug);
                logger.Log(e.ToString(), Logger.LogLevel.Debug);
                return null;
            }
            
            return new Tuple<SvgDocument, Point3d, bool, Guid, Guid>(
                optimizedCuttingPlanSvgDoc, 
                new Point3d(), 
                true, 
                cuttingPlanId, 
                cuttingPlanOptimizationId);
        }

        /// <summary>
        /// Five calls run strictly in order, each needing the id from the one before: create the
        /// plan from the geometry, create an optimization, set it to Confirmed, fetch the optimized
        /// geometry id, then download that geometry as SVG. Any exception, including Value on an id
        /// left null, is logged and returns null; otherwise the result is the SVG text with the
        /// plan and optimization ids.
        /// </summary>
        private async Task<Tuple<string, Guid, Guid>> GetOptimizedCuttingPlanGeometry(
            Guid cuttingPlanGeometryId, 
            string cuttingPlanName,
            NestingParamsDto nestingSettings,
            MaterialDto material,
            ToolDto tool)
        {
            var svgString = "";
            Guid? cuttingPlanId = null;
            Guid? cuttingPlanOptimizationId = null;
            Guid? optimizedCuttingPlanGeometryId = null;

            try
            {
                await Task.Run(async () => cuttingPlanId = await fillerPartNestingNestingApiAdapter.CreateCuttingPlan(
                    cuttingPlanGeometryId, cuttingPlanName, material, tool, 3200));
                
                await Task.Run(async () => cuttingPlanOptimizationId = await fillerPartNestingNestingApiAdapter.CreateCuttingPlanOptimization(
                    cuttingPlanId.Value, nestingSettings));
                
                await Task.Run(async () => await fillerPartNestingNestingApiAdapter.UpdateCuttingPlanOptimization(
                    cuttingPlanOptimizationId.Value, CuttingPlanOptimizationManufacturingState.Confirmed));

                await Task.Run(async () => optimizedCuttingPlanGeometryId = await fillerPartNestingNestingApiAdapter.
                    GetOptimizedCuttingPlanGeometry(cuttingPlanOptimizationId.Value));
                
                await Task.Run(async () => svgString = await fillerPartNestingNestingApiAdapter.
                    GetCuttingPlanGeometryData(optimizedCuttingPlanGeometryId.Value, true, false));

                logger.Log("Optimized svg string: " + svgString, Logger.LogLevel.Debug);
            }
            catch (Exception e)
            {
                logger.Log("Error receiving optimization from server.", Logger.LogLevel.Error);
                logger.Log(e.ToString(), Logger.LogLevel.Error);
                return null;
            }

            return new Tuple<string, Guid, Guid>(svgString, cuttingPlanId.Value, cuttingPlanOptimizationId.Value);
        }
        
        /// <summary>
        /// Imports onto the current layer or, when createNewLayer is set, onto a layer created with
        /// the filler-part name and color. The sheet settings and mirrorYAxis go straight to the
        /// importer, and the method always returns true.
        /// </summary>
        public bool PlaceFillerParts(
            SvgDocument fillerParts, 
            Point3d origin,
            RhinoDoc doc,
            bool includeSheet,
            bool createNewLayer,
            bool mirrorYAxis = true)
        {
            var layerId = doc.Layers.CurrentLayer.Index;
            if (createNewLayer)
            {
                layerId = RhinoUtilities.CreateLayer(FILLER_PART_LAYER_NAME, FILLER_PART_LAYER_COLOR, doc);
            }

            rhinoSvgExporterImporter.Import(
                fillerParts, 
                doc,
                origin,
                layerId,
                includeSheet,
                SHEET_LAYER_NAME,
                SHEET_LAYER_COLOR,
                mirrorYAxis);

            return true;
        }

        /// <summary>
        /// Fetches original stats, optimized stats and marketplace URL one after another, then
        /// shows a modal dialog; true only when it closes with Ok. Exceptions from these calls are
        /// not caught here.
        /// </summary>
        public async Task<bool> DisplayNestingResultDialog(Guid cuttingPlanId, Guid optimizationId)
        {
            var originalStats = await fillerPartNestingNestingApiAdapter.GetOriginalStats(cuttingPlanId);
            var optimizedStats = await fillerPartNestingNestingApiAdapter.GetOptimizedStats(optimizationId);
            var marketplaceUrl = await fillerPartNestingNestingApiAdapter.GetMarketplaceUrl(optimizationId);
            var nestingResultDialog = new NestingResultDialog(
                originalStats,
                optimizedStats,
                marketplaceUrl);
                
            return nestingResultDialog.ShowModal() == Eto.Forms.DialogResult.Ok;
        }

        public async Task<bool> SavePartList(Guid cuttingPlanOptimizationId, string path)
        {
            // The adapter returns one id per placed filler part, so grouping counts repeats: ids
            // a, b, a give rows a with 2 and b with 1, highest count first, ties in order of first
            // appearance.
            var partList = await fillerPartNestingNestingApiAdapter.GetFillerPartIds(cuttingPlanOptimizationId);
            var partEntries = partList.GroupBy(fillerPartInstanceId => fillerPartInstanceId).Select(g => new PartEntry
            {
                FillerPartId = g.Key.ToString(), Count = g.Count()
            }).OrderByDescending(x => x.Count);

            foreach(var entry in partEntries) 
            {
                // Writes to the process console, not the Rhino command line; the query is
                // evaluated here and again when the CSV is written.
                Console.WriteLine("Value: " + entry.FillerPartId + " Count: " + entry.Count);
            }
            
            // StreamWriter overwrites any existing file at path. The CSV writer uses invariant
            // culture, and with leaveOpen false disposing it also closes the stream writer.
            using (var writer = new StreamWriter(path))
            {
                using (var csv = new CsvWriter(writer, System.Globalization.CultureInfo.InvariantCulture, false))
                {
                    csv.WriteRecords(partEntries);
                }
            }
            RhinoApp.WriteLine("Succesfully wrote parts list to {0}", path);

            return true;
        }
        
        /// <summary>
        /// Each curve's bounding-box area is compared with the area of the box around all curves; a
        /// difference under epsilon, 1 by default, marks the sheet. A rectangle spanning the full
        /// extent matches, a small part inside it does not. Null curves are skipped; if several
        /// curves match, the last one is the sheet and the earlier matches go into neither list.
        /// </summary>
        private Tuple<Curve, List<Curve>> parseSheetAndParts(IEnumerable<Curve> curves, float epsilon = 1.0f)
        {
            var boundingBox = RhinoUtilities.GetObjectsBoundingBox(curves, true);
            var parts = new List<Curve>();
            Curve sheet = null;

            foreach (Curve c in curves)
            {
                if (c == null)
                {
                    continue;
                }
                
                var bbox = c.GetBoundingBox(true);
                if (Math.Abs(bbox.Area - boundingBox.Area) < epsilon)
                {
                    logger.Log("Detected sheet.", Logger.LogLevel.Info);
                    sheet = c;
                }
                else
                {
                    parts.Add(c);
                }
            }

            return new Tuple<Curve, List<Curve>>(sheet, parts);
        }

        protected void tryRemoveArtboard(ref SvgDocument doc, float epsilon = 0.001f)
        {
            // Walks the whole SVG tree depth-first and collects every rectangle whose stroke width
            // is below epsilon, 0.001 by default. The list is built in full first so the tree is
            // not changed while it is being traversed.
            var smallRects = doc.Children.Traverse(child => child.Children)
                .Where(child => child is SvgRectangle).Cast<SvgRectangle>().ToList()
                .FindAll(rect => rect.StrokeWidth.Value < epsilon);
            foreach (var innerRect in smallRects)
            {
                logger.Log("Detected rect as artboard, removing it.", Logger.LogLevel.Warn);
                // Each match is detached from its own parent, wherever it sits in the tree.
                innerRect.Parent.Children.Remove(innerRect);
            }
        }
    }
}
