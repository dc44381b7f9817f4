// Stand-in of the game's online service: the commander read and its actions (claims, equipping, titles).
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Service
{
    static class CommanderRoutes
    {
        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "POST", "/api/players/commander", Act);
        }

        /// <summary>
        /// One body, read by what it carries: training (the one tutorial award once training is
        /// finished), practice (that match's award), title, avatar, cardBack with an optional
        /// backDeck, battlefield with an optional fieldDeck, a level-track pack choice (choice,
        /// pack), or a season pack choice (season, seasonChoice, pack). {} only reads.
        /// </summary>
        static object Act(Call c)
        {
            var p = c.Signed();
            var cmd = p.Commander;
            int level = Valrerex.CommanderProgress.At(cmd.Xp).level;
            Award award = null;
            if (c.Flag("training") && p.TrainingDone && cmd.Tutorial == null)
            {
                cmd.Tutorial = CommanderBook.Grant(c.State, p, CommanderBook.TutorialXp, 0, true, "Training");
                cmd.Tutorial.first = true;
            }
            if (c.Text("practice") is string match) cmd.Practice.TryGetValue(match, out award);
            if (c.Text("title") is string title)
            {
                if (title != "" && !CommanderBook.Titles(cmd, level, CommanderBook.Season(c.State.Now).name).Any(t => t.name == title)) throw new Refusal(403, "That title is not unlocked.");
                cmd.Title = title == "" ? null : title;
            }
            if (c.Text("avatar") is string avatar)
            {
                if (!CommanderBook.OwnsAvatar(cmd, level, avatar)) throw new Refusal(403, "That avatar is not unlocked.");
                cmd.Avatar = avatar == "" ? null : avatar;
            }
            if (c.Text("cardBack") is string back) Equip(p, back, c.Text("backDeck"), CommanderBook.UnlockedBacks(cmd, level), cmd.BackByDeck, v => cmd.CardBack = v);
            if (c.Text("battlefield") is string field) Equip(p, field, c.Text("fieldDeck"), CommanderBook.UnlockedFields(cmd), cmd.FieldByDeck, v => cmd.Battlefield = v);
            if (c.Number("choice") is int choice)
            {
                if (choice < 5 || choice % 5 != 0 || choice > level) throw new Refusal(403, "That pack is not earned yet.");
                if (cmd.Claims.Any(x => x.level == choice)) throw new Refusal(409, "That pack has already been claimed.");
                cmd.Claims.Add(new Claim { level = choice, pack = Pack(p, c.Text("pack")) });
            }
            if (c.Number("seasonChoice") is int number)
            {
                var (id, _, _) = CommanderBook.Season(c.State.Now);
                if (c.Text("season") != id) throw new Refusal(409, "That season has ended.");
                var season = CommanderBook.SeasonOf(p, id);
                if (number < 1 || number > season.Granted || CommanderBook.Rewards[number - 1].kind != "choice") throw new Refusal(403, "That reward is not earned yet.");
                if (season.Claims.Any(x => x.level == number)) throw new Refusal(409, "That reward has already been claimed.");
                season.Claims.Add(new Claim { level = number, pack = Pack(p, c.Text("pack")) });
            }
            return CommanderBook.Reply(c.State, p, award);
        }

        /// <summary>Adds a chosen pack to My Packs and returns its set.</summary>
        static string Pack(Player p, string set)
        {
            if (Array.IndexOf(CommanderBook.PackSets, set) < 0) throw new Refusal(400, "Choose Age of Conquest, Elemental Shift or Cosmic Convergence.");
            CollectionRoutes.Owned(p).Packs.Add(new Pack { Id = Guid.NewGuid().ToString("N"), Tier = set, Name = DailyRoutes.PackName(set) });
            return set;
        }

        /// <summary>Equips an unlocked item for every deck, or for one deck; "inherit" (or empty) for a deck drops its own choice.</summary>
        static void Equip(Player p, string id, string deck, string[] unlocked, System.Collections.Generic.Dictionary<string, string> byDeck, Action<string> all)
        {
            bool inherit = id == "" || id == "inherit";
            if (!inherit && Array.IndexOf(unlocked, id) < 0) throw new Refusal(403, "That item is not unlocked.");
            if (deck == null) { all(inherit ? null : id); return; }
            if (p.Collection?.Decks.Any(d => d.Id == deck) != true) throw new Refusal(404, "That deck was not found.");
            if (inherit) byDeck.Remove(deck); else byDeck[deck] = id;
        }
    }
}
