/*
 * Runs each job end to end. Every test writes a drawing file into a fresh temp folder, starts the
 * services process and the host program on it, and sends command lines through standard input. It
 * waits for expected text in the combined output, then inspects the drawing, settings and CSV
 * files the host leaves behind. WaitFor consumes output in order, so each awaited text must appear
 * after the previous one. The using blocks kill any process still running at the end. Finish
 * instead closes input and lets the host exit before its files are read.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Telletra.Tests
{
    /// <summary>Each job run as a user runs it: the host program with scripted input against the
    /// services stand-in.</summary>
    public class JobTests
    {
        /// <summary>
        /// Each line declares a curve with its name, layer, open or closed, corner points and an
        /// optional group. The sheet is 1000 by 500, and hole lies inside outer. g2 lies inside g1
        /// in group A. Big is 1200 wide, wider than the sheet. Inside and scribble, an open line,
        /// both lie within the sheet.
        /// </summary>
        private const string Drawing =
            "layer Default\n" +
            "curve sheet Default closed 0,0 1000,0 1000,500 0,500\n" +
            "curve outer Default closed 1100,0 1300,0 1300,100 1100,100\n" +
            "curve hole Default closed 1150,25 1200,25 1200,75 1150,75\n" +
            "curve g1 Default closed 1400,0 1500,0 1500,50 1400,50 group A\n" +
            "curve g2 Default closed 1410,10 1420,10 1420,20 1410,20 group A\n" +
            "curve big Default closed 0,600 1200,600 1200,700 0,700\n" +
            "curve inside Default closed 100,100 300,100 300,200 100,200\n" +
            "curve scribble Default open 400,300 600,300\n";

        /// <summary>
        /// A fresh folder per host keeps each test's settings, drawing and CSV output apart.
        /// </summary>
        private static string NewDrawing()
        {
            var dir = Stubs.TempDir();
            File.WriteAllText(Path.Combine(dir, "drawing.txt"), Drawing);
            return dir;
        }

        [Fact]
        public void LoadsThePlugInWithItsCommandsAndKeepsItsSettingsForTheNextSession()
        {
            var dir = NewDrawing();
            string data;
            // The first session only signs in and closes. Its services data file is kept, so the
            // second Services reuses it as a restart would.
            using (var services = new Services())
            using (var rhino = new RhinoHost(dir, services.Url))
            {
                // Every command name is expected in the load output.
                Assert.All(new[] { "TelletraSignIn", "TelletraSignOut", "TelletraDemandPortal", "TelletraChangePassword",
                    "TelletraConnectBuyer", "TelletraNest", "debug_telletra_fillerpartnesting" }, name => Assert.Contains(name, rhino.Output));
                rhino.SignIn().Finish();
                data = services.Data;
            }
            using (var services = new Services(data))
            using (var rhino = new RhinoHost(dir, services.Url))
            {
                // The settings folder under the same dir carries the token over, so sign-in
                // succeeds without the dialog header appearing.
                var output = rhino.Send("TelletraSignIn").WaitFor("TelletraSignIn: Success");
                Assert.Contains("Signed in successfully. Welcome anna@example.com!", output);
                Assert.DoesNotContain("== Sign In ==", output);
                // A line of the form index=value fills that dialog field, and the empty line
                // submits.
                rhino.Send("TelletraConnectBuyer", "1=ACME-7731", "").WaitFor("Successfully connected to ACME Furniture GmbH");
            }
        }

        [Fact]
        public void SignInDialogChecksTheFieldsAndKeepsTheToken()
        {
            using (var services = new Services())
            {
                var dir = NewDrawing();
                using (var rhino = new RhinoHost(dir, services.Url))
                {
                    // An empty submit is refused first. Then a wrong password, then only the
                    // password corrected, are tried in turn.
                    rhino.Send("TelletraSignIn").WaitFor("== Sign In ==");
                    rhino.Send("").WaitFor("Please enter your username and password!");
                    rhino.Send("2=anna@example.com", "3=wrong", "").WaitFor("Username/password incorrect!");
                    rhino.Send("3=secret123", "").WaitFor("Signed in successfully. Welcome anna@example.com!");
                    // After success, the access token is written to the settings file under the
                    // plug-in's folder.
                    Assert.Contains("TelletraAccessToken", File.ReadAllText(Path.Combine(dir, "settings", "Telletra", "settings.txt")));
                    rhino.Send("TelletraSignOut").WaitFor("Signed out successfully.");
                    rhino.Send("TelletraSignIn").WaitFor("== Sign In ==");
                    // Dismissing the dialog with close counts as a failed sign-in, not a silent
                    // one, because sign-out removed the kept token.
                    rhino.Send("close").WaitFor("Error signing you in. Please try again.");
                }
            }
        }

        [Fact]
        public void BrowserCommandsReportThatNoBrowserOpens()
        {
            // No services process runs here; the two browser commands fail on their own.
            using (var rhino = new RhinoHost(NewDrawing(), "http://127.0.0.1:9/"))
            {
                rhino.Send("TelletraChangePassword").WaitFor("Error opening default browser for password change.");
                // This command surfaces its failure as an exception in the command rather than a
                // message of its own.
                rhino.Send("TelletraDemandPortal").WaitFor("An exception occurred in command TelletraDemandPortal");
            }
        }

        [Fact]
        public void ConnectBuyerRedeemsAKnownInviteCode()
        {
            using (var services = new Services())
            using (var rhino = new RhinoHost(NewDrawing(), services.Url).SignIn())
            {
                rhino.Send("TelletraConnectBuyer").WaitFor("== Connect a Buyer ==");
                // An unknown code is refused with the service's error text. The valid code on the
                // next submit then connects.
                rhino.Send("1=NOPE", "2").WaitFor("The request had the following error: ");
                rhino.Send("1=ACME-7731", "").WaitFor("Successfully connected to ACME Furniture GmbH");
                rhino.WaitFor("TelletraConnectBuyer: Success");
            }
        }

        [Fact]
        public void NestPlacesThePartsOnTheSheetWithFillerParts()
        {
            using (var services = new Services())
            {
                var dir = NewDrawing();
                using (var rhino = new RhinoHost(dir, services.Url).SignIn())
                {
                    // Options are toggled by name at the prompts before the selection. CopyParts
                    // is set at the part prompt, and ExportPartsListCsv and FillerPartsOnNewLayer
                    // at the sheet prompt.
                    rhino.Send("TelletraNest").WaitFor("Select your parts");
                    rhino.Send("CopyParts", "outer hole g1 big").WaitFor("Select your sheet");
                    rhino.Send("ExportPartsListCsv", "FillerPartsOnNewLayer", "sheet").WaitFor("== Nesting Settings ==");
                    // Empty lines accept the settings dialog and then the maintenance notice.
                    rhino.Send("").WaitFor("== Planned maintenance ==");
                    rhino.Send("").WaitFor("== Nesting Information ==");
                    // Everything up to the statistics button is kept, so the result text can be
                    // searched.
                    var result = rhino.WaitFor("<Save Statistics>");
                    Assert.Contains("with filler parts", result);
                    rhino.Send("2").WaitFor("TelletraNest");
                    rhino.Finish();
                }
                var lines = RhinoHost.Drawing(dir).Split('\n');
                // No curve named sheet remains, while exactly one curve now sits on a layer named
                // sheet.
                Assert.DoesNotContain(lines, l => l.StartsWith("curve sheet "));
                Assert.Single(lines, l => l.Contains(" sheet closed "));
                // With CopyParts, outer stays at its original place, and four new curves named
                // curve land on Default.
                Assert.Contains(lines, l => l.StartsWith("curve outer Default closed 1100,0"));
                Assert.Equal(4, lines.Count(l => l.StartsWith("curve curve") && l.Contains(" Default ")));
                // Big, wider than the sheet, stays in the drawing marked selected.
                Assert.Contains(lines, l => l.StartsWith("curve big ") && l.Contains(" selected "));
                Assert.Contains(lines, l => l.Contains("\"TELLETRA filler parts\" closed"));
                // No layer or curve named TELLETRA geometry is left in the drawing file.
                Assert.DoesNotContain("TELLETRA geometry", RhinoHost.Drawing(dir));
                Assert.True(File.Exists(Path.Combine(dir, "drawing_telletra_partslist.csv")));
                // Both CSV files are written beside the drawing, and the nesting count in settings
                // goes up to 1.
                Assert.StartsWith("StatsName,Original,Optimized", File.ReadAllText(Path.Combine(dir, "drawing_telletra_stats.csv")));
                Assert.Contains("NestingCount\t1", File.ReadAllText(Path.Combine(dir, "settings", "Telletra", "settings.txt")));
            }
        }

        [Fact]
        public void NestRefusesTheSheetAsPartAServiceErrorAndATrialWithoutToken()
        {
            var dir = NewDrawing();
            using (var services = new Services())
            using (var rhino = new RhinoHost(dir, services.Url).SignIn())
            {
                // Outer and sheet on one line pick both as parts, so choosing sheet as the sheet
                // is refused.
                rhino.Send("TelletraNest", "outer sheet").WaitFor("Select your sheet");
                rhino.Send("sheet").WaitFor("Error: Selected sheet was also selected as part.");
                rhino.Finish();
            }
            // The same folder keeps the earlier token, but the unreachable services address makes
            // the nest fail, and the settings dialog comes back.
            using (var rhino = new RhinoHost(dir, "http://127.0.0.1:9/"))
            {
                rhino.Send("TelletraNest", "outer", "sheet").WaitFor("== Nesting Settings ==");
                rhino.Send("").WaitFor("Error while Nesting, check command line for details!");
                rhino.WaitFor("== Nesting Settings ==");
            }
            // A fresh folder has no token, so the command falls back to the demo account and the
            // nest still fails.
            using (var services = new Services())
            using (var rhino = new RhinoHost(NewDrawing(), services.Url))
            {
                rhino.Send("TelletraNest").WaitFor("Using Demo Account");
                rhino.Send("outer", "sheet").WaitFor("== Nesting Settings ==");
                rhino.Send("").WaitFor("Error while Nesting, check command line for details!");
            }
        }

        [Fact]
        public void FillerPartNestingFillsThePickedSheet()
        {
            using (var services = new Services())
            {
                var dir = NewDrawing();
                using (var rhino = new RhinoHost(dir, services.Url))
                {
                    // All input is sent at once, and Finish closes the stream so the host runs
                    // through it and exits. The script signs in, starts the debug command, accepts
                    // with an empty line, picks sheet and inside, and answers 3.
                    var output = rhino.Send("TelletraSignIn", "2=anna@example.com", "3=secret123", "",
                        "debug_telletra_fillerpartnesting", "", "sheet inside", "3").Finish();
                    Assert.Contains("== Nesting Information ==", output);
                    Assert.DoesNotContain("Unknown command", output);
                }
                var drawing = RhinoHost.Drawing(dir);
                // Filler curves are named with a filler1_ prefix, and no curve is left on a layer
                // named sheet.
                Assert.Contains("curve filler1_", drawing);
                Assert.DoesNotContain(" sheet closed", drawing);
                Assert.True(File.Exists(Path.Combine(dir, "drawing_telletra_partslist.csv")));
                using (var rhino = new RhinoHost(NewDrawing(), services.Url).SignIn())
                {
                    // An empty part selection ends the command as Cancel.
                    rhino.Send("debug_telletra_fillerpartnesting", "").WaitFor("Select your parts");
                    rhino.Send("").WaitFor("debug_telletra_fillerpartnesting: Cancel");
                    // Picking sheet and the open scribble still reaches the information dialog
                    // without any exception in the output.
                    rhino.Send("debug_telletra_fillerpartnesting", "", "sheet scribble").WaitFor("== Nesting Information ==");
                    Assert.DoesNotContain("exception", rhino.Output);
                }
            }
        }
    }
}
