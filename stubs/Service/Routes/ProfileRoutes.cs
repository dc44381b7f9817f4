// Stand-in of the game's online service: profiles, the onboarding step, the team avatar and public records.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Service
{
    sealed class ProfileRow { public string id, username, role; }
    sealed class IntroReply { public bool ok = true; public int step; }
    sealed class Access { public string avatar; public int revision; }
    sealed class Statistics { public int rankedWins, rankedLosses, rankedDraws; }
    sealed class PublicPlayer { public string joinedAt; public Statistics statistics; }
    sealed class PublicProfile { public PublicPlayer player; }

    static class ProfileRoutes
    {
        /// <summary>The last onboarding step; the client shows the intro below it.</summary>
        internal const int IntroDone = 13;

        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "GET", "/rest/v1/player_profiles", Profiles);
            app.Route(state, "POST", "/rest/v1/rpc/valrerex_my_intro", Intro);
            app.Route(state, "GET", "/api/players/access", c => Team(c.Signed()));
            app.Route(state, "POST", "/api/players/avatar", SetTeam);
            app.Route(state, "GET", "/api/players/profile", Record);
        }

        /// <summary>PostgREST style: the rows whose id the filter id=eq.ID names (at most one).</summary>
        static object Profiles(Call c)
        {
            c.Signed();
            string id = c.Query("id");
            if (id != null && id.StartsWith("eq.")) id = id.Substring(3);
            var p = c.State.ById(id);
            return p == null ? Array.Empty<ProfileRow>() : new[] { new ProfileRow { id = p.Id, username = p.Username, role = p.Role } };
        }

        /// <summary>
        /// Steps: 0 before training, 1 to 5 the training chapters, 6 the starter choice, 7 to 12
        /// the menu tour, 13 done. to below 0 only reads. Otherwise the step moves forward to to (never back, never past
        /// 13) when from is the step the service holds; the answer is the step it then holds.
        /// </summary>
        static object Intro(Call c)
        {
            var p = c.Signed();
            int from = c.Number("from") ?? -1, to = c.Number("to") ?? -1;
            if (to >= 0 && from == p.IntroStep && to > p.IntroStep)
            {
                if (p.IntroStep >= 1 && p.IntroStep <= 5 && to == 6) p.TrainingDone = true;
                p.IntroStep = Math.Min(to, IntroDone);
            }
            return new IntroReply { step = p.IntroStep };
        }

        static Access Team(Player p) => new Access { avatar = p.Team, revision = p.TeamRevision };

        static object SetTeam(Call c)
        {
            var p = c.Signed();
            p.Team = string.IsNullOrEmpty(c.Text("avatar")) ? null : c.Text("avatar");
            p.TeamRevision++;
            return Team(p);
        }

        /// <summary>A player's ranked statistics by username, counted from the finished ranked matches.</summary>
        static object Record(Call c)
        {
            c.Signed();
            var p = c.State.ByName(c.Query("username")) ?? throw new Refusal(404, "No player has that name.");
            var ranked = c.State.Matches.Where(m => m.Ranked && m.Seats.Contains(p.Id)).ToArray();
            int wins = ranked.Count(m => m.Winner >= 0 && m.Seats[m.Winner] == p.Id), draws = ranked.Count(m => m.Winner < 0);
            return new PublicProfile { player = new PublicPlayer { joinedAt = Wire.Stamp(p.Joined),
                statistics = new Statistics { rankedWins = wins, rankedDraws = draws, rankedLosses = ranked.Length - wins - draws } } };
        }
    }
}
