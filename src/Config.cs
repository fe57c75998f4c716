/*
 * Static settings read across the plug-in: API base address, authentication constants object and
 * client platform name.
 */
using Telletra.Authentication;

namespace Telletra
{
    public static class Config
    {
        public static string ApiHost = "https://api.cutplanner.example/";
        public static IAuthenticationConfig AuthenticationConfig = new ProductionAuthenticationConstants();
        public static string ClientPlatformName = "Telletra_RhinoPlugIn";
    }
}
