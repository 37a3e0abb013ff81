/*
 * Holds the launcher's fixed texts, links, game file name and mutex name, plus the status port and
 * a status host that the StatusHost app setting overrides.
 */
using System.Configuration;
namespace EvnoNo.Launcher
{
    internal static class LauncherConfig
    {
        public const string ServerName = "ETERNAL MU";
        public const string Subtitle = "Season 1 • 80x EXP • 50% Drop";

        public const string WebsiteUrl = "https://game-server.example/";
        public const string DiscordUrl = "https://discord.gg/example";

        public const string GameExe = "main.exe";
        /// <summary>
        /// Program appends _Client1 and _Client2 to this name to form its two slot mutexes.
        /// </summary>
        public const string LauncherMutexName = "EvnoNo_Launcher_7F3A9C21";

        public static readonly string StatusHost = ConfigurationManager.AppSettings["StatusHost"] ?? "203.0.113.10";
        public const int StatusPort = 44405;
    }
}
