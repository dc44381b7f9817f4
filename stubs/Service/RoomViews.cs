// Stand-in of the game's online service: the snapshot one seat gets of its room, from that seat's side.
using System;
using System.Linq;
using Valrerex;

namespace Service
{
    static class RoomViews
    {
        /// <summary>
        /// What the board shows on a tile in the client's one-string form: the owner's own mark,
        /// else Electric laid by the other side (the client files Electric under the side
        /// opposite the owner), else none. Earth-locked tiles carry no mark.
        /// </summary>
        static string Terrain(Battle b, int tile)
        {
            int owner = b.Owner[tile];
            string own = Battle.ElementTraits.FirstOrDefault(name => name != "Electric" && b.MarkedBy(owner, tile, name));
            if (own != null) return own;
            return b.MarkedBy(1 - owner, tile, "Electric") || b.MarkedBy(owner, tile, "Electric") ? "Electric" : "";
        }

        /// <summary>Unbreakable Earth's lock: the board reads "Earth" on a tile no side has marked with Earth.</summary>
        static bool Locked(Battle b, int tile) => b.Enchantment(tile) == "Earth" && !b.MarkedBy(0, tile, "Earth") && !b.MarkedBy(1, tile, "Earth");

        static UnitView Unit(Fighter u) => new UnitView
        {
            id = u.Id, side = u.Side, tile = u.Tile, hp = u.HP, maxHP = u.MaxHP, attack = u.Attack, range = u.Range, movement = u.Movement,
            frozenThrough = u.FrozenThrough, burnDue = u.BurnDue, firePercent = u.FirePercent, electricRoot = u.ElectricRoot, reloading = u.Reloading,
            borrowed = u.HomeSide != u.Side, evolveAfter = u.EvolveAfter, deathmarks = u.deathmarks, curseUntil = u.CurseUntil, titanBlessed = u.TitanBlessed,
            blessings = u.Blessings.ToArray(), name = u.Card.name, variantId = u.Card.variantId, wallPartner = u.WallPartner?.Id ?? -1
        };

        /// <summary>
        /// The room from one seat: its own hand, draws, search and counts; both seats' board,
        /// mana, decks and looks; the history and the steps of the latest revision; the turn
        /// clock; and, once the match is over, the seat's rewards and the match totals.
        /// </summary>
        internal static RoomView For(ServiceState state, Room room, int seat)
        {
            var b = room.Match;
            var now = state.Now;
            var s = room.Seats[seat];
            bool mine = room.Phase == "" && !room.Over && b.Side == seat;
            var search = mine ? b.Searchable.Select(c => room.Card(c, seat)).ToArray() : Array.Empty<HandCardView>();
            long remaining = room.Remaining(now);
            bool paused = room.Paused(now);
            var preview = new PreviewView { namedCards = b.NamedCardsFor(seat), recentDeaths = b.HasRecentDeaths, hasForgeCard = search.Length > 0 };
            return new RoomView
            {
                code = room.Code, seat = seat, revision = room.Revision, side = b.Side, turn = b.Turn, first = room.First, winner = room.Winner, reason = room.Reason,
                friendly = room.Mode == "friendly", encounter = room.Encounter, canForfeit = !room.Over,
                players = room.Seats.Select(x => x.Name).ToArray(), ranks = room.Ranked ? room.Seats.Select(x => x.Rank).ToArray() : null,
                titles = room.Seats.Select(x => x.Title).ToArray(), portraits = room.Seats.Select(x => x.Portrait).ToArray(), levels = room.Seats.Select(x => x.Level).ToArray(),
                cardBacks = room.Seats.Select(x => x.Back).ToArray(), battlefields = room.Seats.Select(x => x.Field).ToArray(),
                tiles = b.Owner.ToArray(), terrain = Enumerable.Range(0, Battle.Area).Select(t => Terrain(b, t)).ToArray(),
                lockedEarth = Enumerable.Range(0, Battle.Area).Select(t => Locked(b, t)).ToArray(),
                mana = b.Mana.ToArray(), deckCounts = new[] { b.DeckCount(0), b.DeckCount(1) }, spellCounts = new[] { b.SpellCount(0), b.SpellCount(1) },
                hand = b.Hands[seat].Select(c => room.Card(c, seat)).ToArray(), search = search,
                namedCards = preview.namedCards, recentDeaths = preview.recentDeaths, handPreview = preview, canShift = mine && b.CanShift,
                units = b.Units.Where(u => u.HP > 0).Select(Unit).ToArray(),
                history = room.History.ToArray(), sequence = room.Sequence, draws = s.Draws, manaGain = s.Draws.Length > 0 ? room.ManaGain : 0,
                idle = room.Seats.Select(x => x.Idle).ToArray(),
                remaining = remaining, deadline = paused || room.Over ? 0 : Wire.Millis(now) + remaining, paused = paused, reader = s.Human && !room.Over && s.Acked < room.Revision,
                elapsed = (int)((room.Finished ?? now) - (room.Phase == "" ? room.Started : room.Created)).TotalSeconds,
                openingPhase = room.Over ? "" : room.Phase, openingSeconds = Room.PickSeconds, openingMask = s.Mask, openingLocked = s.Locked, openingSerial = s.Serial,
                openingMs = room.Phase == "pick" ? Math.Max(0, (long)(room.PhaseAt + TimeSpan.FromSeconds(Room.PickSeconds) - now).TotalMilliseconds) : 0,
                rewards = s.Reward, commander = s.Award, campaignReward = room.CampaignReward, totals = room.Over ? b.Results() : null
            };
        }
    }
}
