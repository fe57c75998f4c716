/*
 * Holds one token result from the ROPC endpoint or from TokenStore. The three JSON-named fields
 * come from the server, and IssueDate is the local receipt time. Internal setters keep filling to
 * this assembly.
 */
using System;
using IdentityModel.Client;
using Newtonsoft.Json;

namespace Telletra.Authentication;

public class TokenResponse
{
    public const string PROTOCOL_ERROR_DESCRIPTION = "Username/password incorrect!";
    public const string EXCEPTION_ERROR_DESCRIPTION = "There was a problem connecting you to the internet!";
    public const string UNKNOWN_ERROR_DESCRIPTION = "An unknown error occured!";

    [JsonProperty("access_token")]
    public string AccessToken { get; internal set; }

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; internal set; }

    /// <summary>
    /// Measured in seconds from IssueDate. For example, 3600 with an issue time of 10:00 means the
    /// token expires at 11:00.
    /// </summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; internal set; }

    public DateTime IssueDate { get; internal set; }

    public bool IsError { get; internal set; }
    public ResponseErrorType ErrorType { get; internal set; }
}
