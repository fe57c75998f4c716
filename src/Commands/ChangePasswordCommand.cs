/*
 * Console command that opens the configured change-password URL with the system's default handler
 * through Process.Start. It reports the outcome on the Rhino command line and returns Failure when
 * starting the process throws.
 */
using System;
using Telletra.Authentication;
using Rhino;
using Rhino.Commands;

namespace Telletra.Commands
{
    public class ChangePasswordCommand : Command
    {
        /// <summary>
        /// Read once from Config when the command object is created.
        /// </summary>
        private readonly IAuthenticationConfig authenticationConfig = Config.AuthenticationConfig;

        public override string EnglishName
        {
            get { return "TelletraChangePassword"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                System.Diagnostics.Process.Start(this.authenticationConfig.ChangePasswordUrl);
                RhinoApp.WriteLine("Opened default browser for password change.");
                return Result.Success;
            }
            catch (Exception)
            {
                RhinoApp.WriteLine("Error opening default browser for password change.");
                return Result.Failure;
            }
        }
    }
}
