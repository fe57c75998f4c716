/*
 * Runs the two interactive selection steps that come before a nesting: picking part curves, then
 * picking one sheet curve. Each public Try method calls its private prompt. The prompt loops on a
 * Rhino GetObject until objects are picked or the prompt ends, writes the toggled option values
 * back into the RegularNestingOptions passed by ref, and clears the document selection. The Try
 * method then checks what came back and reports the outcome as an InputCollectorResult, which
 * holds a Rhino command Result and a message.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Telletra.Util
{
    public class GeometryInputCollector
    {
        /// <summary>
        /// This lower bound applies separately to the width and the height of the sheet's bounding
        /// box, and the error message reports it in millimetres.
        /// </summary>
        private const double MIN_SHEET_SIZE = 50;

        /// <summary>
        /// The prompt writes options back only when selection completes. On cancel it returns an
        /// empty array, so the list below is empty and the result is Result.Nothing. The out list
        /// holds every selected curve object, not only those on the active layer.
        /// </summary>
        public InputCollectorResult TryGetParts(RhinoDoc doc, ref RegularNestingOptions options,
            out List<CurveObject> userSelectedPartCurveObjects)
        {
            ObjRef[] userSelectedPartObjRefs = PromptPartsInput(doc, ref options);

            // Any reference whose Object() is null or is not a CurveObject is dropped here.
            userSelectedPartCurveObjects = userSelectedPartObjRefs
                .ToList()
                .Select(objRef => objRef.Object())
                .Where(obj => obj is CurveObject)
                .Cast<CurveObject>()
                .ToList();

            if (userSelectedPartCurveObjects.Count == 0)
            {
                return new InputCollectorResult(Result.Nothing, "Part selection: No curves selected.");
            }

            // With the active-layer option on, at least one selected curve must sit on the current
            // layer. For example, three curves all on other layers give Nothing, while a single
            // match lets all three through.
            if (options.PartsFromActiveLayerOnly &&
                userSelectedPartCurveObjects.Count(rhinoObject =>
                    rhinoObject.Attributes.LayerIndex == doc.Layers.CurrentLayerIndex) == 0)
            {
                return new InputCollectorResult(Result.Nothing,
                    "Part selection: No selected curves on active layer detected, nothing to do.");
            }


            return new InputCollectorResult(Result.Success, "");
        }

        /// <summary>
        /// Outcomes are checked in this order. Nothing picked gives Nothing with a null sheet. More
        /// than one pick gives Failure. A non-curve gives Failure with a null sheet. A curve under
        /// the minimum size gives Failure but leaves the out parameter set to that curve.
        /// </summary>
        public InputCollectorResult TryGetSheet(RhinoDoc doc, ref RegularNestingOptions options,
            out CurveObject sheetCurveObject)
        {
            sheetCurveObject = null;

            ObjRef[] userSelectedSheetObjRefs = PromptSheetsInput(doc, ref options);

            // The sheet prompt returns null on cancel; an empty array is handled the same way.
            if (userSelectedSheetObjRefs == null || !userSelectedSheetObjRefs.Any())
            {
                return new InputCollectorResult(Result.Nothing, "Sheet selection: No sheet selected, nothing to do.");
            }

            if (userSelectedSheetObjRefs.Count() > 1)
            {
                return new InputCollectorResult(Result.Failure, "Sheet selection: Only a single sheet is supported right now.");
            }

            ObjRef objRef = userSelectedSheetObjRefs[0];

            sheetCurveObject = objRef.Object() as CurveObject;
            if (sheetCurveObject is null)
            {
                return new InputCollectorResult(Result.Failure, "Error: Select a curve as sheet.");
            }

            if (!SatisfiesMinSheetSize(sheetCurveObject.CurveGeometry))
            {
                return new InputCollectorResult(Result.Failure,
                    $"Error: Selected sheet is smaller than the minimum sheet size of {MIN_SHEET_SIZE}mm.");
            }

            return new InputCollectorResult(Result.Success, "");
        }

        /// <summary>
        /// Compares the absolute width and height of the rectangle that NestingUtilities builds
        /// from the curve's accurate bounding box against MIN_SHEET_SIZE. For example, a 40 by 100
        /// outline fails because its width is below 50, while a 50 by 50 outline passes because the
        /// bound is inclusive.
        /// </summary>
        private bool SatisfiesMinSheetSize(Curve sheetCurve)
        {
            var bb = NestingUtilities.RectFromPlanarBoundingBox(sheetCurve.GetBoundingBox(true));
            return System.Math.Abs(bb.Width) >= MIN_SHEET_SIZE && System.Math.Abs(bb.Height) >= MIN_SHEET_SIZE;
        }

        /** Prompts part input until objects are selected or the prompt is cancelled */
        private ObjRef[] PromptPartsInput(RhinoDoc doc, ref RegularNestingOptions options)
        {
            // Add custom "option buttons" to the dialog
            var copyPartsOption = new OptionToggle(options.CopyParts, "Off", "On");
            var partsFromActiveLayerOnly = new OptionToggle(options.PartsFromActiveLayerOnly, "Off", "On");

            // Define our getter
            var gp = new GetObject();
            gp.SetCommandPrompt("Select your parts (closed curves only)");
            // Only the curve type is filtered here; unlike the sheet prompt, no closed-curve
            // attribute filter is set.
            gp.GeometryFilter = ObjectType.Curve;
            gp.GroupSelect = true;
            gp.SubObjectSelect = false;

            // Keeping objects on entry and not unselecting them on exit lets preselected objects
            // stay in the getter's list across the repeated GetMultiple calls below.
            gp.EnableClearObjectsOnEntry(false);
            gp.EnableUnselectObjectsOnExit(false);
            gp.DeselectAllBeforePostSelect = false;

            // Register the toggles
            gp.AddOptionToggle("CopyParts", ref copyPartsOption);
            gp.AddOptionToggle("PartsFromActiveLayerOnly", ref partsFromActiveLayerOnly);

            bool hasPreselectedObjects = false;

            for (;;)
            {
                // Asks for at least one object, with no upper limit.
                GetResult go = gp.GetMultiple(1, 0);

                // An option was toggled, prompt again
                if (go == GetResult.Option)
                {
                    // Preselection is turned off so the reopened prompt waits for input instead of
                    // returning the same preselected set again.
                    gp.EnablePreSelect(false, true);
                    continue;
                }

                if (go != GetResult.Object)
                {
                    // Cancel, or any other result that is not an object, ends selection with an
                    // empty array, and the option toggles are then not written back.
                    return new ObjRef[0];
                }

                // An interactive pick ends the loop. A preselected set instead reopens the prompt
                // so the user can add to it.
                if (!gp.ObjectsWerePreselected)
                {
                    break;
                }

                // We have to keep these preselected objects in mind,
                // since the following code deselects preselected objects
                hasPreselectedObjects = true;
                gp.EnablePreSelect(false, true);
            }

            if (hasPreselectedObjects)
            {
                // Deselect preselected objects
                for (int i = 0; i < gp.ObjectCount; i++)
                {
                    // Object() can resolve to null, hence the check before deselecting.
                    RhinoObject obj = gp.Object(i).Object();
                    if (!(obj is null))
                    {
                        obj.Select(false);
                    }
                }
            }

            // Clears any remaining selection, including objects picked in the prompt, and redraws
            // so no highlight is left behind.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // Toggle values are copied back into the shared options only on this path, after
            // objects were picked.
            options.CopyParts = copyPartsOption.CurrentValue;
            options.PartsFromActiveLayerOnly = partsFromActiveLayerOnly.CurrentValue;

            // Returns all picked references, preselected ones included.
            return gp.Objects();
        }

        /// <summary>
        /// Runs the same loop as the part prompt, but accepts only closed curves, offers the
        /// parts-list and filler-layer toggles, and returns null rather than an empty array when
        /// selection ends without objects.
        /// </summary>
        private ObjRef[] PromptSheetsInput(RhinoDoc doc, ref RegularNestingOptions options)
        {
            var writePartsListFileOption = new OptionToggle(options.CreatePartsListFile, "Off", "On");
            var fillerPartsOnNewLayerOption = new OptionToggle(options.FillerPartsOnNewLayer, "Off", "On");

            var gp = new GetObject();
            gp.SetCommandPrompt("Select your sheet");
            gp.GeometryFilter = ObjectType.Curve;
            gp.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
            gp.GroupSelect = true;
            gp.SubObjectSelect = false;

            gp.EnableClearObjectsOnEntry(false);
            gp.EnableUnselectObjectsOnExit(false);
            gp.DeselectAllBeforePostSelect = false;

            // Register the toggles
            gp.AddOptionToggle("ExportPartsListCsv", ref writePartsListFileOption);
            gp.AddOptionToggle("FillerPartsOnNewLayer", ref fillerPartsOnNewLayerOption);

            bool hasPreselectedObjects = false;

            for (;;)
            {
                // Several sheets can be picked here; TryGetSheet rejects more than one afterwards.
                GetResult go = gp.GetMultiple(1, 0);

                // An option was toggled, prompt again
                if (go == GetResult.Option)
                {
                    gp.EnablePreSelect(false, true);
                    continue;
                }

                if (go != GetResult.Object)
                {
                    return null;
                }

                if (!gp.ObjectsWerePreselected)
                {
                    break;
                }

                // We have to keep these preselected objects in mind,
                // since the following code deselects preselected objects
                hasPreselectedObjects = true;
                gp.EnablePreSelect(false, true);
            }

            if (hasPreselectedObjects)
            {
                // Deselect preselected objects
                for (int i = 0; i < gp.ObjectCount; i++)
                {
                    // The null-conditional call skips references whose object does not resolve.
                    gp.Object(i).Object()?.Select(false);
                }
            }

            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // These values are written back only when objects were picked.
            options.CreatePartsListFile = writePartsListFileOption.CurrentValue;
            options.FillerPartsOnNewLayer = fillerPartsOnNewLayerOption.CurrentValue;

            return gp.Objects();
        }

        /// <summary>
        /// Pairs a Rhino command Result with a message for the user; both success paths shown pass
        /// an empty message.
        /// </summary>
        public class InputCollectorResult
        {
            public Rhino.Commands.Result Status { get; set; }

            public string StatusMessage { get; set; }

            public InputCollectorResult(Result status, string statusMessage)
            {
                Status = status;
                StatusMessage = statusMessage;
            }
        }
    }
}
