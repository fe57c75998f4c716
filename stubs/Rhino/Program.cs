// Stand-in for the Rhino host program (a CAD system that can't be had here): opens a drawing, sets up
// the Eto platform, creates the plug-in and its commands as Rhino does, runs the commands typed on
// standard input and saves the drawing at the end of input.
//   mono Rhino.exe [--services URL] [--settings DIR] DRAWING
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.UI;
using Telletra.Authentication;
using Command = Rhino.Commands.Command;

namespace RhinoHost
{
    /// <summary>The production sign-in settings with the token URL on the services stand-in.</summary>
    internal class ServicesAuthenticationConstants : ProductionAuthenticationConstants, IAuthenticationConfig
    {
        private readonly string services;
        public ServicesAuthenticationConstants(string services) { this.services = services; }
        string IAuthenticationConfig.RopcTokenUrl => services + "token";
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Rhino loads plug-ins from their .rhp file.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var rhp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, new AssemblyName(e.Name).Name + ".rhp");
                return File.Exists(rhp) ? Assembly.LoadFrom(rhp) : null;
            };
            string services = null, drawing = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--services" && i + 1 < args.Length) services = args[++i];
                else if (args[i] == "--settings" && i + 1 < args.Length) PlugIn.SettingsDirectory = Path.GetFullPath(args[++i]);
                else drawing = args[i];
            }
            if (drawing == null)
            {
                Console.Error.WriteLine("usage: Rhino.exe [--services URL] [--settings DIR] DRAWING");
                return 2;
            }
            Run(services, Path.GetFullPath(drawing));
            return 0;
        }

        private static void Run(string services, string drawing)
        {
            UiThread.Start(Console.In);
            new Application(new TextPlatform());
            RhinoDoc.ActiveDoc = Drawing.Load(drawing);
            if (services != null)
            {
                Telletra.Config.ApiHost = services;
                Telletra.Config.AuthenticationConfig = new ServicesAuthenticationConstants(services);
            }
            var plugInAssembly = typeof(Telletra.RhinoPluginPlugin).Assembly;
            foreach (var type in plugInAssembly.GetTypes().Where(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract)
                .Concat(plugInAssembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract)))
            {
                Activator.CreateInstance(type);
            }
            RhinoApp.WriteLine("Telletra loaded: " + string.Join(", ", Command.Registered.Select(c => c.EnglishName)));
            while (true)
            {
                RhinoApp.WriteLine("Command:");
                var line = UiThread.ReadLine();
                if (line == null) break;
                if (line.Trim().Length == 0) continue;
                RhinoApp.RunScript(line, false);
                // What the command left under way (a result dialog, a parts list) finishes first.
                UiThread.RunUntilQuiet(TimeSpan.FromSeconds(1));
            }
            Drawing.Save(RhinoDoc.ActiveDoc, drawing);
        }
    }
}
