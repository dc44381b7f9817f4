/*
 * Keeps one side's view of a cosmic-set battle and resolves its turn effects and spells against
 * shared state: units, tile owners, terrain, hands, decks and per-side histories. ReadRankedBoard
 * overwrites that state from a room snapshot, remapped so the local seat is always side 0. The
 * remote fields it fills then take priority over locally tracked counts. Turn work is bracketed by
 * StartCosmic and FinishCosmic. Spells are gated by CosmicTarget and applied by ResolveCosmic,
 * which funnels into shared helpers such as Summon, Restore, TakeTiles and the deck reshuffles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrerex
{
    public sealed partial class Battle
    {
        private readonly bool cosmicMatch;
        public const string Cosmic = "Cosmic Convergence";
        private const string Hive = "Hive Mind";
        private const string Titan = "Titanforge Titan";
        private const string Solara = "Solara, the Ascendant";
        /// <summary>
        /// When these remote values are null, the getters below fall back to locally tracked lists.
        /// RecentDeathsFor, NamedCardsFor and SpellCount read them.
        /// </summary>
        internal bool? remoteDeaths, remoteHasForgeCard;
        internal int? remotePlayed;
        internal Card[] remoteSearch;
        internal int[] remoteSpellCounts;
        /// <summary>
        /// Card picked for Assembly Protocol or Temporal Replication; CosmicTarget checks it is
        /// still a valid choice before the spell resolves.
        /// </summary>
        internal Card selection;
        internal Action<string, Fighter, int> VisualTile;
        private bool hasTerrain;
        internal bool LegacyTerrain;
        private readonly int openingSeed;
        private bool exchanged;
        /// <summary>
        /// Area equals Width times Height. Tiles are indexed row-major, so column is tile % Width
        /// and row is tile / Width.
        /// </summary>
        public const int Width = 14, Height = 7, Area = 98;
        private const int DeckSize = 40;
        private readonly int firstSide;
        private readonly Card[] pool;
        private readonly Random random;
        private int nextId;
        public readonly PracticeDifficulty Difficulty;
        internal readonly Random DecisionRandom;
        internal bool LegacyIncome;
        internal Action<int, Card> OnDraw;
        /// <summary>
        /// Terrain is stored per side, so this marks the tile only in the given side's layer.
        /// </summary>
        internal void ShowElectric(int side, int tile)
        {
            terrain[side, tile] = "Electric";
            hasTerrain = true;
            TraitRevision++;
        }
        /// <summary>
        /// Every seat-indexed value is remapped with XOR against r.seat, so the local player lands
        /// on side 0. With seat 1, remote winner 1 becomes 0 and mana[1] becomes Mana[0]. A
        /// negative winner stays -1, meaning the game is still running.
        /// </summary>
        internal void ReadRankedBoard(RankedRoom r, Dictionary<string, Card> catalog)
        {
            Turn = r.turn;
            Winner = r.winner < 0 ? -1 : r.winner ^ r.seat;
            DeckExhausted = r.reason == "exhaustion";
            // Side 0 reads the counts straight from the room; otherwise they come from
            // handPreview, and a missing preview leaves the previous remote values in place.
            if (Side == 0)
            {
                remotePlayed = r.namedCards;
                remoteDeaths = r.recentDeaths;
                remoteHasForgeCard = r.search?.Length > 0;
            }
            else if (r.handPreview != null)
            {
                remotePlayed = r.handPreview.namedCards;
                remoteDeaths = r.handPreview.recentDeaths;
                remoteHasForgeCard = r.handPreview.hasForgeCard;
            }
            // Reordered so index 0 is the local seat; any length other than 2 drops back to local
            // spell tracking.
            remoteSpellCounts = r.spellCounts?.Length == 2 ? new[] { r.spellCounts[r.seat], r.spellCounts[1 - r.seat] } : null;
            // CanShift treats shifted[Side] == Turn as already used, so storing Turn blocks
            // shifting and -1 allows it.
            shifted[Side] = r.canShift ? -1 : Turn;
            // A missing search list becomes an empty array, never null. After any ranked read,
            // SearchableFor therefore uses this list instead of the deck.
            remoteSearch = (r.search ?? Array.Empty<RankedHandCard>()).Select(entry =>
            {
                var card = catalog[entry.name].Copy();
                card.variantId = entry.variantId;
                return card;
            }).ToArray();
            selection = null;
            Hands[0].Clear();
            Hands[1].Clear();
            // Only the local hand is rebuilt and the opponent hand stays empty; cost comes from
            // the room, overriding the catalog copy.
            foreach (var entry in r.hand)
            {
                var card = catalog[entry.name].Copy();
                card.variantId = entry.variantId;
                card.cost = entry.cost;
                Hands[0].Add(card);
            }
            for (int side = 0; side < 2; side++)
            {
                Mana[side] = r.mana[side ^ r.seat];
                remaining[side] = r.deckCounts[side ^ r.seat];
            }
            for (int raw = 0; raw < Area; raw++)
            {
                int tile = r.Tile(raw);
                earthLock[tile] = r.lockedEarth?.Length == Area && r.lockedEarth[raw];
                Owner[tile] = r.tiles[raw] ^ r.seat;
                terrain[0, tile] = terrain[1, tile] = null;
                // Earth-locked tiles keep no terrain. Electric and Thunderstorm go in the layer of
                // the side opposite the tile owner, and every other terrain in the owner's layer.
                // An Electric tile owned by side 0 is therefore stored at terrain[1, tile]. An
                // empty string is stored as null.
                if (!earthLock[tile]) terrain[r.terrain[raw] == "Electric" || r.terrain[raw] == "Thunderstorm" ? 1 - Owner[tile] : Owner[tile], tile] = string.IsNullOrEmpty(r.terrain[raw]) ? null : r.terrain[raw];
            }
            TraitRevision++;
        }
        internal void SetRankedMastermind() => MastermindTile = Units.Find(u => u.Side == Winner && u.Card.ability == "Mastermind")?.Tile ?? -1;
        internal void Concede() { if (Winner < 0) Winner = 1; }
        internal bool HasRecentDeaths => RecentDeathsFor(Side);
        /// <summary>
        /// Without a remote value, the local viewer checks the opponent's fallen list from their
        /// last turn. Any other viewer checks losses from the turn in progress.
        /// </summary>
        private bool RecentDeathsFor(int viewer) => remoteDeaths ?? ((viewer == Side ? fallen[1 - viewer].Count : losses.Count) > 0);
        internal int NamedCards => NamedCardsFor(Side);
        internal int NamedCardsFor(int side) => remotePlayed ?? played[side].Count;
        internal int SpellCount(int side) => remoteSpellCounts?[side] ?? spells[side].Count;
        internal int NamedSpells => spells[Side].Count;
        /// <summary>
        /// Requires a running game, no shift yet this turn, and at least four living Quantum units.
        /// </summary>
        internal bool CanShift => Winner < 0 && shifted[Side] != Turn && TraitCount(Side, "Quantum") >= 4;
        /// <summary>
        /// Fails without side effects on any invalid unit or target: an enemy or dead unit, a
        /// non-Quantum unit, an out-of-range, occupied or earth-locked tile. The tile is updated
        /// before Claim so the claim sees the unit at its new position. Traits are refreshed last.
        /// </summary>
        internal bool Shift(Fighter u, int tile)
        {
            if (!CanShift || u == null || !Units.Contains(u) || u.Side != Side || !u.HasTrait("Quantum") ||
                tile is < 0 or >= Area || At(tile) != null || earthLock[tile]) return false;
            shifted[Side] = Turn;
            int from = u.Tile;
            u.Tile = tile;
            Events.Add(new(ActionKind.Push, u, from, tile, null, 0, 0, null, false, 0, null, 0, null, "Quantum", -1));
            Claim(u, tile, from, -1, null);
            CrossTile(u);
            RefreshTraits(Side);
            return true;
        }
        /// <summary>
        /// Only living units count, so every trait and name check built on Team ignores units at
        /// zero HP still in Units.
        /// </summary>
        private IEnumerable<Fighter> Team(int side) => Units.Where(x => x.Side == side && x.HP > 0);
        internal bool ReadyToForge => ReadyToForgeFor(Side);
        /// <summary>
        /// True when every name in parts has a living unit on the viewer's side; an empty parts
        /// list is always ready.
        /// </summary>
        private bool ReadyToForgeFor(int viewer) => parts.All(n => Team(viewer).Any(x => x.Card.name == n));
        /// <summary>
        /// For each part name this prefers the unit standing on the given tile, otherwise the first
        /// living local unit with that name. First throws if a part is absent, so callers should
        /// check ReadyToForge first.
        /// </summary>
        private void SacrificeParts(int tile)
        {
            var host = At(tile);
            foreach (var name in parts)
                Remove(host?.Card.name == name ? host :
                    Team(Side).First(x => x.Card.name == name), tile);
        }
        /// <summary>
        /// Zero below two Hive Mind units. Otherwise 1, or 2 at nine or more, doubled while a Hive
        /// Overmind lives. Nine hive units with an Overmind give 4.
        /// </summary>
        internal int HiveScale(int side)
        {
            int traitCount = TraitCount(side, Hive);
            return traitCount >= 2 ? (traitCount >= 9 ? 2 : 1) * (Team(side).Any(x => x.Card.name == "Hive Overmind") ? 2 : 1) : 0;
        }
        /// <summary>
        /// extraRange and extraMove are reset on every call, so the bonuses are recomputed from the
        /// current board. The Astral bonus scales with spells revealed by the unit's side. With
        /// three Astral units and two spells, that is +14 attack and +30 HP. Immune units skip only
        /// the Hive part.
        /// </summary>
        private void CosmicStats(Fighter u, ref int hp)
        {
            u.extraRange = u.extraMove = 0;
            if (u.HasTrait("Astral"))
            {
                int traitCount = TraitCount(u.Side, "Astral"), revealed = spells[u.Side].Count;
                u.BonusAttack += revealed * (traitCount >= 4 ? 10 : traitCount == 3 ? 7 : traitCount == 2 ? 5 : 0);
                hp += revealed * (traitCount >= 4 ? 25 : traitCount == 3 ? 15 : traitCount == 2 ? 10 : 0);
            }
            if (!u.HasTrait(Hive) || u.Immune) return;
            int scale = HiveScale(u.Side);
            // Each other living ally adds its named bonus times the hive scale. With scale 2 and
            // two Hive Drones, a hive unit gains 20 attack.
            foreach (var ally in Team(u.Side).Where(x => x != u)) switch (ally.Card.name)
            {
                case "Hive Drone": u.BonusAttack += 5 * scale; break;
                case "Hive Ravager": u.BonusAttack += 10 * scale; break;
                case "Hive Sentinel": hp += 10 * scale; break;
                case "Hive Seer": u.extraRange += scale; break;
                case "Hive Stalker": u.extraMove += scale; break;
            }
        }
        /// <summary>
        /// A unit is active if any trait it has reaches its threshold on its side. Quantum needs 4.
        /// Celestial, Titanforge, Mage, Swarm and anything in ElementTraits need 3. The rest need
        /// 2.
        /// </summary>
        private bool Active(Fighter u)
        {
            var lines = new[] {
                "Vanguard", "Brawler", "Support", "Siege", "Marksman", "Mage",
                "Earth", "Water", "Electric", "Fire", "Swarm",
                "Astral", "Celestial", Hive, "Quantum", "Titanforge"
            };
            return lines.Any(t => u.HasTrait(t) && TraitCount(u.Side, t) >= (
                t == "Quantum" ? 4 : t is "Celestial" or "Titanforge" or "Mage" or "Swarm" || Array.IndexOf(ElementTraits, t) >= 0 ? 3 : 2));
        }
        private void TakeTiles(Fighter u, int n, string cue = null)
        {
            // Takes a random up-to-n set of eligible tiles, or all of them when fewer exist. The
            // set is materialized before the first Claim, so claims made in this loop do not
            // change which tiles were picked.
            foreach (int t in Enumerable.Range(0, Area).Where(t => Eligible(u.Side, t)).OrderBy(t => random.Next()).Take(n).ToArray()) Claim(u, t, u.Tile, -1, cue);
        }
        /// <summary>
        /// Triggers only in cosmic matches and only when HP actually rose. Every living Solara on
        /// either side then takes five tiles.
        /// </summary>
        private void Healed(Fighter u, int before)
        {
            if (!cosmicMatch || u.HP <= before) return;
            foreach (var b in Units.Where(x => x.Card.name == Solara && x.HP > 0)) TakeTiles(b, 5);
        }
        /// <summary>
        /// Dead, immune and full-HP units are skipped. The amount is scaled by the healer side's
        /// HealingPercent with integer division, then capped at MaxHP. Amount 10 at 150 percent
        /// heals 15. The Impact flag is set when the real gain beats the base amount.
        /// </summary>
        private void Restore(Fighter from, Fighter u, int amount, string trait = null)
        {
            if (u.Immune || u.HP <= 0 || u.HP >= u.MaxHP) return;
            int before = u.HP;
            u.HP = Math.Min(u.MaxHP, u.HP + amount * HealingPercent(from.Side) / 100);
            Impact(from, u.Tile, u, trait, u.HP - before > amount);
            Restored(from, u.HP - before);
            Healed(u, before);
        }
        /// <summary>
        /// In cosmic matches an Astral killer's side draws one card for each living Astral Oracle
        /// it has.
        /// </summary>
        private void Credit(Fighter killer)
        {
            killer.Kills++;
            if (cosmicMatch && killer.HasTrait("Astral"))
                foreach (var _ in Team(killer.Side).Where(x => x.Card.name == "Astral Oracle")) Draw(killer.Side);
        }
        /// <summary>
        /// The luminary heal runs first because it picks its target by the taken counters that are
        /// cleared right after. Ties in taken go to the lowest Id.
        /// </summary>
        private void FinishCosmic()
        {
            foreach (var luminary in Team(1 - Side).Where(x => x.Card.name == "Celestial Luminary"))
                if (Team(luminary.Side).Where(x => x.taken > 0).OrderByDescending(x => x.taken).ThenBy(x => x.Id)
                    .FirstOrDefault() is { } u) Restore(luminary, u, 10);
            // Removing infusion here makes Cosmic Infusion's attack bonus last only until the end
            // of this turn, while other AttackModifier changes stay.
            foreach (var u in Units) { u.taken = 0; u.AttackModifier -= u.infusion; u.infusion = 0; }
            lastTurn[Side] = Turn;
            // This turn's losses become this side's fallen list, and losses restarts empty for the
            // next turn.
            fallen[Side].Clear(); fallen[Side].AddRange(losses); losses.Clear();
        }
        private void StartCosmic()
        {
            // Echo copies of the side starting its turn die first. The list is copied because
            // KillWithSpell changes Units. Traits are then refreshed so the checks below see the
            // board without them.
            foreach (var u in Team(Side).Where(x => x.echo).ToArray()) KillWithSpell(u, u);
            RefreshTraits(Side);
            // The Titanforge claim needs four Titanforge units, a Titan whose home side is this
            // side, and every part present with that same home side. It returns early if the claim
            // ends the game.
            if (Winner < 0 && TraitCount(Side, "Titanforge") >= 4 &&
                Team(Side).FirstOrDefault(x => x.Card.name == Titan && x.HomeSide == Side) is { } t &&
                parts.All(name => Team(Side).Any(x => x.Card.name == name && x.HomeSide == Side)))
            {
                TakeTiles(t, 10, "Titanforge");
                if (Winner >= 0) return;
            }
            int celestial = TraitCount(Side, "Celestial");
            // With three or more Celestial units, each living unit heals itself 10, or 20 at five
            // or more.
            if (celestial >= 3) foreach (var u in Team(Side)) Restore(u, u, celestial >= 5 ? 20 : 10, "Celestial");
            int scale = HiveScale(Side);
            if (scale == 0) return;
            var hive = Team(Side).Where(x => x.HasTrait(Hive)).ToArray();
            foreach (var u in hive)
            {
                if (u.Card.name == "Hive Mender")
                    foreach (var ally in hive.Where(x => x != u)) Restore(u, ally, 5 * scale, Hive);
                // The Nexus claims in proportion to the other hive units. At scale 1 with four
                // hive units it takes 2 × 1 × 3 = 6 tiles.
                if (u.Card.name == "Hive Mind Nexus") TakeTiles(u, 2 * scale * (hive.Length - 1));
            }
        }
        /// <summary>
        /// Adds a lasting +10 to each non-immune living ally of the spell's side; FinishCosmic does
        /// not revert it.
        /// </summary>
        private void Resonance(Fighter spell)
        {
            foreach (var u in Team(spell.Side).Where(x => !x.Immune))
            { u.AttackModifier += 10; Impact(spell, u.Tile, u); }
        }
        /// <summary>
        /// A discarded Battle Resonance still fires. The caster is a temporary Fighter that is
        /// never added to Units, and it is used only to record the cast and the impacts.
        /// </summary>
        private void Discarded(Card c)
        {
            if (c.name != "Battle Resonance") return;
            var spell = new Fighter(c, Side, 49, -1);
            Events.Add(new(ActionKind.SpellCast, spell, spell.Tile, spell.Tile));
            Resonance(spell);
        }
        /// <summary>
        /// The name feeds NamedCardsFor, and playedTurn is what Meteor Barrage checks.
        /// </summary>
        private void OnPlayed(Fighter u)
        {
            played[Side].Add(u.Card.name);
            u.playedTurn = Turn;
            if (u.Card.name == "Nebula Leviathan") TakeTiles(u, 5);
            if (u.Card.name == "Starfall Colusus")
            {
                var cells = AdjacentTiles(u.Tile).ToArray();
                // Empty tiles are fixed before the damage, so tiles freed by units it kills are
                // not claimed in this step.
                var empty = cells.Where(t => At(t) == null).ToArray();
                foreach (var victim in Team(1 - Side).Where(x => cells.Contains(x.Tile)).ToArray())
                    SpellDamage(u, victim, 15);
                foreach (int t in empty) Claim(u, t, u.Tile);
            }
        }
        /// <summary>
        /// These spells act on two units: u and the unit at the destination tile, which
        /// ResolveCosmic reads as target.
        /// </summary>
        internal static bool PairSpell(Card c) => c.name is "Event Horizon" or "Cosmic Fortification" or "Cosmic Infusion" or "Forced Collision" or "Celestial Sacrifice";
        private static bool CopySpell(Card c) => c.name is "Dimensional Echo" or "Perfect Replica";
        internal IEnumerable<Card> Searchable => SearchableFor(Side);
        /// <summary>
        /// Without a remote list, this scans only the undrawn first remaining cards for Titanforge
        /// names. It sorts ordinally by name and then variant, so both views list choices in the
        /// same order.
        /// </summary>
        private IEnumerable<Card> SearchableFor(int viewer) =>
            remoteSearch ?? decks[viewer].Take(remaining[viewer]).Where(c => c.name.Contains("Titanforge")).OrderBy(c => c.name, StringComparer.Ordinal).ThenBy(c => c.variantId, StringComparer.Ordinal).ToArray();
        /// <summary>
        /// An out-of-range index yields no choices. Temporal Replication offers every other hand
        /// card, never itself.
        /// </summary>
        internal Card[] ChoicesFor(int index)
        {
            var hand = Hands[Side];
            if (index < 0 || index >= hand.Count) return Array.Empty<Card>();
            return hand[index].name switch
            {
                "Assembly Protocol" => Searchable.ToArray(),
                "Temporal Replication" => hand.Where((_, i) => i != index).ToArray(),
                _ => Array.Empty<Card>()
            };
        }
        /// <summary>
        /// Only undrawn cards survive the rebuild. With 20 cards remaining and 3 copies, the
        /// reshuffled deck and remaining both become 23.
        /// </summary>
        internal void InsertDeck(Card c, int copies)
        {
            var remainder = decks[Side].Take(remaining[Side])
                .Concat(Enumerable.Range(0, copies).Select(_ => c.Copy())).ToArray();
            decks[Side].Clear();
            ShuffleInto(Side, remainder);
            remaining[Side] = remainder.Length;
        }
        /// <summary>
        /// Expects selection to be among the undrawn cards, which CosmicTarget checks. remaining
        /// drops by one to match the card moved to the hand, and the rest is reshuffled.
        /// </summary>
        private void SearchDeck()
        {
            var cards = decks[Side].Take(remaining[Side]).ToList();
            cards.Remove(selection);
            Hands[Side].Add(selection);
            OnDraw?.Invoke(Side, selection);
            remaining[Side]--;
            decks[Side].Clear();
            ShuffleInto(Side, cards.ToArray());
        }
        /// <summary>
        /// Null, immune, earth-locked and the listed structure units cannot be swapped.
        /// </summary>
        private bool HorizonTarget(Fighter u) => u is { Immune: false }
            && !earthLock[u.Tile]
            && u.Card.name is not ("Stone Wall" or "Mana Generator" or "Multiplier" or "Control Cannon" or "360° Control Cannon" or "Hive Mind Nexus");
        private void SwapPositions(Fighter first, Fighter second)
        {
            int a = first.Tile, b = second.Tile;
            first.Tile = b; second.Tile = a;
            Events.Add(new(ActionKind.Push, first, a, b, null, 0, 0, null, false, 0, null, 0, null, "Event Horizon", -1));
            Events.Add(new(ActionKind.Push, second, b, a, null, 0, 0, null, false, 0, null, 0, null, "Event Horizon", -1));
            // When the units are on opposite sides, each side takes ownership of the tile its unit
            // moved onto. This runs before CrossTile so terrain effects see the new owners.
            if (first.Side != second.Side)
            {
                TransferTile(b, first.Side); TransferTile(a, second.Side);
                LastClaim = a;
                Events.Add(new(ActionKind.Tile, first, a, b, null, 0, 0, null, false, 0, null, 0, null, null, b));
                Events.Add(new(ActionKind.Tile, second, b, a, null, 0, 0, null, false, 0, null, 0, null, null, a));
            }
            CrossTile(first); CrossTile(second);
        }
        /// <summary>
        /// Immune units are rejected unless the spell targets globally or a tile. Rules that test u
        /// with a property pattern return false when u is null. Other spells need only this
        /// immunity check.
        /// </summary>
        private bool CosmicTarget(Card c, Fighter u, int viewer)
        {
            if (u is { Immune: true } && c.spellTarget is not ("global" or "tile")) return false;
            return c.name switch
            {
                "Event Horizon" => HorizonTarget(u),
                "Cosmic Execution" => u is { Attack: < 30 },
                "Perfect Replica" => u is { Card.unique: false },
                "Awakening Protocol" => NamedCardsFor(viewer) >= 15 && !Team(viewer).Any(x => x.Card.name == "Hive Overmind"),
                "Assembly Protocol" => selection != null && SearchableFor(viewer).Contains(selection),
                "Temporal Replication" => selection != null && Hands[viewer].Contains(selection),
                "Second Chance" => RecentDeathsFor(viewer),
                _ => true,
            };
        }
        private Fighter Summon(Card card, int side, int tile)
        {
            // The id is pre-incremented, so every summon gets a fresh id above the last one
            // issued.
            var summoned = new Fighter(card.Copy(), side, tile, ++nextId);
            Units.Add(summoned);
            Entered(summoned);
            Events.Add(new(ActionKind.Deploy, summoned, tile, tile));
            return summoned;
        }
        /// <summary>
        /// Walks the undrawn cards in deck order and summons at most three, skipping spells, the
        /// Titan and unique cards already in play. The loop runs over a copy because summoned cards
        /// are removed from the list. The unsummoned rest is reshuffled.
        /// </summary>
        private void Converge(int side)
        {
            var cards = decks[side].Take(remaining[side]).ToList();
            int summoned = 0;
            foreach (var card in cards.ToArray())
            {
                if (card.IsSpell || card.name == Titan || UniqueInPlay(side, card)) continue;
                // Picks an owned empty tile nearest this side's own edge column: column 0 for side
                // 0, column 13 for side 1. Ties go to rows nearest row 3. For side 1 the first
                // choice is tile 3 × 14 + 13 = 55. LinkedWall cards also need a valid extension
                // tile.
                int tile = Enumerable.Range(0, Area).Where(t => Owner[t] == side && At(t) == null &&
                    (card.ability != "LinkedWall" || WallExtension(t, side) >= 0))
                    .OrderBy(t => side == 0 ? t % Width : Width - 1 - t % Width).ThenBy(t => Math.Abs(t / Width - 3))
                    .DefaultIfEmpty(-1).First();
                if (tile < 0) continue;
                var front = Summon(card, side, tile);
                if (card.ability == "LinkedWall")
                {
                    var back = Summon(card, side, WallExtension(tile, side));
                    front.WallPartner = back;
                    back.WallPartner = front;
                }
                cards.Remove(card);
                remaining[side]--;
                // A LinkedWall pair uses one card and counts as one of the three summons.
                if (++summoned == 3) break;
            }
            decks[side].Clear();
            ShuffleInto(side, cards.ToArray());
        }
        /// <summary>
        /// Summon gives fresh state, so the source's status fields are then copied over. A
        /// temporary copy, or a copy of an echo, is marked echo and dies at its side's next
        /// StartCosmic. A wall partner is copied only when the destination has an extension tile.
        /// </summary>
        private void CopyUnit(Fighter u, int tile, bool temporary)
        {
            var copy = Summon(u.Card, Side, tile);
            copy.TitanBlessed = u.TitanBlessed;
            copy.Blessings.UnionWith(u.Blessings);
            copy.PermanentHP = u.PermanentHP;
            copy.AttackModifier = u.AttackModifier;
            copy.GrowthKills = u.GrowthKills;
            copy.FuryBonus = u.FuryBonus;
            copy.FuryUntil = u.FuryUntil;
            copy.CurseUntil = u.CurseUntil;
            copy.deathmarks = u.deathmarks;
            copy.infusion = u.infusion;
            copy.echo = temporary || u.echo;
            copy.Kills = u.Kills;
            copy.EarthGrowthTurn = u.EarthGrowthTurn;
            copy.OnElectric = u.OnElectric; copy.ElectricRoot = u.ElectricRoot; copy.WaterCrossed = u.WaterCrossed;
            copy.Ward = u.Ward; copy.Revived = u.Revived;
            copy.FrozenThrough = u.FrozenThrough; copy.BurnSource = u.BurnSource; copy.BurnDue = u.BurnDue; copy.BurnDamage = u.BurnDamage;
            copy.SkipTurn = u.SkipTurn; copy.Reloading = u.Reloading; copy.FirePercent = u.FirePercent; copy.FireThrough = u.FireThrough;
            copy.EvolveAfter = u.EvolveAfter;
            if (u.WallPartner != null)
            {
                int extension = WallExtension(tile);
                if (extension >= 0)
                {
                    var wallPartner = Summon(u.WallPartner.Card, Side, extension);
                    wallPartner.PermanentHP = u.WallPartner.PermanentHP;
                    wallPartner.echo = copy.echo;
                    copy.WallPartner = wallPartner;
                    wallPartner.WallPartner = copy;
                }
            }
            // HP is captured before RefreshTraits and written back after it, so the copy ends at
            // the source's current HP whatever the refresh leaves.
            int hp = u.HP;
            RefreshTraits(Side);
            copy.HP = hp;
        }
        private void ResolveCosmic(Fighter caster, Fighter u, int destination)
        {
            var card = caster.Card;
            var target = At(destination);
            // Enemies are snapshotted before any effect, so units summoned or killed during the
            // spell do not change this list.
            var enemies = Team(1 - Side).Where(x => !x.Immune).ToArray();
            switch (card.name)
            {
                case "Assembly Protocol":
                    SearchDeck();
                    break;
                case "Astral Revelation":
                    // Draws stop early once a winner is set.
                    for (int i = 0; i < 3 && Winner < 0; i++) Draw(Side);
                    break;
                case "Awakening Protocol":
                    Summon(pool.First(x => x.name == "Hive Overmind"), Side, caster.Tile);
                    break;
                case "Celestial Judgement":
                    Restore(caster, u, 20);
                    foreach (var victim in enemies)
                        SpellDamage(caster, victim, 10);
                    break;
                case "Celestial Sacrifice":
                    // The sacrificed unit's attack is read before it dies, then dealt as damage to
                    // the second target.
                    int damage = u.Attack;
                    KillWithSpell(caster, u);
                    SpellDamage(caster, target, damage);
                    break;
                case Cosmic:
                    // Both sides converge, the caster's side first, so it fills its tiles before
                    // the opponent.
                    Converge(Side);
                    Converge(1 - Side);
                    break;
                case "Cosmic Execution":
                    KillWithSpell(caster, u);
                    break;
                case "Cosmic Fortification":
                    foreach (var wall in new[] { u, target })
                    {
                        wall.PermanentHP += 50;
                        wall.HP += 50;
                        Impact(caster, wall.Tile, wall);
                    }
                    break;
                case "Cosmic Infusion":
                    foreach (var ally in new[] { u, target })
                    {
                        ally.AttackModifier += 30;
                        ally.infusion += 30;
                        Impact(caster, ally.Tile, ally);
                    }
                    break;
                case "Deathmark":
                    u.deathmarks++;
                    break;
                case "Dimensional Echo":
                case "Perfect Replica":
                    CopyUnit(u, destination, card.name == "Dimensional Echo");
                    break;
                case "Event Horizon":
                    SwapPositions(u, target);
                    break;
                case "Forced Collision":
                    ResolveAttacks(u, target);
                    break;
                case "Hive Curse":
                    u.Blessings.Add(Hive);
                    break;
                case "Meteor Barrage":
                    // Hits only enemies played on the opponent's last recorded turn; playedTurn 0
                    // excludes units never played.
                    foreach (var victim in enemies.Where(x => x.playedTurn > 0 && x.playedTurn == lastTurn[1 - Side]))
                        SpellDamage(caster, victim, 30);
                    break;
                case "Omnistrike":
                    ResolveAttacks(u);
                    break;
                case "Quantum Spark":
                    SpellDamage(caster, u, 5);
                    break;
                case "Battle Resonance":
                    Resonance(caster);
                    break;
                case "Second Chance":
                    var dead = fallen[1 - Side];
                    // Picks a random card from the opponent's fallen list. The dead unit returns
                    // as a copy, not the original card object.
                    Hands[Side].Add(dead[random.Next(dead.Count)].Copy());
                    break;
                case "Temporal Replication":
                    // Selection stays in hand; three new copies are shuffled into the undrawn
                    // deck.
                    InsertDeck(selection, 3);
                    break;
                case "Territorial Collapse":
                    TakeTiles(caster, 15);
                    break;
                case "Void Needles":
                    foreach (var victim in enemies.OrderBy(_ => random.Next()).Take(3))
                        SpellDamage(caster, victim, 10);
                    break;
                default:
                    // Any spell name without a case here throws rather than resolving silently.
                    throw new InvalidOperationException(card.name);
            }
        }
        /// <summary>
        /// True only when the given side's terrain layer at the tile holds exactly this trait name.
        /// </summary>
        internal bool MarkedBy(int side, int tile, string trait) => terrain[side, tile] == trait;
    }
}
