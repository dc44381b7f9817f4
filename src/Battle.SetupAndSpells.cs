/*
 * Holds the whole per-match state for the two sides, indexed 0 and 1, and implements setup,
 * drawing, placement rules and spell casting. The constructor seeds the random generators, fills
 * the decks from shuffled card lists, splits the board between the sides and deals five cards to
 * each. Cast checks a play through CanPlay and its payment indices, pays mana and discards, and
 * logs a SpellCast event. It then either reflects the spell onto a random unit of the caster or
 * passes it to ResolveSpell or ResolveCosmic. Spell effects deal damage through SpellDamage and
 * kill through KillWithSpell, which both log Impact events and remove defeated units.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrerex
{
    public sealed partial class Battle
    {
        /// <summary>
        /// Records which card names each side has cast; in the code here they are only filled in
        /// cosmic matches. A true result from spells.Add marks the first cast of a name, and that
        /// is the only time RefreshTraits runs for it.
        /// </summary>
        readonly HashSet<string>[] played = { new HashSet<string>(), new HashSet<string>() };
        readonly HashSet<string>[] spells = { new HashSet<string>(), new HashSet<string>() };
        readonly int[] shifted = { -1, -1 }, lastTurn = { -1, -1 };
        readonly List<Card>[] fallen = { new List<Card>(), new List<Card>() };
        readonly List<Card> losses = new List<Card>();
        /// <summary>
        /// Indexed [side, tile], so each side keeps its own terrain layer. Thunderstorm writes only
        /// the caster's layer, while Unbreakable Earth clears both.
        /// </summary>
        readonly string[,] terrain = new string[2, Area];
        readonly List<Card>[] graveyard = { new List<Card>(), new List<Card>() };
        /// <summary>
        /// Counts pending Spell Reflection charges per side; the opposing side's next Cast uses up
        /// one charge.
        /// </summary>
        readonly int[] reflections = new int[2];
        /// <summary>
        /// Tiles marked by Unbreakable Earth; a Quantum card can only be placed where this is
        /// false, whatever the tile's owner.
        /// </summary>
        readonly bool[] earthLock = new bool[Area];
        internal int ScoreTurn { get; private set; } = 40;
        public readonly int[] Owner = new int[Area];
        /// <summary>
        /// Both sides start with 5 mana, but a conquest match sets side 1 to 0.
        /// </summary>
        public readonly int[] Mana = { 5, 5 };
        public readonly List<Card>[] Hands = { new List<Card>(), new List<Card>() };
        public readonly List<Fighter> Units = new List<Fighter>();
        public readonly List<BattleAction> Events = new List<BattleAction>();
        public int Turn { get; private set; } = 1;
        public int Winner { get; private set; } = -1;
        public int LastClaim { get; private set; } = -1;
        public int MastermindTile { get; private set; } = -1;
        /// <summary>
        /// Counts the draws each side has left, apart from the queue's length. Draw ends the game
        /// when this reaches zero, but refills an empty queue from the pool while draws remain.
        /// </summary>
        readonly int[] remaining = { DeckSize, DeckSize };
        readonly Queue<Card>[] decks = { new Queue<Card>(), new Queue<Card>() };
        readonly MatchTotals[] totals = { new MatchTotals(), new MatchTotals() };
        readonly Dictionary<(int, int), Standout> stars = new Dictionary<(int, int), Standout>();

        internal int StrategyLevel = -1;
        readonly Dictionary<string, int>[] composition = { new Dictionary<string, int>(), new Dictionary<string, int>() };

        /// <summary>
        /// A supplied deck must hold exactly DeckSize cards. When side 1 has no deck and the
        /// difficulty is not Normal, the practice cards fill it. A side without a deck starts with
        /// an empty queue, so its first Draw refills from the whole pool. The decks are shuffled
        /// with the same seeded generator before the alternating deal, so the seed fixes both
        /// hands.
        /// </summary>
        public Battle(Card[] cards, int seed, bool conquest = false, int firstSide = 0, Card[] playerDeck = null, PracticeDifficulty difficulty = PracticeDifficulty.Normal, Card[] opponentDeck = null)
        {
            openingSeed = seed;
            Difficulty = difficulty;
            // A separate generator derived from the seed, so drawing from it never shifts the deck
            // shuffles that use random.
            DecisionRandom = new Random(seed ^ 0x53A9B);
            this.firstSide = firstSide; pool = cards; cosmicMatch = cards.Any(c => c.setName == Cosmic); random = new Random(seed);
            if (playerDeck != null) {
                if (playerDeck.Length != DeckSize) throw new ArgumentException("Practice decks require 40 cards.", "playerDeck");
                RememberList(0, playerDeck); ShuffleInto(0, playerDeck);
            }
            if (opponentDeck != null) {
                if (opponentDeck.Length != DeckSize) throw new ArgumentException("Opponent deck size");
                RememberList(1, opponentDeck); ShuffleInto(1, opponentDeck);
            }
            else if (difficulty != PracticeDifficulty.Normal) {
                var cpu = Tactician.PracticeCards(cards, difficulty);
                RememberList(1, cpu); ShuffleInto(1, cpu);
            }
            // Tiles whose column (index modulo Width) is below 7 start as side 0's and the rest as
            // side 1's.
            for (int i = 0; i < Area; i++) Owner[i] = i % Width < 7 ? 0 : 1;
            if (conquest) Mana[1] = 0;
            for (int i = 0; i < 5; i++) {
                Draw(0);
                Draw(1);
            }
        }
        public Card TurnDraw { get; private set; }
        public int ManaGained { get; private set; }

        static bool GeneratesMana(Fighter u) => u.Card.ability == "Income" || u.Card.name == "Water Elemental";
        /// <summary>
        /// Income comes from water either by having crossed it or by standing on a tile that is
        /// Water in the unit's own side's terrain layer.
        /// </summary>
        bool WaterIncome(Fighter u) => u.WaterCrossed || terrain[u.Side, u.Tile] == "Water";
        /// <summary>
        /// A step table. Turn 1 gives 0, turn 2 gives 1, turn 3 gives 2, turns 4 to 12 give 3,
        /// turns 13 to 18 give 4, and so on up to 10 from turn 39 on.
        /// </summary>
        internal static int BaseIncome(int turn) => turn <= 1 ? 0 : turn <= 3 ? turn - 1 : turn <= 12 ? 3 : turn <= 18 ? 4 : turn <= 24 ? 5 : turn <= 28 ? 6 : turn <= 32 ? 7 : turn <= 36 ? 8 : turn <= 38 ? 9 : 10;
        /// <summary>
        /// Despite the tuple names, the first value counts Income-ability units and the second
        /// counts Water Elementals. The else-if keeps an Elemental out of the first count, though
        /// it can still add to the water count.
        /// </summary>
        internal (int base_, int bonus, int water) ForecastBonuses(int side)
        {
            var income = 0; var elemental = 0; var water = 0;
            foreach (var u in Units.Where(u => u.Side == side))
            {
                if (u.Card.name == "Water Elemental") elemental++;
                else if (GeneratesMana(u)) income++;
                if (WaterIncome(u)) water++;
            }
            return (income, elemental, water);
        }
        Card Draw(int side)
        {
            // When the draw budget is used up, the side loses at once: the opponent becomes
            // Winner, DeckExhausted is set and null is returned without touching the hand.
            if (remaining[side] == 0) { DeckExhausted = true; Winner = 1 - side; return null; }
            // Cosmic matches leave Cosmic-set cards out of the refill.
            if (decks[side].Count == 0) ShuffleInto(side, cosmicMatch ? pool.Where(c => c.setName != Cosmic).ToArray() : pool);
            var c = decks[side].Dequeue(); remaining[side]--; Hands[side].Add(c); OnDraw?.Invoke(side, c); return c;
        }
        public int DeckCount(int side) => remaining[side];
        public bool DeckExhausted { get; private set; }
        void ShuffleInto(int side, Card[] source)
        {
            // Fisher–Yates on a clone, so the caller's array keeps its order. The cards are added
            // to whatever the queue already holds.
            var copy = (Card[])source.Clone(); for (int i = copy.Length - 1; i > 0; i--) { int j = random.Next(i + 1); var t = copy[i]; copy[i] = copy[j]; copy[j] = t; }
            foreach (var c in copy) decks[side].Enqueue(c);
        }
        public Fighter At(int tile) => Units.Find(u => u.Tile == tile);
        public bool UniqueInPlay(int side, Card card) => card.unique && Units.Any(u => u.Side == side && u.Card.name == card.name);
        /// <summary>
        /// With firstSide 0, turn 1 is side 0 and turn 2 is side 1; firstSide 1 swaps this.
        /// </summary>
        public int Side => (firstSide + Turn - 1) % 2;
        public int BlueTiles => Owner.Count(x => x == 0);
        /// <summary>
        /// At 7 or more Water traits every card is free. Otherwise each Astral Sovereign on the
        /// side makes spells 1 cheaper, down to 0; for example, cost 3 with two Sovereigns gives 1.
        /// </summary>
        public int HandCost(int side, Card card) => TraitCount(side, "Water") < 7 ? Math.Max(0, card.cost - (card.IsSpell ? Team(side).Count(x => x.Card.name == "Astral Sovereign") : 0)) : 0;
        bool SetupPlacement => false;
        internal int WallExtension(int tile) => WallExtension(tile, Side);
        /// <summary>
        /// Chooses an empty orthogonal neighbour owned by the viewer, preferring one in the same
        /// column and then the lowest index, or -1 if there is none. LinkedWall cards can only be
        /// placed when this finds a tile.
        /// </summary>
        int WallExtension(int tile, int viewer) => OrthogonalNeighbours(tile, viewer)
            .Where(t => Owner[t] == viewer && At(t) == null)
            .OrderBy(t => t % Width == tile % Width ? 0 : 1).ThenBy(t => t).DefaultIfEmpty(-1).First();
        bool CanPlaceUnit(Card card, int tile, int viewer)
        {
            var occupant = At(tile);
            if (SetupPlacement) return occupant == null && (card.ability != "LinkedWall" || WallExtension(tile, viewer) >= 0);
            // Quantum cards skip the ownership check and only need an unlocked tile; all other
            // cards need a tile the viewer owns.
            if (card.trait == "Quantum" ? earthLock[tile] : Owner[tile] != viewer) return false;
            // The Titan can also go on top of one of the viewer's own living units whose name is
            // in parts, as long as ReadyToForgeFor allows it.
            return card.name == Titan
                ? ReadyToForgeFor(viewer) && (occupant == null || occupant.Side == viewer && occupant.HP > 0 && parts.Contains(occupant.Card.name))
                : occupant == null && (card.ability != "LinkedWall" || WallExtension(tile, viewer) >= 0);
        }
        public bool CanPlay(int index, int tile) => CanAffordAndPlay(index, tile, Mana[Side]);
        /// <summary>
        /// The budget parameter lets callers test a play against mana other than the current pool.
        /// A spell also needs a hand larger than its discard cost, because the count includes the
        /// spell itself and so leaves enough other cards to pay.
        /// </summary>
        internal bool CanAffordAndPlay(int index, int tile, int budget) => Winner < 0 && index >= 0 && index < Hands[Side].Count && tile >= 0 && tile < Area &&
            !UniqueInPlay(Side, Hands[Side][index]) && budget >= HandCost(Side, Hands[Side][index]) &&
            (Hands[Side][index].IsSpell ? ValidSpellTarget(Hands[Side][index], tile) && Hands[Side].Count > DiscardCost(Hands[Side][index])
                : CanPlaceUnit(Hands[Side][index], tile, Side));
        internal string HandRequirement(int index) => HandRequirement(index, Side);
        /// <summary>
        /// Only spells resolve here; a unit card fails the payments check and returns false even
        /// when CanPlay allows it. The payments must be exactly DiscardCost distinct hand indices,
        /// none of them the spell's own index.
        /// </summary>
        public bool Cast(int index, int tile, int destination, params int[] payments)
        {
            if (!CanPlay(index, tile)) return false;
            int side = Side; var hand = Hands[side]; var card = hand[index];
            if (!card.IsSpell || payments == null || payments.Length != DiscardCost(card) || payments.Distinct().Count() != payments.Length ||
                payments.Any(i => i < 0 || i >= hand.Count || i == index)) return false;
            if (NeedsDestination(card) && !Destinations(card, tile).Contains(destination)) return false;
            // The caster is a new Fighter for the spell card placed on the target tile. It is not
            // added to Units and serves only as the source for events and damage credit. The
            // target is looked up before anything changes.
            var caster = new Fighter(card, side, tile); var target = At(tile);
            Mana[side] -= HandCost(side, card);
            // Discarded runs while the indices still point at the right cards, before any removal.
            foreach (var i in payments) Discarded(hand[i]);
            if (cosmicMatch) { played[side].Add(card.name); if (spells[side].Add(card.name)) RefreshTraits(side); }
            // Removing in descending order keeps the remaining indices valid; for example,
            // payments {1,4} with index 2 remove 4, then 2, then 1.
            foreach (var i in payments.Append(index).OrderByDescending(i => i)) hand.RemoveAt(i);
            // The amount records the graveyard size or the mana about to be spent before the
            // effect changes them.
            Events.Add(new BattleAction(ActionKind.SpellCast, caster, caster.Tile, tile,
                origin: destination, value: card.name == "Resurrection" ? graveyard[side].Count : card.name == "Arcane Overload" ? Mana[side] : 0, enhanced: reflections[1 - side] > 0));
            // A reflected spell never resolves. Arcane Overload still drains the mana, and a
            // randomly chosen unit of the caster takes 20 spell damage credited to the opponent's
            // Spell Reflection.
            if (reflections[1 - side] > 0)
            {
                if (card.name == "Arcane Overload") Mana[side] = 0; reflections[1 - side]--;
                var reflected = new Fighter(pool.First(p => p.name == "Spell Reflection"), 1 - side, tile);
                Events.Add(new BattleAction(ActionKind.SpellCast, reflected, tile, tile, change: 1));
                var backlash = Units.Where(u => u.Side == side).OrderBy(u => random.Next()).FirstOrDefault();
                if (backlash != null) SpellDamage(reflected, backlash, 20);
            }
            else if (card.setName == Cosmic) ResolveCosmic(caster, target, destination);
            else ResolveSpell(caster, target, destination);
            // Both sides are refreshed, because spells can change units and tiles on either side.
            RefreshTraits(0); RefreshTraits(1);
            return true;
        }
        void Impact(Fighter caster, int tile, Fighter target = null, string trait = null, bool enhanced = false, int healthChange = 0)
            => Events.Add(new BattleAction(ActionKind.SpellImpact, caster, caster.Tile, tile, target, target?.HP ?? 0,
                trait: trait, enhanced: enhanced, change: healthChange));
        /// <summary>
        /// When Interceptor returns a ward, the ward takes half the amount (integer division) and
        /// the target takes the rest; 45 gives 23 to the target and 22 to the ward. Hit skips units
        /// already gone or Immune. Damage credit is capped at remaining HP and HP never goes below
        /// 0. A unit at 0 HP is removed as defeated unless Rescue saves it, and a unit that
        /// survives real damage triggers ElementSurvived.
        /// </summary>
        void SpellDamage(Fighter caster, Fighter target, int amount)
        {
            void Hit(Fighter victim, int raw)
            {
                if (!Units.Contains(victim) || victim.Immune) return;
                int health = Mitigate(victim, raw);
                Dealt(caster, victim, Math.Min(health, victim.HP));
                victim.taken += Math.Min(health, victim.HP); victim.HP = Math.Max(0, victim.HP - health);
                Impact(caster, victim.Tile, victim, healthChange: -health);
                if (victim.HP == 0)
                {
                    if (!Rescue(victim)) { DefeatedBy(caster, victim); Remove(victim); }
                }
                else if (health > 0) ElementSurvived(victim, caster);
            }
            var ward = Interceptor(target); int save = ward == null ? 0 : amount / 2;
            Hit(target, amount - save); if (save > 0) Hit(ward, save);
        }
        /// <summary>
        /// Sets HP straight to 0, skipping Mitigate and any Interceptor ward, but still respects
        /// Immune and Rescue.
        /// </summary>
        void KillWithSpell(Fighter caster, Fighter victim)
        {
            if (!Units.Contains(victim) || victim.Immune) return;
            victim.HP = 0; Impact(caster, victim.Tile, victim);
            if (!Rescue(victim)) { DefeatedBy(caster, victim); Remove(victim); }
        }
        /// <summary>
        /// Removes a unit without a defeat and clears any Ward references to it. Its wall partner
        /// is withdrawn too, and both links are cleared first so the recursion stops after one
        /// step.
        /// </summary>
        void Withdraw(Fighter u)
        {
            Units.Remove(u); Events.Add(new BattleAction(ActionKind.Withdraw, u, u.Tile, u.Tile));
            foreach (var v in Units.Where(v => v.Ward == u)) v.Ward = null;
            if (u.WallPartner != null) { var other = u.WallPartner; other.WallPartner = u.WallPartner = null; Withdraw(other); }
        }
        /// <summary>
        /// Picks the effect by card name. u is the unit on the target tile and can be null for tile
        /// spells. living is a snapshot taken before any effect, so units killed during the spell
        /// stay in it; Hit skips them because they are no longer in Units. An unknown name throws.
        /// </summary>
        void ResolveSpell(Fighter caster, Fighter u, int destination)
        {
            var card = caster.Card; int side = caster.Side, tile = caster.Tile; var hand = Hands[side];
            var living = Units.Where(x => x.HP > 0).ToArray(); int before = u?.HP ?? 0;
            switch (card.name)
            {
                case "Against All Odds": AddBuff(u, 30, 30); break;
                // Deals 10 damage per mana spent; 6 mana gives 60.
                case "Arcane Overload": int spent = Mana[side]; Mana[side] = 0; SpellDamage(caster, u, 10 * spent); break;
                case "Ascension":
                    int healed = u.HP; u.HP = u.MaxHP; Restored(caster, u.HP - healed); Healed(u, healed); AddBuff(u, Math.Max(0, u.Card.attack + u.AttackModifier + 10 * u.GrowthKills), u.Card.hp + u.PermanentHP + 20 * u.GrowthKills); break;
                // The unit's Original card goes back to the hand of its HomeSide, not the
                // caster's.
                case "Banishment": case "Tactical Retreat": Withdraw(u); Hands[u.HomeSide].Add(Original(u.Card)); break;
                case "Blood Offering": KillWithSpell(caster, u); Draw(side); Draw(side); break;
                case "Bomb":
                    var blast = Enumerable.Prepend(AdjacentTiles(tile), tile).ToArray();
                    var claimed = blast.Where(t2 => Owner[t2] != side).ToArray();
                    var victims = living.Where(v => blast.Contains(v.Tile)).ToArray();
                    // Splits 50 damage evenly and gives the remainder to the first victims; three
                    // victims take 17, 17 and 16. With no victims the loop never runs, so it never
                    // divides by zero.
                    for (int i = 0; i < victims.Length; i++) SpellDamage(caster, victims[i], 50 / victims.Length + (i < 50 % victims.Length ? 1 : 0));
                    foreach (var t in claimed) Claim(caster, t, tile); break;
                // The blessing key is the first word of the card name, such as "Mage".
                case "Brawler Blessing": case "Mage Blessing": case "Marksman Blessing": case "Vanguard Blessing": u.Blessings.Add(card.name.Split(' ')[0]); Impact(caster, tile, u); break;
                case "Curse of Weakness": u.CurseUntil = Turn + 1; Impact(caster, tile, u); break;
                case "Death Sentence": KillWithSpell(caster, u); break;
                case "Desperate Measures": SpellDamage(caster, u, 30); break;
                case "Easy Prey": case "Inferno Strike": SpellDamage(caster, u, 40); break;
                case "Expanding Dominion": foreach (var t in AdjacentTiles(tile)) Claim(caster, t, tile); break;
                case "Greed": Draw(side); Draw(side); break;
                case "Mana Efficiency":
                    for (int i = 0; i < hand.Count; i++) { var c = hand[i].Copy(); c.cost = Math.Max(0, c.cost - 1); hand[i] = c; }
                    break;
                case "Mind Control": ChangeSide(u, side); break;
                case "Nuke": foreach (var v in Units.ToArray()) KillWithSpell(caster, v); break;
                case "Potion of Fortitude": AddBuff(u, 0, 10); break;
                // The bonus is cleared when FinishSpellTurn runs on the turn where FuryUntil
                // equals Turn + 1; cast on turn 5, it ends at turn 6's finish.
                case "Potion of Fury": u.FuryBonus += 30; u.FuryUntil = Turn + 2; Impact(caster, tile, u); break;
                case "Potion of Life": u.PermanentHP += 30; Healed(u, before); Impact(caster, tile, u); break;
                // Adds 2 mana, capped at 10 unless the side has at least 3 Water traits; 9 mana
                // becomes 10.
                case "Recycling": Mana[side] = Math.Min(TraitCount(side, "Water") >= 3 ? int.MaxValue : 10, Mana[side] + 2); break;
                case "Renewed Hope": u.PermanentHP += 50; Healed(u, before); Impact(caster, tile, u); Draw(side); break;
                // Copies the whole graveyard into the hand; the graveyard itself is left as it is.
                case "Resurrection": hand.AddRange(graveyard[side]); break;
                case "Rockets": foreach (var v in living.ToArray()) SpellDamage(caster, v, 20); break;
                // Empty tiles are sorted by how many Electric neighbours they have in the caster's
                // layer. Up to two tiles already next to Electric go first, then the rest in that
                // order, and the first seven become Electric.
                case "Thunderstorm": var empty = Enumerable.Range(0, Area).Where(i => Units.All(x => x.Tile != i)).OrderBy(i => AdjacentTiles(i).Count(t => terrain[side, t] == "Electric")).ToArray(); var lead = empty.Where(i => AdjacentTiles(i).Any(t => terrain[side, t] == "Electric")).Take(2).ToArray(); foreach (var t in lead.Concat(empty.Except(lead)).Take(7)) { terrain[side, t] = "Electric"; hasTerrain = true; Impact(caster, t); } break;
                case "Shifting Borders": case "Unbreakable Earth":
                    var contested = Enumerable.Range(0, Area).Where(t => Eligible(side, t));
                    // ToArray fixes the random pick of up to seven opponent tiles before Claim
                    // changes ownership, which would otherwise change the lazy query while it
                    // runs.
                    foreach (var t in contested.OrderBy(t => random.Next()).Take(7).ToArray())
                    {
                        Claim(caster, t, tile);
                        if (card.name == "Unbreakable Earth") { earthLock[t] = true; terrain[side, t] = terrain[1 - side, t] = null; hasTerrain = true; Impact(caster, t); }
                    }
                    break;
                case "Titan’s Blessing": u.TitanBlessed = true; AddBuff(u, 80, 20); break;
                case "Chain Lightning":
                    // The main target takes 30. The three nearest other living units, ties broken
                    // by Id, take 10 each; this excludes the target because the caster shares its
                    // tile.
                    var forward = living.Where(v => v.Tile != tile).OrderBy(v => Distance(v.Tile, u.Tile)).ThenBy(v => v.Id).Take(3).ToArray(); SpellDamage(caster, u, 30); foreach (var v in forward) SpellDamage(caster, v, 10); break;
                // Counts Crystal Knights on both sides.
                case "Crystal Infusion": AddBuff(u, 0, 10 * Units.Count(x => x.Card.name == "Crystal Knight")); break;
                // Scales with current mana without spending it.
                case "Healing Rain": u.PermanentHP += 10 * Mana[side]; Healed(u, before); Impact(caster, tile, u); break;
                case "Phase Shift":
                    // The wall partner moves by the same offset, so the wall keeps its shape.
                    if (u.WallPartner != null) { var partner = u.WallPartner; int old = partner.Tile; partner.Tile += destination - tile; CrossTile(partner); Events.Add(new BattleAction(ActionKind.Push, partner, old, partner.Tile)); }
                    u.Tile = destination; CrossTile(u);
                    Events.Add(new BattleAction(ActionKind.Push, u, tile, destination)); Impact(caster, destination, u);
                    break;
                case "Potion of Clarity": Draw(side); break;
                case "Protective Ward": u.PermanentHP += 20; Healed(u, before); u.hasShield = true; Impact(caster, tile, u); break;
                case "Spell Reflection": reflections[side]++; break;
                // Summons two Magma Lizards, on the target tile and the destination, both due to
                // evolve at Turn + 4.
                case "Volcanic Evolution": var evolved = pool.First(p => p.name == "Magma Lizard"); Summon(evolved, side, tile, Turn + 4); Summon(evolved, side, destination, Turn + 4); break;
                default: throw new InvalidOperationException("Unknown spell " + card.name);
            }
        }
        /// <summary>
        /// In cosmic matches the unit's tile changes owner too, and the event's last argument
        /// carries the new side, or -1 otherwise.
        /// </summary>
        void ChangeSide(Fighter unit, int side) { unit.Side = side; if (cosmicMatch) TransferTile(unit.Tile, side); Events.Add(new BattleAction(ActionKind.SideChange, unit, unit.Tile, unit.Tile, null, 0, 0, null, false, 0, null, 0, null, null, -1, false, cosmicMatch ? side : -1)); }
        /// <summary>
        /// At turn end, units taken by Mind Control go back to their home side, and curses and fury
        /// that have run out are cleared.
        /// </summary>
        void FinishSpellTurn()
        {
            foreach (var u in Units.ToArray()) {
                if (u.Side != u.HomeSide) ChangeSide(u, u.HomeSide);
                if (u.CurseUntil == Turn) u.CurseUntil = 0;
                if (u.FuryUntil == Turn + 1) { u.FuryBonus = 0; u.FuryUntil = 0; }
            }
        }
        /// <summary>
        /// At turn start, the current side's living lizards whose EvolveAfter equals Turn become
        /// Evolved Lizards. HP shifts by the difference in card HP, with a minimum of 1; for
        /// example, 15 HP with old 30 and new 50 gives 35.
        /// </summary>
        void StartSpellTurn() { foreach (var u in Units) if (u.EvolveAfter == Turn && u.Side == Side && u.HP > 0) { int old = u.Card.hp; Events.Add(new BattleAction(ActionKind.Withdraw, u, u.Tile, u.Tile, trait: "Volcanic Evolution")); u.Card = pool.First(c => c.name == "Evolved Lizard"); u.EvolveAfter = 0; u.HP = Math.Max(1, u.HP + u.Card.hp - old); Events.Add(new BattleAction(ActionKind.Deploy, u, u.Tile, u.Tile)); } }

        /// <summary>
        /// A tutorial match with a fixed seed and ScoreTurn 10. The hands the constructor dealt are
        /// thrown away, and the draw budget is reset before five new cards are dealt. Each deck
        /// cycles the 14 names over 40 cards, so the first 12 names appear three times and the last
        /// two twice. Side 1 has Street Fighter and Healer swapped.
        /// </summary>
        internal static Battle Guided(Card[] cards)
        {
            var battle = new Battle(cards, 1729) { ScoreTurn = 10 };
            var names = new[] { "Recruit", "Soldier", "Healer", "Archer", "Expanding Dominion", "Potion of Life",
                "Potion of Fury", "Recycling", "Shieldbearer", "Street Fighter", "Pit Fighter", "Field Engineer",
                "Battering Ram", "Musketeer" };
            for (int side = 0; side < 2; side++)
            {
                battle.Hands[side].Clear(); battle.decks[side].Clear(); battle.remaining[side] = DeckSize;
                for (int i = 0; i < DeckSize; i++)
                {
                    string name = names[i % names.Length];
                    if (side == 1) name = name == "Street Fighter" ? "Healer" : name == "Healer" ? "Street Fighter" : name;
                    battle.decks[side].Enqueue(cards.Single(c => c.name == name));
                }
                for (int i = 0; i < 5; i++) battle.Draw(side);
            }
            return battle;
        }
    }
}
