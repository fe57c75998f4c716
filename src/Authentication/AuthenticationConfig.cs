/*
 * Builds every Azure AD B2C value the sign-in code needs, such as the authority, scopes, token URL
 * and browser URLs, from a tenant name, client ids and policy names. The abstract base supplies
 * the formats, and each subclass fills in the tenant and ids for one environment.
 */
namespace Telletra.Authentication;

public abstract class AuthenticationConstants : IAuthenticationConfig
{
    /// <summary>
    /// With the base default of null, string concatenation gives an empty tenant in every derived
    /// URL until a subclass overrides this. With "telletralogin", Tenant becomes
    /// "telletralogin.onmicrosoft.com".
    /// </summary>
    protected virtual string TenantName => null;
    protected virtual string Tenant => TenantName + ".onmicrosoft.com";
    protected virtual string AzureAdB2CHostname => TenantName + ".b2clogin.com";
    public virtual string ClientId => null;
    public virtual string BackendClientId => null;
    protected virtual string RedirectUri => "https://" + TenantName + ".b2clogin.com/oauth2/nativeclient";
    public virtual string PolicySignUpSignIn => "B2C_1A_SIGNUP_SIGNIN_CUTTER";
    protected virtual string PolicyChangePassword => "B2C_1A_PROFILEEDIT_ALL";
    protected virtual string PolicyRopc => "B2C_1A_ROPC_AUTH_CUTTER";
    /// <summary>
    /// The value is space-separated, and AuthenticationService splits it on spaces into three
    /// scopes. The middle scope names the backend app's access_as_user permission.
    /// </summary>
    public string ApiScopes => "openid https://" + TenantName + ".onmicrosoft.com/" + BackendClientId + "/access_as_user offline_access";
    protected string AuthorityBase => $"https://{AzureAdB2CHostname}/tfp/{Tenant}/";
    public string AuthoritySignUpSignIn => AuthorityBase + PolicySignUpSignIn;
    /// <summary>
    /// Unlike the authority, this URL places the ROPC policy in the path before /oauth2/v2.0/token.
    /// </summary>
    public string RopcTokenUrl => $"https://" + TenantName + ".b2clogin.com/" + TenantName + ".onmicrosoft.com/"+PolicyRopc+"/oauth2/v2.0/token";
    public string RopcGrantType => "password";
    public string RopcDemoUser => "demo";
    public virtual string RopcDemoPassword => null;
    public string CacheFileName => "msal_cache.dat";
    public string CacheDir => "MSAL_CACHE";
    public string SignInRegisterUrl => GetAzureB2CString(PolicySignUpSignIn);
    public string ChangePasswordUrl => GetAzureB2CString(PolicyChangePassword);

    /// <summary>
    /// Builds an authorize URL for the given policy with a fixed nonce, a fixed redirect and
    /// prompt=login, so an existing browser session still asks for credentials.
    /// </summary>
    protected virtual string GetAzureB2CString(string policyName)
    {
        return $"https://{TenantName}.b2clogin.com/{TenantName}.onmicrosoft.com/oauth2/v2.0/authorize?p=" + policyName + "&client_id="+ClientId+"&nonce=defaultNonce&redirect_uri=https://telletra.example/&scope=openid&response_type=code&prompt=login";
    }
}

/// <summary>
/// Supplies the production tenant and its client ids; every URL above follows from these.
/// </summary>
public class ProductionAuthenticationConstants : AuthenticationConstants
{
    protected override string TenantName => "telletralogin";
    public override string ClientId => "<production-client-id>";
    public override string BackendClientId => "<production-backend-client-id>";
    public override string RopcDemoPassword => "<production-demo-password>";
}

/// <summary>
/// Supplies the staging tenant and its client ids.
/// </summary>
public class StagingAuthenticationConstants : AuthenticationConstants
{
    protected override string TenantName => "telletrab2cstaging";
    public override string ClientId => "<staging-client-id>";
    public override string BackendClientId => "<staging-backend-client-id>";
    public override string RopcDemoPassword => "<staging-demo-password>";
}
