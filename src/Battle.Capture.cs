/*
 * Handles tile capture, unit loss and match statistics for one battle. Claim is the single path
 * that transfers a tile: it checks Eligible, records the event, and sets Winner once one side owns
 * every tile. SiegeCapture, Charge and Depart (through Dispatch) all capture through Claim. Remove
 * takes a unit out of Units and runs Depart, which can cascade into removing its wall partner. The
 * stat hooks add into per-side totals and into per-unit Standout rows keyed by side and Id, and
 * Results ranks those rows to pick each side's best unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;                       // Linq

namespace Valrerex
{
    public sealed partial class Battle
    {
        // 2 Supports +50% healing, 4 Supports +100% healing.
        int HealingPercent(int side) { int supports = TraitCount(side, "Support");
            // The result is a percentage that ApplyMovementEffect applies to healOnMove. For
            // example, 3 Supports give 150, so a healOnMove of 10 heals 15.
            return supports >= 4 ? 200 : supports >= 2 ? 150 : 100; }
        // Siege units capture an adjacent tile: 2 Siege → 10%, 4 → 25%, 6 → 50%, 8+ → 100%.
        void SiegeCapture(Fighter unit)
        {
            // Once a side has won, no tile changes again. A unit without the trait never captures,
            // even when its side counts enough Siege units.
            if (Winner >= 0 || !unit.HasTrait("Siege")) return;
            int n = TraitCount(unit.Side, "Siege");
            int chance = n >= 8 ? 100 : n >= 6 ? 50 : n >= 4 ? 25 : n >= 2 ? 10 : 0;
            // random.Next(100) yields 0 to 99, so a chance of 25 passes for 25 values, and a
            // chance of 100 always passes.
            if (chance == 0 || random.Next(100) >= chance) return;
            int[] options = AdjacentTiles(unit.Tile).Where(t => Eligible(unit.Side, t)).ToArray();
            // The tile is picked uniformly among the eligible neighbours. An origin of -1 makes
            // the event use the claimed tile as its origin.
            if (options.Length > 0) Claim(unit, options[random.Next(options.Length)], -1, -1, "Siege");
        }
        static int Step(int tile, int delta)
        {
            int target = tile + delta;
            // Off-board targets give -1. So does any delta whose landing tile is not at Distance 1
            // from the start.
            return target < 0 || target >= Area || Distance(tile, target) != 1 ? -1 : target;
        }
        bool Rescue(Fighter victim)                    // Phoenix revival / one-use ward rescue
        {
            // This check comes before the Immune test, so an immune Ash Phoenix still revives once
            // at full HP.
            if (victim.Card.name == "Ash Phoenix" && !victim.Revived)
            { victim.Revived = true; victim.HP = victim.MaxHP; ElementEvent(victim, victim); return true; }
            if (victim.Immune) return false;
            // The rescuer must be alive and warding either the victim or the victim's wall
            // partner.
            Fighter ally = Units.FirstOrDefault(u => (u.Ward == victim || victim.WallPartner != null && u.Ward == victim.WallPartner) && u.HP > 0);
            if (ally == null) return false;
            // The victim returns at half MaxHP, rounded up: MaxHP 7 gives 4.
            ally.Ward = null; victim.HP = (victim.MaxHP + 1) / 2;
            Events.Add(new BattleAction(ActionKind.Rescue, ally, ally.Tile, victim.Tile, victim, victim.HP));
            Remove(ally); return true;
        }
        void Remove(Fighter unit, int forge = -1)
        {
            // Units.Remove returns false for a unit already gone, so a second Remove does nothing.
            if (!Units.Remove(unit)) return;
            unit.HP = 0;
            Depart(unit);
            // The Titanforge trait and the forge value are recorded only when forge is
            // non-negative.
            Events.Add(new BattleAction(ActionKind.Fall, unit, unit.Tile, unit.Tile, null, 0,
                trait: forge < 0 ? null : "Titanforge", origin: forge));
        }
        void Depart(Fighter unit)                      // everything that happens when a unit leaves the arena
        {
            if (cosmicMatch) losses.Add(Original(unit.Card));
            // Each deathmark takes five tiles, so 2 marks take 10.
            if (unit.deathmarks > 0) TakeTiles(unit, 5 * unit.deathmarks, "Deathmark");
            graveyard[unit.HomeSide].Add(Original(unit.Card));
            if (unit.WallPartner != null)
            { Fighter partner = unit.WallPartner; unit.WallPartner = partner.WallPartner = null; Remove(partner); }
            // Up to three random eligible neighbours are claimed, with the departed unit as
            // claimant and its tile as origin.
            if (unit.Card.ability == "Dispatch")
                foreach (int target in AdjacentTiles(unit.Tile).Where(t => Eligible(unit.Side, t)).OrderBy(t => random.Next()).Take(3).ToArray())
                    Claim(unit, target, unit.Tile);
        }
        void Charge(Fighter rider, int direction, Fighter[] flanks)
        {
            // A rider defeated earlier in the volley no longer charges.
            if (rider.ElectricRoot || !Units.Contains(rider)) return;
            // This is the budget of bonus neighbour captures after the charge. Each step onto an
            // eligible tile spends one, so two eligible steps leave 2.
            int extra = 4;
            // The rider shoves an enemy it meets push tiles on along the charge, and the enemies
            // in line behind it first; one shoved off the board is ejected and defeated. An ally,
            // an immune or walled unit, or one with no room to go stays where it is.
            void Hit(Fighter u, int push, ref int spent)
            {
                if (u == null || u.Side == rider.Side || u.HP <= 0 || u.Immune || u.WallPartner != null) return;
                int to = u.Tile;
                for (int i = 0; i < push && to >= 0; i++) to = Step(to, direction);
                if (to >= 0) Hit(At(to), push, ref spent);
                if (to >= 0 && (At(to) != null || cosmicMatch && earthLock[to] && Owner[to] != u.Side)) return;
                if (to >= 0) { Events.Add(new BattleAction(ActionKind.Push, u, u.Tile, to)); u.Tile = to; CrossTile(u); return; }
                Units.Remove(u); u.HP = 0;
                Events.Add(new BattleAction(ActionKind.Eject, u, u.Tile, u.Tile, null, direction));
                DefeatedBy(rider, u); Credit(rider); Depart(u);
            }
            for (int step = 0; step < 2; step++)
            {
                int tile = Step(rider.Tile, direction);
                if (tile < 0 || (cosmicMatch && earthLock[tile] && Owner[tile] != rider.Side)) break;
                // Hit receives step by reference, but a shove spends none of the two steps.
                Hit(At(tile), 1, ref step);
                // The rider advances only into a tile that is empty after the hit.
                if (At(tile) != null) break;
                foreach (var flank in flanks) Hit(flank, 1, ref step);
                Events.Add(new BattleAction(ActionKind.Move, rider, rider.Tile, tile, null, 0, step, null, true));
                rider.Tile = tile; CrossTile(rider);
                // Eligibility is checked before Claim, because Claim changes the tile's owner.
                if (Eligible(rider.Side, tile)) extra--;
                Claim(rider, tile);
                // Returning here skips the bonus claims once the match is won.
                if (Winner >= 0) return;
                if (rider.ElectricRoot) break;
            }
            foreach (int target in AdjacentTiles(rider.Tile).Where(t=>Owner[t]!=rider.Side && !earthLock[t] && !Units.Exists(u=>u.Tile==t&&u.Side!=rider.Side&&u.HP>0))
                .OrderBy(t=>random.Next()).Take(Math.Max(0,extra)).ToArray())
                Claim(rider, target, rider.Tile);
        }
        bool Eligible(int side, int tile)
        {
            // A tile qualifies when this side does not own it, it is not earth-locked, and no
            // living enemy stands on it. A unit still listed with 0 HP does not block it.
            return Owner[tile] != side && !earthLock[tile] && !Units.Exists(unit => unit.Tile == tile && unit.Side != side && unit.HP > 0);
        }
        void Claim(Fighter u, int tile, int origin = -1, int conquestIndex = -1, string trait = null)
        {
            if (Winner >= 0 || !Eligible(u.Side, tile)) return;
            if (Star(u) is Standout me) me.captures++;
            LastClaim = tile;
            TransferTile(tile, u.Side);
            // A non-negative conquestIndex marks the event as an Uprising, and trait2 carries the
            // claimant's own tile.
            Events.Add(new BattleAction(conquestIndex < 0 ? ActionKind.Capture : ActionKind.Uprising,
                u, origin < 0 ? tile : origin, tile, null, conquestIndex, trait: trait, origin: u.Tile));
            // After this, every later Claim returns at its first check.
            if (Owner.All(side => side == u.Side)) Winner = u.Side;
        }
        void ApplyMovementEffect(Fighter u)
        {
            int next = u.Tile;
            if (Winner >= 0 || u.Card.healOnMove <= 0) return;
            // The heal goes to the nearest same-side, non-immune ally that is hurt or has
            // HealPercent, with ties broken by lower Id.
            Fighter ally = Units
                .Where(v => v != u && !v.Immune && v.Side == u.Side && (v.HP < v.MaxHP || v.HealPercent > 0))
                .OrderBy(v => Distance(v.Tile, next)).ThenBy(v => v.Id).FirstOrDefault();
            if (ally == null) return;
            int amount = u.Card.healOnMove * HealingPercent(u.Side) / 100, before = ally.HP;
            // Allies with HealPercent above zero can go past MaxHP; all others are capped at it.
            ally.HP = ally.HealPercent > 0 ? ally.HP + amount : Math.Min(ally.MaxHP, ally.HP + amount);
            // Only the HP actually gained is counted, so healing lost to the cap adds no stats.
            Restored(u, ally.HP - before); Healed(ally, before);
            // This flags healing boosted past the base amount, as when a base of 10 at 150% gives
            // 15.
            Events.Add(new BattleAction(ActionKind.UnitHeal, u, next, ally.Tile, ally, ally.HP, enhanced: ally.HP - before > u.Card.healOnMove));
        }
        Standout Star(Fighter u)
        {
            // Units with a negative Id and spells get no row, and callers skip the null through
            // their pattern checks.
            if (u.Id < 0 || u.Card.IsSpell) return null;
            var key = (u.Side, u.Id);
            if (!stars.TryGetValue(key, out var row)) stars[key] = row = new Standout();
            row.name = u.Card.name;                    // latest form's name carries through evolutions
            return row;
        }
        void Entered(Fighter u) { totals[u.Side].deployed++; Star(u); }
        void Dealt(Fighter source, Fighter target, int amount)
        {
            if (source == null || source.Side == target.Side || amount <= 0) return;
            totals[source.Side].damage += amount;
            if (Star(source) is Standout row) row.damage += amount;
        }
        void Restored(Fighter source, int amount)    // health the source actually gave back (overflow not counted)
        {
            if (source == null || amount <= 0) return;
            totals[source.Side].healing += amount;
            if (Star(source) is Standout row) row.healing += amount;
        }
        void DefeatedBy(Fighter source, Fighter target)
        {
            if (source == null || source.Side == target.Side) return;
            totals[source.Side].defeated++;
            if (Star(source) is Standout row) row.defeated++;
        }
        public MatchTotals[] Results()               // per-side totals + that side's MVP
        {
            // This makes sure every unit still on the board has a row, even if it has no recorded
            // stats.
            foreach (var unit in Units) Star(unit);
            for (int side = 0; side < 2; side++)
                totals[side].best = stars.Where(p=>p.Key.Item1==side)
                    .OrderByDescending(p=>p.Value.Score).ThenBy(p=>p.Key.Item2).Select(p=>p.Value).FirstOrDefault();
            return totals;
        }
        void RememberList(int side, Card[] list)
        {
            // trait → number of distinct cards of that trait in this side's deck (the trait's family)
            composition[side] = list.GroupBy(c => c.trait ?? "")
                .ToDictionary(g => g.Key, g => g.Select(c => c.name).Distinct().Count());
        }
        /// <summary>
        /// A missing trait gives 0, and a null trait maps to the empty key just as in RememberList.
        /// </summary>
        internal int FamilySize(int side, string trait) { return composition[side].TryGetValue(trait ?? "", out int n) ? n : 0; }
        internal bool CanGain(int t) { return Eligible(Side, t); }
        internal bool HasMirror { get { return reflections[Side] > 0; } }
        internal bool CanRecover { get { return graveyard[Side].Count > 0; } }
        internal int[] Overflow()
        {
            // The hand limit is eight, so 11 cards yield the indices of 3 to discard.
            int excess = Math.Max(0, Hands[Side].Count - 8);
            // A negative StrategyLevel discards the lowest-attack cards. Otherwise the cards with
            // the lowest Keep value go first.
            return StrategyLevel < 0
                ? Enumerable.Range(0, Hands[Side].Count).OrderBy(i=>Hands[Side][i].attack).Take(excess).ToArray()
                : Enumerable.Range(0, Hands[Side].Count).OrderBy(i=>Strategist.Keep(this, Hands[Side][i])).Take(excess).ToArray();
        }
        static readonly string[] parts = { "Titanforge Striker", "Titanforge Bulwark", "Titanforge Conduit" };
        internal static readonly string[] LinkTraits = { "Earth", "Water", "Fire", "Electric", "Swarm", "Vanguard",
            "Brawler", "Support", "Siege", "Mage", "Marksman" };
        internal static readonly string[] ElementTraits = { "Earth", "Water", "Fire", "Electric" };
        /// <summary>
        /// Both members of a wall pair map to the one with the lower Id, which gives the pair a
        /// single shared anchor.
        /// </summary>
        internal static Fighter WallAnchor(Fighter f) { return f.WallPartner != null && f.WallPartner.Id < f.Id ? f.WallPartner : f; }
    }
}
