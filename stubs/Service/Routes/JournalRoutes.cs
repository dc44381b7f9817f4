// Stand-in of the game's online service: standings, season records and the match logs, all counted from finished matches.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Service
{
    sealed class PlayedRow
    {
        public string mode, started_at, finished_at, finish_reason, room_code, player_one, player_two, player_one_name, player_two_name, winner_id;
        public int? winner, player_one_delta, player_two_delta, honor, territory;
        public bool? won;
        public int rounds;
        public string[] deck;
    }
    sealed class CareerPage { public PlayedRow[] rows; }
    sealed class Standing { public string tier, username, portrait, title; public int position; public bool is_self; }
    sealed class HonorProgress { public int honor, target; public string nextRank; }
    sealed class SeasonLine { public string name; public bool available, current; public int wins, losses, draws; public int? honor; }
    sealed class Rankings { public Standing[] top; public Standing self; public string seasonName; public SeasonLine season; public HonorProgress progress; }
    sealed class SeasonList { public SeasonLine[] seasons; }

    static class JournalRoutes
    {
        const int Shown = 10;
        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "GET", "/api/leaderboard", Leaderboard);
            app.Route(state, "POST", "/rest/v1/rpc/valrerex_my_seasons", Seasons);
            app.Route(state, "GET", "/rest/v1/valrerex_ranked_results", c => Page(c, Mine(c).Where(m => m.Ranked), false));
            app.Route(state, "GET", "/rest/v1/valrerex_matches", c => Page(c, Mine(c).Where(m => !m.Ranked && m.Mode != "practice"), false));
            app.Route(state, "GET", "/api/collection/career", c => new CareerPage { rows = Page(c, Mine(c), true) });
        }

        static IEnumerable<MatchRecord> Mine(Call c)
        {
            var p = c.Signed();
            string room = c.Query("room_code");
            // Only the eq. operator is read here, and any other value is compared as a literal
            // room code; PostgREST itself refuses a filter value that carries no known operator.
            if (room != null && room.StartsWith("eq.")) room = room.Substring(3);
            return c.State.Matches.Where(m => m.Seats.Contains(p.Id) && (room == null || m.Room == room)).OrderByDescending(m => m.Finished);
        }

        /// <summary>PostgREST-style offset and limit; a snapshot is told from the caller's seat as player one.</summary>
        static PlayedRow[] Page(Call c, IEnumerable<MatchRecord> matches, bool snapshot)
        {
            string me = c.Signed().Id;
            // With no limit given, this stub returns at most 50 rows, while PostgREST returns
            // every row unless the server caps them. An offset or limit that does not parse falls
            // back here instead of being refused.
            int offset = int.TryParse(c.Query("offset"), out int o) ? o : 0, limit = int.TryParse(c.Query("limit"), out int l) ? l : 50;
            return matches.Skip(offset).Take(limit).Select(m =>
            {
                int a = snapshot ? Array.IndexOf(m.Seats, me) : 0, b = 1 - a;
                return new PlayedRow
                {
                    mode = m.Mode, room_code = m.Room, finish_reason = m.Reason, rounds = m.Rounds,
                    started_at = Wire.Stamp(m.Started), finished_at = Wire.Stamp(m.Finished),
                    player_one = m.Seats[a], player_two = m.Seats[b], player_one_name = m.Names[a], player_two_name = m.Names[b],
                    winner = m.Winner < 0 ? null : m.Winner == a ? 0 : 1, winner_id = m.Winner < 0 ? null : m.Seats[m.Winner],
                    player_one_delta = m.Ranked ? m.Delta[a] : null, player_two_delta = m.Ranked ? m.Delta[b] : null,
                    won = snapshot ? m.Winner == a : null, honor = snapshot && m.Ranked ? m.Delta[a] : null,
                    territory = snapshot && m.Territory >= 0 ? (a == 0 ? m.Territory : 100 - m.Territory) : null,
                    deck = snapshot && a == 0 ? m.Deck : null
                };
            }).ToArray();
        }

        static SeasonLine Line(LadderRow r, string name, bool current)
            => new SeasonLine { name = name, current = current, available = true, wins = r.Wins, draws = r.Draws, losses = r.Losses, honor = r.Honor };

        /// <summary>
        /// This season's standings: every player with a ranked result, by Honor; the caller's own
        /// entry, Unranked at position 0 until a first result; and the Honor still needed for the
        /// next rank.
        /// </summary>
        static object Leaderboard(Call c)
        {
            var me = c.Signed();
            var (_, name, end) = CommanderBook.Season(c.State.Now);
            var ranked = Standings.Season(c.State);
            var mine = ranked.FirstOrDefault(r => r.Player == me) ?? Standings.Of(c.State, me, end);
            Standing Entry(LadderRow r) => new Standing
            {
                username = r.Player.Username, tier = r.Tier, position = r.Position, is_self = r.Player == me,
                portrait = r.Player.Commander.Avatar, title = r.Player.Commander.Title
            };
            var ladder = Standings.Ladder;
            int honor = mine.Honor ?? 0, band = Array.IndexOf(ladder, Standings.Tier(honor));
            return new Rankings
            {
                top = ranked.Take(Shown).Select(Entry).ToArray(), self = Entry(mine), seasonName = name, season = Line(mine, name, true),
                progress = new HonorProgress { honor = honor, target = band + 1 < ladder.Length ? band * 100 : honor, nextRank = band + 1 < ladder.Length ? ladder[band + 1] : null }
            };
        }

        /// <summary>The current season and every earlier one with a ranked result, newest first.</summary>
        static object Seasons(Call c)
        {
            var me = c.Signed();
            var (_, name, end) = CommanderBook.Season(c.State.Now);
            var lines = Standings.Past(c.State, me).Select(s => Line(s.row, s.name, false)).Prepend(Line(Standings.Of(c.State, me, end), name, true));
            return new SeasonList { seasons = lines.ToArray() };
        }
    }
}
