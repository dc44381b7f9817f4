/*
 * Resolves one volley of simultaneous combat. Cannon shots, planned or forced strikes, charge
 * side-hits and fork hits are all first gathered into one hit list and reduced through Mitigate.
 * The list is then applied per target in a single pass, so every hit lands before any unit is
 * removed. After that come lifesteal and healer passes, rescues, tile claims, and the removal of
 * defeated units with kill credit and an advance choice. Per-hit on-attack effects, deferred
 * charges, trait refresh and committed moves follow. Units, Events, Turn, Side and random are
 * shared throughout, the order in which events are added is the order they are recorded, and the
 * method returns early as soon as Winner becomes non-negative.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrerex
{
    public sealed partial class Battle
    {
        private void ResolveVolley(bool second, HashSet<Fighter> again, int mageCount, HashSet<string> sharedSpells, Fighter forced, Fighter opposing)
        {
            // Chosen marks a hit on the striker's selected target: it is recorded as an Attack
            // event and later drives the on-attack effects. Protecting names the unit whose damage
            // an interceptor or guard took over.
            List<(Fighter Attacker, Fighter Target, int Damage, bool Chosen, Fighter Protecting)> hits = new List<(Fighter, Fighter, int, bool, Fighter)>();
            // Charges are only collected here and run after all damage is applied; Hits holds the
            // extra side targets, without the chosen one.
            List<(Fighter Unit, int Delta, Fighter[] Hits)> charges = new List<(Fighter, int, Fighter[])>();
            // Cannon flights that ended without a victim but may capture, claimed only after
            // damage and rescues.
            List<(Fighter Attacker, int Tile)> captures = new List<(Fighter, int)>();
            foreach (Fighter gunner in Units.Where((Fighter u) => !u.Reloading && (u.Card.ability == "RadialBarrage" || u.Card.ability == "FanBarrage")))
            {
                bool radial = gunner.Card.ability == "RadialBarrage";
                int shot = 0;
                for (int i = -1; i <= 1; i++)
                {
                    for (int j = -1; j <= 1; j++)
                    {
                        // Radial gunners fire in all eight directions, except those whose first
                        // step leaves the board (Width columns, 7 rows). Other gunners fire only
                        // where i equals FacingX, giving three directions when FacingX is ±1 and
                        // two when it is 0. Example with Width 5: a radial gunner on tile 0 skips
                        // every direction with i or j equal to -1, leaving three.
                        if ((radial && (gunner.Tile % Width + i < 0 || gunner.Tile % Width + i >= Width || gunner.Tile / Width + j < 0 || gunner.Tile / Width + j >= 7)) || (i == 0 && j == 0) || (!radial && i != gunner.FacingX))
                        {
                            continue;
                        }
                        int steps = (radial ? 2 : 1);
                        SiegeFlight cannonFire = TraceCannon(gunner, i, j, steps);
                        // shot counts this gunner's shots in firing order.
                        Events.Add(new BattleAction(ActionKind.CannonShot, gunner, gunner.Tile, cannonFire.EndTile, cannonFire.Victim, shot++, 0, null, false, 0, cannonFire));
                        List<int> gates = cannonFire.Gates;
                        // Each gate the flight passed gets its own Amplify event, listed right
                        // after the shot.
                        foreach (int tile in gates)
                        {
                            Events.Add(new BattleAction(ActionKind.Amplify, At(tile), tile, cannonFire.EndTile, cannonFire.Victim));
                        }
                        if (cannonFire.Victim != null)
                        {
                            Fighter target = cannonFire.Victim;
                            Fighter interceptor = Interceptor(target);
                            int damage = gunner.FireDamage(radial ? 2 : 1);
                            // An interceptor takes half the damage (rounded down) and the target
                            // keeps the rest, both multiplied by Copies. Example: damage 7 gives
                            // the target 4 and the interceptor 3. Damage 1 gives an intercepted
                            // share of 0, so no interceptor hit is added.
                            int intercepted = ((interceptor == null) ? 0 : (damage / 2));
                            hits.Add((gunner, target, (damage - intercepted) * cannonFire.Copies, false, null));
                            if (intercepted > 0)
                            {
                                hits.Add((gunner, interceptor, intercepted * cannonFire.Copies, false, target));
                            }
                        }
                        else if (cannonFire.Captures)
                        {
                            captures.Add((gunner, cannonFire.EndTile));
                        }
                    }
                }
            }
            List<(Fighter, Fighter, Fighter)> forks = new List<(Fighter, Fighter, Fighter)>();
            // Snapshot of units that are neither reloading nor barred from striking; cannon hits
            // are already in hits at this point.
            Fighter[] strikers = (from u in Units
                                  where !u.Reloading
                                  where !u.CannotStrike
                                  select u).ToArray();
            // Planning happens only in unforced volleys, leaves out FarShot and RadialBarrage
            // units, and is given the hits collected so far.
            Dictionary<Fighter, Fighter> plan = ((forced != null) ? null : PlanAttacks(strikers.Where((Fighter u) => u.Card.ability != "FarShot" && u.Card.ability != "RadialBarrage"), mageCount, hits));
            // A planned striker takes its planned target, any other the one Target picks.
            Fighter ChooseTarget(Fighter u) => plan.TryGetValue(u, out var planned) ? planned : Target(u);
            // A unit has an ability of its own, and once the acting side fields seven Mages its
            // Mages also share every ability among them.
            bool HasParticipatingTrait(Fighter u, string key) => u.Card.ability == key ||
                mageCount >= 7 && u.Side == Side && u.HasTrait("Mage") && sharedSpells.Contains(key);
            foreach (Fighter striker in strikers)
            {
                // In an unforced volley, a striker whose SkipTurn equals Turn spends it reloading
                // instead of striking.
                if (forced == null && striker.SkipTurn == Turn)
                {
                    Events.Add(new BattleAction(ActionKind.Reload, striker, striker.Tile, striker.Tile, null, 0));
                    striker.Reloading = false;
                    continue;
                }
                // In a forced volley without opposing, every striker targets the first unit of the
                // other team. With opposing, the forced unit targets opposing and every other
                // striker targets the forced unit. Otherwise ChooseTarget picks the target.
                Fighter chosenTarget = ((forced != null) ? ((opposing == null) ? (Team(1 - Side).FirstOrDefault() ?? null) : ((striker != forced) ? forced : opposing)) : ChooseTarget(striker));
                // Targets that are already dead or no longer on the board are skipped.
                if (chosenTarget == null || chosenTarget.HP <= 0 || !Units.Contains(chosenTarget))
                {
                    continue;
                }
                if (striker.Card.ability == "FarShot")
                {
                    // FarShot strikers fire now and are marked as reloading until Turn + 2.
                    striker.SkipTurn = Turn + 2;
                    striker.Reloading = true;
                }
                // A forced volley without opposing strikes the whole other team; otherwise only
                // the chosen target is struck.
                List<Fighter> targets = ((forced == null || opposing != null) ? new List<Fighter> { chosenTarget } : Team(1 - Side).ToList());
                if (forced == null && striker.Card.ability == "Charge")
                {
                    int delta = chosenTarget.Tile - striker.Tile;
                    // A target directly above or below (|delta| == Width) has its left and right
                    // neighbours hit; any other target has its upper and lower neighbours hit.
                    // Example with Width 5: striker 12 and target 7 give delta -5 and across 1, so
                    // Step is taken from 7 by +1 and -1.
                    int across = ((Math.Abs(delta) == Width) ? 1 : Width);
                    int[] offsets = new int[2] { across, -across };
                    foreach (int next in offsets)
                    {
                        int neighbourTile = Step(chosenTarget.Tile, next);
                        Fighter neighbour = ((neighbourTile >= 0) ? At(neighbourTile) : null);
                        if (neighbour != null && neighbour.Side != Side)
                        {
                            targets.Add(neighbour);
                        }
                    }
                    // Skip(1) drops the chosen target, which is always first in targets.
                    charges.Add((striker, delta, targets.Skip(1).ToArray()));
                }
                // Only in the first volley: Mages of the acting side are queued in again once at
                // least three mages take part.
                if (!second && striker.Side == Side && striker.HasTrait("Mage") && mageCount >= 3)
                {
                    again.Add(striker);
                }
                foreach (Fighter victim in targets)
                {
                    // Strike returns the victim's damage together with the guard that took a share
                    // and that share.
                    var (strikeDamage, guard, guardDamage) = Strike(striker, victim, mageCount, true);
                    // Charge side targets are not chosen; in forced volleys every victim is
                    // chosen.
                    hits.Add((striker, victim, strikeDamage, forced != null || victim == chosenTarget, null));
                    if (guardDamage > 0)
                    {
                        hits.Add((striker, guard, guardDamage, false, victim));
                    }
                    // A StormFork striker also hits a random unit not on the acting side for
                    // FireDamage(5), once per victim, using the same halving with an interceptor
                    // as cannon fire.
                    if (HasParticipatingTrait(striker, "StormFork"))
                    {
                        Fighter[] enemies = Units.Where((Fighter u) => u.Side != Side).ToArray();
                        Fighter forkTarget = enemies[random.Next(enemies.Length)];
                        Fighter forkGuard = Interceptor(forkTarget);
                        hits.Add((striker, forkTarget, striker.FireDamage(5) - ((forkGuard == null) ? 0 : (striker.FireDamage(5) / 2)), false, null));
                        if (forkGuard != null)
                        {
                            hits.Add((striker, forkGuard, striker.FireDamage(5) / 2, false, forkTarget));
                        }
                        forks.Add((striker, victim, forkTarget));
                    }
                }
            }
            List<BattleAction> blocks = new List<BattleAction>();
            // Mitigation is applied to each hit before grouping, and any reduction becomes a
            // Blocked event.
            for (int index = 0; index < hits.Count; index++)
            {
                var (attacker, target, raw, chosen, protecting) = hits[index];
                hits[index] = (attacker, target, Mitigate(target, raw), chosen, protecting);
                if (raw > hits[index].Damage)
                {
                    blocks.Add(Blocked(hits[index].Target, raw - hits[index].Damage));
                }
            }
            // Grouping by target lets each unit lose its summed damage once, so the order of hits
            // cannot change who survives. A wall's two pieces are one unit, grouped by its anchor.
            IGrouping<Fighter, (Fighter Attacker, Fighter Target, int Damage, bool Chosen, Fighter Protecting)>[] groups = (from h in hits
                                                                                                                           group h by WallAnchor(h.Target)).ToArray();
            List<(Fighter Dealer, int Tile, bool Boosted)> heals = new List<(Fighter, int, bool)>();
            List<BattleAction> strikeEvents = new List<BattleAction>();
            Dictionary<Fighter, int> chosenCounts = new Dictionary<Fighter, int>();
            // Units whose summed damage reaches their HP are defeated by this volley and gain no
            // lifesteal, whatever the order of the groups.
            HashSet<Fighter> lethal = new HashSet<Fighter>(groups.Where(g => g.Sum(h => h.Damage) >= g.Key.HP).Select(g => g.Key));
            foreach (IGrouping<Fighter, (Fighter Attacker, Fighter Target, int Damage, bool Chosen, Fighter Protecting)> group in groups)
            {
                Fighter struck = group.Key;
                int total = group.Sum(h => h.Damage);
                // Loss is capped at current HP, so HP stops at zero; the later passes treat HP ==
                // 0 as defeated.
                int taken = Math.Min(total, struck.HP);
                long shared = 0L;
                struck.taken += taken;
                struck.HP -= taken;
                // Each dealer is credited with the floored difference of running totals, so the
                // credits add up exactly to taken. Example: three hits of 4 on a unit with 10 HP
                // give running values 40, 80, 120 over 12, that is 3, 6, 10, which credits 3, 3
                // and 4.
                foreach (var (dealer, piece, hitDamage, chosen, protecting) in group)
                {
                    if (total > 0)
                    {
                        long previous = shared;
                        shared += (long)taken * hitDamage;
                        Dealt(dealer, struck, (int)(shared / total - previous / total));
                    }
                    // chosenCounts counts chosen hits per dealer across all targets in this
                    // volley.
                    chosenCounts.TryGetValue(dealer, out var count);
                    if (chosen)
                    {
                        chosenCounts[dealer] = count + 1;
                    }
                    ActionKind actionKind = ((!chosen) ? ActionKind.Strike : ActionKind.Attack);
                    // impact is how many chosen hits this dealer landed before this one, plus one
                    // in the second volley.
                    int impact = ((!chosen) ? 0 : (count + (second ? 1 : 0)));
                    string spell = ((second && chosen) ? "Echo" : null);
                    BattleAction battleAction = new BattleAction(actionKind, dealer, dealer.Tile, piece.Tile, piece, struck.HP, impact, protecting, false, hitDamage, null, 0, default(int?), spell);
                    // Chosen attacks go to Events at once; other strikes wait in strikeEvents and
                    // are added after the fork events.
                    if (chosen)
                    {
                        Events.Add(battleAction);
                    }
                    else
                    {
                        strikeEvents.Add(battleAction);
                    }
                    // Lifesteal is the dealer's share of taken, times HealPercent and
                    // HealingPercent, divided by 10000. Example: taken 10, hit 5 of total 10,
                    // HealPercent 40 and HealingPercent 150 give 3. Without HealingPercent the
                    // base is 2, so boosted is true.
                    int lifesteal = (int)((long)taken * hitDamage * dealer.HealPercent * HealingPercent(Side) / (Math.Max(1, total) * 10000L));
                    if (lifesteal <= 0 || lethal.Contains(dealer))
                    {
                        continue;
                    }
                    // Lifesteal is not capped at MaxHP.
                    dealer.HP += lifesteal;
                    Restored(dealer, lifesteal);
                    Healed(dealer, dealer.HP - lifesteal);
                    bool boosted = lifesteal > (long)taken * hitDamage * dealer.HealPercent / (Math.Max(1, total) * 100L);
                    heals.Add((dealer, piece.Tile, boosted));
                }
            }
            // Each fork gets its event and then claims a random empty tile next to the fork
            // target, if there is one.
            foreach (var (unit, target, forked) in forks)
            {
                Events.Add(new BattleAction(ActionKind.Fork, unit, target.Tile, forked.Tile, forked));
                IEnumerable<int> source = AdjacentTiles(forked.Tile).Where((int t) => At(t) == null);
                int[] freeTiles = source.ToArray();
                if (freeTiles.Length != 0)
                {
                    Claim(unit, freeTiles[random.Next(freeTiles.Length)], forked.Tile, 0);
                }
            }
            // Recorded order is: chosen attacks, fork events, other strikes, blocks, lifesteal
            // heals.
            Events.AddRange(strikeEvents);
            Events.AddRange(blocks);
            // A heal is recorded after the strikes, so it carries the health its dealer has once
            // all of them landed.
            foreach (var (dealer, tile, boosted) in heals)
                Events.Add(new BattleAction(ActionKind.Heal, dealer, dealer.Tile, dealer.Tile, dealer, dealer.HP, 0, null, false, 0, null, 0, null, "Brawler", tile, boosted));
            foreach (Fighter reloader in Units.Where((Fighter u) => u.Reloading))
            {
                RepairAllies(reloader);
            }
            // Units with Range 0 heal. A RuneHeal healer heals once for every hit it took, but
            // only if it also attacked this volley. Each of those heals goes to the living unit
            // with the lowest HP (ties by Id), from either side.
            foreach (Fighter healer in Units.Where((Fighter u) => u.Range == 0))
            {
                int rounds = (HasParticipatingTrait(healer, "RuneHeal") ? hits.Count(h => h.Target == healer) : 1);
                for (int round = 0; round < rounds; round++)
                {
                    IEnumerable<Fighter> patients = Units.Where((Fighter u) => u.HP > 0 && u != healer);
                    if (HasParticipatingTrait(healer, "RuneHeal"))
                    {
                        if (!hits.Any(h => h.Attacker == healer))
                        {
                            continue;
                        }
                        patients = patients.OrderBy((Fighter u) => u.HP).ThenBy((Fighter u) => u.Id)
                            .Take(1);
                    }
                    else
                    {
                        // Other healers treat every living unit whose card is not an attacker;
                        // Triage narrows this to the one missing the most HP.
                        patients = patients.Where((Fighter u) => !u.Card.attacker);
                        if (healer.Card.ability == "Triage")
                        {
                            patients = patients.OrderByDescending((Fighter u) => u.MaxHP - u.HP).ThenBy((Fighter u) => u.Id)
                                .Take(1);
                        }
                    }
                    bool first = true;
                    Fighter[] patientArray = patients.ToArray();
                    foreach (Fighter patient in patientArray)
                    {
                        // The base heal is 5 for Mist and 10 otherwise, scaled by HealingPercent.
                        // Example: 10 at 150 gives 15.
                        int heal = ((healer.Card.ability == "Mist") ? 5 : 10) * HealingPercent(Side) / 100;
                        int before = patient.HP;
                        // Patients with HealPercent above zero can be healed past MaxHP; all
                        // others are capped at MaxHP.
                        patient.HP = ((patient.HealPercent > 0) ? (patient.HP + heal) : Math.Min(patient.MaxHP, patient.HP + heal));
                        Restored(healer, patient.HP - before);
                        Healed(patient, before);
                        if (HasParticipatingTrait(healer, "RuneHeal"))
                        {
                            // The Rally event goes right after the last Strike on the healer, or
                            // at index 0 when there is none, because FindLastIndex then returns
                            // -1.
                            int last = Events.FindLastIndex((BattleAction e) => e.Kind == ActionKind.Strike && e.Target == healer);
                            Events.Insert(last + 1, new BattleAction(ActionKind.Rally, healer, healer.Tile, patient.Tile, patient, patient.HP, 0, null, false, 0, null, 0, null, null, -1, patient.HP - before > 10));
                            continue;
                        }
                        bool boosted = HealingPercent(Side) > 100 && patient.HP - before > ((healer.Card.ability == "Mist") ? 5 : 10);
                        // first is true only for the first heal event of each round.
                        Events.Add(new BattleAction(ActionKind.Heal, healer, healer.Tile, patient.Tile, patient, patient.HP, 0, null, first, 0, null, 0, null, null, -1, boosted));
                        first = false;
                    }
                }
            }
            // Rescue runs before the defeat pass, and that pass checks HP == 0 again afterwards.
            foreach (Fighter fallen in (from g in groups
                                        select g.Key).Where((Fighter u) => u.HP == 0).ToArray())
            {
                Rescue(fallen);
            }
            foreach (var capture in captures)
            {
                Claim(capture.Attacker, capture.Tile, -1);
            }
            // A chosen hit by an attacker whose MarksmanPercent is exactly 150 claims every tile
            // on the shot path.
            foreach (var marked in hits.Where(h => h.Chosen && h.Attacker.MarksmanPercent == 150))
            {
                int[] path = ShotPath(marked.Attacker.Tile, marked.Target.Tile).ToArray();
                foreach (int pathTile in path)
                {
                    Claim(marked.Attacker, pathTile, marked.Attacker.Tile);
                }
            }
            Dictionary<Fighter, int> moves = new Dictionary<Fighter, int>();
            // Only targets still at zero HP after rescue are removed.
            foreach (IGrouping<Fighter, (Fighter Attacker, Fighter Target, int Damage, bool Chosen, Fighter Protecting)> defeated in groups.Where(g => g.Key.HP == 0).ToArray())
            {
                Fighter fallen = defeated.Key;
                Remove(fallen);
                // The largest single hit takes the defeat; on a tie the stable sort keeps the
                // first in hit order. Every distinct attacker gets Credit.
                DefeatedBy(defeated.OrderByDescending(h => h.Damage).First().Attacker, fallen);
                Fighter[] killers = defeated.Select(h => h.Attacker).Distinct().ToArray();
                foreach (Fighter killer in killers)
                {
                    Credit(killer);
                    // A killer that fell earlier in this loop no longer grows.
                    if (killer.Card.ability == "KillGrowth" && Units.Contains(killer))
                    {
                        killer.GrowthKills++;
                        // KillGrowth adds 20 HP per kill, with no cap at MaxHP.
                        killer.HP += 20;
                        Events.Add(new BattleAction(ActionKind.Growth, killer, fallen.Tile, killer.Tile, null, killer.HP));
                    }
                }
                // The fallen tile is claimed by the first distinct attacker in hit order.
                Claim(killers[0], fallen.Tile, -1);
                // When a unit matching CrusadePriestess is on the board, every Brawler among the
                // killers makes the priestess claim up to 7 tiles behind that Brawler, ordered by
                // StandabilityOrder and then by index.
                Fighter priestess = Units.Find(CrusadePriestess);
                if (priestess != null)
                {
                    foreach (Fighter brawler in killers.Where((Fighter u) => u.HasTrait("Brawler")))
                    {
                        int[] landing = (from t in Enumerable.Range(0, Area)
                                         where IsLandBehind(priestess.Side, brawler.Tile, t)
                                         select t into t
                                         orderby StandabilityOrder(priestess, t), t
                                         select t).Take(7).ToArray();
                        for (int order = 0; order < landing.Length; order++)
                        {
                            Claim(priestess, landing[order], priestess.Tile, order);
                        }
                    }
                }
                (Fighter Unit, int Damage)[] candidates = defeated.Where(h => h.Attacker.HP > 0 && AdvanceWhenTargetDefeated(h.Attacker, h.Attacker.Tile))
                    .GroupBy(h => h.Attacker)
                    .Select(g => (Unit: g.Key, Damage: g.Sum(h => h.Damage)))
                    .OrderByDescending(c => c.Unit.HP)
                    .ThenByDescending(c => c.Damage)
                    .ToArray();
                // Candidates are living attackers allowed to advance, ranked by HP and then by
                // their summed damage on this target. Ties on both are broken at random. A unit
                // picked for several fallen tiles keeps only the last one.
                if (candidates.Length != 0)
                {
                    (Fighter Unit, int Damage)[] best = candidates.TakeWhile(c => c.Unit.HP == candidates[0].Unit.HP && c.Damage == candidates[0].Damage).ToArray();
                    moves[best[random.Next(best.Length)].Unit] = fallen.Tile;
                }
            }
            // Nothing after this runs once the battle is decided.
            if (Winner >= 0)
            {
                return;
            }
            // On-attack effects run in hit order, including hits whose target has died.
            foreach (var (attacker, hitTarget, hitDamage, chosen, protecting) in hits)
            {
                if (chosen)
                {
                    ElementTrigger(attacker, false);
                    // This check is by card name, not by ability.
                    if (attacker.Card.name == "Electric Elemental")
                    {
                        WeakenAttack(attacker, hitTarget);
                    }
                    if (HasParticipatingTrait(attacker, "Astral"))
                    {
                        // Astral attackers claim up to 5 tiles behind the target.
                        int order = 0;
                        int[] astralTiles = (from t in Enumerable.Range(0, Area)
                                             where IsLandBehind(attacker.Side, hitTarget.Tile, t)
                                             select t into t
                                             orderby StandabilityOrder(attacker, t), t
                                             select t).Take(5).ToArray();
                        foreach (int astralTile in astralTiles)
                        {
                            Claim(attacker, astralTile, hitTarget.Tile, order++);
                        }
                    }
                    // Burn adds FireDamage(5) to any pending burn, comes due at Turn + 2, and
                    // skips immune or dead targets.
                    if (!hitTarget.Immune && hitTarget.HP > 0 && HasParticipatingTrait(attacker, "Burn"))
                    {
                        hitTarget.BurnDamage += attacker.FireDamage(5);
                        hitTarget.BurnDue = Turn + 2;
                        hitTarget.BurnSource = attacker;
                        Events.Add(new BattleAction(ActionKind.Burn, hitTarget, hitTarget.Tile, hitTarget.Tile, null, 0));
                    }
                    if (!hitTarget.Immune && hitTarget.HP > 0 && HasParticipatingTrait(attacker, "Freeze"))
                    {
                        // Freeze lasts through the next turn.
                        hitTarget.FrozenThrough = Turn + 1;
                        Events.Add(new BattleAction(ActionKind.Freeze, hitTarget, hitTarget.Tile, hitTarget.Tile, null, 0));
                    }
                }
                // An attacker that fell in this volley conquers nothing.
                if (hitDamage > 0 && attacker.Card.ability == "AdjacentConquest" && Units.Contains(attacker))
                {
                    // AdjacentConquest claims a random empty tile next to the attacker that is not
                    // behind the target.
                    int[] conquerable = (from t in AdjacentTiles(attacker.Tile)
                                         where !IsLandBehind(attacker.Side, hitTarget.Tile, t)
                                         where At(t) == null
                                         select t).ToArray();
                    if (conquerable.Length != 0)
                    {
                        Claim(attacker, conquerable[random.Next(conquerable.Length)], hitTarget.Tile, 0);
                    }
                }
                // Only damaging hits that were not taken over for another unit trigger
                // SiegeCapture.
                if (hitDamage > 0 && protecting == null)
                {
                    SiegeCapture(attacker);
                }
                // Surviving targets still on the board react to the hit.
                if (hitTarget.HP > 0 && hitDamage > 0 && Units.Contains(hitTarget))
                {
                    ElementSurvived(hitTarget, attacker);
                }
                // Winner is checked after every hit, so later effects do not run once the battle
                // ends.
                if (Winner >= 0)
                {
                    return;
                }
            }
            // Charges run only after all hit effects, with a Winner check after each one.
            foreach (var (chargeUnit, chargeDelta, chargeHits) in charges)
            {
                Charge(chargeUnit, chargeDelta, chargeHits);
                if (Winner >= 0)
                {
                    return;
                }
            }
            RefreshTraits(0);
            RefreshTraits(1);
            // A move is dropped when its unit is gone, its tile is occupied, or the tile is not
            // exactly one step away after everything above.
            foreach (Fighter mover in moves.Keys.ToArray())
            {
                if (!Units.Contains(mover) || At(moves[mover]) != null || Distance(mover.Tile, moves[mover]) != 1)
                {
                    moves.Remove(mover);
                }
            }
            // Only the moves that remain are committed and then given their movement effect.
            CommitMoves(moves, 0);
            foreach (Fighter moved in moves.Keys)
            {
                ApplyMovementEffect(moved);
            }
        }
    }
}
