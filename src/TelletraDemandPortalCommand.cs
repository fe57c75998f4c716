/*
 * Rhino command that opens the demand portal web address through the operating system and returns
 * Success once the start call returns.
 */
using System.Diagnostics;
using Rhino;
using Rhino.Commands;

namespace Telletra
{
    public class TelletraDemandPortalCommand : Command
    {
        public override string EnglishName => "TelletraDemandPortal";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Process.Start("https://demand.cutplanner.example/");
            return Result.Success;
        }
    }
}
