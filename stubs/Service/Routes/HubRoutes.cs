// Stand-in of the game's online service: the community hub's one route, and its presence, friends, notices, profiles, ladder and duel invitations.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Service
{
    static class HubRoutes
    {
        /// <summary>A friend counts as online this long after the last pulse (the menu pulses every ten seconds).</summary>
        static readonly TimeSpan Online = TimeSpan.FromSeconds(30);
        internal const int LadderPage = 25;

        internal static void Map(WebApplication app, ServiceState state)
        {
            app.Route(state, "POST", "/api/social", Hub);
        }

        /// <summary>
        /// Every hub operation comes as one HubRequest naming its op. A refusal is answered with
        /// its status and message, which the menu shows as the hub message.
        /// </summary>
        static object Hub(Call c)
        {
            var me = c.Signed();
            var ask = c.Read<HubAsk>() ?? throw new Refusal(400, "The hub request is missing.");
            switch (ask.op)
            {
                case "pulse": return Pulse(c.State, me, ask.activity);
                case "add": case "confirm": case "block": case "unblock": return Relate(c.State, me, ask.op, ask.name);
                // "remove" names a deck listing when it carries a deck, a friend otherwise.
                case "remove": return HubAsk.Given(ask.deck) ? DeckHall.Remove(c.State, me, ask.deck) : Relate(c.State, me, ask.op, ask.name);
                case "dismiss": return Dismiss(c.State, me, ask.id);
                case "profile": return Profile(c.State, me, ask.name);
                case "ranked": return Ladder(c.State, ask.page);
                case "duel": return Duel(c.State, me, ask.name, ask.@ref);
                case "decks": return DeckHall.Page(c.State, me, ask.page);
                case "share": return DeckHall.Share(c.State, me, ask);
                case "read": return DeckHall.Read(c.State, me, ask.id);
                case "liked": case "saved": return DeckHall.Mark(c.State, me, ask.op, ask.id, ask.value);
                case "pin": return DeckHall.Pin(c.State, me, ask.deck, ask.value);
                case "sendDeck": return DeckHall.Send(c.State, me, ask);
                case "market": return Trading.Market(c.State, me);
                case "quote": return Trading.Quote(c.State, me, ask);
                case "post": return Once(c.State, me, ask.key, () => Trading.Post(c.State, me, ask));
                case "accept": return Once(c.State, me, ask.key, () => Trading.Accept(c.State, me, ask));
                case "decline": case "cancel": return Trading.Close(c.State, me, ask);
                default: throw new Refusal(400, "Unknown hub operation.");
            }
        }

        /// <summary>A keyed request answered before gets the same answer again and changes nothing.</summary>
        internal static object Once(ServiceState state, Player me, string key, Func<object> act)
        {
            var g = state.Gathering();
            if (HubAsk.Given(key) && g.Answered.TryGetValue((me.Id, key), out var known)) return known;
            object reply = act();
            if (HubAsk.Given(key)) g.Answered[(me.Id, key)] = reply;
            return reply;
        }

        internal static Player Named(ServiceState state, string name)
            => HubAsk.Given(name) ? state.ByName(name) ?? throw new Refusal(404, "No Commander is named " + name.Trim() + ".") : throw new Refusal(400, "Enter a Commander name.");

        internal static Bond BondOf(Gathering g, Player a, Player b) => g.Bonds.FirstOrDefault(x => x.From == a.Id && x.To == b.Id || x.From == b.Id && x.To == a.Id);
        internal static bool Friends(Gathering g, Player a, Player b) => BondOf(g, a, b)?.Accepted == true;
        internal static bool Blocked(Gathering g, Player a, Player b) => g.Blocks.Contains((a.Id, b.Id)) || g.Blocks.Contains((b.Id, a.Id));

        internal static void Notify(ServiceState state, Player to, Player from, string kind, string text, string reference = null, EntryView deck = null)
        {
            var g = state.Gathering();
            g.Notices.Add(new Notice { Id = "n" + ++g.NextNotice, To = to.Id, Who = from.Username, Kind = kind, Text = text, Ref = reference, Deck = deck });
        }

        /// <summary>Records what the player's menu shows and answers the friend list and the notices.</summary>
        static HubReply Pulse(ServiceState state, Player me, string activity)
        {
            state.Gathering().Seen[me.Id] = new Presence { Activity = HubAsk.Given(activity) ? activity : "Main Menu", At = state.Now };
            return Contacts(state, me);
        }

        /// <summary>
        /// Friends with their presence, avatar and rank; requests received and sent; the players
        /// this one blocked; and the notices not yet dismissed.
        /// </summary>
        internal static HubReply Contacts(ServiceState state, Player me)
        {
            var g = state.Gathering();
            var members = new List<MemberView>();
            foreach (var bond in g.Bonds.Where(b => b.From == me.Id || b.To == me.Id))
            {
                var other = state.ById(bond.From == me.Id ? bond.To : bond.From);
                if (other == null) continue;
                string status = bond.Accepted ? "friends" : bond.From == me.Id ? "sent" : "received";
                var member = new MemberView { name = other.Username, status = status, avatar = other.Commander.Avatar ?? other.Team };
                if (bond.Accepted)
                {
                    g.Seen.TryGetValue(other.Id, out var seen);
                    member.online = seen != null && state.Now - seen.At <= Online;
                    member.activity = member.online ? seen.Activity : null;
                    member.tier = Standings.Current(state, other).Tier;
                }
                members.Add(member);
            }
            foreach (var (blocker, blocked) in g.Blocks.Where(b => b.Item1 == me.Id))
                if (state.ById(blocked) is Player other) members.Add(new MemberView { name = other.Username, status = "blocked", avatar = other.Commander.Avatar ?? other.Team });
            return new HubReply
            {
                friends = members.OrderBy(m => m.name, StringComparer.OrdinalIgnoreCase).ToArray(),
                notices = g.Notices.Where(n => n.To == me.Id).Select(n => new PingView { id = n.Id, who = n.Who, text = n.Text, kind = n.Kind, @ref = n.Ref, deck = n.Deck }).ToArray()
            };
        }

        /// <summary>
        /// add: a request, or a friendship when the other already asked; confirm: accepts a
        /// request received; remove: ends a friendship, withdraws or declines a request; block:
        /// ends any bond and hides each from the other's requests; unblock: lifts it.
        /// </summary>
        static HubReply Relate(ServiceState state, Player me, string op, string name)
        {
            var g = state.Gathering();
            var other = Named(state, name);
            if (other == me) throw new Refusal(400, "That is your own name.");
            var bond = BondOf(g, me, other);
            switch (op)
            {
                case "add":
                    if (g.Blocks.Contains((me.Id, other.Id))) throw new Refusal(409, "Unblock " + other.Username + " first.");
                    if (g.Blocks.Contains((other.Id, me.Id))) throw new Refusal(403, other.Username + " is not taking friend requests.");
                    if (bond?.Accepted == true) throw new Refusal(409, "You are already friends.");
                    if (bond?.From == me.Id) throw new Refusal(409, "Your request is already waiting.");
                    if (bond != null) { bond.Accepted = true; Notify(state, other, me, "friend", "Accepted your friend request"); }
                    else g.Bonds.Add(new Bond { From = me.Id, To = other.Id });
                    break;
                case "confirm":
                    if (bond == null || bond.Accepted || bond.To != me.Id) throw new Refusal(404, "There is no request from " + other.Username + ".");
                    bond.Accepted = true;
                    Notify(state, other, me, "friend", "Accepted your friend request");
                    break;
                case "remove":
                    if (bond == null) throw new Refusal(404, other.Username + " is not on your list.");
                    g.Bonds.Remove(bond);
                    break;
                case "block":
                    if (bond != null) g.Bonds.Remove(bond);
                    g.Blocks.Add((me.Id, other.Id));
                    g.Notices.RemoveAll(n => n.To == me.Id && n.Who == other.Username);
                    break;
                case "unblock":
                    if (!g.Blocks.Remove((me.Id, other.Id))) throw new Refusal(404, other.Username + " is not blocked.");
                    break;
            }
            return Contacts(state, me);
        }

        static HubReply Dismiss(ServiceState state, Player me, string id)
        {
            if (state.Gathering().Notices.RemoveAll(n => n.To == me.Id && n.Id == id) == 0) throw new Refusal(404, "That notice is gone.");
            return Contacts(state, me);
        }

        /// <summary>Invites a friend to the lobby this player hosts; the friend's notice carries the invite code.</summary>
        static HubReply Duel(ServiceState state, Player me, string name, string code)
        {
            var g = state.Gathering();
            var friend = Named(state, name);
            if (!Friends(g, me, friend)) throw new Refusal(403, "Only friends can be challenged.");
            if (!HubAsk.Given(code) || !g.Lobbies.TryGetValue(code, out var lobby) || lobby.Host != me.Id || lobby.Started) throw new Refusal(404, "Host a lobby before inviting.");
            g.Notices.RemoveAll(n => n.To == friend.Id && n.Kind == "duel" && n.Ref == code);
            Notify(state, friend, me, "duel", "Invited you to a friendly duel", code);
            return new HubReply { message = "Invitation sent." };
        }

        static EntryView Row(LadderRow r) => new EntryView
        {
            position = r.Position, username = r.Player.Username, portrait = r.Player.Commander.Avatar, tier = r.Tier,
            honor = r.Honor ?? 0, wins = r.Wins, losses = r.Losses
        };

        /// <summary>One page of this season's ladder, 25 players a page, and the number of pages.</summary>
        static HubReply Ladder(ServiceState state, int page)
        {
            var rows = Standings.Season(state);
            int pages = Math.Max(1, (rows.Length + LadderPage - 1) / LadderPage);
            page = Math.Clamp(page, 1, pages);
            return new HubReply { items = rows.Skip((page - 1) * LadderPage).Take(LadderPage).Select(Row).ToArray(), pages = pages };
        }

        /// <summary>
        /// A player's public page: commander portrait, title and level, this season's rank and
        /// record, the decks they list (pinned first) and their earlier seasons.
        /// </summary>
        static HubReply Profile(ServiceState state, Player me, string name)
        {
            var p = Named(state, name);
            var current = Standings.Current(state, p);
            return new HubReply
            {
                username = p.Username, avatar = p.Team,
                commander = new EntryView { avatar = p.Commander.Avatar, title = p.Commander.Title, level = Valrerex.CommanderProgress.At(p.Commander.Xp).level },
                current = Row(current),
                items = DeckHall.Listed(state, me).Where(l => l.Owner == p.Id).OrderByDescending(l => l.Pinned).ThenByDescending(l => l.Updated).Select(l => DeckHall.View(state, me, l)).ToArray(),
                seasons = Standings.Past(state, p).Select(s => new EntryView { name = s.name, honor = s.row.Honor.Value, wins = s.row.Wins, losses = s.row.Losses, tier = s.row.Tier }).ToArray()
            };
        }
    }
}
