namespace Telletra.Authentication;

/// <summary>
/// Sign-in settings of one environment: client ids, policies, scopes and the URLs built from them.
/// </summary>
public interface IAuthenticationConfig
{
    string ClientId { get; }
    string BackendClientId { get; }
    string PolicySignUpSignIn { get; }
    string ApiScopes { get; }
    string AuthoritySignUpSignIn { get; }
    string RopcTokenUrl { get; }
    string RopcGrantType { get; }
    string RopcDemoUser { get; }
    string RopcDemoPassword { get; }
    string CacheFileName { get; }
    string CacheDir { get; }
    string SignInRegisterUrl { get; }
    string ChangePasswordUrl { get; }
}
