/*
 * Builds a modal settings form for a nesting run and hands the collected settings to a callback
 * supplied by the caller. The dialog creates three config objects and shares them with its
 * controls through two-way bindings or change handlers, so each edit is written straight into
 * them. Pressing Start Nesting swaps the button row for an indeterminate progress row, saves all
 * three configs and invokes the callback with those same instances. During the run the caller can
 * change the progress text through SetProgress, and must call Reset to bring the button back for
 * another run.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Telletra.Ui
{
    class NestingSettingsDialog : Eto.Forms.Dialog<DialogResult>
    {
        /// <summary>
        /// Receives the three live config objects when nesting starts; it is invoked with no null
        /// check, so the constructor must be given a non-null delegate.
        /// </summary>
        private Action<NestingConfig, MaterialConfig, ToolConfig> StartNestingCallback;
      
        /// <summary>
        /// These instances live as long as the dialog; the controls write into them, and these same
        /// references are passed to the callback.
        /// </summary>
        NestingConfig nestingConfig = new NestingConfig();
        MaterialConfig materialConfig = new MaterialConfig();
        ToolConfig toolConfig = new ToolConfig();

        NumericStepper partDistanceInput;
        NumericStepper partSheetDistanceInput;
        NumericStepper rotationStepsInput;
        DropDown rotationStepsDropDown;
        DropDown sheetShrinkingDropDown;
        ProgressBar progressBar;
        Button startNestingButton;
        TableLayout progressLayout;
        TableLayout buttonLayout;
        Label progressLabel;
        Label materialThicknessLabel;
        Label materialThicknessUnitLabel;
        DynamicLayout layout;
        
       

        // Generic Material Settings
        CheckBox materialCheckbox;
        const bool SHOW_MATERIAL_SETTINGS = false;
        RadioButtonList thicknessRadioButtons;

        // Generic Tool Settings
        CheckBox toolCheckbox;
        const bool SHOW_TOOL_SETTINGS = false;

        public NestingSettingsDialog(Action<NestingConfig, MaterialConfig, ToolConfig> startNestingCallback)
        {

            StartNestingCallback = startNestingCallback;

            startNestingButton = new Button { Text = "Start Nesting" };
            startNestingButton.Focus();
            startNestingButton.Click += (sender, e) => this.OnStartNestingButton();

            // ui elements
            Title = "Nesting Settings";
            Maximizable = false;
            Minimizable = false;
            Padding = new Padding(5);
            Resizable = true;
            ShowInTaskbar = false;
            WindowStyle = Eto.Forms.WindowStyle.Default;

            // nesting label
            Eto.Forms.Label partDistanceLabel = new Eto.Forms.Label { Text = "Minimum distance between parts:" };
            // The cast in the binding setter truncates toward zero, so a stepper value of 20.9
            // would be stored as 20; the 0 to 100 range bounds what reaches the config.
            partDistanceInput = new NumericStepper { Value = 20, MinValue = 0, MaxValue = 100 };
            partDistanceInput.ValueBinding.Bind(
                () => nestingConfig.PartDistance,
                d => nestingConfig.PartDistance = (int)d
            );

            Eto.Forms.Label partDistanceUnitLabel = new Eto.Forms.Label { Text = "mm", TextAlignment = Eto.Forms.TextAlignment.Left };

            Eto.Forms.Label partSheetDistanceLabel = new Eto.Forms.Label { Text = "Minimum distance between parts and sheet:" };
            partSheetDistanceInput = new NumericStepper { Value = 20, MinValue = 0, MaxValue = 100 };
            partSheetDistanceInput.ValueBinding.Bind(
                () => nestingConfig.PartSheetDistance,
                d => nestingConfig.PartSheetDistance = (int)d
                );


            Eto.Forms.Label partSheetDistanceUnitLabel = new Eto.Forms.Label { Text = "mm", TextAlignment = Eto.Forms.TextAlignment.Left };

            Eto.Forms.Label rotationStepsLabel = new Eto.Forms.Label { Text = "Rotation steps:" };
            // SelectedIndex 1 preselects the second label. The binding turns the selected key back
            // into the enum with Enum.Parse, so each entry in RotationStepsLabels must spell an
            // enum member name exactly, or parsing throws an ArgumentException.
            rotationStepsDropDown = new DropDown { DataStore = NestingConfig.RotationStepsLabels, SelectedIndex = 1 };
            rotationStepsDropDown.SelectedKeyBinding.Bind(
                () => nestingConfig.RotationSteps.ToString(),
                d => nestingConfig.RotationSteps = (NestingConfig.RotationStepsOption)Enum.Parse(typeof(NestingConfig.RotationStepsOption), d)
            );

            Eto.Forms.Label sheetShrinkingLabel = new Eto.Forms.Label { Text = "Sheet shrinking:" };
            // Same rule as the rotation drop-down: each entry in SheetShrinkingLabels must match a
            // SheetShrinkingOption member name for Enum.Parse to succeed.
            sheetShrinkingDropDown = new DropDown { DataStore = NestingConfig.SheetShrinkingLabels, SelectedIndex = 1 };
            sheetShrinkingDropDown.SelectedKeyBinding.Bind(
                () => nestingConfig.SheetShrinking.ToString(),
                d => nestingConfig.SheetShrinking = (NestingConfig.SheetShrinkingOption)Enum.Parse(typeof(NestingConfig.SheetShrinkingOption), d)
            );

            Label materialTypeLabel = new Label { Text = "Material type:" };
            // The initial text comes from the config's current type. TextChanged copies the text
            // on every change, so a name typed by hand that is not in Types is kept as well.
            ComboBox materialTypeInput = new ComboBox() { DataStore = materialConfig.Types, Text = materialConfig.Type};
            materialTypeInput.TextChanged += delegate (object sender, EventArgs args) {
                materialConfig.Type = materialTypeInput.Text;
            };

            // These two labels are fields and are created before the radio list, because
            // updateThicknessLabels rewrites their text and would hit null if it ran earlier.
            materialThicknessLabel = new Eto.Forms.Label { Text = "Material thickness:" };
            var materialThicknessInput = new NumericStepper { Value = 20, MinValue = 0, MaxValue = 1000 };
            materialThicknessUnitLabel = new Eto.Forms.Label { Text = "mm", TextAlignment = Eto.Forms.TextAlignment.Left };

            materialThicknessInput.ValueBinding.Bind(
                () => materialConfig.Thickness,
                d => materialConfig.Thickness = (int)d
            );

            thicknessRadioButtons = new Eto.Forms.RadioButtonList {  Spacing = new Size(5, 5) };
            thicknessRadioButtons.Items.Add("Grammature");
            thicknessRadioButtons.Items.Add("Thickness");
            // The handler is attached before SelectedIndex is assigned, so assigning the saved
            // unit already relabels the thickness row.
            thicknessRadioButtons.SelectedKeyChanged += delegate(object sender, EventArgs e) {
                updateThicknessLabels();
            };
            // The enum's numeric value is used as the item position. updateThicknessLabels maps
            // position 0 to Grammature and any other position to Thickness, so the enum order must
            // match the item order for the saved unit to survive the round trip.
            thicknessRadioButtons.SelectedIndex = (int)materialConfig.ThicknessUnit;
            thicknessRadioButtons.Orientation = Orientation.Vertical;
            // Called explicitly so the labels match the unit even when the assignment above raises
            // no change event.
            updateThicknessLabels();

            Label materialColorLabel = new Label { Text = "Material color:"};

            TextBox materialColor = new TextBox();
            materialColor.TextBinding.Bind(
                () => materialConfig.Color,
                value => materialConfig.Color = value
                );

            Label toolTypeLabel = new Label { Text = "Tool type:" };
            TextBox toolType = new TextBox();
            toolType.TextBinding.Bind(
                () => toolConfig.Type,
                value => toolConfig.Type = value
                );

            Label toolSizeLabel = new Label { Text = "Tool size:" };
            NumericStepper toolSizeInput = new NumericStepper { MinValue = 0, MaxValue = 50};
            Label toolSizeUnitLabel = new Label { Text = "mm", TextAlignment = Eto.Forms.TextAlignment.Left };
            toolSizeInput.ValueBinding.Bind(
                () => toolConfig.Size,
                d => toolConfig.Size = (int)d
                );


            // Progress
            progressLabel = new Label { Text = "Nesting in progress...", TextAlignment = Eto.Forms.TextAlignment.Left, Visible = false };

            // Sections
            
            var nestingSettingsExpander = new Expander
            {
                Expanded = true,
                Content = new TableLayout
                {
                    Padding = new Padding(5, 10, 5, 5),
                   
                    Spacing = new Size(5, 5),
                    Rows = {
                        new TableRow(partDistanceLabel, partDistanceInput, partDistanceUnitLabel),
                        new TableRow(partSheetDistanceLabel, partSheetDistanceInput, partSheetDistanceUnitLabel),
                        new TableRow(rotationStepsLabel, rotationStepsDropDown),
                        new TableRow(sheetShrinkingLabel, sheetShrinkingDropDown),
                    }
                },
                Header = new Label { Text = "Nesting Settings"} 
            };
            // The material and tool sections start collapsed, but their values are still bound and
            // still passed to the callback.
            var materialSettingsExpander = new Expander
            {
                Expanded = false,
                Content = new TableLayout
                {
                    Padding = new Padding(5, 10, 5, 5),
                    Spacing = new Size(5, 5),
                    Rows = {
                        new TableRow(materialTypeLabel, materialTypeInput),
                        new TableRow(materialThicknessLabel, materialThicknessInput, materialThicknessUnitLabel),
                        new TableRow(new TableCell(), thicknessRadioButtons),                        
                        new TableRow(materialColorLabel, materialColor)
                    }
                },
                Header = new Label { Text = "Material Settings"} 
            };

            var toolSettingsExpander = new Expander
            {
                Expanded = false,
                Content = new TableLayout
                {
                    Padding = new Padding(5, 10, 5, 5),
                    Spacing = new Size(5, 5),
                    Rows = {
                        new TableRow(toolTypeLabel, toolType),
                        new TableRow(toolSizeLabel, toolSizeInput, toolSizeUnitLabel)
                    }
                },
                Header = new Label { Text = "Tool Settings"} 
            };


            // Buttons
            buttonLayout = new TableLayout
            {
                Padding = new Padding(5, 10, 5, 5),
                Spacing = new Size(20, 5),
                Rows = {
                    new TableRow(startNestingButton)
                }
            };

            // Progress
            progressLabel = new Label { Text = "Nesting in progress", TextAlignment = Eto.Forms.TextAlignment.Left };
            // Indeterminate because no fraction of completed work is reported; SetProgress changes
            // only the label text.
            progressBar = new ProgressBar { Indeterminate = true, Visible = true };
            progressLayout = new TableLayout
            {
                Padding = new Padding(5, 10, 5, 5),
                Spacing = new Size(5, 5),
                Rows = {
                    new TableRow(progressLabel, progressBar)                        
                }
            };
            

            // Final Dialog Layout
            layout = new DynamicLayout
            {
                Padding = new Padding(5),
                Spacing = new Size(5, 5)
            };
            layout.Add(nestingSettingsExpander);
            layout.Add(materialSettingsExpander);
            layout.Add(toolSettingsExpander);            
            // The progress row and the button row sit below the sections, and only one of them is
            // visible at a time; OnStartNestingButton and Reset toggle them.
            layout.AddRow(new TableRow(progressLayout));
            layout.AddRow(new TableRow(buttonLayout));
            layout.AddSpace(); // Resize when hiding and expanding
            
            // Dialog Container
            Content = new Scrollable() { 
                Content = layout
            };
            // A size of -1 in both dimensions lets the dialog size itself from its content instead
            // of using a fixed size.
            Size = new Size(-1, -1);

            // Initial Visibilies
            progressLayout.Visible = false;

            // Pressing Enter triggers Start Nesting.
            this.DefaultButton = startNestingButton;
            // Focus ends on the first distance field, which replaces the earlier focus request on
            // the start button.
            partDistanceInput.Focus();
        }

        /// <summary>
        /// Treats the radio list as the source of truth for the unit. It writes the chosen unit
        /// into materialConfig and swaps both labels: index 0 gives "Material grammature:" with
        /// g/m2, and index 1 gives "Material thickness:" with mm.
        /// </summary>
        private void updateThicknessLabels()
        {
            if (thicknessRadioButtons.SelectedIndex == 0) {
                materialConfig.ThicknessUnit = MaterialConfig.ThicknessType.Grammature;
                materialThicknessLabel.Text = "Material grammature:";
                materialThicknessUnitLabel.Text = "g/m2";
            } else {
                materialConfig.ThicknessUnit = MaterialConfig.ThicknessType.Thickness;
                materialThicknessLabel.Text = "Material thickness:";
                materialThicknessUnitLabel.Text = "mm";
            }
        }
        
        /// <summary>
        /// Persists the three configs in turn before the callback runs, so the stored settings
        /// match what nesting receives.
        /// </summary>
        private void SaveConfigs()
        {
            nestingConfig.Save();
            materialConfig.Save();
            toolConfig.Save();
        }
        
        /// <summary>
        /// Only the label text changes; Invalidate asks the dialog to repaint so the new text
        /// shows.
        /// </summary>
        public void SetProgress(string s)
        {
            progressLabel.Text = s;
            Invalidate();
        }

        /// <summary>
        /// The button is disabled and the progress row shown before the save and the callback, so a
        /// second click cannot start another run. Invoke is synchronous, so this handler returns
        /// only after the callback does.
        /// </summary>
        protected void OnStartNestingButton()
        {
            startNestingButton.Enabled = false;
            progressLayout.Visible = true;
            buttonLayout.Visible = false;
            SaveConfigs();
            StartNestingCallback.Invoke(nestingConfig, materialConfig, toolConfig);
        }

        /// <summary>
        /// Undoes the UI changes made by OnStartNestingButton so another run can start; the configs
        /// keep their last values.
        /// </summary>
        public void Reset()
        {
            startNestingButton.Enabled = true;
            buttonLayout.Visible = true;
            progressLayout.Visible = false;
        }
    }

}
