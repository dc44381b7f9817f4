/*
 * Plays a multi-target spell's sound, fires one projectile per struck target, then waits out
 * projectiles and deaths. PlayFalls shows what each projectile did where it landed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Valrerex
{
    public sealed partial class BattleDirector : MonoBehaviour
    {
        private IEnumerator VolleyCast(BattleAction cast, BattleAction[] following, Dictionary<int, BattleAction> falls)
        {
            string name = cast.Actor.Card.name;
            effects.Foley("Spells/" + name, 0.79f);
            // Only actions with a real target and at least one hit get a projectile; if none
            // qualify, only the sound plays.
            var marks = following.Where(f => f.Target != null && f.Hit.Count > 0).ToArray();
            var pending = new List<Coroutine>();
            var deaths = new List<Coroutine>();           // this volley's falling deaths — waited out below
            for (int i = 0; i < marks.Length; i++)
                pending.Add(StartCoroutine(name == "Rockets" ? TitanRocket(marks[i], i, marks.Length, a => deaths.Add(StartCoroutine(PlayFalls(a, falls)))) : Meteor(marks[i], i, marks.Length, a => deaths.Add(StartCoroutine(PlayFalls(a, falls))))));
            foreach (var fall in pending) yield return fall;     // every projectile on the mark before the deaths begin
            // Callbacks fill deaths while projectiles fly, so the list is complete only after
            // every projectile has finished.
            foreach (var death in deaths) yield return death;
        }

        /// <summary>
        /// Where a projectile lands: each unit it hit shows its new health, then plays the Defeat
        /// paired with it in falls, if it has one.
        /// </summary>
        private IEnumerator PlayFalls(BattleAction impact, Dictionary<int, BattleAction> falls)
        {
            foreach (var unit in impact.Hit)
            {
                if (Pieces.TryGetValue(unit.Id, out var piece)) hud.ShowHealthChange(piece, impact.Value);
                if (falls.TryGetValue(unit.Id, out var fall)) yield return RenderAction(fall, true, false, false);
            }
        }
    }
}
