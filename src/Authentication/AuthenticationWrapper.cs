/*
 * Chooses between two sign-in paths for the plugin. The default path goes through the MSAL-based
 * AuthenticationService. Under Mono it uses the legacy path, which keeps tokens in TokenStore,
 * refreshes them through the ROPC endpoint and signs in through SignInDialog. SignInSync tries a
 * silent sign-in first, then the demo account if allowed, then a forced sign-in, and returns null
 * when that also fails. The singleton decides the mode once, when it is built.
 */
using System;
using System.Threading.Tasks;
using IdentityModel.Client;
using Newtonsoft.Json.Linq;
using Telletra.Ui;
using Telletra.Util;
using Rhino;
using Rhino.Runtime;

namespace Telletra.Authentication;

public class AuthenticationWrapper
{
    private static readonly Lazy<AuthenticationWrapper> lazy = new Lazy<AuthenticationWrapper>(() => new AuthenticationWrapper());
    private readonly Logger logger = new Logger();
    private readonly IAuthenticationConfig authenticationConfig = Config.AuthenticationConfig;
    /// <summary>
    /// Set only in the constructor; every public method branches on it.
    /// </summary>
    private bool legacyMonoMode;

    private AuthenticationWrapper()
    {
        if (HostUtils.RunningInMono)
        {
            legacyMonoMode = true;
            RhinoApp.WriteLine("Warning: Detected Mono. Platform isn't supported.");
        }
    }

    public static AuthenticationWrapper Instance => lazy.Value;

    /// <summary>
    /// The returned User takes its Name from the context's EmailAddress, which can be null when the
    /// token has no email claim.
    /// </summary>
    public User SignInSync(bool allowDemoMode)
    {
        RhinoApp.WriteLine("Signing in...");

        // no forced re-login is needed
        if (Task.Run(async () => await TrySilentSignIn()).Result is var (success, result) && success)
        {
            return new User { Name = result.EmailAddress, AuthorizationToken = result.AccessToken };
        }

        // silent login failed, we need some form of re-login
        if (allowDemoMode)
        {
            RhinoApp.WriteLine("Using Demo Account");
            // The demo account signs in through ROPC with the configured credentials on every
            // call; nothing is stored for it.
            return SignInDemoUser();
        }
        RhinoApp.WriteLine("To continue using the nesting service, please register or sign in.");

        // ForceSignInSync catches its own exceptions, so a null here means sign-in failed or the
        // dialog was cancelled.
        var userContext = ForceSignInSync();
        if (userContext == null)
        {
            return null;
        }
        return new User { Name = userContext.EmailAddress, AuthorizationToken = userContext.AccessToken };
    }

    public UserContext ForceSignInSync()
    {
        if (legacyMonoMode)
        {
            RhinoApp.WriteLine("Warning: Using legacy sign in.");
            return legacySignIn();
        }

        try
        {
            // Exceptions, including those wrapped in an AggregateException by .Result, are logged
            // and turned into null.
            return Task.Run(async () => await AuthenticationService.Instance.SignInAsync()).Result;
        }
        catch (Exception e)
        {
            logger.Log("Authentication Error", Logger.LogLevel.Error);
            logger.Log(e.ToString(), Logger.LogLevel.Error);
            return null;
        }
    }

    private async Task<Tuple<bool, UserContext>> TrySilentSignIn()
    {
        if (legacyMonoMode)
        {
            var token = TokenStore.GetToken();
            if (token != null)
            {
                // A refresh happens only once the expiry lies more than 60 seconds in the past.
                // Example: with an issue time of 10:00 and ExpiresIn 3600, expiry is 11:00. At
                // 11:00:30 the stored token is still returned below, and at 11:01:30 it is
                // refreshed.
                if (token.IssueDate.AddSeconds(token.ExpiresIn) < DateTime.Now.Subtract(TimeSpan.FromSeconds(60)))
                {
                    try
                    {
                        var refreshedToken = new RopcAuthenticationService().GetTokenUsingRefreshToken(token.RefreshToken);
                        // The refreshed token is not written back to the store, and the context
                        // carries the fixed name "User" where SignInSync reads the name.
                        return new Tuple<bool, UserContext>(true, new UserContext { EmailAddress = "User", AccessToken = refreshedToken.AccessToken });
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("There was an error refreshing the access token.");
                        Console.WriteLine(e.Message);
                        // A failed refresh reports false, so SignInSync moves on to the demo
                        // account or to ForceSignInSync, which in this mode calls legacySignIn.
                        return new Tuple<bool, UserContext>(false, AuthenticationUtils.UserInfoFromToken(token.AccessToken));
                    }
                }

                return new Tuple<bool, UserContext>(true, AuthenticationUtils.UserInfoFromToken(token.AccessToken));
            }

            // Nothing is stored, so the result reports failure with an empty context.
            return new Tuple<bool, UserContext>(false, new UserContext { Name = null, AccessToken = null });
        }
        return await AuthenticationService.Instance.TrySignInSilently();
    }

    private User SignInDemoUser()
    {
        var authService = new RopcAuthenticationService();
        var tokenResponse = authService.GetTokenUsingCredentials(new RopcAuthenticationService.UserCredentials(authenticationConfig.RopcDemoUser,
            authenticationConfig.RopcDemoPassword));

        // The user's name is fixed to "Demo User" rather than read from the token.
        return new User { AuthorizationToken = tokenResponse.AccessToken, Name = "Demo User" };
    }

    private UserContext legacySignIn()
    {
        // A stored token is used only while it lasts: an expired one whose refresh failed leads here.
        var token = TokenStore.GetToken();
        // This check has no 60-second margin, unlike the one in TrySilentSignIn.
        if (token != null && token.IssueDate.AddSeconds(token.ExpiresIn) > DateTime.Now)
        {
            return AuthenticationUtils.UserInfoFromToken(token.AccessToken);
        }

        // The modal dialog yields a token response, or null when no sign-in took place.
        var response = new SignInDialog().ShowModal(EtoHelpers.MainWindow);
        if (response == null)
        {
            return null;
        }
        // Storing the token lets the next TrySilentSignIn find it.
        TokenStore.SetToken(response);
        return AuthenticationUtils.UserInfoFromToken(response.AccessToken);
    }

    public bool SignOut()
    {
        if (legacyMonoMode)
        {
            // The legacy sign-out only clears the four settings keys and reports success.
            TokenStore.DeleteToken();
            return true;
        }

        // Any exception from the MSAL sign-out is reported as false.
        try
        {
            AuthenticationService.Instance.SignOutSync();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
