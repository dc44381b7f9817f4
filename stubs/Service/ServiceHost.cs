// Stand-in of the game's online service: builds the web app and maps each route family onto one shared state.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Service
{
    public static class ServiceHost
    {
        /// <summary>
        /// Switches: --urls (the host's own), --resources DIR (where Roster.json lies; found by
        /// walking up from the working folder otherwise), --required-build N and --game-version V
        /// (what the release read announces).
        /// </summary>
        public static WebApplication Build(string[] args) => Build(args, out _);

        public static WebApplication Build(string[] args, out ServiceState state)
        {
            var builder = WebApplication.CreateSlimBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
            var config = builder.Configuration;
            var catalog = CardCatalog.Load(ResourceFolder.Find(config["resources"]));
            state = new ServiceState(catalog)
            {
                RequiredBuild = int.TryParse(config["required-build"], out int build) ? build : Valrerex.GameRelease.Build,
                GameVersion = config["game-version"] ?? "1.0." + Valrerex.GameRelease.Build
            };
            var app = builder.Build();
            Wire.Guard(app, state);
            ReleaseRoutes.Map(app, state);
            AuthRoutes.Map(app, state);
            ProfileRoutes.Map(app, state);
            CollectionRoutes.Map(app, state);
            DailyRoutes.Map(app, state);
            CommanderRoutes.Map(app, state);
            PracticeRoutes.Map(app, state);
            JournalRoutes.Map(app, state);
            StaffRoutes.Map(app, state);
            HubRoutes.Map(app, state);
            StoreRoutes.Map(app, state);
            RoomRoutes.Map(app, state);
            return app;
        }

        /// <summary>
        /// Starts the service on a free loopback port and returns it with its base address and
        /// state, for callers in the same process (the tests).
        /// </summary>
        public static async Task<(WebApplication app, string address, ServiceState state)> Start(string resources)
        {
            var app = Build(new[] { "--urls", "http://127.0.0.1:0", "--resources", resources }, out var state);
            await app.StartAsync();
            return (app, app.Urls.First(), state);
        }
    }
}
