/*
 * The rules' shared helpers: how much of a hit gets through and who intercepts it, tile
 * ownership and what a unit meets on a tile, the element traits, spell targets, destinations and
 * discard costs, a healer's step, a cannon's flight and the opening exchange. Element traits work
 * through the terrain layers: while an element is active, a side's Earth, Water and Fire units
 * enchant the tiles they hold in that side's layer, and its Electric units charge the enemy tiles
 * beside them. A unit standing on or crossing such a tile then takes the effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrerex
{
    public sealed partial class Battle
    {
        /// <summary>
        /// Ends the turn with no discards, which EndTurn accepts only while the hand holds 8 cards
        /// or fewer.
        /// </summary>
        public bool EndTurn() => EndTurn(Array.Empty<int>());
        private Fighter Summon(Card card, int side, int tile, int evolveAfter)
        {
            var summoned = Summon(card, side, tile);
            summoned.EvolveAfter = evolveAfter;
            return summoned;
        }
        /// <summary>
        /// Burn damage on victim, credited to source: the Ignite records it landing, and a unit
        /// it kills is rescued or defeated. burning is the unit whose burn it is, which an
        /// interceptor taking its share protects.
        /// </summary>
        private void Damage(Fighter victim, int amount, ref Fighter burning, ref Fighter source)
        {
            if (!Units.Contains(victim) || victim.Immune || amount <= 0) return;
            int taken = Math.Min(Mitigate(victim, amount), victim.HP);
            Dealt(source, victim, taken);
            victim.taken += taken; victim.HP -= taken;
            Events.Add(new BattleAction(ActionKind.Ignite, source ?? burning, victim.Tile, victim.Tile, victim, victim.HP,
                protectedAlly: victim == burning ? null : burning, damage: taken));
            if (victim.HP > 0 || Rescue(victim)) return;
            DefeatedBy(source, victim);
            if (source != null && Units.Contains(source)) Credit(source);
            Remove(victim);
        }
        /// <summary>
        /// The printed card behind a hand copy: a copy whose cost was changed (Mana Efficiency, a
        /// ranked hand) gets the pool card's values back but keeps its own variant. Cards the pool
        /// lacks come back unchanged.
        /// </summary>
        private Card Original(Card card)
        {
            var printed = pool.FirstOrDefault(c => c.name == card.name);
            if (printed == null || printed.cost == card.cost) return card;
            var copy = printed.Copy();
            copy.variantId = card.variantId;
            return copy;
        }
        internal int PrintedCost(Card card) => Original(card).cost;
        /// <summary>
        /// A living Guardian of the same side whose ward is the unit, or the unit's wall partner,
        /// intercepts while the unit stands within its Range (at least 1 tile).
        /// </summary>
        private Fighter Interceptor(Fighter u) => u == null ? null : Units.FirstOrDefault(g => g != u && g.HP > 0 && g.Side == u.Side &&
            g.Card.ability == "Guardian" && (g.Ward == u || u.WallPartner != null && g.Ward == u.WallPartner) &&
            Distance(g.Tile, u.Tile) <= Math.Max(1, g.Range));
        /// <summary>
        /// The damage that gets through: a shield takes 10 off each hit, never going below 0. It
        /// changes nothing, so plans may call it freely.
        /// </summary>
        private int Mitigate(Fighter u, int raw) => u.hasShield ? Math.Max(0, raw - 10) : raw;
        private BattleAction Blocked(Fighter u, int amount) => new BattleAction(ActionKind.ArmorBlock, u, u.Tile, u.Tile, u, u.HP, change: amount);
        /// <summary>
        /// Earth, Water and Fire belong to the owner's layer and Electric to its enemy's, so when
        /// a tile changes hands the marks that no longer fit fade.
        /// </summary>
        private void TransferTile(int tile, int side)
        {
            if (Owner[tile] == side) return;
            Owner[tile] = side;
            if (terrain[1 - side, tile] != "Electric") terrain[1 - side, tile] = null;
            if (terrain[side, tile] == "Electric") terrain[side, tile] = null;
        }
        /// <summary>
        /// Entering a tile: own Water marks the unit for water income, then the tile acts as at the
        /// start of a turn.
        /// </summary>
        private void CrossTile(Fighter u)
        {
            if (terrain[u.Side, u.Tile] == "Water") u.WaterCrossed = true;
            StartTile(u);
        }
        /// <summary>
        /// What a tile does to the unit on it. Own Earth grows an Earth unit once a turn, +10
        /// permanent HP or +50 from eight Earth units. Own Fire gives a Fire unit +20% damage, or
        /// +50% from seven, through the next turn. An enemy Electric mark halves Attack, and from
        /// seven enemy Electric units also roots.
        /// </summary>
        private void StartTile(Fighter u)
        {
            int tile = u.Tile;
            if (terrain[u.Side, tile] == "Earth" && u.HasTrait("Earth") && u.EarthGrowthTurn != Turn && !u.Immune)
            {
                int bonus = TraitCount(u.Side, "Earth") >= 8 ? 50 : 10;
                u.EarthGrowthTurn = Turn; u.PermanentHP += bonus; u.HP += bonus;
                VisualTile?.Invoke("Earth", u, bonus);
                Events.Add(new BattleAction(ActionKind.Stats, u, u.Tile, u.Tile, null, u.HP));
            }
            if (terrain[u.Side, tile] == "Fire" && u.HasTrait("Fire"))
            {
                u.FirePercent = TraitCount(u.Side, "Fire") >= 7 ? 50 : 20; u.FireThrough = Turn + 1;
                VisualTile?.Invoke("Fire", u, u.FirePercent);
            }
            if (terrain[1 - u.Side, tile] == "Electric" && !u.Immune && !u.OnElectric)
            {
                bool root = TraitCount(1 - u.Side, "Electric") >= 7;
                u.OnElectric = true; u.ElectricRoot |= root;
                VisualTile?.Invoke("Electric", u, root ? 7 : 3);
            }
        }
        private void Mark(int side, int tile, string element) { terrain[side, tile] = element; hasTerrain = true; }
        /// <summary>
        /// A unit's elements act at the start of its side's turn (start) and after each of its
        /// chosen hits. With three of an element: Earth, Water and Fire units enchant the owned
        /// tile they start on, and Electric units charge the open enemy tiles beside them when they
        /// strike. Some cards add their own pulse: Rootling grows 10 at the start, Coralback and
        /// Water Titan restore the most wounded ally in reach (10 and 20), Electric Titan drains 5
        /// Attack from the strongest enemy in reach, and Storm Golem and Storm Prowler discharge 5
        /// damage at the nearest other enemy beside them when they strike.
        /// </summary>
        private void ElementTrigger(Fighter u, bool start)
        {
            if (!Units.Contains(u) || u.HP <= 0) return;
            foreach (string element in ElementTraits)
            {
                if (!u.HasTrait(element) || TraitCount(u.Side, element) < 3) continue;
                if (element == "Electric")
                {
                    if (!start)
                        foreach (int t in AdjacentTiles(u.Tile).Where(t => Owner[t] != u.Side && !earthLock[t] && At(t) == null))
                            Mark(u.Side, t, element);
                }
                else if (start && Owner[u.Tile] == u.Side && !earthLock[u.Tile]) Mark(u.Side, u.Tile, element);
            }
            var reach = Units.Where(x => x.HP > 0 && Distance(u.Tile, x.Tile) <= Math.Max(1, u.Range)).ToArray();
            switch (u.Card.name)
            {
                case "Rootling" when start:
                    u.PermanentHP += 10; u.HP += 10; ElementEvent(u, u, 10);
                    break;
                case "Coralback" when start:
                case "Water Titan" when start:
                    if (reach.Where(x => x.Side == u.Side && !x.Immune && x.HP < x.MaxHP).OrderByDescending(x => x.MaxHP - x.HP).ThenBy(x => x.Id).FirstOrDefault() is { } ally)
                        ElementHeal(u, ally, u.Card.name == "Coralback" ? 10 : 20, true);
                    break;
                case "Electric Titan" when start:
                    if (reach.Where(x => x.Side != u.Side && x != u).OrderByDescending(x => x.Attack).ThenBy(x => x.Id).FirstOrDefault() is { } strongest)
                        WeakenAttack(u, strongest);
                    break;
                case "Storm Golem" when !start:
                case "Storm Prowler" when !start:
                    if (Units.Where(x => x.Side != u.Side && x.HP > 0 && Distance(u.Tile, x.Tile) == 1).OrderBy(x => x.Id).FirstOrDefault() is { } near)
                        SpellDamage(u, near, u.FireDamage(5));
                    break;
            }
        }
        /// <summary>
        /// A unit that survives a damaging hit answers it: Grove Sentinel grows 5, and a Fire unit
        /// of a side with three Fire sets its attacker burning for FireDamage(5), due next turn.
        /// </summary>
        private void ElementSurvived(Fighter victim, Fighter attacker)
        {
            if (victim.Card.name == "Grove Sentinel") { victim.PermanentHP += 5; victim.HP += 5; ElementEvent(victim, victim, 5); }
            if (victim.HasTrait("Fire") && TraitCount(victim.Side, "Fire") >= 3 && attacker != null && attacker.Side != victim.Side &&
                Units.Contains(attacker) && attacker.HP > 0 && !attacker.Immune)
            {
                attacker.BurnDamage += victim.FireDamage(5); attacker.BurnDue = Turn + 1; attacker.BurnSource = victim;
                Events.Add(new BattleAction(ActionKind.Ignite, victim, victim.Tile, attacker.Tile, attacker, attacker.HP));
            }
        }
        /// <summary>
        /// Each Mana Generator (Income) and Water Elemental of the side to move adds 1 mana at the
        /// start of its turn, before income is capped.
        /// </summary>
        private void ElementDraw()
        {
            foreach (var u in Units.Where(x => x.Side == Side && x.HP > 0 && GeneratesMana(x)).ToArray())
            {
                Mana[Side]++;
                Events.Add(new BattleAction(ActionKind.Income, u, u.Tile, u.Tile));
            }
        }
        /// <summary>
        /// A water heal of amount, scaled by the healer side's HealingPercent when scaled is set,
        /// and capped at MaxHP. It is recorded as a Water element pulse.
        /// </summary>
        private void ElementHeal(Fighter healer, Fighter target, int amount, bool scaled)
        {
            if (target.Immune || target.HP <= 0 || target.HP >= target.MaxHP) return;
            int before = target.HP;
            target.HP = Math.Min(target.MaxHP, target.HP + (scaled ? amount * HealingPercent(healer.Side) / 100 : amount));
            Restored(healer, target.HP - before);
            Healed(target, before);
            Events.Add(new BattleAction(ActionKind.ElementPulse, healer, healer.Tile, target.Tile, target, target.HP, change: target.HP - before, trait: "Water"));
        }
        /// <summary>Records an element pulse from a unit to a target; change is what it did.</summary>
        private void ElementEvent(Fighter actor, Fighter target, int change = 0) =>
            Events.Add(new BattleAction(ActionKind.ElementPulse, actor, actor.Tile, target.Tile, target, target.HP, change: change));
        /// <summary>Electric Elemental's hit and Electric Titan's drain take 5 Attack.</summary>
        private void WeakenAttack(Fighter attacker, Fighter target)
        {
            if (target.HP <= 0 || target.Immune || !Units.Contains(target)) return;
            target.AttackModifier -= 5;
            ElementEvent(attacker, target, -5);
        }
        private void AddBuff(Fighter u, int attack, int hp)
        {
            u.AttackModifier += attack; u.PermanentHP += hp; u.HP += hp;
            Events.Add(new BattleAction(ActionKind.Stats, u, u.Tile, u.Tile, null, u.HP));
        }
        /// <summary>
        /// A reload ends in the volley before the turn the unit spends reloading. A Repair ally
        /// within its Range (at least 1) finishes it at once, so the unit fires again next volley,
        /// and mends it for 10, scaled by HealingPercent.
        /// </summary>
        private void RepairAllies(Fighter reloader)
        {
            var engineers = Units.Where(e => e != reloader && e.Side == reloader.Side && e.HP > 0 && e.Card.ability == "Repair" &&
                Distance(e.Tile, reloader.Tile) <= Math.Max(1, e.Range)).ToArray();
            if (engineers.Length == 0)
            {
                if (reloader.SkipTurn <= Turn + 1) reloader.Reloading = false;
                return;
            }
            reloader.Reloading = false; reloader.SkipTurn = 0;
            foreach (var engineer in engineers)
            {
                int before = reloader.HP;
                reloader.HP = Math.Min(reloader.MaxHP, reloader.HP + 10 * HealingPercent(reloader.Side) / 100);
                Restored(engineer, reloader.HP - before);
                Healed(reloader, before);
                Events.Add(new BattleAction(ActionKind.Heal, engineer, engineer.Tile, reloader.Tile, reloader, reloader.HP));
            }
        }
        /// <summary>A living Rally unit leads the crusade claims of Brawler killers.</summary>
        private static bool CrusadePriestess(Fighter u) => u.HP > 0 && u.Card.ability == "Rally";
        /// <summary>
        /// Land behind a tile, seen from a side: not the side's own and not earth-locked, at least
        /// one column further in the side's forward direction and no more rows off than columns
        /// ahead.
        /// </summary>
        private bool IsLandBehind(int side, int tile, int t)
        {
            int ahead = (t % Width - tile % Width) * (side == 0 ? 1 : -1), across = Math.Abs(t / Width - tile / Width);
            return Owner[t] != side && !earthLock[t] && ahead >= 1 && across <= ahead;
        }
        /// <summary>Open tiles come first, then the nearer ones to the unit.</summary>
        private int StandabilityOrder(Fighter u, int t) => (At(t) == null ? 0 : Area) + Distance(u.Tile, t);
        /// <summary>
        /// Only a melee unit still on its tile that can move (not rooted, frozen, cursed, walled or
        /// a healer) steps into the tile of the enemy it defeated.
        /// </summary>
        private bool AdvanceWhenTargetDefeated(Fighter u, int tile) => u.Tile == tile && u.Movement > 0 && u.Range <= 1 &&
            !u.ElectricRoot && u.FrozenThrough == 0 && u.CurseUntil == 0 && u.WallPartner == null && !u.Card.healingInsteadOfAttack;
        /// <summary>
        /// A healer heads for the most wounded ally (the nearest ally when none is hurt) and stops
        /// beside it. It takes the first step of a shortest path over tiles that are empty or held
        /// by movers, or -1 when there is no ally, no path or nothing left of its movement.
        /// </summary>
        private int HealingStep(Fighter f, HashSet<Fighter> movers, HashSet<int> denied, Dictionary<Fighter, int> plan, int remaining, List<Fighter> moved)
        {
            var allies = Units.Where(a => a != f && a.Side == f.Side && a.HP > 0 && !a.Card.healingInsteadOfAttack).ToArray();
            if (remaining <= 0 || allies.Length == 0) return -1;
            var wounded = allies.Where(a => a.HP < a.MaxHP).ToArray();
            var goal = (wounded.Length > 0 ? wounded.OrderByDescending(a => a.MaxHP - a.HP) : allies.OrderBy(a => Distance(f.Tile, a.Tile)))
                .ThenBy(a => a.Id).First();
            if (Distance(f.Tile, goal.Tile) <= 1) return -1;
            var first = Enumerable.Repeat(-1, Area).ToArray();
            var q = new Queue<int>();
            first[f.Tile] = f.Tile;
            q.Enqueue(f.Tile);
            while (q.Count > 0)
            {
                int here = q.Dequeue();
                if (here != f.Tile && Distance(here, goal.Tile) == 1) return first[here];
                foreach (int next in OrthogonalNeighbours(here, f.Side))
                {
                    if (first[next] >= 0 || here == f.Tile && denied.Contains(next)) continue;
                    if (cosmicMatch && earthLock[next] && Owner[next] != f.Side) continue;
                    var occupant = At(next);
                    if (occupant != null && !movers.Contains(occupant)) continue;
                    first[next] = here == f.Tile ? next : first[here];
                    q.Enqueue(next);
                }
            }
            return -1;
        }
        /// <summary>
        /// A shot flies from the gunner along (dx, dy) for its Range in tiles (at least 1),
        /// turning back off the board edge up to bounces times. Allies are passed over, and each
        /// allied Multiply unit it crosses is a gate that doubles Copies. It stops at the first
        /// enemy, its victim; without one it may capture the tile it ends on.
        /// </summary>
        private SiegeFlight TraceCannon(Fighter gunner, int dx, int dy, int bounces)
        {
            var flight = new SiegeFlight();
            int x = gunner.Tile % Width, y = gunner.Tile / Width;
            flight.Points.Add((x, y));
            for (int travelled = 0; travelled < Math.Max(1, gunner.Range); travelled++)
            {
                if (x + dx < 0 || x + dx >= Width || y + dy < 0 || y + dy >= Height)
                {
                    if (flight.Bounces == bounces) break;
                    if (x + dx < 0 || x + dx >= Width) dx = -dx;
                    if (y + dy < 0 || y + dy >= Height) dy = -dy;
                    flight.Bounces++;
                    flight.Points.Add((x, y));
                }
                x += dx; y += dy;
                var u = At(y * Width + x);
                if (u == null || u.HP <= 0) continue;
                if (u.Side != gunner.Side) { flight.Victim = u; break; }
                if (u.Card.ability == "Multiply") { flight.Gates.Add(u.Tile); flight.Copies *= 2; }
            }
            flight.EndTile = y * Width + x;
            flight.Points.Add((x, y));
            flight.Captures = flight.Victim == null && flight.EndTile != gunner.Tile && Owner[flight.EndTile] != gunner.Side;
            return flight;
        }
        /// <summary>Empty tiles the viewer owns that Unbreakable Earth has not locked.</summary>
        private IEnumerable<int> OpenTiles(int viewer) => Enumerable.Range(0, Area).Where(t => Owner[t] == viewer && At(t) == null && !earthLock[t]);
        /// <summary>
        /// Spells paid with cards besides mana: Recycling takes one, Desperate Measures two.
        /// </summary>
        internal static int DiscardCost(Card card) => card?.name switch { "Recycling" => 1, "Desperate Measures" => 2, _ => 0 };
        /// <summary>
        /// Spells cast on a tile and then aimed at a second one: Phase Shift, Volcanic Evolution,
        /// the pair spells and the copy spells.
        /// </summary>
        internal static bool NeedsDestination(Card card) => card != null && (card.name is "Phase Shift" or "Volcanic Evolution" || PairSpell(card) || CopySpell(card));
        internal IEnumerable<int> Destinations(Card card, int tile) => Destinations(card, tile, Side);
        /// <summary>
        /// The second tiles a destination spell cast on tile may take, in tile order: an open
        /// friendly tile for Phase Shift (its wall partner keeps its place beside it), Volcanic
        /// Evolution and the copy spells (a wall copy needs an extension), another unit for Event
        /// Horizon, an enemy for Forced Collision and Celestial Sacrifice, and another ally for
        /// Cosmic Fortification and Cosmic Infusion.
        /// </summary>
        private IEnumerable<int> Destinations(Card card, int tile, int viewer)
        {
            var u = At(tile);
            var open = OpenTiles(viewer).ToHashSet();
            bool Shifts(int t)
            {
                if (u == null || !open.Contains(t)) return false;
                if (u.WallPartner == null) return true;
                int p = u.WallPartner.Tile + t - tile;
                return p >= 0 && p < Area && Distance(p, t) == Distance(u.WallPartner.Tile, tile) && Owner[p] == viewer && (At(p) == null || At(p) == u);
            }
            return Enumerable.Range(0, Area).Where(t => t != tile && card.name switch
            {
                "Phase Shift" => Shifts(t),
                "Volcanic Evolution" => open.Contains(t),
                "Event Horizon" => At(t) is { HP: > 0 } other && HorizonTarget(other),
                "Forced Collision" or "Celestial Sacrifice" => At(t) is { HP: > 0, Immune: false } enemy && enemy.Side != viewer,
                "Cosmic Fortification" or "Cosmic Infusion" => At(t) is { HP: > 0, Immune: false } ally && ally.Side == viewer,
                _ => CopySpell(card) && open.Contains(t) && (u?.WallPartner == null || WallExtension(t, viewer) >= 0)
            }).ToArray();
        }
        private bool ValidSpellTarget(Card card, int tile) => ValidSpellTarget(card, tile, Side);
        /// <summary>
        /// Whether the viewer may aim the spell at tile, by its spellTarget: global and tile take
        /// any tile, empty an open friendly tile, and the rest a living unit: enemy, ally, damaged
        /// (a wounded ally), zero (an enemy without Attack) or unit (either side). Immune units
        /// take only global and tile spells, Against All Odds needs a lone ally, Cosmic
        /// Convergence spells must also pass CosmicTarget, and destination spells need a
        /// destination.
        /// </summary>
        private bool ValidSpellTarget(Card card, int tile, int viewer)
        {
            if (tile < 0 || tile >= Area) return false;
            var u = At(tile);
            if (u != null && u.HP <= 0) u = null;
            bool fits = card.spellTarget switch
            {
                "global" or "tile" => true,
                "empty" => u == null && Owner[tile] == viewer && !earthLock[tile],
                "enemy" => u != null && u.Side != viewer,
                "ally" => u != null && u.Side == viewer,
                "damaged" => u != null && u.Side == viewer && u.HP < u.MaxHP,
                "zero" => u != null && u.Side != viewer && u.Attack == 0,
                _ => u != null
            };
            if (!fits || u is { Immune: true } && card.spellTarget is not ("global" or "tile")) return false;
            if (card.name == "Against All Odds" && Team(viewer).Count() != 1) return false;
            if (card.setName == Cosmic && !CosmicTarget(card, u, viewer)) return false;
            return !NeedsDestination(card) || Destinations(card, tile, viewer).Any();
        }
        /// <summary>
        /// What the board shows on a tile: "Earth" where Unbreakable Earth locked it, otherwise
        /// the owner's mark or, failing that, the enemy's.
        /// </summary>
        internal string Enchantment(int tile) => earthLock[tile] ? "Earth" : terrain[Owner[tile], tile] ?? terrain[1 - Owner[tile], tile];
        /// <summary>The claim that took the last tile of a total conquest, otherwise -1.</summary>
        internal int QuickeningTile => Winner >= 0 && Owner.All(o => o == Winner) ? LastClaim : -1;
        /// <summary>The side whose Mastermind claimed the battlefield, otherwise -1.</summary>
        internal int Mastermind => MastermindTile >= 0 ? Winner : -1;
        /// <summary>The opening hands may be exchanged once, before anything is played.</summary>
        internal bool CanExchange => !exchanged && Turn == 1 && Winner < 0 && Units.Count == 0;
        /// <summary>
        /// The computer sends back the opening cards that cost more than the 5 mana a side starts
        /// with. Bit i of the mask stands for hand card i.
        /// </summary>
        internal int ComputerExchange(int side)
        {
            int mask = 0;
            for (int i = 0; i < Hands[side].Count && i < 5; i++) if (HandCost(side, Hands[side][i]) > 5) mask |= 1 << i;
            return mask;
        }
        /// <summary>
        /// Each side's masked opening cards (bits 0 to 4) are replaced by new draws and then go
        /// back beneath the undrawn cards in an order fixed by the match seed, so the draw budget
        /// ends where it began.
        /// </summary>
        internal void ExchangeOpening(int mask, int computer)
        {
            if (!CanExchange) return;
            exchanged = true;
            var order = new Random(openingSeed);
            for (int side = 0; side < 2; side++)
            {
                int bits = side == 0 ? mask : computer;
                var hand = Hands[side];
                var back = Enumerable.Range(0, Math.Min(5, hand.Count)).Where(i => (bits >> i & 1) != 0).Reverse()
                    .Select(i => { var c = hand[i]; hand.RemoveAt(i); return c; }).ToArray();
                foreach (var _ in back) Draw(side);
                foreach (var c in back.OrderBy(_ => order.Next())) decks[side].Enqueue(c);
                remaining[side] += back.Length;
            }
        }
    }
}
