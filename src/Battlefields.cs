/*
 * Maps battlefield ids to names, one-letter codes and shop offers, and picks the field each side
 * of a match uses. Layout yields two letters, own field first and rival second, taken from the
 * ranked room seats or from the practice setup.
 */
using System;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Valrerex {
[Serializable] internal sealed class DeckField { public string deckId, field; }

internal static class Battlefields {
	internal static readonly (string id, string name, char code)[] All = { ("classic","Classic Courtyard",'C'), ("royal-citadel","Royal Citadel",'R'), ("infernal-keep","Infernal Keep",'I'), ("arcane-sanctum","Arcane Sanctum",'A'), ("tidal-dominion","Tidal Dominion",'T') };
	/// <summary>
	/// Only fields after the first two are sold, each for 250 gems.
	/// </summary>
	internal static readonly ShopOffer[] Store = All.Skip(2).Select(f => new ShopOffer { id = f.id, name = f.name, group = 7, gems = 250, quote = "0-250" }).ToArray();
	/// <summary>
	/// An unknown id yields a default tuple with a null name, so it falls back to the first field's
	/// name.
	/// </summary>
	internal static string Name(string id) => All.FirstOrDefault(x => x.id == id).name ?? All[0].name;
	static char Code(string id) => All.Any(x => x.id == id) ? All.First(x => x.id == id).code : 'C';
	internal static void Draw(Rect r, string id) { var t = Resources.Load<Texture2D>("Battlefields/" + id); if (t) MacInterface.DrawTexture(r, t, ScaleMode.ScaleAndCrop); }
	internal static string Resolve(CommanderState state, string deck) {
		string selected = state?.fieldOverrides?.FirstOrDefault(x => x.deckId == deck)?.field ?? state?.battlefield;
		// A per-deck override beats the account-wide choice, but a field that is not unlocked, or
		// a null state, gives classic.
		return state?.unlockedFields?.Contains(selected) == true ? selected : "classic";
	}
	/// <summary>
	/// The account's own battlefield, which a deck without an override follows.
	/// </summary>
	internal static string Current => Resolve(AccountSession.ResultSession?.Commander, null);
	internal static bool Original => false;
	internal static string Layout() {
		// For example, seat 1 with ["infernal-keep","tidal-dominion"] gives "TI"; anything but two
		// fields or a seat of 0 or 1 gives "CC".
		if (RankedRoom.Current is { } r) return r.battlefields?.Length != 2 || r.seat < 0 || r.seat > 1 ? "CC" : "" + Code(r.battlefields[r.seat]) + Code(r.battlefields[1 - r.seat]);
		var state = AccountSession.ResultSession?.Commander; var back = PracticeOpening.PracticeDeck == null ? null : PracticeOpening.practiceBackDeck;
		// With no practice deck the rival field is classic.
		return "" + Code(Resolve(state, back)) + Code(back == null ? "classic" : PracticeOpening.RivalField);
	}
}
}
