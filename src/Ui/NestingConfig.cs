/*
 * Holds the nesting settings: part spacing, part-to-sheet spacing, rotation steps and sheet
 * shrinking, persisted in the plugin's settings. The constructor loads every value, with a default
 * for each missing key. Save writes them back. The two enums are never stored directly: each
 * passes through a private int mapping on save and back through its inverse on load, and unknown
 * integers fall back to the defaults. The static label collections give list items whose keys are
 * the enum member names.
 */
using Eto.Forms;
using System.Collections.ObjectModel;

namespace Telletra.Ui
{
    public class NestingConfig : IPersistentConfig
    {
        public enum RotationStepsOption { Step180, Step90, Step45, StepFreely };

        public enum SheetShrinkingOption { No, XDirection, YDirection, Both };

        /// <summary>
        /// Used when the settings hold no value. The distances are plain integers; their unit is
        /// not defined in this class.
        /// </summary>
        private static int DEFAULT_PART_DISTANCE = 20;
        private static int DEFAULT_PART_SHEET_DISTANCE = 20;
        private static RotationStepsOption DEFAULT_ROTATION_STEPS = RotationStepsOption.Step90;
        /// <summary>
        /// Also seeds the SheetShrinking initializer below, which runs before the constructor body
        /// and is then overwritten by the loaded value.
        /// </summary>
        private static SheetShrinkingOption defaultSheetShrinking = SheetShrinkingOption.XDirection;

        public SheetShrinkingOption SheetShrinking { get; set; } = defaultSheetShrinking;

        private static readonly string PART_DISTANCE_KEY = "part_distance";
        private static readonly string PART_SHEET_DISTANCE_KEY = "part_sheet_distance";
        private static readonly string ROTATION_STEPS_KEY = "rotation_steps";
        private static readonly string SHEET_SHRINKING_KEY = "sheet_shrinking";
        /// <summary>
        /// Reads four keys. A missing rotation key resolves as default Step90 → 4 → stored-value
        /// lookup 4 → Step90, so a missing key and a stored default give the same result.
        /// </summary>
        public NestingConfig()
        {
            PartDistance = RhinoPluginPlugin.Instance.Settings.GetInteger(PART_DISTANCE_KEY, DEFAULT_PART_DISTANCE);
            PartSheetDistance = RhinoPluginPlugin.Instance.Settings.GetInteger(PART_SHEET_DISTANCE_KEY, DEFAULT_PART_SHEET_DISTANCE);
            // A stored 8 gives Step45. A stored 3 matches no case and gives Step90.
            RotationSteps = IntAsRotationSteps(RhinoPluginPlugin.Instance.Settings.GetInteger(ROTATION_STEPS_KEY, RotationStepsAsInt(DEFAULT_ROTATION_STEPS)));
            SheetShrinking =
                IntAsSheetShrinking(RhinoPluginPlugin.Instance.Settings.GetInteger(SHEET_SHRINKING_KEY, SheetShrinkingAsInt(defaultSheetShrinking)));
        }


        /// <summary>
        /// Writes all four keys, converting the enums through the same mappings the constructor
        /// reverses.
        /// </summary>
        public void Save()
        {
            RhinoPluginPlugin.Instance.Settings.SetInteger(PART_DISTANCE_KEY, PartDistance);
            RhinoPluginPlugin.Instance.Settings.SetInteger(PART_SHEET_DISTANCE_KEY, PartSheetDistance);
            RhinoPluginPlugin.Instance.Settings.SetInteger(ROTATION_STEPS_KEY, RotationStepsAsInt(RotationSteps));
            RhinoPluginPlugin.Instance.Settings.SetInteger(SHEET_SHRINKING_KEY, SheetShrinkingAsInt(SheetShrinking));
        }

        public int PartDistance { get; set; }
        public int PartSheetDistance { get; set; }
        public RotationStepsOption RotationSteps { get; set; }

        public int RotationStepsAsInt()
        {
            return RotationStepsAsInt(RotationSteps);
        }

        /// <summary>
        /// The results are 2, 4 and 8 for 180°, 90° and 45°, which is 360 divided by the step
        /// angle. StepFreely maps to 360. The default branch only catches values outside the four
        /// members, e.g. (RotationStepsOption)9 returns 4.
        /// </summary>
        public static int RotationStepsAsInt(RotationStepsOption rotationSteps)
        {
            switch (rotationSteps)
            {
                case RotationStepsOption.Step180:
                    return 2;
                case RotationStepsOption.Step90:
                    return 4;
                case RotationStepsOption.Step45:
                    return 8;
                case RotationStepsOption.StepFreely:
                    return 360;
                default:
                    return RotationStepsAsInt(DEFAULT_ROTATION_STEPS);
            }
        }

        /// <summary>
        /// Inverse of RotationStepsAsInt for 2, 4, 8 and 360. Every other integer gives Step90.
        /// </summary>
        private static RotationStepsOption IntAsRotationSteps(int i)
        {
            switch (i)
            {
                case 2:
                    return RotationStepsOption.Step180;
                case 4:
                    return RotationStepsOption.Step90;
                case 8:
                    return RotationStepsOption.Step45;
                case 360:
                    return RotationStepsOption.StepFreely;
                default:
                    return DEFAULT_ROTATION_STEPS;
            }
        }

        /// <summary>
        /// The public, argument-free way to get the shrinking code, because the static overload is
        /// private.
        /// </summary>
        public int SheetShrinkingAsInt()
        {
            return SheetShrinkingAsInt(SheetShrinking);
        }

        /// <summary>
        /// The codes 0 to 3 follow the enum's declaration order. An out-of-range enum value maps to
        /// 1, the code for XDirection.
        /// </summary>
        private static int SheetShrinkingAsInt(SheetShrinkingOption sheetShrinking)
        {
            switch (sheetShrinking)
            {
                case SheetShrinkingOption.No:
                    return 0;
                case SheetShrinkingOption.XDirection:
                    return 1;
                case SheetShrinkingOption.YDirection:
                    return 2;
                case SheetShrinkingOption.Both:
                    return 3;
                default:
                    return SheetShrinkingAsInt(defaultSheetShrinking);
            }
        }

        /// <summary>
        /// Inverse of SheetShrinkingAsInt. Any integer other than 0 to 3, e.g. -1 or 7, gives
        /// XDirection.
        /// </summary>
        private static SheetShrinkingOption IntAsSheetShrinking(int i)
        {
            switch (i)
            {
                case 0:
                    return SheetShrinkingOption.No;
                case 1:
                    return SheetShrinkingOption.XDirection;
                case 2:
                    return SheetShrinkingOption.YDirection;
                case 3:
                    return SheetShrinkingOption.Both;
                default:
                    return defaultSheetShrinking;
            }
        }

        public override string ToString()
        {
            return string.Format("part distance: {0}; part sheet distance: {1}; rotation steps: {2}",
                PartDistance, PartSheetDistance, RotationSteps);
        }

        /// <summary>
        /// Static and shared by all instances. Each Key is the member name, e.g. "Step90", so it
        /// matches RotationSteps.ToString().
        /// </summary>
        public static ObservableCollection<ListItem> RotationStepsLabels = new ObservableCollection<ListItem>(new[]
{
            new ListItem {Key = RotationStepsOption.Step180.ToString(), Text = "180°"},
            new ListItem {Key = RotationStepsOption.Step90.ToString(), Text = "90°"},
            new ListItem {Key = RotationStepsOption.Step45.ToString(), Text = "45°"},
            new ListItem {Key = RotationStepsOption.StepFreely.ToString(), Text = "free"}
        });

        /// <summary>
        /// Keys follow the same pattern, e.g. "XDirection", so they match
        /// SheetShrinking.ToString().
        /// </summary>
        public static ObservableCollection<ListItem> SheetShrinkingLabels = new ObservableCollection<ListItem>(new[]
{
            new ListItem {Key = SheetShrinkingOption.No.ToString(), Text = "No shrinking"},
            new ListItem {Key = SheetShrinkingOption.XDirection.ToString(), Text = "in x direction"},
            new ListItem {Key = SheetShrinkingOption.YDirection.ToString(), Text = "in y direction"},
            new ListItem {Key = SheetShrinkingOption.Both.ToString(), Text = "in both directions"}
        });
    }
}
