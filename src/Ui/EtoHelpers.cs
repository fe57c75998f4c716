/*
 * Gives the plugin a lazily cached Eto window for Rhino's main window.
 */
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace Telletra.Ui
{
    public class EtoHelpers
    {
        static Window g_main_window;

        /// <summary>
        /// The handle argument is not used; the result is always RhinoEtoApp.MainWindow.
        /// </summary>
        public static Window GetEtoWindow(System.IntPtr handle)
        {
            return RhinoEtoApp.MainWindow;
        }

        public static Window MainWindow
        {
            get
            {
                // A null result is not stored, so the lookup runs again on the next access.
                return g_main_window ?? (g_main_window = GetEtoWindow(RhinoApp.MainWindowHandle()));
            }
        }

    }
}
