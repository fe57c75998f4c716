/*
 * Modal dialog that shows a server message. The message title becomes the window title and the
 * body is word-wrapped text 300 wide. An Ok button closes the dialog, and a Learn More button
 * opens the message's link when one is given.
 */
using Eto.Drawing;
using Eto.Forms;
using Telletra.Api;
using Rhino;

namespace Telletra.Ui
{
    public class UserMessageDialog : Dialog<System.Windows.Forms.DialogResult>
    {
        private readonly DynamicLayout layout;

        public UserMessageDialog(UserMessage message)
        {
            this.Title = message.Title;
            this.Maximizable = false;
            this.Minimizable = false;
            this.Padding = new Padding(5);
            this.Resizable = false;

            var label = new Label
            {
                Text = message.Body,
                Wrap = WrapMode.Word,
                TextAlignment = TextAlignment.Left,
                Width = 300
            };

            var okButton = new Button { Text = "Ok" };
            // Close without an argument leaves the dialog's Result at its default.
            okButton.Click += (sender, e) => this.Close();
            DefaultButton = okButton;

            // Stays null when the message has no link, so no Learn More button is created and its
            // cell in the button row stays empty.
            Button learnMoreButton = null;
            if (!string.IsNullOrEmpty(message.LearnMoreUrl))
            {
                learnMoreButton = new Button { Text = "Learn More..." };
                // Opens the link with the system's default handler through Process.Start.
                learnMoreButton.Click += (sender, e) => System.Diagnostics.Process.Start(message.LearnMoreUrl);
            }
            
            this.layout = new DynamicLayout();
            this.layout.Add(new TableLayout
            {
                Spacing = new Size(5, 5),
                Padding = new Padding(5, 5),
                Rows =
                {
                    new TableRow(label),
                    null,
                    new TableRow(
                        new DynamicLayout
                        {
                            Spacing = new Size(5, 5),
                            Rows =
                            {
                                new DynamicRow(learnMoreButton, okButton),
                            }
                        }
                    )
                }
            });

            this.Content = this.layout;
        }
    }
}
