/*
 * Extends Battle's attack plans, which map each attacker to the target it strikes. Plans are
 * built from the most important target down, so an attacker keeps the first target it is given.
 */
using System.Collections.Generic;

namespace Valrerex
{
    internal static class AttackPlan
    {
        /// <summary>
        /// Gives the attacker the target unless the plan already holds one for it.
        /// </summary>
        internal static void Assign(this Dictionary<Fighter, Fighter> plan, Fighter attacker, Fighter target) => plan.TryAdd(attacker, target);
    }
}
