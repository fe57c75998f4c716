/*
 * Debug command that runs filler-part nesting on curve objects. RunCommand resets the usage
 * tracker, signs in and keeps the token, builds a FillerPartNestingHandler with that token, then
 * shows NestingSettingsDialog modally with StartFillerPartNesting as the callback that receives
 * the chosen configs. The callback sends the curves with material and tool data for optimization,
 * places the returned parts in the document, shows the result dialog, writes a part list CSV and
 * closes the settings dialog.
 */
using Telletra.Authentication;
using Telletra.Ui;
using Telletra.Util;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using System;
using System.Linq;

namespace Telletra.Commands
{
    public class FillerPartNestingCommand : Command
    {
        public override string EnglishName => "debug_telletra_fillerpartnesting";
        private readonly AuthenticationWrapper authenticator = AuthenticationWrapper.Instance;
        private string authToken;
        private readonly Logger logger = new Logger();
        private readonly NestingUsageTracker tracker = new NestingUsageTracker();
        private FillerPartNestingHandler fillerPartNestingHandler;
        /// <summary>
        /// Kept in a field so the async callback can close it when optimization finishes or fails.
        /// </summary>
        private NestingSettingsDialog dialog;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            this.tracker.ResetNestingCount();

            if (!Authenticate())
            {
                return Result.Failure;
            }

            this.fillerPartNestingHandler = new FillerPartNestingHandler(authToken);

            this.dialog = new NestingSettingsDialog(StartFillerPartNesting);
            var result = this.dialog.ShowModal(EtoHelpers.MainWindow);

            // Any result other than Ok, such as a dismissed dialog, reports Cancel rather than
            // Failure.
            if (result != Eto.Forms.DialogResult.Ok)
            {
                return Result.Cancel;
            }

            return Result.Success;
        }

        public async void StartFillerPartNesting(NestingConfig nestingConfig, MaterialConfig materialConfig, ToolConfig toolConfig)
        {
            var doc = RhinoDoc.ActiveDoc;
            // Starts from the current document selection; only when that is empty does it fall
            // back to NestingUtilities.GetSelectedObjects.
            var selectedObjects = doc.Objects.GetSelectedObjects(false, false).ToList();
            if (!selectedObjects.Any())
            {
                var selectedObjRefs = NestingUtilities.GetSelectedObjects(doc).ToList();
                selectedObjects = selectedObjRefs.Select(objRef => objRef.Object()).ToList();
            }

            var material = new Api.MaterialDto(materialConfig.Type, materialConfig.Thickness, materialConfig.Color);
            var toolDto = new Api.ToolDto(toolConfig.Type, toolConfig.Size);

            // Non-curve objects are filtered out here, so only CurveObject instances are sent,
            // together with the platform version; the last argument is passed as null.
            var optimizationResult = await fillerPartNestingHandler.OptimizeCuttingPlan(
                selectedObjects
                    .Where(obj => obj is Rhino.DocObjects.CurveObject)
                    .Cast<Rhino.DocObjects.CurveObject>(),
                doc,
                material,
                toolDto,
                RhinoUtilities.GetPlatformVersion(),
                null);

            // A null result ends the run after logging and closing the dialog, so nothing is
            // placed and no part list is written.
            if (optimizationResult == null)
            {
                logger.Log("Error while connecting to server.", Logger.LogLevel.Error);
                this.dialog.Close();
                return;
            }

            (var svg, var sheetCorner, var includeSheet, var cuttingPlanId, var cuttingPlanOptimizationId) = optimizationResult;
            // createNewLayer is false, so placed filler parts are added on the current layer.
            fillerPartNestingHandler.PlaceFillerParts(svg, sheetCorner, doc, includeSheet, createNewLayer: false);

            fillerPartNestingHandler.DisplayNestingResultDialog(cuttingPlanId, cuttingPlanOptimizationId);
            fillerPartNestingHandler.SavePartList(cuttingPlanOptimizationId, RhinoUtilities.GetPath(doc, "telletra_partslist.csv"));

            this.dialog.Close();
        }

        private bool Authenticate()
        {
            var user = this.authenticator.SignInSync(false);

            if (user == null)
            {
                RhinoApp.WriteLine("Authentication error.");
                return false;
            }

            this.authToken = user.AuthorizationToken;
            RhinoApp.WriteLine("Signed in successfully. Welcome " + user.Name + "!");
            return true;
        }
    }
}
