/*
 * Signs the user in through the shared AuthenticationWrapper and, on success, opens a modal
 * CodeDialog for that user over the Rhino main window. A failed sign-in ends the command with
 * Failure before any dialog is shown.
 */
using Telletra.Authentication;
using Telletra.Ui;
using Rhino;
using Rhino.Commands;

namespace Telletra.Commands
{
    public class ConnectBuyerCommand : Command
    {
        private readonly AuthenticationWrapper authenticator;

        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed instance.
        /// </summary>
        public static ConnectBuyerCommand Instance { get; private set; }

        public ConnectBuyerCommand()
        {
            Instance = this;
            this.authenticator = AuthenticationWrapper.Instance;
        }

        public override string EnglishName
        {
            get { return "TelletraConnectBuyer"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var user = this.authenticator.SignInSync(false);

            if (user != null)
            {
                RhinoApp.WriteLine("Signed in successfully. Welcome " + user.Name + "!");
            } 
            else
            {
                RhinoApp.WriteLine("Error signing you in. Please try again.");
                return Result.Failure;
            }
            
            var dialog = new CodeDialog(user);
            dialog.ShowModal(EtoHelpers.MainWindow);
            return Result.Success;
        }
    }
}
