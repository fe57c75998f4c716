namespace Telletra.Authentication;

/// <summary>
/// Holds the claims read from a token plus the raw access token. Internal setters keep filling to
/// this assembly.
/// </summary>
public class UserContext
{
    public string Name { get; internal set; }
    public string UserIdentifier { get; internal set; }
    public bool IsLoggedOn { get; internal set; }
    public string GivenName { get; internal set; }
    public string FamilyName { get; internal set; }
    public string EmailAddress { get; internal set; }
    public string AccessToken { get; internal set; }
}
