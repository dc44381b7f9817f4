/*
 * Defines the battle models: cards loaded from a roster, the live Fighter built from a card, the
 * BattleAction record of each change, and a journal that turns a batch of actions into readable
 * lines. A Fighter derives movement, range, maximum HP and attack from its card plus mutable
 * bonuses, so these values shift as its fields change. CombatJournal keeps per-side trait tiers
 * between calls, so Reset must see the starting board before Read reports only changes. Standout
 * and MatchTotals carry post-match statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valrerex
{
	[Serializable] public sealed class Card
	{
		public string name, trait, ability, idleTheme, spellTarget, spellFx, tint,
			description, setName, searchText, variantId, secondaryTrait;
		public bool unique, elemental;
		public int cost, attack, hp, range, move;
		public bool healingInsteadOfAttack;
		public int healOnMove;
		/// <summary>
		/// Catalogue text the menu shows and searches: the kind ("Unit" or "Spell"), the rarity and
		/// three search texts. An attacker is left out of the Range 0 healers' care.
		/// </summary>
		public string type, rarity, rulesText, keywordsText, sourceTermsText;
		public bool attacker;
		/// <summary>
		/// Suffixes on variantId mark secret and promo prints; fullart and holo prints also count
		/// as foil.
		/// </summary>
		public bool IsSecret => variantId?.EndsWith("__secret", StringComparison.Ordinal) ?? false;
		public bool IsPromo => variantId?.EndsWith("__promo", StringComparison.Ordinal) ?? false;
		public bool HasFoil => IsPromo || IsSecret ||
			(variantId?.EndsWith("__fullart", StringComparison.Ordinal) ?? false) ||
			(variantId?.EndsWith("__holo", StringComparison.Ordinal) ?? false);
		public bool IsSpell => trait == "Spell";
		/// <summary>
		/// Makes a shallow copy, and since every field is a string, bool or int, the copy shares
		/// nothing mutable.
		/// </summary>
		public Card Copy() => (Card)MemberwiseClone();
		public bool HasTrait(string key) => trait == key || secondaryTrait == key;
	}
	[Serializable] public sealed class Roster { public Card[] cards; }
	public sealed class Fighter
	{
		/// <summary>
		/// FacingX is fixed at creation from the starting column: columns 0–6 face +1 and columns
		/// 7–13 face -1.
		/// </summary>
		public readonly int Id, FacingX, HomeSide;
		public Card Card { get; internal set; }
		public int Side, Tile, Kills, PermanentHP, AttackModifier, ManaPower, CurseUntil,
			FuryUntil, FuryBonus, EvolveAfter;
		public bool TitanBlessed;
		internal int representedTraits;
		public readonly HashSet<string> Blessings = new HashSet<string>();
		/// <summary>
		/// Blessings add traits beyond the card's two.
		/// </summary>
		public bool HasTrait(string key) => Card.HasTrait(key) || Blessings.Contains(key);
		public bool Revived, WaterCrossed, OnElectric; public int EarthGrowthTurn;
		public int FirePercent, FireThrough;
		/// <summary>
		/// Integer scaling truncates, so 9 at 20% gives 10 (10.8 truncated).
		/// </summary>
		public int FireDamage(int amount) => amount * (100 + FirePercent) / 100;
		private int health;
		public Fighter WallPartner; public int MarksmanPercent, SkipTurn;
		public int BonusHP { get; internal set; }
		public int BonusAttack { get; internal set; }
		public int HealPercent { get; internal set; }
		public int GrowthKills { get; internal set; }
		public bool Reloading; public int FrozenThrough; public int BurnDue, BurnDamage; public Fighter BurnSource;
		public Fighter Ward;
		public bool ElectricRoot;
		/// <summary>Set by Protective Ward; Battle.Mitigate takes 10 off every hit on a shielded unit.</summary>
		public bool hasShield;
		/// <summary>
		/// A cursed, frozen or healing unit, or one without Attack, takes no part in a volley's
		/// strikes. A freeze runs until the turn named in FrozenThrough ends.
		/// </summary>
		public bool CannotStrike => Card.healingInsteadOfAttack || Attack <= 0 || FrozenThrough > 0;
		/// <summary>
		/// True when this living unit stands within the attacker's Range on the other side.
		/// </summary>
		public bool CanBe(Fighter attacker) => attacker.Side != Side && HP > 0 && Battle.Distance(attacker.Tile, Tile) <= attacker.Range;
		/// <summary>
		/// Writes the partner's backing field rather than its property, so two partners cannot set
		/// each other endlessly, and both always hold one HP value.
		/// </summary>
		public int HP { get => health; set { health = value; if(WallPartner != null) WallPartner.health = value; } }
		internal bool Immune =>
			Card.name == "Titanforge Titan" || Card.name == "Titanforge Conduit";
		internal int extraMove, extraRange, infusion, deathmarks, taken, playedTurn;
		internal bool echo;
		/// <summary>
		/// Hive Mind Nexus never moves, reaches or attacks, whatever its bonuses.
		/// </summary>
		public int Movement => Card.name == "Hive Mind Nexus" ? 0 : Card.move + extraMove;
		/// <summary>
		/// A MarksmanPercent of exactly 150 also grants 3 range.
		/// </summary>
		public int Range => Card.name == "Hive Mind Nexus"
			? 0 : Card.range + extraRange + (MarksmanPercent == 150 ? 3 : 0);
		/// <summary>
		/// Each growth kill adds 20 maximum HP here and 10 attack in AttackWithBonus.
		/// </summary>
		public int MaxHP => Card.hp + PermanentHP + ManaPower + BonusHP + 20 * GrowthKills;
		public int Attack => Card.name == "Hive Mind Nexus" ? 0 : AttackWithBonus(0);
		/// <summary>
		/// A curse zeroes attack outright. Otherwise the bonuses are summed, floored at 0, scaled
		/// by MarksmanPercent, then by FirePercent, then halved when OnElectric. For example,
		/// attack 4 with marksman 50 gives 6, fire 20 makes it 7, and electric makes it 3.
		/// </summary>
		public int AttackWithBonus(int extra)
		{
			if(CurseUntil > 0) return 0;
			int value = Math.Max(0, (FuryBonus + Card.attack + BonusAttack + AttackModifier
				+ ManaPower + 10 * GrowthKills + extra) * (100 + MarksmanPercent) / 100);
			value = FireDamage(value);
			return OnElectric ? value / 2 : value;
		}
		public Fighter(Card card, int side, int tile, int id) {
			Card = card; Side = HomeSide = side; Tile = tile; Id = id;
			FacingX = tile % Battle.Width < 7 ? 1 : -1;
			// HP starts at the card's base value even though MaxHP may include bonuses added
			// later.
			HP = card.hp;
		}
		/// <summary>
		/// A caster standing in for a spell gets Id -1, so it never gets a Standout row.
		/// </summary>
		public Fighter(Card card, int side, int tile) : this(card, side, tile, -1) { }
	}
	/// <summary>A value change: move, seize, attack, sorcery, summon or tile outcome.</summary>
	public readonly struct BattleAction
	{
		public readonly ActionKind Kind; public readonly Fighter Actor, Target, ProtectedAlly;
		public readonly SiegeFlight Flight;
		public readonly bool Charging;
		public readonly string Trait; public readonly int Origin; public readonly bool Enhanced;
		public readonly int Damage, Change;
		public readonly int PermanentHP;
		/// <summary>The acting side for captures and conquests, otherwise -1 unless given.</summary>
		public readonly int TerritorySide;
		public readonly int From, To, Value, Wave;
		public BattleAction(ActionKind kind, Fighter actor, int from, int to, Fighter target = null,
			int value = 0, int wave = 0, Fighter protectedAlly = null, bool charging = false,
			int damage = 0, SiegeFlight flight = null, int change = 0, int? permanentHP = null,
			string trait = null, int origin = -1, bool enhanced = false, int? territorySide = null) {
			Kind = kind; Actor = actor; Target = target; From = from; To = to; Value = value;
			Wave = wave; ProtectedAlly = protectedAlly; Charging = charging; Damage = damage; Flight = flight;
			// Records the target's PermanentHP at construction unless a value is given.
			Change = change; PermanentHP = permanentHP ?? target?.PermanentHP ?? 0;
			Trait = trait; Origin = origin; Enhanced = enhanced;
			// Captures and conquests default to the actor's side, so they need a non-null actor.
			TerritorySide = territorySide ??
				(kind == ActionKind.Capture || kind == ActionKind.Conquest ? actor.Side : -1);
		}
		/// <summary>The side a tile goes to: TerritorySide when set, otherwise the actor's.</summary>
		public int Controller => TerritorySide >= 0 ? TerritorySide : Actor?.Side ?? -1;
		/// <summary>
		/// The units this action hurt: the target of a hit with Damage, or of a spell impact whose
		/// Change is negative.
		/// </summary>
		public IReadOnlyList<Fighter> Hit => Target != null && (Damage > 0 || Kind == ActionKind.SpellImpact && Change < 0) ? new[] { Target } : Array.Empty<Fighter>();
	}

	internal sealed class CombatJournal
	{
		/// <summary>
		/// Names and Levels are parallel arrays: Levels[i] lists the unit counts at which Names[i]
		/// reaches each tier.
		/// </summary>
		internal static readonly string[] Names =
		{
			"Vanguard", "Brawler", "Support", "Siege", "Marksman", "Mage",
			"Earth", "Water", "Electric", "Fire", "Swarm", "Astral",
			"Celestial", "Hive Mind", "Quantum", "Titanforge"
		};
		internal static readonly int[][] Levels =
		{
			new[] { 2,3,4,7 }, new[] { 2,3,4,6 }, new[] { 2,4 }, new[] { 2,4,6,8 }, new[] { 2,3,4,5 }, new[] { 3,5,7 },
			new[] { 3,8 }, new[] { 3,7 }, new[] { 3,7 }, new[] { 3,7 }, new[] { 3,4 }, new[] { 2,3,4 }, new[] { 3,5 }, new[] { 2,9 }, new[] { 4 }, new[] { 3,4 }
		};
		/// <summary>
		/// Stores the last tier reported per side and trait. Reset fills it without producing
		/// lines, so the next Read reports only changes.
		/// </summary>
		readonly int[,] tiers = new int[2, Names.Length];
		public void Reset(Battle b) => Traits(b, null);
		void Traits(Battle b, List<string> lines)
		{
			for(var side=0; side<2; side++)
				for(var i=0; i<Names.Length; i++)
				{
					var count = b.TraitCount(side, Names[i]);
					var tier = 0;
					// The tier is the highest threshold met. Vanguard with 5 units meets 2, 3 and
					// 4 but not 7, so its tier is 4.
					foreach(var level in Levels[i]) if(count >= level) tier = level;
					if(tier != tiers[side,i] && lines != null)
						lines.Add($"[{side}] {Names[i]}" + (tier == 0 ? " is no longer active." : $" activated at {tier}."));
					tiers[side,i] = tier;
				}
		}
		/// <summary>
		/// Skips actions without an actor and gives each remaining action at most one line, with
		/// damage checked first. For a SpellImpact, a negative Change counts as damage and a
		/// positive one as restored HP. Captures are tallied per fighter and summarised after all
		/// actions, followed by trait tier changes measured on the current board.
		/// </summary>
		public string[] Read(Battle b, IList<BattleAction> events)
		{
			var lines = new List<string>();
			var captures = new Dictionary<Fighter, int>();
			foreach(var e in events)
			{
				if(e.Actor == null) continue;
				var who = e.Actor.Card.name;
				if(e.Kind == ActionKind.Capture || e.Kind == ActionKind.Conquest)
					captures[e.Actor] = captures.TryGetValue(e.Actor, out int count) ? count + 1 : 1;
				int damage = e.Kind == ActionKind.SpellImpact ? -e.Change : e.Damage;
				if(damage > 0 && e.Target != null) lines.Add($"{who} dealt {damage} damage to {e.Target.Card.name}.");
				else if(e.Kind == ActionKind.SpellImpact && e.Change > 0 && e.Target != null)
					lines.Add($"{who} restored {e.Change} HP to {e.Target.Card.name}.");
				else if(e.Kind == ActionKind.Heal && e.Target != null)
					lines.Add($"{who} healed {e.Target.Card.name}.");
				else if(e.Kind == ActionKind.Allegiance) lines.Add($"{who} changed sides.");
				else if(e.Kind == ActionKind.ArmorBlock) lines.Add($"{who} blocked {e.Change} damage.");
			}
			foreach(var item in captures)
				lines.Add($"{item.Key.Card.name} captured {item.Value} " + (item.Value == 1 ? "tile." : "tiles."));
			Traits(b, lines);
			return lines.ToArray();
		}
	}

	/// <summary>The post-match commendation.</summary>
	[Serializable] public sealed class Standout
	{
		public string name; public int damage, healing, defeated, captures;
		/// <summary>
		/// Damage and healing count one point each, defeats 25 and captures 15, so 40 damage, 10
		/// healing, 2 defeats and 3 captures score 145.
		/// </summary>
		internal int Score => damage + healing + 25 * defeated + 15 * captures;
	}

	[Serializable] public sealed class MatchTotals
	{
		public int deployed, defeated, damage, healing; public Standout best;
	}
}
