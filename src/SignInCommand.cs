/*
 * Rhino command that signs the user in through the shared authentication wrapper and reports the
 * result on the Rhino command line.
 */
using Rhino.Commands;
using Telletra.Authentication;
using Rhino;

namespace Telletra
{
    public class SignInCommand : Command
    {
        private readonly AuthenticationWrapper authenticator;

        /// <summary>
        /// Rhino creates the command; the constructor stores it as the static instance and takes
        /// the shared wrapper, so each run uses the same authentication state.
        /// </summary>
        public SignInCommand()
        {
            Instance = this;
            authenticator = AuthenticationWrapper.Instance;
        }

        ///<summary>The only instance of the SignInCommand command.</summary>
        public static SignInCommand Instance { get; private set; }

        public override string EnglishName => "TelletraSignIn";

        private void logMessage(string message)
        {
        }

        protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            User user = authenticator.SignInSync(false);
            // A null user means no sign-in happened; the command prints an error and returns
            // Failure.
            if (user != null)
            {
                RhinoApp.WriteLine("Signed in successfully. Welcome " + user.Name + "!");
                return Result.Success;
            }
            RhinoApp.WriteLine("Error signing you in. Please try again.");
            return Result.Failure;
        }
    }
}
