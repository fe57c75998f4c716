/*
 * Lets the user enter an invite code and redeems it through CutterNestingApiAdapter, using the
 * signed-in user's authorization token. When the request succeeds, the dialog closes with
 * DialogResult.Ok. On any other status the form comes back with the server's reason phrase in red
 * above it. A spinner replaces the form while the request runs.
 */
using Eto.Drawing;
using Eto.Forms;
using Telletra.Api;
using Telletra.Authentication;
using System;

namespace Telletra.Ui
{
    internal class CodeDialog : Dialog<DialogResult>
    {
        private readonly string INPUT_LABEL = "In order to use filler parts provided by one of your partners ask them to send their invite code and enter it below:";
        private readonly DynamicLayout layout;

        /// <summary>
        /// user.AuthorizationToken is read once, here. ApiAdapter is a public settable property and
        /// the click handler reads it at click time, so an adapter assigned after construction is
        /// the one that gets used.
        /// </summary>
        public CodeDialog(User user)
        {
            Title = "Connect a Buyer";
            Maximizable = false;
            Minimizable = false;
            Padding = new Padding(5);
            Resizable = false;
            ApiAdapter = new CutterNestingApiAdapter(user.AuthorizationToken);

            var messageBox = new Label { Text = "", TextColor = Colors.Red, TextAlignment = TextAlignment.Center };
            var codeText = new Label { Text = INPUT_LABEL };
            var code = "";
            var textBox = new TextBox();
            // The setter clears any earlier error each time the text changes, so a failed
            // attempt's message disappears as soon as the user edits the code. The local `code` is
            // the value the OK handler later sends.
            textBox.TextBinding.Bind(() => code, value =>
            {
                messageBox.Text = "";
                code = value;
            });
            var spinner = new Spinner { Enabled = true, Visible = true };
            var okBtn = new Button { Text = "Ok" };
            // The handler reads the `layout` field when it runs, not when it is attached. The
            // field is assigned further down in this constructor, so it is set before any click
            // can happen.
            okBtn.Click += async (sender, e) =>
            {
                // Replace textbox with spinner
                Content = spinner;

                var response = await ApiAdapter.RedeemCode(code);
                if (response.IsSuccessStatusCode)
                {
                    Result = DialogResult.Ok;
                    Close();
                    return;
                }

                // Replace spinner with textbox
                Content = layout;
                // Reached only for a non-success status code, e.g. a reason phrase of "Not Found"
                // shows "The request had the following error: Not Found" until the next edit.
                messageBox.Text = "The request had the following error: " + response.ReasonPhrase;
            };
            DefaultButton = okBtn;

            layout = new DynamicLayout
            {
                Padding = new Padding(5),
                Spacing = new Size(5, 5)
            };
            layout.AddRow(messageBox);
            layout.AddRow(codeText);
            layout.AddRow(textBox, okBtn);
            Content = layout;
        }


        public CutterNestingApiAdapter ApiAdapter { get; set; }
    }
}
