namespace Telletra.Authentication;

/// <summary>
/// The signed-in name and access token that SignInSync hands back to callers.
/// </summary>
public class User
{
    public string Name { get; set; }
    public string AuthorizationToken { get; set; }
}
