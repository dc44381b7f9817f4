// Stand-in of the game's own types that the rules core needs from files still left out of the build (RankedClientCheck.cs, BattleDirector*.cs); delete each part when its real file compiles.
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
	// RankedClientCheck.cs: the room fields Battle.ReadRankedBoard and its callers read.
	[System.Serializable]
	sealed class RankedHandCard
	{
		public string name, variantId;
		public int cost, effectiveCost;
	}
	[System.Serializable]
	sealed class RankedRoom
	{
		public string reason;
		public int seat, turn, first, winner;
		public bool[] lockedEarth;
		public string[] terrain;
		public int[] tiles, mana, deckCounts;
		public RankedHandCard[] hand, search;
		public int[] spellCounts;
		public HandPreview handPreview;
		public int namedCards;
		public bool recentDeaths;
		public bool canShift;
		internal int Tile(int tile) => tile < 0 || seat == 0 ? tile : tile / 14 * 14 + 13 - tile % 14;
		[System.Serializable]
		internal sealed class HandPreview
		{
			public int namedCards;
			public bool recentDeaths, hasForgeCard;
		}
	}
	// RankedClientCheck.cs: one projectile flight.
	public sealed class SiegeFlight
	{
		public int EndTile;
		public int Bounces;
		public Fighter Victim;
		public bool Captures;
		public readonly List<(float x, float y)> Points = new List<(float x, float y)>();
		public int Copies = 1;
		public readonly List<int> Gates = new List<int>();
	}
	// BattleDirector.4.cs and BattleDirector.8.cs: what FirstBattle.Needed reads.
	public sealed partial class BattleDirector : MonoBehaviour
	{
		public readonly HashSet<int> SpellPayments = new();
		public int Selected = -1;
		public Card SelectedSpell;
	}
}
