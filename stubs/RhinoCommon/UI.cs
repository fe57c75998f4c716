// Stand-in for RhinoCommon's UI part (Rhino is a CAD host that can't be had here).
using Eto.Forms;

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        private static Form mainWindow;
        public static Window MainWindow => mainWindow ?? (mainWindow = new Form { Title = "Rhino" });
    }

    public static class Dialogs
    {
        public static void ShowMessage(string message, string title)
        {
            RhinoApp.WriteLine("[" + title + "] " + message);
        }
    }
}
