// Stand-in for RhinoCommon's application, plug-in, command and command-line input types (Rhino is a
// CAD host that can't be had here), with only the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);
        /// <summary>
        /// Always gives a zero handle in this stub, where Rhino gives the handle of its main
        /// window.
        /// </summary>
        public static IntPtr MainWindowHandle() => IntPtr.Zero;

        /// <summary>Runs the registered command with that English name on the active document and
        /// reports an exception it throws, as Rhino does.</summary>
        public static bool RunScript(string script, bool echo)
        {
            // Only a bare command name is handled here: the whole trimmed script must match one
            // registered English name. Rhino's RunScript also runs macros with options and several
            // commands.
            var name = script.Trim().TrimStart('_', '!', ' ');
            var command = Command.Registered.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                WriteLine("Unknown command: " + name);
                return false;
            }
            if (echo) WriteLine("Command: " + command.EnglishName);
            try
            {
                var result = command.Run(RhinoDoc.ActiveDoc);
                WriteLine($"{command.EnglishName}: {result}");
            }
            catch (Exception e)
            {
                WriteLine($"An exception occurred in command {command.EnglishName}: {e.GetType()}: {e.Message}");
            }
            return true;
        }
    }

    public static class ApplicationSettings
    {
        public static class FileSettings
        {
            /// <summary>
            /// This stub uses the process's current directory, whereas Rhino keeps a working folder
            /// of its own.
            /// </summary>
            public static string WorkingFolder => Environment.CurrentDirectory;
        }
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningInMono => Type.GetType("Mono.Runtime") != null;
    }

    /// <summary>The host's UI thread: one SynchronizationContext that queues posted work and counts
    /// pending async void operations, and one source of input lines (a reader thread queues the lines
    /// of a TextReader). Whenever the UI thread waits for a line it runs posted work meanwhile.</summary>
    public sealed class UiThread : SynchronizationContext
    {
        private static readonly object gate = new object();
        private static readonly Queue<Tuple<SendOrPostCallback, object>> work = new Queue<Tuple<SendOrPostCallback, object>>();
        private static readonly Queue<string> lines = new Queue<string>();
        private static bool endOfInput;
        private static int pending;

        public static UiThread Instance { get; private set; }

        /// <summary>Makes the calling thread the UI thread, reading its lines from input.</summary>
        public static void Start(TextReader input)
        {
            Instance = new UiThread();
            SetSynchronizationContext(Instance);
            lock (gate) { lines.Clear(); endOfInput = false; }
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                    lock (gate) { lines.Enqueue(line); Monitor.PulseAll(gate); }
                lock (gate) { endOfInput = true; Monitor.PulseAll(gate); }
            }) { IsBackground = true }.Start();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (gate) { work.Enqueue(Tuple.Create(d, state)); Monitor.PulseAll(gate); }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Current == this) d(state);
            else
            {
                var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        public override void OperationStarted() { lock (gate) pending++; }

        public override void OperationCompleted() { lock (gate) { pending--; Monitor.PulseAll(gate); } }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>The number of async void operations under way.</summary>
        public static int Pending { get { lock (gate) return pending; } }

        private static bool RunOne()
        {
            Tuple<SendOrPostCallback, object> item;
            lock (gate)
            {
                if (work.Count == 0) return false;
                item = work.Dequeue();
            }
            item.Item1(item.Item2);
            return true;
        }

        /// <summary>Runs queued work until no more than `baseline` async void operations are pending
        /// and nothing is queued.</summary>
        public static void RunUntilIdle(int baseline)
        {
            while (true)
            {
                if (RunOne()) continue;
                lock (gate)
                {
                    if (work.Count > 0) continue;
                    if (pending <= baseline) return;
                    Monitor.Wait(gate);
                }
            }
        }

        /// <summary>Runs posted work until none has come in for the quiet time: the work that a command
        /// started and did not await arrives and runs before the host reads on.</summary>
        public static void RunUntilQuiet(TimeSpan quiet)
        {
            while (true)
            {
                if (RunOne()) continue;
                lock (gate)
                {
                    if (work.Count > 0) continue;
                    if (!Monitor.Wait(gate, quiet)) return;
                }
            }
        }

        /// <summary>The next input line, running posted work while waiting; null at the end of input
        /// or once stopWaiting says so.</summary>
        public static string ReadLine(Func<bool> stopWaiting = null)
        {
            while (true)
            {
                if (RunOne()) continue;
                lock (gate)
                {
                    if (work.Count > 0) continue;
                    if (stopWaiting != null && stopWaiting()) return null;
                    if (lines.Count > 0) return lines.Dequeue();
                    if (endOfInput) return null;
                    Monitor.Wait(gate);
                }
            }
        }
    }
}

namespace Rhino.PlugIns
{
    /// <summary>Keeps its values in a settings file and reads them back in the next session.</summary>
    public class PersistentSettings
    {
        private readonly string file;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal PersistentSettings(string file)
        {
            this.file = file;
            if (!File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(file))
            {
                var tab = line.IndexOf('\t');
                if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, values.Select(v => v.Key + "\t" + v.Value));
        }

        private void Set(string key, string value)
        {
            values[key] = value;
            Save();
        }

        public bool TryGetString(string key, out string value) => values.TryGetValue(key, out value);

        public bool TryGetInteger(string key, out int value)
        {
            value = 0;
            return values.TryGetValue(key, out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public bool TryGetDate(string key, out DateTime value)
        {
            value = default;
            return values.TryGetValue(key, out var s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value);
        }

        public string GetString(string key, string defaultValue) => TryGetString(key, out var v) ? v : defaultValue;
        public int GetInteger(string key, int defaultValue) => TryGetInteger(key, out var v) ? v : defaultValue;

        public void SetString(string key, string value) => Set(key, value ?? "");
        public void SetInteger(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));
        public void SetDate(string key, DateTime value) => Set(key, value.ToString("o", CultureInfo.InvariantCulture));

        public void DeleteItem(string key)
        {
            if (values.Remove(key)) Save();
        }
    }

    public abstract class PlugIn
    {
        private PersistentSettings settings;

        /// <summary>Where the plug-ins keep their settings: the user's application data folder unless
        /// the host is given another.</summary>
        public static string SettingsDirectory { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rhino", "Plug-ins");

        public PersistentSettings Settings => settings ?? (settings =
            new PersistentSettings(Path.Combine(SettingsDirectory, GetType().Assembly.GetName().Name, "settings.txt")));

        public string Version => GetType().Assembly.GetName().Version.ToString();
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        internal static readonly List<Command> Registered = new List<Command>();

        /// <summary>A command registers itself when it is constructed.</summary>
        protected Command() { Registered.Add(this); }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Object = 9 }
}

namespace Rhino.Input.Custom
{
    [Flags]
    public enum GeometryAttributeFilter { OpenCurve = 1, ClosedCurve = 2 }

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }
        internal string OffValue, OnValue;
    }

    /// <summary>Prompts on the command line and reads one line: object names (a group member brings
    /// its group with GroupSelect), the name of an option (flips it), or an empty line (ends the
    /// pick, or cancels it when nothing is picked).</summary>
    public class GetObject
    {
        private string prompt = "";
        private readonly List<Tuple<string, OptionToggle>> options = new List<Tuple<string, OptionToggle>>();
        private readonly List<ObjRef> picked = new List<ObjRef>();
        private bool preSelect = true;
        private bool clearObjectsOnEntry = true;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public GeometryAttributeFilter GeometryAttributeFilter { get; set; }
        public bool GroupSelect { get; set; }
        /// <summary>
        /// Neither this nor DeselectAllBeforePostSelect is read in this stub. Sub-objects are never
        /// picked and the selection is never cleared before picking, unlike in Rhino.
        /// </summary>
        public bool SubObjectSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        public bool ObjectsWerePreselected { get; private set; }
        public int ObjectCount => picked.Count;

        public void SetCommandPrompt(string prompt) { this.prompt = prompt; }
        public void EnableClearObjectsOnEntry(bool enable) { clearObjectsOnEntry = enable; }
        /// <summary>
        /// Empty in this stub, so picked objects stay selected after the pick. Rhino unselects them
        /// on exit when this is enabled.
        /// </summary>
        public void EnableUnselectObjectsOnExit(bool enable) { }
        /// <summary>
        /// The second argument is ignored here. Preselected objects that fail the filters are
        /// always skipped, as if it were true.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { preSelect = enable; }

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            options.Add(Tuple.Create(englishName, toggleValue));
            return options.Count;
        }

        public ObjRef Object(int index) => picked[index];
        public ObjRef[] Objects() => picked.ToArray();

        private bool Accepts(RhinoObject obj)
        {
            if (obj.IsLocked) return false;
            var curve = obj as CurveObject;
            if ((GeometryFilter & (curve != null ? ObjectType.Curve : ObjectType.Brep)) == 0) return false;
            // The attribute filter is checked only when it is exactly ClosedCurve. OpenCurve,
            // alone or combined, is not enforced here, unlike in Rhino.
            if (GeometryAttributeFilter == GeometryAttributeFilter.ClosedCurve && !(curve?.CurveGeometry.IsClosed ?? false)) return false;
            return true;
        }

        private void Pick(RhinoObject obj)
        {
            if (!Accepts(obj) || picked.Any(r => r.Object().Id == obj.Id)) return;
            picked.Add(new ObjRef(obj));
            obj.Select(true);
        }

        /// <summary>
        /// maximumNumber is ignored in this stub, so any number of objects can be picked. Rhino
        /// stops at that count.
        /// </summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (clearObjectsOnEntry) picked.Clear();
            ObjectsWerePreselected = false;
            if (preSelect)
            {
                var selected = doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList();
                if (selected.Count > 0)
                {
                    selected.ForEach(Pick);
                    ObjectsWerePreselected = true;
                    return GetResult.Object;
                }
            }
            while (true)
            {
                var optionText = string.Join(" ", options.Select(o => o.Item1 + "=" + (o.Item2.CurrentValue ? o.Item2.OnValue : o.Item2.OffValue)));
                RhinoApp.WriteLine(prompt + (options.Count > 0 ? " ( " + optionText + " )" : "") + ":");
                var line = Runtime.UiThread.ReadLine();
                if (line == null) return GetResult.Cancel;
                if (line.Trim().Length == 0) return picked.Count >= Math.Max(minimumNumber, 1) ? GetResult.Object : GetResult.Cancel;
                var option = options.FirstOrDefault(o => string.Equals(o.Item1, line.Trim(), StringComparison.OrdinalIgnoreCase));
                if (option != null)
                {
                    option.Item2.CurrentValue = !option.Item2.CurrentValue;
                    return GetResult.Option;
                }
                foreach (var name in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var obj = doc.Objects.FindByName(name);
                    if (obj == null)
                    {
                        RhinoApp.WriteLine("No object named " + name);
                        continue;
                    }
                    var groups = GroupSelect ? obj.GetGroupList() : null;
                    if (groups == null) Pick(obj);
                    else foreach (var g in groups) foreach (var member in doc.Groups.GroupMembers(g)) Pick(member);
                }
                if (picked.Count >= Math.Max(minimumNumber, 1)) return GetResult.Object;
            }
        }
    }
}

namespace Rhino.FileIO
{
    internal static class FileIONamespace { }
}
