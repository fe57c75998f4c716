/*
 * Provides one lazily created MSAL public client for the B2C sign-up/sign-in authority, with its
 * token cache persisted to a file under the user's application data. Sign-in tries a silent token
 * first and falls back to an interactive embedded web view only when MSAL demands UI. Sign-out
 * removes every cached account. Several MSAL calls run through Task.Run and are then blocked on
 * with .Result or .Wait, so these methods hold the calling thread until MSAL finishes.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using System;
using System.IO;

namespace Telletra.Authentication;

public class AuthenticationService
{
    /// <summary>
    /// Lazy defers the constructor's directory, file and cache work until Instance is first read,
    /// and then builds the instance once.
    /// </summary>
    private static readonly Lazy<AuthenticationService> lazy = new Lazy<AuthenticationService>(() => new AuthenticationService());
    private readonly IPublicClientApplication _pca;
    /// <summary>
    /// The field initializer runs before the constructor body, so the client id and authority are
    /// already available there.
    /// </summary>
    private readonly IAuthenticationConfig authenticationConfig = Config.AuthenticationConfig;

    private AuthenticationService()
    {
        _pca = PublicClientApplicationBuilder.Create(authenticationConfig.ClientId)
            .WithB2CAuthority(authenticationConfig.AuthoritySignUpSignIn)
            .WithRedirectUri("http://localhost")
            .Build();

        // The folder is CacheDir under roaming application data, for example %APPDATA%\MSAL_CACHE.
        // It is created if missing and then marked hidden and system.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), authenticationConfig.CacheDir);
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System);

        // The cache file is named msal_cache.dat inside that folder, and the client id is passed
        // along as the builder's client id.
        var storageProperties = new StorageCreationPropertiesBuilder(authenticationConfig.CacheFileName, path, authenticationConfig.ClientId).Build();

        // Registering the helper on the user token cache makes tokens survive restarts, so the
        // silent path can succeed on a later run.
        var msalCacheHelper = Task.Run(() => MsalCacheHelper.CreateAsync(storageProperties)).Result;
        msalCacheHelper.RegisterCache(_pca.UserTokenCache);
    }

    public static AuthenticationService Instance => lazy.Value;

    private string[] apiScopes => authenticationConfig.ApiScopes.Split(' ');

    public async Task<UserContext> SignInAsync()
    {
        UserContext result;
        // Only accounts under the sign-up/sign-in policy count. With none, the user goes straight
        // to the interactive sign-in.
        var accounts = Task.Run(() => _pca.GetAccountsAsync(authenticationConfig.PolicySignUpSignIn)).Result;
        if (accounts.Any())
        {
            try
            {
                result = await AcquireTokenSilent();
            }
            catch (MsalUiRequiredException)
            {
                // Only MsalUiRequiredException triggers the interactive fallback; any other
                // exception reaches the caller.
                result = SignInInteractively();
            }
        }
        else
        {
            result = SignInInteractively();
        }

        return result;
    }

    public async Task<Tuple<bool, UserContext>> TrySignInSilently()
    {
        // When MSAL demands UI, the result is (false, null). Other exceptions are not caught here.
        UserContext result = null;
        try
        {
            result = await AcquireTokenSilent();
        }
        catch (MsalUiRequiredException)
        {
            return new Tuple<bool, UserContext>(false, result);
        }

        return new Tuple<bool, UserContext>(true, result);
    }

    public UserContext SignOutSync()
    {
        var accounts = Task.Run(() => _pca.GetAccountsAsync()).Result;
        // Accounts are re-read after each removal until none remain. No policy filter is used, so
        // accounts from all policies are removed.
        while (accounts.Any())
        {
            Task.Run(() => _pca.RemoveAsync(accounts.FirstOrDefault())).Wait();
            accounts = Task.Run(() => _pca.GetAccountsAsync()).Result;
        }

        return new UserContext { IsLoggedOn = false };
    }

    private async Task<UserContext> AcquireTokenSilent()
    {
        var accounts = Task.Run(() => _pca.GetAccountsAsync(authenticationConfig.PolicySignUpSignIn)).Result;
        // The first cached account is used, which is null when the cache is empty.
        var result = await _pca.AcquireTokenSilent(apiScopes, accounts.FirstOrDefault()).WithB2CAuthority(authenticationConfig.AuthoritySignUpSignIn).ExecuteAsync();
        return AuthenticationUtils.UserInfoFromToken(result.AccessToken, result.IdToken);
    }

    private UserContext SignInInteractively()
    {
        var accounts = Task.Run(() => _pca.GetAccountsAsync(authenticationConfig.PolicySignUpSignIn)).Result;

        // The first cached account, if any, is passed as a hint to the embedded web view.
        var result = Task.Run(() => _pca.AcquireTokenInteractive(apiScopes).WithUseEmbeddedWebView(true).WithAccount(accounts.FirstOrDefault()).ExecuteAsync()).Result;
        return AuthenticationUtils.UserInfoFromToken(result.AccessToken, result.IdToken);
    }
}
