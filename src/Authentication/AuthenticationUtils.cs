/*
 * Reads user claims from the payload of a JWT by decoding it from base64url and parsing it as
 * JSON; the signature is not examined.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Telletra.Authentication;

public class AuthenticationUtils
{
    public static UserContext UserInfoFromToken(string accessToken, string idToken = null)
    {
        var context = new UserContext { IsLoggedOn = false };
        // The id token is preferred when given. A claim missing from the payload leaves its field
        // null rather than failing.
        var jwtToken = ParseIdToken(idToken ?? accessToken);

        context.AccessToken = accessToken;
        context.Name = jwtToken["name"]?.ToString();
        context.UserIdentifier = jwtToken["oid"]?.ToString();
        context.GivenName = jwtToken["given_name"]?.ToString();
        context.FamilyName = jwtToken["family_name"]?.ToString();
        context.EmailAddress = jwtToken["email"]?.ToString();
        context.IsLoggedOn = true;

        return context;
    }

    private static JObject ParseIdToken(string idToken)
    {
        // The payload is the second dot-separated segment, so text with no dot throws here.
        var base64 = idToken.Split('.')[1];
        base64 = Base64UrlDecode(base64);
        return JObject.Parse(base64);
    }

    private static string Base64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4. For a length of 10: 10 % 4 = 2, then (4 - 2) % 4 = 2, so two
        // "=" are added. For a length of 12 the result is (4 - 0) % 4 = 0, so nothing is added.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        var byteArray = Convert.FromBase64String(s);
        return Encoding.UTF8.GetString(byteArray, 0, byteArray.Length);
    }
}
