// Stand-in of the game's online service: the ranked queue, friend-duel lobbies, and each match room's state, actions and history.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Valrerex;

namespace Service
{
    /// <summary>A player waiting in the ranked queue with a deck.</summary>
    sealed class Seeker { internal string Player; internal Dictionary<string, int> Deck; internal DateTimeOffset Since; }

    /// <summary>A friend duel being arranged: the host, the guest once joined, the guest's deck once ready.</summary>
    sealed class Lobby { internal string Code, Host, Guest, GuestDeckId; internal Dictionary<string, int> GuestDeck; internal bool Ready, Started; }

    static class RoomRoutes
    {
        internal const string Prefix = "/api/ranked/unity/";
        internal const int WinHonor = 20, LossHonor = 15, WinGold = 50, LossGold = 20, WinXp = 150, LossXp = 75;
        /// <summary>How long a search lasts before the queue gives up.</summary>
        internal const int SearchSeconds = 300;

        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "POST", Prefix + "join", Join);
            app.Route(state, "GET", Prefix + "status", c => Status(c.State, c.Signed()));
            app.Route(state, "POST", Prefix + "cancel", Cancel);
            app.Route(state, "POST", Prefix + "friends/host", Host);
            app.Route(state, "POST", Prefix + "friends/{code}/{action}", LobbyAction);
            app.Route(state, "GET", Prefix + "friends/{code}/{action}", LobbyAction);
            app.Route(state, "GET", Prefix + "rooms/{code}/state", State);
            app.Route(state, "POST", Prefix + "rooms/{code}/action", Act);
            app.Route(state, "GET", Prefix + "rooms/{code}/history", c => { var room = Seated(c, out _); return new JournalView { history = room.History.ToArray() }; });
            Conquest.Map(app, state);
        }

        static string RouteValue(Call c, string key) => c.Request.RouteValues.TryGetValue(key, out var v) ? v?.ToString() : null;

        /// <summary>The deck a request carries as variant counts, under "cards" (the menu's DeckPayload).</summary>
        internal static Dictionary<string, int> Counts(JsonElement body)
            => body.ValueKind == JsonValueKind.Object && body.TryGetProperty("cards", out var cards) && cards.ValueKind == JsonValueKind.Object
                ? cards.EnumerateObject().Where(e => e.Value.ValueKind == JsonValueKind.Number && e.Value.TryGetInt32(out int n) && n > 0).ToDictionary(e => e.Name, e => e.Value.GetInt32())
                : null;

        /// <summary>
        /// The cards of a deck the player may take into a match: forty known prints, at most
        /// three of a name, every copy owned. Refused with 422 otherwise.
        /// </summary>
        internal static Card[] Cards(ServiceState state, Player p, Dictionary<string, int> deck)
        {
            var col = CollectionRoutes.Owned(p);
            var catalog = state.Catalog;
            if (deck == null || deck.Values.Sum() != CollectionRoutes.DeckSize) throw new Refusal(422, "A deck needs exactly 40 cards.");
            if (deck.Keys.Any(k => !catalog.ByVariant.ContainsKey(k))) throw new Refusal(422, "This deck holds a card the game doesn't know.");
            if (deck.GroupBy(e => catalog.ByVariant[e.Key].name).Any(g => g.Sum(e => e.Value) > CollectionRoutes.Copies)) throw new Refusal(422, "A deck holds at most three copies of a card.");
            if (deck.Any(e => col.Owned(e.Key) < e.Value)) throw new Refusal(422, "This deck uses cards you don't own.");
            return deck.OrderBy(e => e.Key, StringComparer.Ordinal).SelectMany(e =>
            {
                var edition = catalog.ByVariant[e.Key].Copy();
                edition.variantId = e.Key;
                return Enumerable.Repeat(edition, e.Value);
            }).ToArray();
        }

        /// <summary>A player's seat: name, commander looks (the deck's own back and field first) and, in ranked, their rank.</summary>
        internal static Seat SeatFor(ServiceState state, Player p, Dictionary<string, int> deck, string deckId, bool ranked)
        {
            var cmd = p.Commander;
            return new Seat
            {
                Player = p.Id, Name = p.Username, Rank = ranked ? Standings.Current(state, p).Tier : null, Title = cmd.Title, Portrait = cmd.Avatar ?? p.Team,
                Level = CommanderProgress.At(cmd.Xp).level, Deck = deck,
                Back = deckId != null && cmd.BackByDeck.TryGetValue(deckId, out var back) ? back : cmd.CardBack ?? "classic",
                Field = deckId != null && cmd.FieldByDeck.TryGetValue(deckId, out var field) ? field : cmd.Battlefield ?? "classic"
            };
        }

        static Room Open(ServiceState state, Room room) { state.Gathering().Rooms[room.Code] = room; return room; }

        // ---- the ranked queue ----

        static Room ActiveRanked(ServiceState state, Player p) => state.Gathering().Rooms.Values.FirstOrDefault(r => r.Ranked && !r.Over && r.SeatOf(p.Id) >= 0);

        /// <summary>
        /// Enters the queue with a deck. A player already waiting is paired at once into a new
        /// room; a player still seated in an unfinished ranked match is sent back to it.
        /// </summary>
        static object Join(Call c)
        {
            var me = c.Signed();
            var g = c.State.Gathering();
            if (ActiveRanked(c.State, me) is Room current) return new QueueView { status = "matched", code = current.Code };
            var deck = Counts(c.Body);
            var cards = Cards(c.State, me, deck);
            g.Queue.RemoveAll(s => s.Player == me.Id);
            Expire(c.State);
            var other = g.Queue.FirstOrDefault(s => !HubRoutes.Blocked(g, me, c.State.ById(s.Player)));
            if (other == null)
            {
                g.Queue.Add(new Seeker { Player = me.Id, Deck = deck, Since = c.State.Now });
                return Status(c.State, me);
            }
            g.Queue.Remove(other);
            var them = c.State.ById(other.Player);
            var theirs = Cards(c.State, them, other.Deck);
            var room = c.State.Dice.Next(2) == 0
                ? new Room(c.State, Gatherings.Code(c.State), "ranked", SeatFor(c.State, me, deck, null, true), SeatFor(c.State, them, other.Deck, null, true), cards, theirs)
                : new Room(c.State, Gatherings.Code(c.State), "ranked", SeatFor(c.State, them, other.Deck, null, true), SeatFor(c.State, me, deck, null, true), theirs, cards);
            Open(c.State, room);
            return new QueueView { status = "matched", code = room.Code };
        }

        static void Expire(ServiceState state) => state.Gathering().Queue.RemoveAll(s => (state.Now - s.Since).TotalSeconds >= SearchSeconds);

        /// <summary>matched with the room's code, searching with the time spent and left, or idle.</summary>
        static QueueView Status(ServiceState state, Player me)
        {
            if (ActiveRanked(state, me) is Room room) return new QueueView { status = "matched", code = room.Code };
            Expire(state);
            var seeker = state.Gathering().Queue.FirstOrDefault(s => s.Player == me.Id);
            if (seeker == null) return new QueueView { status = "idle" };
            int waited = (int)(state.Now - seeker.Since).TotalSeconds;
            return new QueueView { status = "searching", elapsedSeconds = waited, secondsRemaining = Math.Max(0, SearchSeconds - waited) };
        }

        /// <summary>Leaves the queue; once paired it is too late (409), and the status names the room.</summary>
        static object Cancel(Call c)
        {
            var me = c.Signed();
            if (ActiveRanked(c.State, me) != null) throw new Refusal(409, "A match was already found.");
            c.State.Gathering().Queue.RemoveAll(s => s.Player == me.Id);
            return new QueueView { status = "idle" };
        }

        // ---- friend duels ----

        static LobbyView View(ServiceState state, Lobby l, Player viewer) => new LobbyView
        {
            code = l.Code, host = state.ById(l.Host)?.Username, guest = l.Guest == null ? null : state.ById(l.Guest)?.Username,
            isHost = l.Host == viewer.Id, ready = l.Ready, started = l.Started
        };

        static void Leave(ServiceState state, Lobby l, Player p)
        {
            var g = state.Gathering();
            if (l.Host == p.Id)
            {
                g.Lobbies.Remove(l.Code);
                g.Notices.RemoveAll(n => n.Kind == "duel" && n.Ref == l.Code);
            }
            else if (l.Guest == p.Id) { l.Guest = null; l.Ready = false; l.GuestDeck = null; }
        }

        /// <summary>Opens a lobby with a fresh invite code; any lobby the player was in before is left.</summary>
        static object Host(Call c)
        {
            var me = c.Signed();
            CollectionRoutes.Owned(me);
            var g = c.State.Gathering();
            foreach (var old in g.Lobbies.Values.Where(l => !l.Started && (l.Host == me.Id || l.Guest == me.Id)).ToList()) Leave(c.State, old, me);
            var lobby = new Lobby { Code = Gatherings.Code(c.State), Host = me.Id };
            g.Lobbies[lobby.Code] = lobby;
            return View(c.State, lobby, me);
        }

        /// <summary>
        /// join (an unknown code is 404, a full lobby 409), leave, ready and unready for the
        /// guest with a deck, start for the host once the guest is ready (the room takes the
        /// lobby's code), and status.
        /// </summary>
        static object LobbyAction(Call c)
        {
            var me = c.Signed();
            var g = c.State.Gathering();
            string code = RouteValue(c, "code")?.ToUpperInvariant(), action = RouteValue(c, "action");
            if (code == null || !g.Lobbies.TryGetValue(code, out var lobby)) throw new Refusal(404, "Lobby not found.");
            bool member = lobby.Host == me.Id || lobby.Guest == me.Id;
            if (action == "join")
            {
                if (member) return View(c.State, lobby, me);
                if (lobby.Started || lobby.Guest != null) throw new Refusal(409, "This lobby is full.");
                if (HubRoutes.Blocked(g, me, c.State.ById(lobby.Host))) throw new Refusal(404, "Lobby not found.");
                CollectionRoutes.Owned(me);
                lobby.Guest = me.Id; lobby.Ready = false;
                return View(c.State, lobby, me);
            }
            if (!member) throw new Refusal(404, "Lobby not found.");
            switch (action)
            {
                case "status": break;
                case "leave":
                    if (!lobby.Started) Leave(c.State, lobby, me);
                    return new LobbyView { code = lobby.Code, left = true };
                case "ready":
                case "unready":
                    if (lobby.Host == me.Id) throw new Refusal(409, "The host starts the duel.");
                    if (lobby.Started) throw new Refusal(409, "The duel has started.");
                    if (action == "ready")
                    {
                        var deck = Counts(c.Body);
                        Cards(c.State, me, deck);
                        lobby.GuestDeck = deck; lobby.GuestDeckId = c.Text("deckId");
                    }
                    lobby.Ready = action == "ready";
                    break;
                case "start":
                    if (lobby.Host != me.Id) throw new Refusal(409, "Only the host can start the duel.");
                    if (lobby.Started) break;
                    if (lobby.Guest == null || !lobby.Ready) throw new Refusal(409, "Your friend is not ready yet.");
                    var mine = Counts(c.Body);
                    var guest = c.State.ById(lobby.Guest);
                    Open(c.State, new Room(c.State, lobby.Code, "friendly", SeatFor(c.State, me, mine, c.Text("deckId"), false), SeatFor(c.State, guest, lobby.GuestDeck, lobby.GuestDeckId, false),
                        Cards(c.State, me, mine), Cards(c.State, guest, lobby.GuestDeck)));
                    lobby.Started = true;
                    g.Notices.RemoveAll(n => n.Kind == "duel" && n.Ref == lobby.Code);
                    break;
                default: throw new Refusal(400, "Unknown lobby action.");
            }
            return View(c.State, lobby, me);
        }

        // ---- rooms ----

        static Room Seated(Call c, out int seat)
        {
            var me = c.Signed();
            string code = RouteValue(c, "code")?.ToUpperInvariant();
            if (code == null || !c.State.Gathering().Rooms.TryGetValue(code, out var room) || (seat = room.SeatOf(me.Id)) < 0) throw new Refusal(404, "That match was not found.");
            return room;
        }

        /// <summary>
        /// The room from the reader's seat. In a conquest room a read also lets the rival make its
        /// next move once the player has played the last one back.
        /// </summary>
        static object State(Call c)
        {
            var room = Seated(c, out int seat);
            room.Advance(c.State);
            if (!room.Over && room.Phase == "" && !room.Seats[room.Mover].Human && room.Seats[seat].Acked >= room.Revision) room.RivalStep(c.State);
            return RoomViews.For(c.State, room, seat);
        }

        /// <summary>ready, the opening moves, forfeit, and play, shift and end on the revision the seat saw.</summary>
        static object Act(Call c)
        {
            var room = Seated(c, out int seat);
            var command = c.Read<CommandAsk>();
            var move = command?.move ?? throw new Refusal(400, "The move is missing.");
            room.Advance(c.State);
            switch (move.kind)
            {
                case "ready": room.Ready(c.State, seat, command.revision); break;
                case "openingReady": case "openingPick": case "openingSeen": case "openingPoll": room.Opening(c.State, seat, move); break;
                case "forfeit": room.Forfeit(c.State, seat); break;
                default: room.Move(c.State, seat, command.revision, move); break;
            }
            return RoomViews.For(c.State, room, seat);
        }
    }
}
