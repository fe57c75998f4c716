/*
 * Modal sign-in dialog whose result is the TokenResponse from a username and password request, or
 * null when it is cancelled. The text boxes are bound to a UserCredentials object, and editing
 * either field clears the error label. Signing in validates the fields, replaces the content with
 * a spinner and requests a token on a worker thread. It then either closes with the response or
 * restores the form and shows an error chosen by the response's error type.
 */
using Eto.Drawing;
using Eto.Forms;
using Telletra.Authentication;
using Telletra.Util;
using System;
using System.Threading.Tasks;

namespace Telletra.Ui
{
    public class SignInDialog : Dialog<TokenResponse>
    {
        private const string TITLE = "Sign In";
        private const string NO_USER_DATA = "Please enter your username and password!";

        /// <summary>
        /// Filled through the two text bindings and passed unchanged to the token request.
        /// </summary>
        private RopcAuthenticationService.UserCredentials userCredentials;
        private readonly IAuthenticationConfig authenticationConfig;
        private readonly Label messageBox;

        private readonly Spinner spinner;
        private readonly TableLayout loginLayout;

        public SignInDialog()
        {
            this.userCredentials = new RopcAuthenticationService.UserCredentials();
            this.authenticationConfig = Config.AuthenticationConfig;

            Padding = new Padding(5);
            Resizable = false;
            // Null stays the result when the dialog closes without a successful sign-in, for
            // example through Cancel.
            Result = null;
            Title = TITLE;
            WindowStyle = WindowStyle.Default;

            var infoLabel = new Label { Text = "Please register below or sign in to continue:" };
            var registerButton = new Button { Text = "Register!" };
            registerButton.Click += (s, e) =>
            {
                System.Diagnostics.Process.Start(authenticationConfig.SignInRegisterUrl);
            };

            var usernameLabel = new Label { Text = "Email: " };
            var usernameField = new TextBox();
            // The setter lambdas read messageBox, which is assigned further down. They only run
            // after the user edits a field, by which time the constructor has finished.
            usernameField.TextBinding.Bind(() => userCredentials.UserName, value => { userCredentials.UserName = value; messageBox.Text = ""; });

            var passwordLabel = new Label { Text = "Password: " };
            var passwordField = new PasswordBox();
            passwordField.TextBinding.Bind(() => userCredentials.Password, value => {
                userCredentials.Password = value; messageBox.Text = "";
            });

            DefaultButton = new Button { Text = "Sign in" };
            DefaultButton.Click += OnClickSignIn;

            AbortButton = new Button { Text = "Cancel" };
            AbortButton.Click += (sender, e) => Close(null);

            var fieldLayout = new TableLayout
            {
                Padding = new Padding(5, 10, 5, 5),
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow( null, infoLabel, null ),
                    new TableRow( null, registerButton, null ),
                    new TableRow( usernameLabel, usernameField, null ),
                    new TableRow( passwordLabel, passwordField, null ),
                }
            };

            // Shown in place of the whole form while the token request runs.
            spinner = new Spinner { Enabled = true, Visible = true };

            messageBox = new Label
            {
                Text = "",
                TextColor = Colors.Red,
                TextAlignment = TextAlignment.Center
            };

            var buttonLayout = new TableLayout
            {
                Padding = new Padding(5, 10, 5, 5),
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(null, DefaultButton, AbortButton, null),
                }
            };

            loginLayout = new TableLayout
            {
                Padding = new Padding(5),
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(fieldLayout),
                    new TableRow(messageBox),
                    new TableRow(buttonLayout)
                }
            };

            Content = loginLayout;

            usernameField.Focus();
        }

        private async void OnClickSignIn(object sender, EventArgs e)
        {
            // Whitespace is rejected only for the username. A password of a single space passes,
            // while an empty password does not.
            if (string.IsNullOrEmpty(userCredentials.Password) || string.IsNullOrWhiteSpace(userCredentials.UserName))
            {
                messageBox.Text = NO_USER_DATA;
                return;
            }
            else
            {
                messageBox.Text = "";
            }

            // Swapping Content removes the form and its buttons from view until the request
            // finishes.
            Content = spinner;

            var authenticationService = new RopcAuthenticationService();
            // Task.Run keeps the token request off the UI thread, and the await resumes here to
            // update the dialog.
            var tokenResponse = await Task.Run(() => authenticationService.GetTokenUsingCredentials(userCredentials));

            if (!tokenResponse.IsError)
            {
                Close(tokenResponse);
                return;
            }

            // The form is restored before the error is shown, so the user can correct the
            // credentials and try again; the entered values remain in userCredentials.
            Content = loginLayout;
            // Protocol and Exception errors get their own text; every other error type falls back
            // to the unknown-error description.
            switch (tokenResponse.ErrorType)
            {
                case IdentityModel.Client.ResponseErrorType.Protocol:
                    messageBox.Text = TokenResponse.PROTOCOL_ERROR_DESCRIPTION;
                    break;
                case IdentityModel.Client.ResponseErrorType.Exception:
                    messageBox.Text = TokenResponse.EXCEPTION_ERROR_DESCRIPTION;
                    break;
                default:
                    messageBox.Text = TokenResponse.UNKNOWN_ERROR_DESCRIPTION;
                    break;
            }
        }
    }
}
