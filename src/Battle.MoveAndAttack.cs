/*
 * Resolves the active side's turn in two phases: movement, then attacks. ResolveMovement runs
 * numbered step waves. In each wave PlanStep asks every eligible fighter for one tile, through
 * NextStep or HealingStep, which rely on Route's breadth-first search. CommitMoves then applies
 * the wave, and per-fighter movement effects run once all waves end. PlanAttacks assigns attackers
 * to targets by pricing each hit with Strike, and ResolveAttacks fires a volley and a possible
 * second one.
 */
namespace Valrerex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed partial class Battle
    {
        (int first, int reach) Route(Fighter u, HashSet<Fighter> movers, HashSet<int> denied)
        {
            // Breadth-first search from the unit's tile; parent holds the first step taken from
            // the origin rather than the true predecessor, and arrival holds the step count.
            var foes = Units.Where(e => e.Side != u.Side).ToArray();
            var parent = Enumerable.Repeat(-1, Area).ToArray();
            var arrival = new int[Area];
            var q = new Queue<int>();
            // Setting the origin's parent to itself marks it visited, so the parent check below
            // never re-enqueues it.
            parent[u.Tile] = u.Tile;
            q.Enqueue(u.Tile);
            var route = -1;
            while (q.Count > 0)
            {
                int here = q.Dequeue();
                if (here != u.Tile)
                {
                    // Remembers the first reached tile not owned by this side, used as a fallback
                    // goal when no foe is in reach.
                    if (route < 0 && Owner[here] != u.Side) route = here;
                    // Returns at the nearest tile within the unit's range of any foe, e.g. arrival
                    // 3 means three steps are needed.
                    if (foes.Any(e => Distance(here, e.Tile) <= u.Range))
                        return (parent[here], arrival[here]);
                    if (foes.Length == 0 && route >= 0) break;
                }
                var neighbours = OrthogonalNeighbours(here, u.Side);
                // Tiles held by movers are queued first from the origin, so at equal distance
                // routes through allies that are vacating win.
                if (here == u.Tile) neighbours = neighbours.OrderByDescending(t => movers.Contains(At(t)));
                foreach (var next in neighbours)
                {
                    // With cosmicMatch on, earth-locked tiles of the other side are impassable.
                    if (cosmicMatch && earthLock[next] && Owner[next] != u.Side) continue;
                    if (parent[next] >= 0) continue;
                    // Denied tiles only restrict the first step; later steps may pass through
                    // them.
                    if (here == u.Tile && denied.Contains(next)) continue;
                    var occupant = At(next);
                    // Only occupants that are also moving this wave are treated as passable.
                    if (occupant != null && !movers.Contains(occupant)) continue;
                    parent[next] = here == u.Tile ? next : parent[here];
                    arrival[next] = arrival[here] + 1;
                    q.Enqueue(next);
                }
            }
            // With no reachable foe, it heads for the fallback tile with reach int.MaxValue, so
            // NextStep never treats it as within its remaining movement.
            return (route < 0 ? -1 : parent[route], int.MaxValue);
        }

        int NextStep(Fighter u, HashSet<Fighter> movers, HashSet<int> denied, List<Fighter> moved, int remaining)
        {
            var desired = Route(u, movers, denied);
            // The desired step is kept when there is no route, the goal is within this wave's
            // remaining movement, or nobody has moved yet.
            if (desired.first < 0 || desired.reach <= remaining || moved.Count == 0) return desired.first;
            // Blockers are adjacent allies that moved in an earlier wave, are not moving now, and
            // are idle: no healer, not rooted or frozen, and no target.
            var blockers = OrthogonalNeighbours(u.Tile, u.Side).Select(At).Where(a => a != null && moved.Contains(a) && !movers.Contains(a) && !a.Card.healingInsteadOfAttack && !a.ElectricRoot && a.FrozenThrough < Turn && Target(a) == null).ToArray();
            if (blockers.Length == 0) return desired.first;
            var opened = new HashSet<Fighter>(movers);
            opened.UnionWith(blockers);
            var next = Route(u, opened, denied);
            // If opening the blockers shortens the route by more than one step, e.g. 6 to 4, and
            // the first step enters a blocker's tile, the unit returns -1 and does not move this
            // wave.
            if (next.reach < desired.reach - 1 && blockers.Contains(At(next.first))) return -1;
            return desired.first;
        }

        Dictionary<Fighter, int> PlanStep(Fighter[] eligible, int step, List<Fighter> moved)
        {
            var movers = new HashSet<Fighter>(eligible);
            // Non-healers plan first because false sorts before true.
            var ordered = eligible.OrderBy(u => u.Card.healingInsteadOfAttack).ToArray();
            while (movers.Count > 0)
            {
                var plan = new Dictionary<Fighter, int>();
                var starts = new Dictionary<int, Fighter>();
                var moveStarted = false;
                foreach (var f in ordered)
                {
                    if (!movers.Contains(f)) continue;
                    // Tiles already claimed in this pass cannot be chosen again.
                    var denied = new HashSet<int>(plan.Values);
                    int point = f.Tile;
                    while (starts.TryGetValue(point, out var sheltered)) point = sheltered.Tile;
                    denied.Add(point);
                    int remaining = f.Movement - step;
                    int next = f.Card.healingInsteadOfAttack
                        ? HealingStep(f, movers, denied, plan, remaining, moved)
                        : NextStep(f, movers, denied, moved, remaining);
                    // A fighter that cannot step is dropped from movers, and the whole pass
                    // restarts because its tile now blocks routes.
                    if (next < 0)
                    {
                        movers.Remove(f);
                        moveStarted = true;
                        break;
                    }
                    plan.Add(f, next);
                    starts.Add(next, f);
                }
                if (!moveStarted) return plan;
            }
            // Only reached when every fighter dropped out, which ends movement.
            return new Dictionary<Fighter, int>();
        }

        void ResolveMovement()
        {
            var moved = new List<Fighter>();
            // Ordering by Id keeps wave planning deterministic.
            var moving = Units.Where(u => u.Side == Side && u.SkipTurn != Turn && u.CurseUntil == 0).OrderBy(u => u.Id).ToArray();
            for (var step = 0; moving.Any(u => u.Movement > step); step++)
            {
                // Units that already have a target stay put to attack, while healers keep moving
                // regardless.
                var eligible = moving.Where(u => !u.ElectricRoot && u.FrozenThrough < Turn && u.Movement > step && (u.Card.healingInsteadOfAttack || Target(u) == null)).ToArray();
                var plans = PlanStep(eligible, step, moved);
                if (plans.Count == 0) break;
                CommitMoves(plans, step);
                if (Winner >= 0) return;
                // A fighter is added once per wave it moved in, so ApplyMovementEffect runs that
                // many times for it.
                moved.AddRange(plans.Keys);
            }
            foreach (var f in moved) ApplyMovementEffect(f);
        }

        void CommitMoves(Dictionary<Fighter, int> plans, int wave)
        {
            foreach (var plan in plans)
            {
                var f = plan.Key;
                Events.Add(new BattleAction(ActionKind.Move, f, f.Tile, plan.Value, wave: wave));
                f.Tile = plan.Value;
                CrossTile(f);
                if (hasTerrain) RefreshTraits(f.Side);
            }
            // Claim runs only after every fighter in the wave has reached its new tile.
            foreach (var plan in plans) Claim(plan.Key, plan.Value);
        }

        Dictionary<Fighter, Fighter> PlanAttacks(IEnumerable<Fighter> ready, int mageCount, IEnumerable<(Fighter attacker, Fighter victim, int amount, bool capped, Fighter inflictor)> shots)
        {
            var plan = new Dictionary<Fighter, Fighter>();
            var options = new Dictionary<Fighter, Fighter[]>();
            // Remaining health is pooled per WallAnchor, and shots already scheduled are subtracted
            // after mitigation.
            var remaining = Units.Select(WallAnchor).Distinct().ToDictionary(f => f, f => f.HP);
            foreach (var shot in shots) remaining[WallAnchor(shot.victim)] -= Mitigate(shot.victim, shot.amount);
            // A target can still be killed while the shots so far leave its pooled health above 0,
            // and the fewer attackers reach it, the sooner it is planned.
            bool CanKill(Fighter t) => remaining[WallAnchor(t)] > 0;
            int Pressure(Fighter t) => options.Count(o => o.Value.Contains(t));
            foreach (var a in ready)
            {
                if (a.Card.ability == "FarShot" || a.Card.ability == "Repair")
                {
                    var lone = Target(a);
                    if (lone != null) plan.Assign(a, lone);
                    continue;
                }
                // Candidates are ordered by highest MaxHP, then nearest, then lowest HP, then Id;
                // the first of these is the fallback target.
                var ts = Units.Where(t => t.Side != a.Side && t.HP > 0 && Distance(a.Tile, t.Tile) <= a.Range).OrderByDescending(t => t.MaxHP).ThenBy(t => Distance(a.Tile, t.Tile)).ThenBy(t => t.HP).ThenBy(t => t.Id).ToArray();
                if (ts.Length != 0) options[a] = ts;
            }
            var threatened = options.Values.SelectMany(ts => ts).Distinct().OrderByDescending(t => t.MaxHP).ThenBy(Pressure).ThenBy(t => t.HP).ThenBy(t => t.Id).ToArray();
            foreach (var target in threatened)
            {
                var needed = remaining[WallAnchor(target)];
                if (needed <= 0) continue;
                var members = options.Keys.Where(target.CanBe).OrderBy(a => a.Id).ToArray();
                // A 0/1 knapsack keyed by capped damage; each entry keeps the fastest team, then
                // the one with least total damage.
                var best = new Dictionary<int, (int speed, int waste, List<Fighter> team)> { [0] = (0, 0, new List<Fighter>()) };
                foreach (var member in members)
                {
                    var impact = Mitigate(target, Strike(member, target, mageCount, false).damage);
                    if (impact <= 0) continue;
                    // Attackers who could kill other targets cost 99 extra per such target, so
                    // free attackers are preferred.
                    var allies = options[member].Count(CanKill);
                    // Iterating a snapshot lets each member extend a state at most once.
                    foreach (var state in best.ToArray())
                    {
                        if (state.Key == needed) continue;
                        var damage = state.Value.waste + impact;
                        var score = Math.Min(needed, damage);
                        var speed = state.Value.speed + 1 + allies * 99;
                        if (!best.TryGetValue(score, out var current) || current.speed > speed || (current.speed == speed && current.waste > damage)) best[score] = (speed, damage, new List<Fighter>(state.Value.team) { member });
                    }
                }
                // Example: needed 30, impacts 20 and 15. The states become 0, 20, 15 and 30 (35
                // damage), so both attackers are assigned.
                foreach (var member in best[best.Keys.Max()].team) plan.Assign(member, target);
            }
            // Attackers left unassigned take their first killable option, or else the top-ranked
            // one.
            foreach (var f in options) if (!plan.ContainsKey(f.Key)) plan.Assign(f.Key, f.Value.FirstOrDefault(CanKill) ?? f.Value[0]);
            return plan;
        }

        (int damage, Fighter interceptor, int redirected) Strike(Fighter attacker, Fighter victim, int mageCount, bool emit)
        {
            var interceptor = Interceptor(victim);
            // Deadeye gains 10 per tile beyond the first (distance 4 gives 30), and ArmourPierce
            // gains a tenth of the victim's MaxHP.
            var theoretical = attacker.Card.ability == "Deadeye" ? 10 * (Distance(attacker.Tile, victim.Tile) - 1) : attacker.Card.ability == "ArmourPierce" ? victim.MaxHP / 10 : 0;
            var raw = attacker.AttackWithBonus(theoretical + (attacker.Card.name == "Fire Elemental" ? 5 : 0));
            if (attacker.Card.name == "Void Hunter" && Active(victim)) raw *= 2;
            // Mages of the active side are scaled by a percentage tier chosen at 3, 5 and 7 mages.
            if (attacker.Side == Side && attacker.HasTrait("Mage") && mageCount >= 3) raw = raw * (mageCount >= 7 ? 150 : mageCount >= 5 ? 100 : 60) / 100;
            var multiplier = 1;
            // Each active-side Multiply unit on a ranged shot's path doubles the damage.
            if (attacker.Range > 1)
                foreach (var checkpoint in ShotPath(attacker.Tile, victim.Tile))
                {
                    var boost = At(checkpoint);
                    if (boost?.Card.ability != "Multiply" || boost.Side != Side) continue;
                    if (emit) Events.Add(new BattleAction(ActionKind.Amplify, boost, checkpoint, victim.Tile, victim));
                    multiplier *= 2;
                }
            // An interceptor takes half the raw damage, rounded down. For example, raw 15 with one
            // Multiply gives the victim 16 and the interceptor 14.
            var shared = interceptor == null ? 0 : raw / 2;
            return ((raw - shared) * multiplier, interceptor, shared * multiplier);
        }

        void ResolveAttacks(Fighter forced = null, Fighter opposing = null)
        {
            var mageCount = TraitCount(Side, "Mage");
            var abilities = new HashSet<string>(Units.Where(u => u.Side == Side && u.HP > 0 && u.HasTrait("Mage")).Select(u => u.Card.ability));
            var volleyExtension = new HashSet<Fighter>();
            ResolveVolley(false, volleyExtension, mageCount, abilities, forced, opposing);
            // The second volley only runs if the first marked extensions and no winner has been
            // decided.
            if (volleyExtension.Count > 0 && Winner < 0) ResolveVolley(true, volleyExtension, mageCount, abilities, forced, opposing);
        }
    }
}
