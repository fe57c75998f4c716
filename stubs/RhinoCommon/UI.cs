// Stand-in for RhinoCommon's UI part (Rhino is a CAD host that can't be had here). Rhino hands its
// plug-ins an Eto platform; none is served here, so this holds a plain text-mode one, used through the
// real Eto.Forms: dialogs print their controls and read their input from the UI thread's line source.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino.Runtime;

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        private static Form mainWindow;
        /// <summary>
        /// Creates one empty Form titled "Rhino" on first use and returns that same form on every
        /// later call; in RhinoCommon this property gives the Rhino host's own main window instead.
        /// </summary>
        public static Window MainWindow => mainWindow ?? (mainWindow = new Form { Title = "Rhino" });
    }

    public static class Dialogs
    {
        public static void ShowMessage(string message, string title)
        {
            // Only passes the title in brackets and the message, as one line, to
            // RhinoApp.WriteLine and returns at once; RhinoCommon's Dialogs.ShowMessage shows a
            // modal message box and waits for the user.
            RhinoApp.WriteLine("[" + title + "] " + message);
        }
    }

    /// <summary>The text-mode Eto platform: one handler factory per Eto handler interface the
    /// plug-in's dialogs need.</summary>
    public class TextPlatform : Eto.Platform
    {
        private static readonly Type[] handlerTypes =
        {
            typeof(Application.IHandler), typeof(Form.IHandler), typeof(Dialog.IHandler), typeof(Panel.IHandler),
            typeof(TableLayout.IHandler), typeof(Label.IHandler), typeof(Button.IHandler), typeof(TextBox.IHandler),
            typeof(PasswordBox.IHandler), typeof(Spinner.IHandler), typeof(ProgressBar.IHandler), typeof(ComboBox.IHandler),
            typeof(DropDown.IHandler), typeof(NumericStepper.IHandler), typeof(RadioButton.IHandler), typeof(CheckBox.IHandler),
            typeof(Expander.IHandler), typeof(Scrollable.IHandler)
        };

        public TextPlatform()
        {
            foreach (var type in handlerTypes)
            {
                Add(type, () => new HandlerProxy(type).GetTransparentProxy());
            }
        }

        public override string ID => "text";
        public override bool IsDesktop => true;
    }

    /// <summary>A handler that keeps the values Eto sets on it and hands them back; showing and closing
    /// a dialog are the only calls that act.</summary>
    internal class HandlerProxy : RealProxy
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public HandlerProxy(Type handlerType) : base(handlerType) { }

        internal bool Closed;

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            var name = method.Name;
            object result = null;
            if (name.StartsWith("set_") && call.ArgCount == 1)
                values[name.Substring(4)] = call.Args[0];
            else if (name.StartsWith("get_") && call.ArgCount == 0)
                result = values.TryGetValue(name.Substring(4), out var v) ? v : Default(name.Substring(4), method.ReturnType);
            else if (name == "ShowModal" || name == "ShowModalAsync")
            {
                TextDialog.Run((Dialog)values["Widget"], this);
                result = name == "ShowModal" ? null : Task.FromResult(0);
            }
            else if (name == "Close" && values.TryGetValue("Widget", out var widget) && !Closed)
            {
                Closed = true;
                TextDialog.Raise(widget, "OnClosed");
            }
            else if (method.ReturnType != typeof(void))
                result = Default(name, method.ReturnType);
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }

        private static object Default(string name, Type type)
        {
            if (name == "Visible" || name == "Enabled") return true;
            if (name == "SelectedIndex") return -1;
            if (typeof(Task).IsAssignableFrom(type)) return Task.FromResult(0);
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    /// <summary>Prints a dialog, reads one line and acts on it, until the dialog is closed.</summary>
    internal static class TextDialog
    {
        internal static void Raise(object widget, string method)
        {
            widget.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(EventArgs) }, null)
                ?.Invoke(widget, new object[] { EventArgs.Empty });
        }

        internal static void Run(Dialog dialog, HandlerProxy handler)
        {
            handler.Closed = false;
            while (!handler.Closed)
            {
                var inputs = new List<Control>();
                RhinoApp.WriteLine("== " + dialog.Title + " ==");
                foreach (var line in Render(dialog.Content, inputs)) RhinoApp.WriteLine(line);
                RhinoApp.WriteLine("(N=value: set input N; N: press button N or open expander N; empty line: default button; close)");
                int baseline = UiThread.Pending;
                var input = UiThread.ReadLine(() => handler.Closed);
                if (input == null || input.Trim().Equals("close", StringComparison.OrdinalIgnoreCase))
                {
                    if (!handler.Closed) dialog.Close();
                }
                else
                {
                    Act(dialog, input.Trim(), inputs);
                }
                UiThread.RunUntilIdle(baseline);
            }
        }

        private static void Act(Dialog dialog, string input, List<Control> inputs)
        {
            if (input.Length == 0)
            {
                if (dialog.DefaultButton != null) Raise(dialog.DefaultButton, "OnClick");
                return;
            }
            var eq = input.IndexOf('=');
            if (!int.TryParse(eq < 0 ? input : input.Substring(0, eq), out var n) || n < 1 || n > inputs.Count)
            {
                RhinoApp.WriteLine("No input " + input);
                return;
            }
            var control = inputs[n - 1];
            var value = eq < 0 ? null : input.Substring(eq + 1);
            switch (control)
            {
                case Button button:
                    Raise(button, "OnClick");
                    break;
                case Expander expander:
                    expander.Expanded = !expander.Expanded;
                    Raise(expander, "OnExpandedChanged");
                    break;
                case CheckBox checkBox:
                    checkBox.Checked = !(checkBox.Checked ?? false);
                    Raise(checkBox, "OnCheckedChanged");
                    break;
                case NumericStepper stepper when double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number):
                    stepper.Value = Math.Max(stepper.MinValue, Math.Min(stepper.MaxValue, number));
                    Raise(stepper, "OnValueChanged");
                    break;
                case ComboBox comboBox when value != null:
                    comboBox.Text = value;
                    Raise(comboBox, "OnTextChanged");
                    break;
                case DropDown dropDown when int.TryParse(value, out var index) && index >= 0 && index < Choices(dropDown).Count:
                    dropDown.SelectedIndex = index;
                    Raise(dropDown, "OnSelectedIndexChanged");
                    break;
                case RadioButtonList radios when int.TryParse(value, out var index) && index >= 0 && index < radios.Items.Count:
                    radios.SelectedIndex = index;
                    break;
                case TextControl text when value != null:
                    text.Text = value;
                    Raise(text, "OnTextChanged");
                    break;
                case PasswordBox password when value != null:
                    password.Text = value;
                    Raise(password, "OnTextChanged");
                    break;
                default:
                    RhinoApp.WriteLine("Can't set input " + n + " to " + value);
                    break;
            }
        }

        private static List<string> Choices(ListControl list) =>
            (list.DataStore ?? Enumerable.Empty<object>()).Select(item => item is IListItem li ? li.Text : item?.ToString()).ToList();

        private static string ChoiceText(IEnumerable<string> choices) =>
            " (" + string.Join(", ", choices.Select((c, i) => i + ": " + c)) + ")";

        /// <summary>The visible controls in layout order, one line each; a table row of single-line
        /// controls shares a line. Inputs, enabled buttons and expanders are numbered.</summary>
        private static List<string> Render(Control control, List<Control> inputs)
        {
            var lines = new List<string>();
            if (control == null || !control.Visible) return lines;
            string Numbered(string text)
            {
                inputs.Add(control);
                return "[" + inputs.Count + "] " + text;
            }
            switch (control)
            {
                case Expander expander:
                    lines.Add(Numbered((expander.Expanded ? "- " : "+ ") + string.Join(" ", Render(expander.Header, new List<Control>()))));
                    if (expander.Expanded) lines.AddRange(Render(expander.Content, inputs));
                    break;
                case Label label:
                    if (!string.IsNullOrEmpty(label.Text)) lines.Add(label.Text);
                    break;
                case Button button:
                    if (button.Enabled) lines.Add(Numbered("<" + button.Text + ">"));
                    break;
                case CheckBox checkBox:
                    lines.Add(Numbered((checkBox.Checked == true ? "[x] " : "[ ] ") + checkBox.Text));
                    break;
                case NumericStepper stepper:
                    lines.Add(Numbered("= " + stepper.Value));
                    break;
                case ComboBox comboBox:
                    lines.Add(Numbered("= " + comboBox.Text + ChoiceText(Choices(comboBox))));
                    break;
                case DropDown dropDown:
                    var choices = Choices(dropDown);
                    lines.Add(Numbered("= " + (dropDown.SelectedIndex >= 0 && dropDown.SelectedIndex < choices.Count ? choices[dropDown.SelectedIndex] : "") + ChoiceText(choices)));
                    break;
                case RadioButtonList radios:
                    var items = radios.Items.Select(i => i.Text).ToList();
                    lines.Add(Numbered("= " + (radios.SelectedIndex >= 0 ? items[radios.SelectedIndex] : "") + ChoiceText(items)));
                    break;
                case PasswordBox password:
                    lines.Add(Numbered("= " + new string('*', password.Text?.Length ?? 0)));
                    break;
                case TextControl text:
                    lines.Add(Numbered("= " + text.Text));
                    break;
                case Spinner _:
                    lines.Add("(working...)");
                    break;
                case TableLayout table:
                    foreach (var row in table.Rows)
                    {
                        var cells = row.Cells.Where(c => c != null).Select(c => Render(c.Control, inputs)).ToList();
                        if (cells.All(c => c.Count <= 1)) lines.Add(string.Join("  ", cells.SelectMany(c => c)));
                        else lines.AddRange(cells.SelectMany(c => c));
                    }
                    lines.RemoveAll(string.IsNullOrEmpty);
                    break;
                case DynamicLayout dynamic:
                    if (!dynamic.IsCreated) typeof(DynamicLayout).GetMethod("Create", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null).Invoke(dynamic, null);
                    lines.AddRange(Render(dynamic.Content, inputs));
                    break;
                case Panel panel:
                    lines.AddRange(Render(panel.Content, inputs));
                    break;
            }
            return lines;
        }
    }
}
