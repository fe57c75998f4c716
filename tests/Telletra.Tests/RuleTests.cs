/*
 * Tests plug-in rules in process rather than through the host. It covers token storage and silent
 * sign-in, JWT claim reading, and stored nesting and material settings. It also checks how the
 * nesting API adapters turn HTTP answers into results or NestingApiException. PlugInSetup gives
 * each test a fresh plug-in over an empty temp settings folder and can run code under scripted UI
 * input. Responder points Config.ApiHost at a local listener that answers each request as the test
 * chooses. The tests share static state, including the settings directory, active document, API
 * host and authentication config, so they rely on the assembly's disabled parallelization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Newtonsoft.Json;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.Runtime;
using Rhino.UI;
using Telletra.Api;
using Telletra.Authentication;
using Telletra.Ui;
using Telletra.Util;
using Xunit;

namespace Telletra.Tests
{
    /// <summary>A fresh plug-in with its own settings folder, as the host creates it.</summary>
    internal static class PlugInSetup
    {
        public static RhinoPluginPlugin Fresh()
        {
            // The settings directory is set before the plug-in is constructed, so the new instance
            // reads and writes there. The plug-in is returned so tests can edit its settings
            // directly.
            PlugIn.SettingsDirectory = Stubs.TempDir();
            return new RhinoPluginPlugin();
        }

        /// <summary>Runs the action on this thread as the host's UI thread, reading the given input.</summary>
        public static void WithInput(string input, Action action)
        {
            // An Eto application on the text platform is created only when none exists yet, so
            // later calls reuse it.
            if (Application.Instance == null) new Application(new TextPlatform());
            // Whatever synchronization context is current before the input starts is restored in
            // finally, even if the action throws.
            var previous = SynchronizationContext.Current;
            try
            {
                UiThread.Start(new StringReader(input));
                action();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Builds an unsigned JWT. The header and serialized claims are each base64url-encoded:
        /// padding is stripped, + becomes - and / becomes _. They are joined with a dot, and the
        /// trailing dot leaves the signature part empty.
        /// </summary>
        public static string Jwt(object claims, string header = "{\"alg\":\"none\"}") =>
            string.Join(".", new[] { header, JsonConvert.SerializeObject(claims) }
                .Select(s => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_'))) + ".";
    }

    public class SignInRuleTests
    {
        /// <summary>
        /// An anonymous object is round-tripped through JSON to fill TokenResponse from its
        /// snake_case names, with expires_in fixed at 3600 seconds. IssueDate is then set by
        /// reflection.
        /// </summary>
        private static void Store(string access, string refresh, DateTime issued) =>
            TokenStore.SetToken(JsonConvert.DeserializeObject<TokenResponse>(
                JsonConvert.SerializeObject(new { access_token = access, refresh_token = refresh, expires_in = 3600 }), new JsonSerializerSettings())
                .WithIssueDate(issued));

        [Fact]
        public void LegacySilentSignInUsesOrRefreshesTheKeptTokenElseAsksAgain()
        {
            using (var services = new Services())
            {
                PlugInSetup.Fresh();
                Config.AuthenticationConfig = new LocalAuthenticationConstants(services.Url);
                User user = null;

                // With no token stored yet, silent sign-in falls back to the dialog, and close
                // yields no user.
                PlugInSetup.WithInput("close\n", () => user = AuthenticationWrapper.Instance.SignInSync(false));
                Assert.Null(user);

                // A real token pair is fetched from the local services with username and password.
                var issued = new RopcAuthenticationService().GetTokenUsingCredentials(new RopcAuthenticationService.UserCredentials("anna@example.com", "secret123"));
                // Issued now and valid for 3600 seconds, the kept access token is returned as it
                // is.
                Store(issued.AccessToken, issued.RefreshToken, DateTime.Now);
                user = AuthenticationWrapper.Instance.SignInSync(false);
                Assert.Equal(("anna@example.com", issued.AccessToken), (user.Name, user.AuthorizationToken));

                // Issued two hours ago, past its 3600 seconds, the token is refreshed. The user
                // then carries a new access token and the name User.
                Store(issued.AccessToken, issued.RefreshToken, DateTime.Now.AddHours(-2));
                user = AuthenticationWrapper.Instance.SignInSync(false);
                Assert.Equal("User", user.Name);
                Assert.NotNull(user.AuthorizationToken);
                Assert.NotEqual(issued.AccessToken, user.AuthorizationToken);

                // An unknown refresh token cannot be exchanged, so sign-in falls back to the
                // dialog, and close gives null.
                Store(issued.AccessToken, "unknown", DateTime.Now.AddHours(-2));
                PlugInSetup.WithInput("close\n", () => user = AuthenticationWrapper.Instance.SignInSync(false));
                Assert.Null(user);

                Store(issued.AccessToken, issued.RefreshToken, DateTime.Now.AddHours(-2));
                // Pointing the token URL at an unreachable port makes the refresh fail the same
                // way.
                Config.AuthenticationConfig = new LocalAuthenticationConstants("http://127.0.0.1:9/");
                PlugInSetup.WithInput("close\n", () => user = AuthenticationWrapper.Instance.SignInSync(false));
                Assert.Null(user);
            }
        }

        [Fact]
        public void TokenStoreCountsATokenOnlyWithAllFourValues()
        {
            var plugIn = PlugInSetup.Fresh();
            // A fixed issue date lets the round trip be compared exactly.
            Store("access", "refresh", new DateTime(2026, 1, 2, 3, 4, 5));

            var token = TokenStore.GetToken();
            Assert.Equal(("access", "refresh", 3600, new DateTime(2026, 1, 2, 3, 4, 5)), (token.AccessToken, token.RefreshToken, token.ExpiresIn, token.IssueDate));
            // A full token is stored again before each key is removed, so each pass proves that
            // losing any one of the four makes GetToken return null.
            foreach (var key in new[] { "TelletraRefreshToken", "TelletraAccessToken", "TelletraIssueDate", "TelletraExpiresIn" })
            {
                Store("access", "refresh", DateTime.Now);
                plugIn.Settings.DeleteItem(key);
                Assert.Null(TokenStore.GetToken());
            }
        }

        [Fact]
        public void ClaimsAreReadFromTheIdTokenOrElseTheAccessToken()
        {
            // The access token carries every claim; the id token carries only an email.
            var access = PlugInSetup.Jwt(new { name = "Anna Berg", oid = "42", email = "anna@example.com", given_name = "Anna", family_name = "Berg" });
            var id = PlugInSetup.Jwt(new { email = "id@example.com" });

            var fromAccess = AuthenticationUtils.UserInfoFromToken(access);
            // With an id token given, the email comes from it, while AccessToken still holds the
            // access token.
            var fromId = AuthenticationUtils.UserInfoFromToken(access, id);

            Assert.Equal(("Anna Berg", "42", "anna@example.com", "Anna", "Berg", access, true),
                (fromAccess.Name, fromAccess.UserIdentifier, fromAccess.EmailAddress, fromAccess.GivenName, fromAccess.FamilyName, fromAccess.AccessToken, fromAccess.IsLoggedOn));
            Assert.Equal(("id@example.com", access), (fromId.EmailAddress, fromId.AccessToken));
        }
    }

    public class SettingsRuleTests
    {
        [Fact]
        public void NestingConfigMapsStoredNumbersAndFallsBackOnUnknownOnes()
        {
            var plugIn = PlugInSetup.Fresh();
            var config = new NestingConfig { RotationSteps = NestingConfig.RotationStepsOption.StepFreely, SheetShrinking = NestingConfig.SheetShrinkingOption.Both, PartDistance = 5 };
            config.Save();
            // StepFreely is stored as 360 and Both as 3, and reading a new config maps them back.
            Assert.Equal((360, 3), (plugIn.Settings.GetInteger("rotation_steps", 0), plugIn.Settings.GetInteger("sheet_shrinking", 0)));
            var read = new NestingConfig();
            Assert.Equal((NestingConfig.RotationStepsOption.StepFreely, NestingConfig.SheetShrinkingOption.Both, 5), (read.RotationSteps, read.SheetShrinking, read.PartDistance));

            // The values 7 and 9 match no option, so reading falls back to Step90 and XDirection.
            plugIn.Settings.SetInteger("rotation_steps", 7);
            plugIn.Settings.SetInteger("sheet_shrinking", 9);
            read = new NestingConfig();
            Assert.Equal((NestingConfig.RotationStepsOption.Step90, NestingConfig.SheetShrinkingOption.XDirection), (read.RotationSteps, read.SheetShrinking));
        }

        [Fact]
        public void MaterialConfigKeepsItsValuesAndDefaults()
        {
            PlugInSetup.Fresh();
            var fresh = new MaterialConfig();
            // A fresh settings folder gives the default type, zero thickness, an empty color and
            // Grammature.
            Assert.Equal((MaterialConfig.DEFAULT_TYPE, 0, "", MaterialConfig.ThicknessType.Grammature), (fresh.Type, fresh.Thickness, fresh.Color, fresh.ThicknessUnit));

            // Save writes all four values, and a new instance reads them back.
            new MaterialConfig("MDF", 12, "red", MaterialConfig.ThicknessType.Thickness).Save();
            var read = new MaterialConfig();
            Assert.Equal(("MDF", 12, "red", MaterialConfig.ThicknessType.Thickness), (read.Type, read.Thickness, read.Color, read.ThicknessUnit));
        }
    }

    public class NestingServiceRuleTests
    {
        /// <summary>
        /// Builds a 500 by 500 sheet and one 100 by 100 part outside it, converts the part, and
        /// wraps both in a handler with the token string "token".
        /// </summary>
        private static NestingHandler Handler(TestDrawing drawing)
        {
            var sheet = drawing.Rectangle("sheet", 0, 0, 500, 500);
            var part = drawing.Rectangle("part", 600, 0, 700, 100);
            var parts = new PartConverter(0.001).CreatePartsFromRhinoCurveObjects(new List<CurveObject> { part }, false, drawing.Doc);
            return new NestingHandler(parts, sheet, new RegularNestingOptions(), "token");
        }

        /// <summary>
        /// Status 402, status 429, and a 400 carrying outDatedClientVersion map to their error
        /// types, with the description as message. A 400 with another error and no description, or
        /// a 500 with a non-JSON body, gives Other with an empty message.
        /// </summary>
        [Theory]
        [InlineData(402, "{\"error\":\"paymentRequired\",\"description\":\"pay\"}", ErrorType.PaymentRequired, "pay")]
        [InlineData(429, "{\"error\":\"tooMany\",\"description\":\"later\"}", ErrorType.TemporaryNestingLimitReached, "later")]
        [InlineData(400, "{\"error\":\"outDatedClientVersion\",\"description\":\"update\"}", ErrorType.UpdateRequired, "update")]
        [InlineData(400, "{\"error\":\"badSheet\"}", ErrorType.Other, "")]
        [InlineData(500, "oops", ErrorType.Other, "")]
        public async Task NestTurnsServiceRefusalsIntoTheirErrors(int status, string body, ErrorType expected, string message)
        {
            PlugInSetup.Fresh();
            // Every request, whatever its path, gets the same status and body.
            using (new Responder(r => Tuple.Create(status, body)))
            {
                // The receiver is evaluated before the arguments, so the new TestDrawing is
                // already the active document when RhinoDocOf reads it.
                var result = await Handler(new TestDrawing()).Nest(RhinoDocOf(), new NestingConfig(), null, null, () => { }, "test", CancellationToken.None);

                Assert.False(result.Success);
                Assert.Equal((expected, message), (result.Error.Type, result.Error.Message));
            }
        }

        private static Rhino.RhinoDoc RhinoDocOf() => Rhino.RhinoDoc.ActiveDoc;

        [Fact]
        public async Task PollingEndsInAFailureOnFailedOrUnknownStates()
        {
            // The lambda captures state, so changing it further down changes every later answer.
            string state = "failed";
            // Paths ending in positioning get an empty positioning list; every other request gets
            // the current state.
            using (new Responder(r => Tuple.Create(200, r.Url.AbsolutePath.EndsWith("positioning")
                ? "{\"partPositioning\":[]}"
                : JsonConvert.SerializeObject(new { id = Guid.NewGuid(), state, optimizedGeometryId = Guid.NewGuid() }))))
            {
                var orders = new RegularNestingNestingApiAdapter("token");
                var optimizations = new FillerPartNestingNestingApiAdapter("token");

                // With state failed, the order adapter throws a fixed message, while the
                // optimization adapter names the state.
                Assert.Equal("Nesting did not succeed.", (await Assert.ThrowsAsync<NestingApiException>(() => orders.GetPositioningForNestingOrder(Guid.NewGuid()))).Message);
                Assert.EndsWith("non success state: failed", (await Assert.ThrowsAsync<NestingApiException>(() => optimizations.GetOptimizedCuttingPlanGeometry(Guid.NewGuid()))).Message);
                state = "mystery";
                // With an unknown state, the order adapter returns an empty positioning list,
                // while the optimization adapter still throws.
                Assert.Empty((await orders.GetPositioningForNestingOrder(Guid.NewGuid())).PartPositionings);
                Assert.EndsWith("non success state: mystery", (await Assert.ThrowsAsync<NestingApiException>(() => optimizations.GetOptimizedCuttingPlanGeometry(Guid.NewGuid()))).Message);
            }
        }

        [Fact]
        public async Task FailedReadsRaiseTheServiceError()
        {
            var failingOrder = Guid.NewGuid();
            // Answers 500 for the failing order id, for any path without NestingOrder, and for
            // positioning or cuttingplan reads. Other NestingOrder reads report state success, so
            // each call below meets a 500 at some step.
            using (new Responder(r => r.Url.AbsolutePath.EndsWith("/" + failingOrder) || !r.Url.AbsolutePath.Contains("NestingOrder")
                || r.Url.AbsolutePath.EndsWith("positioning") || r.Url.AbsolutePath.EndsWith("cuttingplan")
                ? Tuple.Create(500, "") : Tuple.Create(200, "{\"state\":\"success\"}")))
            {
                var orders = new RegularNestingNestingApiAdapter("token");

                await Assert.ThrowsAsync<NestingApiException>(() => orders.GetPositioningForNestingOrder(failingOrder));
                await Assert.ThrowsAsync<NestingApiException>(() => orders.GetPositioningForNestingOrder(Guid.NewGuid()));
                await Assert.ThrowsAsync<NestingApiException>(() => orders.GetCuttingPlanIdForNestingOrder(Guid.NewGuid(), 0));
                await Assert.ThrowsAsync<NestingApiException>(() => new UserMessageApiAdapter("token").GetUserMessage(Guid.NewGuid()));
                await Assert.ThrowsAsync<NestingApiException>(() => new CutterNestingApiAdapter("token").GetCutterId());
                await Assert.ThrowsAsync<NestingApiException>(() => new FillerPartNestingNestingApiAdapter("token").GetFillerPartIds(Guid.NewGuid()));
            }
        }

        [Fact]
        public async Task RedeemCodeAnswersAFailureWhenTheCodeIsRefused()
        {
            // Every request is refused with 404.
            using (new Responder(r => Tuple.Create(404, "{\"error\":\"inviteCodeNotFound\"}")))
            {
                var response = await new CutterNestingApiAdapter("token").RedeemCode("NOPE");

                Assert.False(response.IsSuccessStatusCode);
            }
        }

        [Fact]
        public async Task PartsListCountsRepeatedFillerParts()
        {
            Guid a = Guid.NewGuid(), b = Guid.NewGuid();
            var path = Path.Combine(Stubs.TempDir(), "parts.csv");
            // The ids come back as b,a,b,a,b, so b appears three times and a twice. The rows are
            // b,3 and a,2 under the header.
            using (new Responder(r => Tuple.Create(200, JsonConvert.SerializeObject(new[] { b, a, b, a, b }))))
            {
                await new FillerPartNestingHandler("token").SavePartList(Guid.NewGuid(), path);
            }

            Assert.Equal(new[] { "FillerPartId,Count", $"{b},3", $"{a},2" }, File.ReadAllLines(path));
        }
    }

    internal static class TokenResponseExtensions
    {
        public static TokenResponse WithIssueDate(this TokenResponse token, DateTime issued)
        {
            // Reflection sets IssueDate on the deserialized token, which lets a test date it in
            // the past. The call throws if the property is missing or has no setter.
            typeof(TokenResponse).GetProperty("IssueDate").SetValue(token, issued);
            return token;
        }
    }
}
