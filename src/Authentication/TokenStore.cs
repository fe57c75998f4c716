/*
 * Persists one token in the Rhino plugin settings under four fixed keys and reads it back for the
 * legacy Mono sign-in path.
 */
using Rhino.PlugIns;

namespace Telletra.Authentication;

public class TokenStore
{
    const string RefreshTokenKey = "TelletraRefreshToken";
    const string AccessTokenKey = "TelletraAccessToken";
    const string IssueDateKey = "TelletraIssueDate";
    const string ExpiresInKey = "TelletraExpiresIn";

    public static TokenResponse GetToken()
    {
        var hasRefresh = RhinoPluginPlugin.Instance.Settings.TryGetString(RefreshTokenKey, out var refresh);
        var hasAccess = RhinoPluginPlugin.Instance.Settings.TryGetString(AccessTokenKey, out var access);
        var hasIssueDate = RhinoPluginPlugin.Instance.Settings.TryGetDate(IssueDateKey, out var issueDate);
        var hasExpire = RhinoPluginPlugin.Instance.Settings.TryGetInteger(ExpiresInKey, out var expire);
        // All four values must be present; a partly written store counts as no token.
        if (hasRefresh && hasAccess && hasIssueDate && hasExpire)
        {
            return new TokenResponse()
            {
                RefreshToken = refresh,
                AccessToken = access,
                IssueDate = issueDate,
                ExpiresIn = expire
            };
        }
        return null;
    }

    /// <summary>
    /// Only these four fields are written, so IsError and ErrorType do not survive a round trip
    /// through the store.
    /// </summary>
    public static void SetToken(TokenResponse token)
    {
        RhinoPluginPlugin.Instance.Settings.SetString(RefreshTokenKey, token.RefreshToken);
        RhinoPluginPlugin.Instance.Settings.SetString(AccessTokenKey, token.AccessToken);
        RhinoPluginPlugin.Instance.Settings.SetDate(IssueDateKey, token.IssueDate);
        RhinoPluginPlugin.Instance.Settings.SetInteger(ExpiresInKey, token.ExpiresIn);
    }

    /// <summary>
    /// Removing all four keys makes GetToken return null afterwards.
    /// </summary>
    public static void DeleteToken()
    {
        RhinoPluginPlugin.Instance.Settings.DeleteItem(RefreshTokenKey);
        RhinoPluginPlugin.Instance.Settings.DeleteItem(AccessTokenKey);
        RhinoPluginPlugin.Instance.Settings.DeleteItem(IssueDateKey);
        RhinoPluginPlugin.Instance.Settings.DeleteItem(ExpiresInKey);
    }
}
