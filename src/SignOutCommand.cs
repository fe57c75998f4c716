/*
 * Rhino command that signs the user out through the shared authentication wrapper and reports the
 * outcome on the command line.
 */
using Rhino.Commands;
using Telletra.Authentication;
using Rhino;

namespace Telletra
{
    public class SignOutCommand : Command
    {
        private readonly AuthenticationWrapper authenticator;

        /// <summary>
        /// The constructor stores this command as the static instance and keeps the shared wrapper
        /// it signs out from.
        /// </summary>
        public SignOutCommand()
        {
            Instance = this;
            authenticator = AuthenticationWrapper.Instance;
        }

        ///<summary>The only instance of the SignOutCommand command.</summary>
        public static SignOutCommand Instance { get; private set; }

        public override string EnglishName => "TelletraSignOut";

        private void logMessage(string message)
        {
        }

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            // SignOut reports its outcome as a bool; false leads to an error message and a Failure
            // result.
            if (authenticator.SignOut())
            {
                RhinoApp.WriteLine("Signed out successfully.");
                return Result.Success;
            }
            RhinoApp.WriteLine("Error signing you out. Please try again.");
            return Result.Failure;
        }
    }
}
