/*
 * Tool settings kept in the plugin's persistent settings. The constructor loads type and size,
 * falling back to the defaults, and Save writes the current values back.
 */
using System;

namespace Telletra.Ui
{
    public class ToolConfig : IPersistentConfig
    {
        public static readonly string DEFAULT_TYPE = "";
        public static readonly int DEFAULT_SIZE = 0;

        /// <summary>
        /// Keys are built by concatenation, giving tool_type and tool_size.
        /// </summary>
        const string TOOL_KEY = "tool";
        const string TYPE_KEY = TOOL_KEY + "_type";
        const string SIZE_KEY = TOOL_KEY + "_size";

        public ToolConfig()
        {
            this.Type = RhinoPluginPlugin.Instance.Settings.GetString(TYPE_KEY, DEFAULT_TYPE);
            this.Size = RhinoPluginPlugin.Instance.Settings.GetInteger(SIZE_KEY, DEFAULT_SIZE);
        }

        /// <summary>
        /// Changes to Type or Size stay in memory until Save is called.
        /// </summary>
        public void Save()
        {
            RhinoPluginPlugin.Instance.Settings.SetString(TYPE_KEY, this.Type);
            RhinoPluginPlugin.Instance.Settings.SetInteger(SIZE_KEY, this.Size);
        }

        public string Type
        {
            get;
            set;
        }

        public int Size
        {
            get;
            set;
        }

        public override string ToString()
        {
            return String.Format("type: {0}, size: {1};", this.Type, this.Size);
        }
    }
}
