using Rhino.PlugIns;

namespace Telletra
{
    ///<summary>
    /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
    /// class. DO NOT create instances of this class yourself. It is the
    /// responsibility of Rhino to create an instance of this class.</para>
    ///</summary>
    public class RhinoPluginPlugin : PlugIn
    {
        public static RhinoPluginPlugin Instance { get; private set; }

        public RhinoPluginPlugin()
        {
            // Rhino constructs exactly one plug-in object, so the static Instance always refers to
            // that object once loading has finished.
            Instance = this;
        }
    }
}
