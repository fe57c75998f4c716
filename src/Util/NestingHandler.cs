/*
 * Drives one nesting run against the remote nesting service and applies its result to the Rhino
 * document. Nest converts the selected sheet to an SVG path and submits the parts from
 * PartConversionResult as a nesting order. It then waits for the positioning, moves or copies the
 * matching Rhino curves into place, requests a cutting plan, places the filler parts that come
 * back and optionally saves a parts list. The constructor's inputs are shared across these steps,
 * and detected failures come back as an unsuccessful NestingResult.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Telletra.Api;
using Telletra.Ui;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Svg;
using Transform = Rhino.Geometry.Transform;

namespace Telletra.Util
{
    public class NestingHandler
    {
        /// <summary>
        /// Layer name and colour that AddTightSheet uses when it places its rectangle on a
        /// dedicated layer.
        /// </summary>
        private const string SHEET_LAYER_NAME = "sheet";
        private readonly Color SHEET_LAYER_COLOR = Color.FromArgb(220, 220, 220);

        /// <summary>
        /// Two service clients built from the same access token: one for the nesting order, one for
        /// cutting-plan optimisation and filler parts.
        /// </summary>
        private readonly RegularNestingNestingApiAdapter apiAdapter;
        private readonly FillerPartNestingHandler fillerPartNestingHandler;
        
        /// <summary>
        /// Maps each service Part to the Rhino curves that make it up. The keys are sent to the
        /// service, and the values are moved once positions arrive.
        /// </summary>
        private readonly PartConversionResult partConversionResult;
        private readonly RegularNestingOptions options;
        private readonly CurveObject selectedSheet;
        
        private readonly Logger logger = new Logger();

        public NestingHandler(
            PartConversionResult partConversionResult,
            CurveObject selectedSheet,
            RegularNestingOptions options,
            string accessToken)
        {
            this.partConversionResult = partConversionResult;
            this.selectedSheet = selectedSheet;
            this.options = options;
            apiAdapter = new RegularNestingNestingApiAdapter(accessToken);
            fillerPartNestingHandler = new FillerPartNestingHandler(accessToken);
        }

        /// <summary>
        /// The stages run in order, and each stage's output feeds the next: order id, positioning,
        /// moved curves, cutting plan id, then optimisation result. The cancellation token is
        /// checked only after the positioning and after the optimisation; the service calls
        /// themselves do not receive it. intermediateCallback runs once, right after the parts have
        /// been moved.
        /// </summary>
        public async Task<NestingResult> Nest(
            RhinoDoc doc, 
            NestingConfig nestingConfig,
            MaterialDto material,
            ToolDto tool,
            Action intermediateCallback,
            string clientPlatformVersion,
            System.Threading.CancellationToken cancellationToken
        )
        {
            Curve selectedSheetRhinoCurve = selectedSheet.CurveGeometry;
            // Fails before any service call when the sheet object has no curve geometry.
            if (selectedSheetRhinoCurve == null)
            {
                RhinoApp.WriteLine("Could not get selected sheet.");
                return new NestingResult(false, null, null);
            }
            
            string sheetPath = NestingUtilities.StringForSvgPath(NestingUtilities.ConvertCurveToPath(selectedSheetRhinoCurve));
            Sheet sheet = new Sheet
            {
                Outline = sheetPath
            };

            // An empty mapping means no part curves came through conversion, so no order is sent.
            if (partConversionResult.PartMapping.Count == 0)
            {
                RhinoApp.WriteLine("No Parts on active layer could be detected from selection.");
                return new NestingResult(false, null, null);
            }

            // Distances and rotation steps come from the config, and the same parameters are
            // passed again to the cutting-plan optimisation.
            NestingParamsDto nestingParams = new NestingParamsDto(
                nestingConfig.PartDistance,
                nestingConfig.PartSheetDistance,
                nestingConfig.RotationStepsAsInt()
            );
            NestingOrder nestingOrder = new NestingOrder()
            {
                Sheet = sheet,
                Parts = partConversionResult.PartMapping.Keys.ToList(),
                Parameters = nestingParams,
                ClientPlatformVersion = clientPlatformVersion,
            };

            Positioning nestingResultPositioning = null;

            Rhino.RhinoApp.WriteLine("Creating Nesting (takes up to 10 seconds)...");
            Guid? nestingOrderId = null;
            try
            {
                // API call blocks until nesting result is available, run in seperate thread
                await Task.Run(async () => { nestingOrderId = await apiAdapter.CreateNestingOrder(nestingOrder); });
                RhinoApp.WriteLine("Submitted nesting order #" + nestingOrderId);
                // This call uses the order id returned by the first one; if creation threw,
                // control is already in a catch block.
                await Task.Run(async () =>
                {
                    nestingResultPositioning =
                        await apiAdapter.GetPositioningForNestingOrder(nestingOrderId!.Value);
                });
            }
            catch (PaymentRequiredException e)
            {
                // Each known refusal from the service maps to its own ErrorType carrying the
                // exception message. Any other exception falls to the generic catch below, which
                // logs it and returns ErrorType.Other.
                return new NestingResult(new NestingError(ErrorType.PaymentRequired, e.Message));
            }
            catch (UpdateRequiredException e)
            {
                return new NestingResult(new NestingError(ErrorType.UpdateRequired, e.Message));
            }
            catch (TemporaryNestingLimitException e)
            {
                return new NestingResult(new NestingError(ErrorType.TemporaryNestingLimitReached, e.Message));
            }
            catch (Exception error)
            {
                logger.Log("Error retrieving nesting result from server.", Logger.LogLevel.Error);
                logger.Log(error.ToString(), Logger.LogLevel.Error);
                return new NestingResult(false, null, null);
            }

            // A null positioning means the response could not be parsed.
            if (nestingResultPositioning == null)
            {
                logger.Log("Could not parse nesting result.", Logger.LogLevel.Error);
                return new NestingResult(false, null, null);
            }
            
            // Checked before touching the document, so cancelling here leaves all parts where they
            // were.
            if (cancellationToken.IsCancellationRequested)
                return new NestingResult(false, null, null);

            (List<CurveObject> movedParts, List<CurveObject> notMovedParts) =
                ApplyNestingResult(nestingResultPositioning, partConversionResult, doc);

            // Runs after the parts are in place and before the cutting-plan steps.
            intermediateCallback();
            
            Guid? resultCuttingPlanId = null;
            try
            {
                // Sends the order id together with the config's sheet shrinking as an integer.
                await Task.Run(async () => { resultCuttingPlanId = await apiAdapter.GetCuttingPlanIdForNestingOrder(nestingOrderId!.Value, nestingConfig.SheetShrinkingAsInt()); });
            }
            catch (Exception error)
            {
                // The parts have already been moved by now, so a failure here or below leaves the
                // nested parts in the document without filler parts.
                logger.Log("Error optimizing cutting plan.", Logger.LogLevel.Error);
                logger.Log(error.ToString(), Logger.LogLevel.Debug);
                return new NestingResult(false, null, null);
            }

            var result = await fillerPartNestingHandler.OptimizeCuttingPlan(
                resultCuttingPlanId.Value,
                $"Rhino nesting result ({nestingOrderId})", 
                material,
                tool,
                nestingParams
            );

            // A null result is the only failure signal from the optimisation. Otherwise it
            // deconstructs into the filler-part SVG, its origin, the include-sheet flag and the
            // two ids.
            if (result is null)
            {
                logger.Log("Error optimizing cutting plan.", Logger.LogLevel.Error);
                return new NestingResult(false, null, null);
            }
            (SvgDocument fillerPartSvg, Point3d origin, bool includeSheet, Guid cuttingPlanId, Guid cuttingPlanOptimizationId) = result;

            if (cancellationToken.IsCancellationRequested)
                return new NestingResult(false, null, null);

            // place filler parts in Rhino
            bool fillerPartPlaced = fillerPartNestingHandler.PlaceFillerParts(
                fillerPartSvg,
                origin,
                doc,
                includeSheet,
                options.FillerPartsOnNewLayer,
                true
            );
            // delete placeholder sheet because it will get replaced by imported sheet
            if (fillerPartPlaced)
                doc.Objects.Delete(selectedSheet);

            if(options.CreatePartsListFile)
            {
                // Writes the CSV to the path RhinoUtilities.GetPath builds for this file name.
                await fillerPartNestingHandler.SavePartList(cuttingPlanOptimizationId, RhinoUtilities.GetPath(doc, "telletra_partslist.csv"));
            }

            // Leaves the parts that got no position selected, so the user can spot them.
            SelectNotMovedParts(doc, notMovedParts);

            return new NestingResult(true, cuttingPlanId, cuttingPlanOptimizationId);
        }

        /// <summary>
        /// Unselects everything first, so the selection shows exactly the unplaced parts; an empty
        /// list ends with nothing selected.
        /// </summary>
        private void SelectNotMovedParts(RhinoDoc doc, List<CurveObject> notMovedParts)
        {
            doc.Objects.UnselectAll();
            foreach (CurveObject curveObject in notMovedParts)
            {
                doc.Objects.Select(curveObject.Id);
            }

            doc.Views.Redraw();
        }

        /// <summary>
        /// Looks up each part's positioning by ScopeId. First throws if the service returned no
        /// entry for a part, while an entry with a null transformation marks that part's curves as
        /// not moved. Placed curves are moved, or copied when CopyParts is on, and returned in the
        /// first list; unplaced curves go in the second.
        /// </summary>
        private (List<CurveObject>, List<CurveObject>) ApplyNestingResult(
            Positioning nestingResultPositioning,
            PartConversionResult partConversionResult,
            RhinoDoc doc)
        {
            var movedParts = new List<CurveObject>();
            var notMovedParts = new List<CurveObject>();

            foreach (var entry in partConversionResult.PartMapping)
            {
                Part part = entry.Key;
                List<CurveObject> rhinoObjects = entry.Value;

                PartTransformation partPositioningTransformation = nestingResultPositioning.PartPositionings
                    .First(positioning => positioning.Id == part.ScopeId).Transformation;
                if (partPositioningTransformation == null)
                {
                    notMovedParts.AddRange(rhinoObjects);
                    logger.Log("Couldn't place part with id " + part.ScopeId, Logger.LogLevel.Warn);
                    continue;
                }

                // move rhino object
                Transform xMirrorMatrix = Transform.Mirror(Plane.WorldZX);
                Transform positioningMatrix = Transform.Translation(
                    partPositioningTransformation.Translation.X,
                    partPositioningTransformation.Translation.Y,
                    0);
                Transform rotationMatrix = Transform.Rotation(
                    Rhino.RhinoMath.ToRadians(partPositioningTransformation.Rotation),
                    new Vector3d(0, 0, 1),
                    new Point3d(0, 0, 0)
                );

                var originalToCopy = new Dictionary<CurveObject, CurveObject>();
                foreach (var rhinoObject in rhinoObjects)
                {
                    // The last argument is deleteOriginal. Without CopyParts the curve is moved in
                    // place; with it the original stays and a transformed copy is added. Either
                    // way, the returned id is looked up to get the resulting object.
                    Guid movedObjectGuid = doc.Objects.Transform(
                        rhinoObject,
                        xMirrorMatrix * positioningMatrix * rotationMatrix * xMirrorMatrix,
                        !options.CopyParts
                    );
                    CurveObject transformedObject = doc.Objects.FindId(movedObjectGuid) as CurveObject;
                    movedParts.Add(transformedObject);

                    // Only copies need their groups rebuilt, so the original-to-copy pairs are
                    // collected just in that case.
                    if (options.CopyParts)
                        originalToCopy.Add(rhinoObject, transformedObject);
                }

                // Re-create groups for original objects for copy operations
                if (options.CopyParts)
                {
                    RecreateGroupIds(doc, originalToCopy);
                }
            }

            return (movedParts, notMovedParts);
        }

        /// <summary>
        /// For each group any original belongs to, creates two new groups, one for the originals
        /// and one for their copies. It then adds each object to its matching new group and deletes
        /// the old group. For example, originals A and B in group 3 end up in one new group with A
        /// and B and another with copies A' and B', and group 3 is deleted.
        /// </summary>
        private static void RecreateGroupIds(RhinoDoc doc, Dictionary<CurveObject, CurveObject> originalToCopy)
        {
            // Collect original groups
            var groups = new HashSet<int>();
            foreach (var original in originalToCopy.Keys)
            {
                int[] groupIds = original.GetGroupList();
                // Objects without a group may report null.
                if(groupIds is null)
                    continue;
                foreach (var groupId in groupIds)
                {
                    groups.Add(groupId);
                }
            }

            var oldToNewGroups = new Dictionary<int, Tuple<int, int>>();
            
            foreach (var group in groups)
            {
                int newGroupOriginal = doc.Groups.Add();
                int newGroupCopy = doc.Groups.Add();
                oldToNewGroups.Add(group, new Tuple<int,int>(newGroupOriginal, newGroupCopy));
            }

            foreach (var pair in originalToCopy)
            {
                var original = pair.Key;
                var copy = pair.Value;
                int[] groupIds = original.GetGroupList();
                if(groupIds is null)
                    continue;
                foreach (var groupId in groupIds)
                {
                    var (newGroupOriginal, newGroupCopy) = oldToNewGroups[groupId];
                    doc.Groups.AddToGroup(newGroupOriginal, original.Id);
                    doc.Groups.AddToGroup(newGroupCopy, copy.Id);
                }
            }

            foreach (var groupId in groups)
            {
                doc.Groups.Delete(groupId);
            }
        }

        /// <summary>
        /// Builds a rectangle spanning the parts' X range, widened by margin on both sides, while
        /// keeping the original sheet's Y range, and adds it on the sheet layer. For example, parts
        /// from X 100 to 400 with margin 20 and a sheet from Y 0 to 1000 give a rectangle from (80,
        /// 0) to (420, 1000). The Z axis throws ArgumentException and the Y axis throws
        /// NotSupportedException.
        /// </summary>
        private RhinoObject AddTightSheet(
            RhinoDoc doc,
            Curve originalSheet,
            List<RhinoObject> parts,
            RhinoUtilities.Axis axisToShorten = RhinoUtilities.Axis.XAxis,
            double margin = 20
        )
        {
            if (axisToShorten == RhinoUtilities.Axis.ZAxis)
                throw new ArgumentException("Invalid Axis in 2D space.");

            // Calculate new bounding box to make the rectangle fit the nested items exactly
            var oldBoundingBoxParts = RhinoUtilities.GetObjectsBoundingBox(parts);
            var oldSheetBoundingBox = originalSheet.GetBoundingBox(true);
            BoundingBox newBoundingBox;
            if (axisToShorten == RhinoUtilities.Axis.XAxis)
                newBoundingBox = new BoundingBox(
                    oldBoundingBoxParts.Min.X - margin,
                    oldSheetBoundingBox.Min.Y,
                    0,
                    oldBoundingBoxParts.Max.X + margin,
                    oldSheetBoundingBox.Max.Y,
                    0);
            else
                throw new NotSupportedException("Only the x-axis can be shortened.");


            // Get curve from that bounding box
            var sheetRectangleCurve = RhinoUtilities.GetCurveFor2DBoundingBox(newBoundingBox);

            ObjectAttributes attributes = doc.CreateDefaultAttributes();
            attributes.LayerIndex = RhinoUtilities.CreateLayer(SHEET_LAYER_NAME, SHEET_LAYER_COLOR, doc);

            Guid sheetId = doc.Objects.AddCurve(sheetRectangleCurve, attributes);
            return doc.Objects.FindId(sheetId);
        }
    }
}
