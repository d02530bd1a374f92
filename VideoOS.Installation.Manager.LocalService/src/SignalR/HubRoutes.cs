/*
 * Holds the URL paths of the service's SignalR hubs, and All gathers the five routes so they can
 * be handled together.
 */
namespace VideoOS.Installation.Manager.LocalService.SignalR
{
    internal static class HubRoutes
    {
        public const string PACKAGES = "/packageshub";
        public const string OPTIONS = "/optionshub";
        public const string SITES = "/siteshub";
        public const string AGENTS = "/agentshub";
        public const string PRODUCTS = "/productshub";
        public static readonly string[] All = [PACKAGES, OPTIONS, SITES, AGENTS, PRODUCTS];
    }
}
