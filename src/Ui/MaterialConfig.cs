/*
 * Holds the material type, thickness, colour and thickness unit, and persists them in the plugin's
 * settings under keys prefixed with "material". Either a constructor loads the values from
 * settings or the caller passes them in, and Save writes all four back. The unit is stored as its
 * integer enum value. The Types collection supplies the choices for a material-type list.
 */
using Eto.Forms;
using System.Collections.ObjectModel;

namespace Telletra.Ui
{
    public class MaterialConfig : IPersistentConfig
    {
        /// <summary>
        /// This value is also the last entry of Types, so a fresh install with no stored type still
        /// matches an item in the list.
        /// </summary>
        public static readonly string DEFAULT_TYPE = "Please Select";
        public static readonly int DEFAULT_THICKNESS = 0;
        public static readonly string DEFAULT_COLOR = "";
        private const ThicknessType DEFAULT_THICKNESS_UNIT = ThicknessType.Grammature;
        private const string MATERIAL_KEY = "material";
        /// <summary>
        /// The composed keys are "material_type", "material_thickness", "material_color" and
        /// "material_thickness_unit".
        /// </summary>
        private const string TYPE_KEY = MATERIAL_KEY + "_type";
        private const string THICKNESS_KEY = MATERIAL_KEY + "_thickness";
        private const string COLOR_KEY = MATERIAL_KEY + "_color";
        private const string THICKNESS_UNIT_KEY = MATERIAL_KEY + "_thickness_unit";

        /// <summary>
        /// Takes the values as given, neither reading nor writing settings. Call Save to persist
        /// them.
        /// </summary>
        public MaterialConfig(string type, int thickness, string color, ThicknessType thicknessUnit)
        {
            Type = type;
            Thickness = thickness;
            Color = color;
            ThicknessUnit = thicknessUnit;
        }

        /// <summary>
        /// Each value falls back to its default when the key is absent, e.g. with nothing stored
        /// you get "Please Select", 0, "" and Grammature.
        /// </summary>
        public MaterialConfig()
        {
            Type = RhinoPluginPlugin.Instance.Settings.GetString(TYPE_KEY, DEFAULT_TYPE);
            Thickness = RhinoPluginPlugin.Instance.Settings.GetInteger(THICKNESS_KEY, DEFAULT_THICKNESS);
            Color = RhinoPluginPlugin.Instance.Settings.GetString(COLOR_KEY, DEFAULT_COLOR);
            // The stored integer is cast straight back to the enum, so 1 becomes Thickness.
            ThicknessUnit = (ThicknessType)RhinoPluginPlugin.Instance.Settings.GetInteger(THICKNESS_UNIT_KEY, (int)DEFAULT_THICKNESS_UNIT);
        }

        /// <summary>
        /// An instance field, so each MaterialConfig builds its own collection. Every Key equals
        /// its Text.
        /// </summary>
        public ObservableCollection<ListItem> Types = new ObservableCollection<ListItem>(
                new[] {
                    new ListItem { Key = "PVC", Text = "PVC" },
                    new ListItem { Key = "Multiplex", Text = "Multiplex" },
                    new ListItem { Key = "MDF", Text = "MDF" },
                    new ListItem { Key = "HDF", Text = "HDF" },
                    new ListItem { Key = "Stahlblech", Text = "Stahlblech" },
                    new ListItem { Key = "Aluminium", Text = "Aluminium" },
                    new ListItem { Key = "Baumwolle", Text = "Baumwolle" },
                    new ListItem { Key = "Glasfaser", Text = "Glasfaser" },
                    new ListItem { Key = "Carbon", Text = "Carbon" },
                    new ListItem { Key = DEFAULT_TYPE, Text = DEFAULT_TYPE }
                }
            );

        public string Type { get; set; }

        public int Thickness { get; set; }

        public string Color { get; set; }

        public ThicknessType ThicknessUnit { get; set; }

        /// <summary>
        /// Overwrites all four keys. The unit goes in as its enum integer (Grammature 0, Thickness
        /// 1), which the parameterless constructor casts back.
        /// </summary>
        public void Save()
        {
            RhinoPluginPlugin.Instance.Settings.SetString(TYPE_KEY, Type);
            RhinoPluginPlugin.Instance.Settings.SetInteger(THICKNESS_KEY, Thickness);
            RhinoPluginPlugin.Instance.Settings.SetString(COLOR_KEY, Color);
            RhinoPluginPlugin.Instance.Settings.SetInteger(THICKNESS_UNIT_KEY, (int)ThicknessUnit);
        }

        public override string ToString()
        {
            return string.Format("type: {0}, thickness: {1}; color: {2}", Type, Thickness, Color);
        }

        /// <summary>
        /// The declaration order fixes the stored integers, so reordering the members changes the
        /// meaning of units already saved.
        /// </summary>
        public enum ThicknessType
        {
            Grammature,
            Thickness
        }
    }
}
