/*
 * Requests tokens from the B2C ROPC token endpoint, either with a user name and password or with a
 * refresh token. The password request goes through IdentityModel; the refresh request is a
 * hand-built form POST. Both stamp IssueDate with the local time at receipt, which callers add to
 * ExpiresIn to judge expiry. Both block the calling thread on the HTTP call.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.Client;
using Newtonsoft.Json;

namespace Telletra.Authentication;

public class RopcAuthenticationService
{
    private readonly IAuthenticationConfig authenticationConfig = Config.AuthenticationConfig;
    /// <summary>
    /// A plain holder for the name and password sent in the password grant.
    /// </summary>
    public class UserCredentials
    {
        public UserCredentials()
        {
        }

        public UserCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public TokenResponse GetTokenUsingCredentials(UserCredentials credentials)
    {
        var client = new HttpClient();
        // Scope is the space-separated ApiScopes string, and the client id is the backend id
        // rather than ClientId.
        var tokenResponse = Task.Run(() => client.RequestPasswordTokenAsync(new PasswordTokenRequest
                    {
                        Address = authenticationConfig.RopcTokenUrl,
                        ClientId = authenticationConfig.BackendClientId,
                        Scope = authenticationConfig.ApiScopes,
                        GrantType = authenticationConfig.RopcGrantType,
                        UserName = credentials.UserName,
                        Password = credentials.Password
                    }))
                    .Result;

        // IsError and ErrorType are copied over so that a failed request reaches the caller as
        // data rather than as an exception raised here.
        return new TokenResponse
        {
            AccessToken = tokenResponse.AccessToken,
            RefreshToken = tokenResponse.RefreshToken,
            IssueDate = System.DateTime.Now,
            ExpiresIn = tokenResponse.ExpiresIn,
            ErrorType = tokenResponse.ErrorType,
            IsError = tokenResponse.IsError
        };
    }

    public TokenResponse GetTokenUsingRefreshToken(string refreshToken)
    {
        var httpClient = new HttpClient();

        var data = new Dictionary<string, string>();
        var url = authenticationConfig.RopcTokenUrl;
        // These are the form fields for the refresh grant. The client id matches the one used for
        // the password grant.
        data.Add("grant_type", "refresh_token");
        data.Add("response_type", "id_token");
        data.Add("client_id", authenticationConfig.BackendClientId);
        data.Add("refresh_token", refreshToken);
        var response = Task.Run(async () => await httpClient.PostAsync(url, new FormUrlEncodedContent(data)))
            .Result;

        // An error reply throws, so the caller falls back to a sign-in instead of a token with null
        // fields.
        response.EnsureSuccessStatusCode();
        // The JSON names access_token, refresh_token and expires_in map onto the properties, while
        // IsError and ErrorType keep their defaults.
        TokenResponse tokenResponse =
            JsonConvert.DeserializeObject<TokenResponse>(Task.Run(async () => await response.Content.ReadAsStringAsync()).Result);
        // IssueDate is not in the reply, so it is set to the local receipt time.
        tokenResponse.IssueDate = System.DateTime.Now;
        return tokenResponse;
    }
}
