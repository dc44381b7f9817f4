// Stand-in of the game's online service: the daily login reward and daily challenges, reset at midnight UTC.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Service
{
    sealed class DailyBoard
    {
        public string day;
        public long resetAt, serverNow;
        public DailyReward reward;
        public DailyChallenge[] challenges;
    }
    sealed class DailyReward { public int cycleDay; public object value; public bool claimed; public Delivery pack; }
    sealed class Delivery { public string name; }
    sealed class DailyChallenge { public string id, name, description; public double progress; public int target, gold; public bool complete, claimed; }

    /// <summary>A player's daily record: login claims so far, and today's challenge counts and claims.</summary>
    sealed class DailyRecord
    {
        internal int LoginClaims, ClaimedCycleDay;
        internal string LoginDay, Day;
        internal readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        internal readonly HashSet<string> Claimed = new HashSet<string>();
    }

    static class DailyRoutes
    {
        /// <summary>The seven-day login cycle: gold amounts, or the id of a pack added to My Packs.</summary>
        static readonly object[] Cycle = { 50, 75, "age", 100, 125, "element", 150 };
        /// <summary>What practice matches count toward: play, shift and end are recorded moves; finish and win are matches.</summary>
        static readonly (string count, string name, string description, int target, int gold)[] Templates =
        {
            ("play", "Card Collector", "Play 10 cards", 10, 30),
            ("shift", "Tactician", "Reposition 3 units", 3, 25),
            ("finish", "Campaigner", "Finish 2 Practice matches", 2, 40),
            ("win", "Victor", "Win a Practice match", 1, 50),
            ("end", "Endurance", "Play 15 turns", 15, 30)
        };
        const int PerDay = 3;

        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "GET", "/api/collection/daily", c => Board(c.State, c.Signed()));
            app.Route(state, "POST", "/api/collection/daily-claim", Claim);
        }

        internal static string PackName(string tier) => (tier == "age" ? "Age of Conquest" : tier == "element" ? "Elemental Shift" : tier == "cosmic" ? "Cosmic Convergence" : tier) + " pack";

        static string Today(DateTimeOffset now) => now.UtcDateTime.ToString("yyyy-MM-dd");

        /// <summary>Starts a fresh day of challenges once the clock has passed midnight UTC.</summary>
        static DailyRecord Current(ServiceState state, Player p)
        {
            var d = p.Daily;
            string today = Today(state.Now);
            if (d.Day != today) { d.Day = today; d.Counts.Clear(); d.Claimed.Clear(); }
            return d;
        }

        /// <summary>Today's challenges: three of the templates, turning with the day.</summary>
        static IEnumerable<(string id, int template)> Todays(DateTimeOffset now)
        {
            int number = (int)(now.UtcDateTime.Date - DateTime.UnixEpoch).TotalDays;
            for (int slot = 0; slot < PerDay; slot++)
            {
                int template = (number + slot) % Templates.Length;
                yield return (slot + "-" + template, template);
            }
        }

        /// <summary>Adds to today's counts after a practice match; played, shifted and ended come from its recorded moves.</summary>
        internal static void Count(ServiceState state, Player p, string what, int amount)
        {
            var d = Current(state, p);
            d.Counts[what] = (d.Counts.TryGetValue(what, out int n) ? n : 0) + amount;
        }

        internal static DailyBoard Board(ServiceState state, Player p)
        {
            var now = state.Now;
            var d = Current(state, p);
            bool claimed = d.LoginDay == d.Day;
            int cycleDay = claimed ? d.ClaimedCycleDay : d.LoginClaims % Cycle.Length + 1;
            object value = Cycle[cycleDay - 1];
            return new DailyBoard
            {
                day = d.Day, serverNow = Wire.Millis(now), resetAt = Wire.Millis(new DateTimeOffset(now.UtcDateTime.Date.AddDays(1), TimeSpan.Zero)),
                reward = new DailyReward { cycleDay = cycleDay, value = value, claimed = claimed, pack = claimed && value is string tier ? new Delivery { name = PackName(tier) } : null },
                challenges = Todays(now).Select(t =>
                {
                    var template = Templates[t.template];
                    int progress = Math.Min(template.target, d.Counts.TryGetValue(template.count, out int n) ? n : 0);
                    return new DailyChallenge { id = t.id, name = template.name, description = template.description, progress = progress, target = template.target,
                        gold = template.gold, complete = progress >= template.target, claimed = d.Claimed.Contains(t.id) };
                }).ToArray()
            };
        }

        /// <summary>
        /// Claims the login reward ({"day","kind":"login"}) or one complete challenge ({"day",
        /// "challenge"}) once; a claim for a day that has ended is refused with 409.
        /// </summary>
        static object Claim(Call c)
        {
            var p = c.Signed();
            var col = CollectionRoutes.Owned(p);
            var board = Board(c.State, p);
            if (c.Text("day") != board.day) throw new Refusal(409, "The daily rewards have reset. Refresh to see today's.");
            string challenge = c.Text("challenge");
            if (challenge == null)
            {
                if (board.reward.claimed) throw new Refusal(409, "Today's reward has already been claimed.");
                if (board.reward.value is string tier) col.Packs.Add(new Pack { Id = Guid.NewGuid().ToString("N"), Tier = tier, Name = PackName(tier) });
                else col.Gold += (int)board.reward.value;
                p.Daily.LoginDay = board.day;
                p.Daily.ClaimedCycleDay = board.reward.cycleDay;
                p.Daily.LoginClaims++;
            }
            else
            {
                var item = board.challenges.FirstOrDefault(x => x.id == challenge) ?? throw new Refusal(404, "That challenge is not on today's board.");
                if (item.claimed) throw new Refusal(409, "That challenge has already been claimed.");
                if (!item.complete) throw new Refusal(409, "That challenge is not complete yet.");
                col.Gold += item.gold;
                p.Daily.Claimed.Add(item.id);
            }
            return Board(c.State, p);
        }
    }
}
