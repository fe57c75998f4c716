/*
 * Shows a non-resizable modal dialog saying nesting is locked, with two actions: a default button
 * that passes a fixed web link to Process.Start, and a Close button that shuts the dialog. The
 * title, message and captions are constants, and the layout places the wrapped message above a
 * single row that holds both buttons.
 */
using Eto.Drawing;
using Eto.Forms;

namespace Telletra.Ui
{
    public class PaymentDialog : Eto.Forms.Dialog<DialogResult>
    {
        private const string TITLE = "Nesting Locked!";
        private const string TEXT = "Our Mission is to minimize waste and associated carbon emissions. To continue using our service, we kindly ask you to join this mission. This will unlock Nesting.";
        private const string PAY_BUTTON_TEXT = "Unlock Nesting";
        private const string PAY_BUTTON_LINK = "http://app.example/wasteTax";
        private const string DISMISS_BUTTON_TEXT = "Close";
        private readonly DynamicLayout layout;
        
        public PaymentDialog()
        {
            Title = TITLE;
            Maximizable = false;
            Minimizable = false;
            Padding = new Padding(5);
            Resizable = false;

            // With word wrapping, the fixed width sets how wide the dialog is, since the window
            // cannot be resized.
            Label descriptionLabel = new Label
            {
                Text = TEXT,
                Wrap = WrapMode.Word,
                TextAlignment = TextAlignment.Left,
                Width = 300
            };

            Button payButton = new Button { Text = PAY_BUTTON_TEXT };
            payButton.Click += (sender, e) => System.Diagnostics.Process.Start(PAY_BUTTON_LINK);
            // Making the pay button the default means Enter opens the link rather than closing the
            // dialog.
            DefaultButton = payButton;
            
            Button dismissButton = new Button { Text = DISMISS_BUTTON_TEXT};
            // Close ends the dialog without setting a result.
            dismissButton.Click += (sender, e) => this.Close();

            layout = new DynamicLayout();
            // The null entry in Rows adds a spacing row between the message and the button row.
            layout.Add(new TableLayout
            {
                Spacing = new Size(5, 5),
                Padding = new Padding(5, 5),
                Rows =
                {
                   new TableRow(descriptionLabel),
                   null,
                   new TableRow { 
                       Cells = {
                           new DynamicLayout {
                               Rows = {
                                   new DynamicRow(dismissButton, payButton)
                               },
                               Spacing = new Size(5, 5)
                           }
                       }
                   }
                }
            });
            Content = layout;
        }
    }
}
