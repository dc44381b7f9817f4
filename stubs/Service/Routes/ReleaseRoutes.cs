// Stand-in of the game's online service: its health and the release the game's version gate reads.
using Microsoft.AspNetCore.Builder;

namespace Service
{
    sealed class Health { public bool ok = true, supabaseReady = true; }
    sealed class Release { public string service = "valrerex-unity", gameVersion, code; public int requiredBuild; }

    static class ReleaseRoutes
    {
        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "GET", "/health", c => new Health());
            app.Route(state, "GET", "/api/release", c => new Release { gameVersion = c.State.GameVersion, requiredBuild = c.State.RequiredBuild });
        }
    }
}
