/*
 * Main nesting command. RunCommand signs in, collects parts and a sheet from the document,
 * converts the part curves, and then opens NestingSettingsDialog with StartNesting as its
 * callback. StartNesting first shows any server message, then runs the nesting inside one undo
 * record using the material and tool settings. Afterwards it either closes the dialog and shows
 * the result, or resets the dialog and shows an error dialog chosen by error type. The dialog's
 * Closed event cancels the token that the running nest receives.
 */
using Telletra.Authentication;
using Telletra.Api;
using Telletra.Ui;
using Telletra.Util;
using Rhino;
using Rhino.Commands;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Rhino.DocObjects;
using Eto.Forms;
using System;
using Rhino.UI;

namespace Telletra.Commands
{
    public class RegularNestingCommand : Rhino.Commands.Command
    {
        private readonly AuthenticationWrapper authenticator = AuthenticationWrapper.Instance;
        /// <summary>
        /// Replaced on every run in RunCommand. The Closed handler reads this field when it fires,
        /// so it cancels whichever source is current at that moment.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private readonly Logger logger = new Logger();
        private readonly NestingUsageTracker tracker = new NestingUsageTracker();
        private NestingHandler nestingHandler;
        private NestingSettingsDialog dialog;
        private string authToken;

        public override string EnglishName
        {
            get { return "TelletraNest"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            CurveObject sheetCurveObject;

            if (!Authenticate())
            {
                return Result.Failure;
            }

            var geometryInputCollector = new GeometryInputCollector();
            var geometryOptions = new Util.RegularNestingOptions();
            List<CurveObject> curveObjects;

            var partsResult = geometryInputCollector.TryGetParts(doc, ref geometryOptions, out curveObjects);

            // Any non-success status from part collection, including a cancel, is printed and
            // returned unchanged.
            if (partsResult.Status != Result.Success)
            {
                RhinoApp.WriteLine(partsResult.StatusMessage);
                return partsResult.Status;
            }

            var partConverter = new PartConverter(doc.ModelAbsoluteTolerance);

            var partConversionResult = partConverter.CreatePartsFromRhinoCurveObjects(curveObjects, geometryOptions.PartsFromActiveLayerOnly, doc);

            // Curves were collected, but none of them produced a part mapping, so there is nothing
            // to nest.
            if (partConversionResult.PartMapping.Count == 0)
            {
                RhinoApp.WriteLine("Part selection: No parts could be detected.");
                return Result.Failure;
            }

            // The visualizer is disposed on every exit from this block, including the early
            // returns for sheet errors.
            using (var partSelectionVisualizer = new PartSelectionVisualizer())
            {
                partSelectionVisualizer.CreateGeometryLayer(partConversionResult, doc);

                var result = geometryInputCollector.TryGetSheet(doc, ref geometryOptions, out sheetCurveObject);

                if (result.Status != Result.Success)
                {
                    RhinoApp.WriteLine(result.StatusMessage);
                    return result.Status;
                }

                // The sheet must not be one of the part curves. Object ids are compared, so
                // picking the same curve for both fails the command.
                if (curveObjects.Any(o => o.Id == sheetCurveObject.Id))
                {
                    RhinoApp.WriteLine("Error: Selected sheet was also selected as part.");
                    return Result.Failure;
                }
            }

            this.nestingHandler = new NestingHandler(partConversionResult, sheetCurveObject, geometryOptions, this.authToken);
            this.dialog = new NestingSettingsDialog(StartNesting);
            this.cancellationTokenSource = new CancellationTokenSource();
            // Closing the dialog for any reason, including the Close after a successful nest,
            // cancels the token passed to Nest.
            this.dialog.Closed += (s, e) => cancellationTokenSource.Cancel();
            var notificationResult = this.dialog.ShowModal(EtoHelpers.MainWindow);

            if (notificationResult != DialogResult.Ok)
            {
                return Result.Cancel;
            }

            return Result.Success;
        }

        /// <summary>
        /// Called by the settings dialog with the chosen configs. A failure while fetching or
        /// showing the server message is only logged, and nesting continues.
        /// </summary>
        private async void StartNesting(NestingConfig nestingConfig, MaterialConfig materialConfig, ToolConfig toolConfig)
        {
            NestingResult result;

            try 
            {
                var messageHandler = new UserMessageHandler();
                var message = await messageHandler.GetMessage(this.authToken);

                if (message != null)
                {
                    RhinoApp.WriteLine(message.Title + ": " + message.Body + " " + message.LearnMoreUrl);
                    await new UserMessageDialog(message).ShowModalAsync(EtoHelpers.MainWindow);
                }
            }
            catch (Exception e)
            {
                this.logger.Log("Error while fetching messages.", Logger.LogLevel.Error);
                this.logger.Log(e.ToString(), Logger.LogLevel.Error);
            }

            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // All document changes made by Nest fall between BeginUndoRecord and EndUndoRecord, so
            // they undo as one step. The catch below ensures EndUndoRecord is reached even when
            // Nest throws.
            uint undoIndex = doc.BeginUndoRecord("TelletraNesting");

            try 
            {
                // Values equal to their config defaults are sent as null, and so is an empty
                // material type. For example, a tool whose Size equals ToolConfig.DEFAULT_SIZE (0)
                // is sent with a null size, while a Size of 6 is sent as 6.
                var materialDto = new MaterialDto(materialConfig.Type == MaterialConfig.DEFAULT_TYPE || string.IsNullOrEmpty(materialConfig.Type) ? null : materialConfig.Type,
                    materialConfig.Thickness == MaterialConfig.DEFAULT_THICKNESS ? (int?)null : materialConfig.Thickness,
                    materialConfig.Color == MaterialConfig.DEFAULT_COLOR ? null : materialConfig.Color);
                var toolDto = new ToolDto(toolConfig.Type == ToolConfig.DEFAULT_TYPE ? null : toolConfig.Type, (toolConfig.Size == ToolConfig.DEFAULT_SIZE ? null : (int?)toolConfig.Size)); 

                result = await this.nestingHandler.Nest(doc, nestingConfig, materialDto, toolDto, UpdateProgress, RhinoUtilities.GetPlatformVersion(), this.cancellationTokenSource.Token);

                if (result.Success)
                {
                    this.tracker.IncreaseNestingCount();
                }
            }
            catch (Exception e)
            {
                // Any exception becomes an Other error, so the switch below handles it the same
                // way as a reported failure.
                this.logger.Log("Error while executing command.", Logger.LogLevel.Error);
                this.logger.Log(e.ToString(), Logger.LogLevel.Error);
                result = new NestingResult(new NestingError(ErrorType.Other, "Error while executing command."));
            }

            doc.EndUndoRecord(undoIndex);

            // On failure the dialog is reset rather than closed, and a dialog matching the error
            // type is shown. An error type not listed in the switch throws
            // ArgumentOutOfRangeException.
            if (!result.Success)
            {
                this.dialog.Reset();

                switch (result.Error.Type)
                {
                    case ErrorType.PaymentRequired:
                        await new PaymentDialog().ShowModalAsync(EtoHelpers.MainWindow);
                        break;
                    case ErrorType.UpdateRequired:
                        Dialogs.ShowMessage(result.Error.Message, "Nesting aborted!");
                        break;
                    case ErrorType.Other:
                        Dialogs.ShowMessage(result.Error.Message, "Error while Nesting, check command line for details!");
                        break;
                    case ErrorType.TemporaryNestingLimitReached:
                        Dialogs.ShowMessage(result.Error.Message, "Temporary nesting limit reached!");
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            else
            {
                this.dialog.Close();
            }

            if (result.Success)
            {
                var fillerPartNestingHandler = new FillerPartNestingHandler(authToken);
                // The explicit casts require both ids to be present on a successful result.
                await fillerPartNestingHandler.DisplayNestingResultDialog((Guid)result.CuttingPlanId, (Guid)result.CuttingPlanOptimizationId);
            }
        }

        /// <summary>
        /// Passed to Nest as its progress callback; it always shows the same text.
        /// </summary>
        private void UpdateProgress()
        {
            this.dialog.SetProgress("Filling up space...");
        }

        private bool Authenticate()
        {
            // The trial flag passed to SignInSync is true while the tracker reports at least one
            // remaining nesting.
            var isRunningInTrial = this.tracker.GetRemainingNestings() > 0;
            this.logger.Log(string.Format("{0} nestings remaining.", this.tracker.GetRemainingNestings()), Logger.LogLevel.Debug);

            var signInResult = this.authenticator.SignInSync(isRunningInTrial);

            if (signInResult == null)
            {
                RhinoApp.WriteLine("Authentication error.");
                return false;
            }

            this.authToken = signInResult.AuthorizationToken;
            RhinoApp.WriteLine("Signed in successfully. Welcome " + signInResult.Name + "!");
            return true;
        }
    }
}
