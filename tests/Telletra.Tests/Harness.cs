using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Telletra.Authentication;

namespace Telletra.Tests
{
    /// <summary>Paths and a free port for the stand-in programs the job tests start.</summary>
    internal static class Stubs
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        public static string Exe(string name) => Path.Combine(Root, "stubs", name, "bin/Debug/net48", name + ".exe");

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "telletra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>A program started as a user starts it, its standard input piped and its output read.</summary>
    internal class Session : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();
        private int cursor;

        public Session(string exe, string arguments)
        {
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            });
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>Waits until the text shows after what was waited for before; returns the output in between.</summary>
        public string WaitFor(string text, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                var all = Output;
                int at = all.IndexOf(text, cursor, StringComparison.Ordinal);
                if (at >= 0)
                {
                    var seen = all.Substring(cursor, at + text.Length - cursor);
                    cursor = at + text.Length;
                    return seen;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException($"'{text}' did not show. Output:\n{Output}");
        }

        public Session Send(params string[] lines)
        {
            foreach (var line in lines) process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
            return this;
        }

        /// <summary>Ends the input and waits for the program to end.</summary>
        public string Finish()
        {
            process.StandardInput.Close();
            process.WaitForExit(60000);
            return Output;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
        }
    }

    /// <summary>The services stand-in on a free port of this machine, with a copy of its data file of
    /// its own, or with the data file of an earlier one (a restart).</summary>
    internal class Services : IDisposable
    {
        private readonly Session session;
        public readonly string Url, Data;

        public Services(string data = null)
        {
            Data = data ?? Path.Combine(Stubs.TempDir(), "data.txt");
            if (data == null) File.Copy(Path.Combine(Path.GetDirectoryName(Stubs.Exe("Services")), "data.txt"), Data);
            int port = Stubs.FreePort();
            Url = $"http://127.0.0.1:{port}/";
            session = new Session(Stubs.Exe("Services"), $"--port {port} --data \"{Data}\"");
            session.WaitFor("Services listening");
        }

        public void Dispose() => session.Dispose();
    }

    /// <summary>The host program with a drawing and a settings folder of its own.</summary>
    internal class RhinoHost : Session
    {
        public RhinoHost(string dir, string services) : base(Stubs.Exe("Rhino"),
            $"--services {services} --settings \"{Path.Combine(dir, "settings")}\" \"{Path.Combine(dir, "drawing.txt")}\"")
        {
            WaitFor("Telletra loaded");
        }

        public static string Drawing(string dir) => File.ReadAllText(Path.Combine(dir, "drawing.txt"));

        public RhinoHost SignIn(string email = "anna@example.com", string password = "secret123")
        {
            Send("TelletraSignIn");
            WaitFor("== Sign In ==");
            Send("2=" + email, "3=" + password, "");
            WaitFor("TelletraSignIn: Success");
            return this;
        }
    }

    /// <summary>The production sign-in settings with the token URL on this machine.</summary>
    internal class LocalAuthenticationConstants : ProductionAuthenticationConstants, IAuthenticationConfig
    {
        private readonly string url;
        public LocalAuthenticationConstants(string url) { this.url = url; }
        string IAuthenticationConfig.RopcTokenUrl => url + "token";
    }

    /// <summary>A test's own HTTP responder: answers every request with what the test says.</summary>
    internal class Responder : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url = $"http://127.0.0.1:{Stubs.FreePort()}/";

        public Responder(Func<HttpListenerRequest, Tuple<int, string>> answer)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    var (status, body) = answer(context.Request);
                    var bytes = Encoding.UTF8.GetBytes(body ?? "");
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            Config.ApiHost = Url;
        }

        public void Dispose() => listener.Close();
    }
}
