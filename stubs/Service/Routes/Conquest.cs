// Stand-in of the game's online service: the conquest story (progress, restarts, introductions) and its battles, whose rival the game's Tactician plays.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Valrerex;

namespace Service
{
    /// <summary>A player's conquest progress, as the menu's Story reads it: cleared counts the battles won in this run.</summary>
    sealed class Story { public bool started, watchersIntroduced; public int cleared, run = 1, introducedChapter; public string lastDeckId; }
    sealed class StoryView { public Story story; public string code; }
    sealed class EncounterEntry { public string id, chapter, title, opponent; }
    sealed class CampaignFile { public EncounterEntry[] encounters; }

    static class Conquest
    {
        internal static void Map(WebApplication app, ServiceState state)
        {
            string folder = ResourceFolder.Find(app.Configuration["resources"]);
            string file = folder == null ? null : Path.Combine(folder, "Conquest", "Campaign.json");
            if (file != null && File.Exists(file)) state.Gathering().Encounters = JsonSerializer.Deserialize<CampaignFile>(File.ReadAllText(file), Wire.Options)?.encounters ?? Array.Empty<EncounterEntry>();
            else Console.Error.WriteLine("[service] Resources/Conquest/Campaign.json not found: no conquest battle can start.");
            app.Route(state, "GET", RoomRoutes.Prefix + "conquest/state", c => Reply(c.State, c.Signed()));
            app.Route(state, "POST", RoomRoutes.Prefix + "conquest/story", Change);
            app.Route(state, "POST", RoomRoutes.Prefix + "conquest/start", Start);
        }

        internal static Story StoryOf(ServiceState state, Player p)
        {
            var stories = state.Gathering().Stories;
            if (!stories.TryGetValue(p.Id, out var story)) stories[p.Id] = story = new Story();
            return story;
        }

        /// <summary>A first clear pays 50 gold, 10 more for each battle further along the campaign.</summary>
        internal static int Gold(int encounter) => 50 + 10 * encounter;

        static Room Unfinished(ServiceState state, Player p) => state.Gathering().Rooms.Values.FirstOrDefault(r => r.Mode == "conquest" && !r.Over && r.SeatOf(p.Id) == 0);

        static StoryView Reply(ServiceState state, Player p) => new StoryView { story = StoryOf(state, p), code = Unfinished(state, p)?.Code };

        /// <summary>
        /// Changes the story of the run the menu saw (expectedRun; another run is 409): restart
        /// begins a new run from the first battle, introduceWatchers and introduceChapter record an
        /// introduction seen, and a body with neither starts the story.
        /// </summary>
        static object Change(Call c)
        {
            var p = c.Signed();
            var story = StoryOf(c.State, p);
            if (c.Number("expectedRun") != story.run) throw new Refusal(409, "Your campaign changed. Reload it.");
            if (c.Flag("restart")) { story.run++; story.cleared = 0; story.watchersIntroduced = false; story.introducedChapter = 0; }
            else if (c.Flag("introduceWatchers")) story.watchersIntroduced = true;
            else if (c.Number("introduceChapter") is int chapter)
            {
                if (chapter != story.cleared) throw new Refusal(409, "That chapter is not next.");
                story.introducedChapter = chapter;
            }
            story.started = true;
            return Reply(c.State, p);
        }

        /// <summary>
        /// Opens the room for the story's next battle with one of the player's saved decks. The
        /// rival grows stronger chapter by chapter: Easy, Normal, Hard, then Hardcore. An
        /// unfinished conquest battle is given up.
        /// </summary>
        static object Start(Call c)
        {
            var p = c.Signed();
            var story = StoryOf(c.State, p);
            if (c.Number("expectedRun") != story.run) throw new Refusal(409, "Your campaign changed. Reload it.");
            string id = c.Text("encounter");
            var encounters = c.State.Gathering().Encounters;
            if (story.cleared >= encounters.Length || encounters[story.cleared].id != id) throw new Refusal(409, "That battle is not open.");
            var encounter = encounters[story.cleared];
            string deckId = c.Text("deckId");
            var deck = CollectionRoutes.Owned(p).Decks.FirstOrDefault(d => d.Id == deckId) ?? throw new Refusal(404, "That deck was not found.");
            var cards = RoomRoutes.Cards(c.State, p, deck.Cards);
            if (Unfinished(c.State, p) is Room old) old.Forfeit(c.State, 0);
            var difficulty = (PracticeDifficulty)Math.Min(3, story.cleared / 4);
            var rival = new Seat { Name = encounter.opponent ?? encounter.title, Title = encounter.title };
            var room = new Room(c.State, Gatherings.Code(c.State), "conquest", RoomRoutes.SeatFor(c.State, p, deck.Cards, deck.Id, false), rival, cards, null, difficulty)
            {
                Encounter = encounter.id, EncounterIndex = story.cleared, Run = story.run
            };
            c.State.Gathering().Rooms[room.Code] = room;
            story.started = true;
            story.lastDeckId = deck.Id;
            return new StoryView { story = story, code = room.Code };
        }
    }
}
