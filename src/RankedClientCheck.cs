/*
 * Fakes the ranked server for a command-line self-check, then plays one scripted match against it
 * and asserts what the client shows. Reply answers each ranked route from a shared revision
 * counter and ready flag, and builds a whole room snapshot for the current revision. Play drives a
 * BattleDirector through deployment, end of turn and playback, then compares its board, history
 * and result text. The fixture advances only after the client acknowledges with a "ready" action,
 * so the two halves must run together. The remaining types are the serializable shapes exchanged
 * with the server, plus profile lookup for both commanders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Valrerex
{
	internal static class RankedClientCheck
	{
		/// <summary>
		/// True only when the process was started with the -rankedClientCheck argument; it is read
		/// once, when the type initializes.
		/// </summary>
		internal static readonly bool Enabled = Environment.GetCommandLineArgs().Contains("-rankedClientCheck");
		/// <summary>
		/// A "ready" action sets this and every fixture advance clears it. While it is false, moves
		/// are refused, state polls do not progress, and the snapshot reports paused and reader.
		/// </summary>
		static bool ready = true;
		/// <summary>
		/// When assigned, join replies with this task instead of the searching reply, so the join
		/// request stays open until the task is completed.
		/// </summary>
		internal static TaskCompletionSource<string> pendingJoin;
		/// <summary>
		/// Script position, 0 to 5: 0 is the opening hand, 1 the own Recruit deployed, 2 the turn
		/// passed, 3 the opponent's deploy, 4 the move, both attacks and red's fall, and 5 the
		/// inactivity win with rewards.
		/// </summary>
		static int revision;
		/// <summary>
		/// Copies identity and side from the unit, so each playback step names the same fighter as
		/// the units array.
		/// </summary>
		internal static RankedStep Step(string kind, RankedUnit unit, int from, int to, int target = -1, int wave = 0) =>
			new RankedStep { kind=kind, actor=unit.id, side=unit.side, name=unit.name, variantId=unit.variantId, from=from, to=to, target=target, wave=wave };
		/// <summary>
		/// Returns canned JSON for a request path and sends non-ranked paths to WarRoomCheck.Reply.
		/// An unknown ranked route, a bearer other than "fixture" or an illegal move throws instead
		/// of replying.
		/// </summary>
		public static Task<string> Reply(string path, string json, string bearer, CancellationToken cancel)
		{
			Debug.Log("Ranked fixture request " + path);
			if(!path.StartsWith("/api/ranked/unity/", StringComparison.Ordinal))
				return WarRoomCheck.Reply(path, json, bearer, cancel);
			if(bearer != "fixture") throw new InvalidOperationException("Missing fixture session.");
			var route = path.Substring("/api/ranked/unity/".Length);
			switch(route)
			{
			case "cancel": return Task.FromResult(@"{""status"":""idle""}");
			case "join":
				if(pendingJoin != null) return pendingJoin.Task;
				// Accepts a join only when the body carries the "Recruit":10 deck entry.
				if(!json.Contains(@"""Recruit"":10")) throw new InvalidOperationException("Missing saved deck.");
				return Task.FromResult(@"{""status"":""searching"",""secondsRemaining"":20}");
			case "status": return Task.FromResult(@"{""status"":""matched"",""code"":""ABCDEF""}");
			case "rooms/ABCDEF/action":
				{
					// The command's revision must equal the fixture's, so a client replaying an
					// old move is rejected.
					var c = JsonUtility.FromJson<RankedCommand>(json);
					if(c.revision != revision) throw new InvalidOperationException("Stale fixture revision.");
					if(c.move.kind == "ready") ready = true;
					else
					{
						// Each fixture transition validates the client's exact move.
						if(!ready || revision == 0 && (c.move.kind != "play" || c.move.tile != 13) ||
							revision == 1 && c.move.kind != "end") throw new InvalidOperationException("Invalid move.");
						// A legal move advances one revision, and the fixture then waits for the
						// next ready acknowledgement.
						revision++;
						ready = false;
					}
					break;
				}
			case "rooms/ABCDEF/state":
				// Polling while ready plays the opponent's part one revision at a time: 2→3
				// deploys red, 3→4 resolves combat and 4→5 ends the match. Client moves alone
				// never reach past revision 2.
				if(ready && revision >= 2 && revision < 5) { revision++; ready = false; }
				break;
			// The opening-phase poll returns the current snapshot without changing it.
			case "rooms/ABCDEF/state?phase=opening": break;
			default: throw new InvalidOperationException("Unexpected ranked route.");
			}
			// Tile 13 is the last column of the first 14-wide row. Red starts two columns left of
			// it, and blue later moves into the column between.
			const int h = 13;
			const int origin = h - 2, advance = h - 1;
			// Blue belongs to seat 1, the client's seat, and stands on the middle column from
			// revision 4 on.
			var blue = new RankedUnit { id=1, side=1, tile=revision>=4?advance:h, hp=30, maxHP=30, attack=4, range=1, name="Recruit", variantId="Recruit" };
			var red = new RankedUnit { id=2, side=0, tile=origin, hp=30, maxHP=30, attack=4, range=1, name="Recruit", variantId="Recruit" };
			blue.blessings = new[] { "Mage" };
			var hand = new RankedHandCard { name="Recruit", variantId="Recruit", effectiveCost=2 };
			// Seat 1 acts on turn 1, seat 0 on turn 2 (revisions 2 and 3), and seat 1 again on
			// turn 3. The winner stays -1 until revision 5.
			var room = new RankedRoom { code="ABCDEF", seat=1, first=1
				, side=revision==2||revision==3?0:1, turn=revision<2?1:revision<4?2:3
				, revision=revision, winner=revision==5?1:-1, reason=revision==5?"inactivity":null
				, reader=!ready && revision<5, paused=!ready && revision<5, remaining=60000 };
			room.players = new[] { "Opponent", "Commander" };
			room.ranks = new[] { "Silver", "Gold" };
			room.mana = new[] { 2, 2 };
			room.deckCounts = new[] { 35, 35 };
			room.terrain = new string[Battle.Area];
			// Fills 98 tiles as 7 rows of 14. Columns 0–6 go to seat 0 and columns 7–13 to seat 1,
			// a 49-49 split that Play later expects to survive the inactivity ending.
			room.tiles = Enumerable.Range(0, Battle.Area).Select(i => i%Battle.Width < 7 ? 0 : 1).ToArray();
			// The Recruit is in hand at the opening and again after revision 4 delivers it as a
			// draw.
			room.hand = revision==0||revision>=4 ? new[] { hand } : Array.Empty<RankedHandCard>();
			room.draws = revision==4 ? new[] { hand } : Array.Empty<RankedHandCard>();
			// Red is listed only at revision 3, because from revision 4 it has been defeated.
			room.units = revision==0 ? Array.Empty<RankedUnit>() : revision==3 ? new[] { blue, red } : new[] { blue };
			room.history = revision==4 ? new[] { new RankedActivity { side=0, turn=2, revision=4, ended=true } }
				: revision==3 ? new[] { new RankedActivity { side=0, revision=3, card="Recruit", variant="Recruit" } }
				: Array.Empty<RankedActivity>();
			// Each revision's sequence holds only the steps new to it. Revision 4 scripts blue's
			// move, both attacks on wave 1 and red's defeat.
			room.sequence = revision == 1 ? new[] { Step("Deploy", blue, h, h) }
				: revision == 3 ? new[] { Step("Deploy", red, origin, origin) }
				: revision == 4 ? new[] { Step("Move", blue, h, advance),
					Step("Attack", blue, advance, origin, 2, 1), Step("Attack", red, origin, advance, 1, 1),
					Step("Defeat", red, origin, origin) } : Array.Empty<RankedStep>();
			// Rewards arrive only with the final revision, and Play looks for the 50 gold and +2
			// Honor in the result text.
			room.rewards = revision == 5 ? new RankedReward { settled=true, gold=50, hasHonor=true, honorDelta=+2 } : null;
			return Task.FromResult(JsonUtility.ToJson(room));
		}
		/// <summary>
		/// Drives a BattleDirector against Reply's script and throws on the first mismatch. Only
		/// when every check passes does it quit with exit code 0.
		/// </summary>
		internal static IEnumerator Play(BattleDirector d)
		{
			// The client sees itself as side 0 with mirrored columns, so displayed tile 0 is
			// server tile 13, the only play the fixture accepts at revision 0.
			if(d.Match.Side != 0 || d.Match.Owner[0] != 0 || !d.TryDeploy(0, 0)) throw new InvalidOperationException("Ranked deployment failed.");
			while(d.Busy) yield return null;
			if(d.Match.At(0)?.HP != 30 || d.Match.Hands[0].Count != 0) throw new InvalidOperationException("Ranked board mismatch.");
			// Blue's blessings list gives it the Mage trait without a Mage card.
			if(d.Match.TraitCount(0, "Mage") != 1 || !d.Match.At(0).Blessings.Contains("Mage"))
				throw new InvalidOperationException("Ranked blessed trait missing.");
			// Ending the turn sends the "end" move; after that, the board advances only through
			// state polls.
			d.RequestEnd();
			// Allows 50 real seconds for the opponent turn, combat playback and finale before the
			// checks below run.
			var until = Time.realtimeSinceStartup + 50;
			bool sawOpponent = false, sawDraw = false;
			var hud = d.GetComponent<BattleHud>();
			while((d.Match.Winner < 0 || !d.FinaleComplete) && Time.realtimeSinceStartup < until)
			{
				// Reveals seen during playback are sorted into the opponent's card play and the
				// own draw, and both must appear.
				if(hud.HasReveal)
				{
					if(hud.IsOpponentReveal) sawOpponent = true;
					else sawDraw = true;
				}
				yield return null;
			}
			// Server seat 1 appears as client side 0, so the winner must be 0. Blue must end on
			// displayed tile 1 (server 12), red must be gone and the drawn Recruit must be in
			// hand.
			if(d.Match.Winner != 0 || !d.RankedResult.Contains("50 gold") || !d.RankedResult.Contains("+2 Honor") ||
				!sawOpponent || !sawDraw || d.Match.At(1)?.Id != 1 || d.Pieces.Count != 1 || d.Match.Hands[0].Count != 1)
				throw new InvalidOperationException("Ranked playback, movement, defeat or reward mismatch.");
			// Inactivity still counts every controlled tile.
			if(!d.FinaleComplete || d.Finish != Ending.Forfeit || d.BlueCount != 49 || d.RedCount != 49 ||
				d.FinalPercent != 50 || d.Arena.BlueTerritory != d.BlueCount || d.Match.BlueTiles != d.BlueCount)
				throw new InvalidOperationException("Inactivity changed the territory split.");
			for(var tile=0; tile<Battle.Area; tile++)
				if(d.Arena.DisplayedOwner(tile) != d.Match.Owner[tile])
					throw new InvalidOperationException("Final board diverged from the server state.");
			Debug.Log("Ranked client passed opponent reveal, draw, deployment, two-seat combat, movement, defeat, inactivity territory and reward checks.");
			var h = d.TurnHistory;
			if(h[3].turn != 2 || !BattleHud.HistoryLine(h[4], RankedRoom.Current, false).Contains("Opponent’s Recruit fell."))
				throw new InvalidOperationException("History mismatch: turn " + h[3].turn + " / " + BattleHud.HistoryLine(h[4], RankedRoom.Current, false));
			// The loss is on server side 1, this client's seat in the fixture, so it must read as
			// the player's own.
			if(!BattleHud.HistoryLine(new RankedActivity { side=0, ended=true,
				losses=new[] { new RankedLoss { side=1, name="Pyromancer" } } }, RankedRoom.Current, false).Contains("Your Pyromancer fell."))
				throw new InvalidOperationException("Wrong loss attribution.");
			Debug.Log("Ranked history passed both seats and own Pyromancer loss.");
			// A friendly duel wears its own banner and pays no Honor.
			var current = RankedRoom.Current;
			// Changing the flags on the live room must change the labels and result text without a
			// new snapshot. Each flag is restored before the next check.
			current.friendly = true;
			if(current.DuelTitle != "FRIENDLY DUEL" || !current.Reconnecting.Contains("friendly") ||
				!d.RankedResult.StartsWith("Friendly Duel") || d.RankedResult.Contains("Honor"))
				throw new InvalidOperationException("Friendly battle labels or results mismatch.");
			current.friendly = false;
			current.encounter = "borderlands-1";
			if(current.DuelTitle != "CONQUEST" || !current.Reconnecting.Contains("Conquest") ||
				!d.RankedResult.Contains("50 gold") || d.RankedResult.Contains("Honor"))
				throw new InvalidOperationException("Conquest battle labels or results mismatch.");
			current.encounter = null;
			Debug.Log("Friendly and Conquest battle, reconnect and result checks passed.");
			Application.Quit(0);
		}
	}

	/// <summary>
	/// A portrait and profile detail as sent by the server, with your own
	/// session as a fallback only.
	/// </summary>
	struct CommanderDisplay
	{
		internal string portrait, title, rank;
		internal int level;
		/// <summary>
		/// Shows the title alone when level is 0 or less, and "Level N" when there is no title.
		/// Otherwise it shows both, e.g. title "Captain" at level 7 gives "Captain   ·   Level 7".
		/// </summary>
		internal string Detail
		{
			get => level <= 0 ? title :
				string.IsNullOrEmpty(title) ? "Level " + level : title + "   ·   Level " + level;
		}
		/// <summary>
		/// Side 0 is the viewer and side 1 the opponent. The room arrays are indexed by server
		/// seat, so seat XOR side picks the entry: seat 1 with side 1 reads index 0.
		/// </summary>
		internal static CommanderDisplay For(RankedRoom room, int side)
		{
			// The offline opening shows the practice opponent.
			if(room == null && side == 1 && PracticeOpening.PracticeDeck != null)
				return PracticeOpening.PracticeIdentity;
			var own = side == 0 ? AccountSession.ResultSession : null;
			var seat = (room?.seat ?? 0) ^ side;
			// An array that is missing or not exactly two long yields null rather than an index
			// error.
			string At(string[] values) => values?.Length == 2 ? values[seat] : null;
			var display = new CommanderDisplay { portrait = At(room?.portraits), title = At(room?.titles),
				level = room?.levels?.Length == 2 ? room.levels[seat] : 0 };
			// Only a ranked match is rated.
			var rated = room != null && !room.friendly && !room.IsCampaign;
			if(rated) display.rank = At(room.ranks);
			// Session values only fill fields the room left empty or at zero. The rank falls back
			// only in rated matches.
			if(own != null && own.Ready)
			{
				if(string.IsNullOrEmpty(display.portrait))
					display.portrait = string.IsNullOrEmpty(own.Commander?.avatar) ? own.Team : own.Commander.avatar;
				if(string.IsNullOrEmpty(display.title)) display.title = own.AccountTitle;
				if(display.level <= 0) display.level = own.Commander?.level ?? 0;
				if(rated && string.IsNullOrEmpty(display.rank)) display.rank = own.Rank;
			}
			return display;
		}
		/// <summary>
		/// An empty id draws the game logo instead of a portrait, and nothing is drawn if that
		/// resource is absent.
		/// </summary>
		internal static void Draw(Rect r, string id)
		{
			if(!string.IsNullOrEmpty(id))
			{
				// Account crests first; game identities wear team artwork.
				if(!CommanderPanel.Portrait(r, id)) TeamEmblems.Draw(r, id);
				return;
			}
			var logo = Resources.Load<Texture2D>("ValrerexLogo");
			if(logo) MacInterface.DrawTexture(r, logo, ScaleMode.ScaleToFit, true);
		}
	}

	[Serializable]
	sealed class RankedHandCard
	{
		public string name, variantId;
		public int cost, effectiveCost;
	}
	/// <summary>
	/// Unit tiles use server numbering, which RankedRoom.Tile mirrors for seat 1.
	/// </summary>
	[Serializable]
	sealed class RankedUnit
	{
		public int movement;
		public string[] effects;
		public int id, side, tile, hp, maxHP, attack, range, frozenThrough, burnDue, firePercent;
		public bool electricRoot, reloading, borrowed;
		public int evolveAfter, deathmarks, curseUntil;
		public bool titanBlessed;
		public string[] blessings;
		public string name, variantId;
		public int wallPartner = -1;
	}
	[Serializable]
	sealed class RankedPoint { public float x, y; }
	[Serializable]
	sealed class RankedHit
	{
		public RankedPoint[] points;
		public int bounces, actor, target, from, to, wave, value, damage;
		public bool captures, swing;
	}
	[Serializable]
	sealed class RankedStep
	{
		public string kind, name, variantId;
		public int origin = -1, actor, target, side, from, to, wave;
		public int value, damage, bounces, change, permanentHP, protectedAlly;
		public bool charging, captures, enhanced;
		public string trait;
		public RankedPoint[] points;
	}
	[Serializable]
	sealed class RankedCombat
	{
		public int revision;
		public RankedHit[] hits;
	}
	[Serializable]
	sealed class RankedLoss { public int side; public string name; }
	[Serializable]
	sealed class RankedJournal { public RankedActivity[] history; }
	/// <summary>
	/// Each loss carries the fallen unit's server side, which decides whether the history calls it
	/// the player's own or the opponent's.
	/// </summary>
	[Serializable]
	sealed class RankedActivity
	{
		public int revision, turn, side, attacks;
		public RankedLoss[] losses;
		public string card, variant; public bool ended;
		public string[] defeated;
		public string[] details;
	}
	[Serializable]
	sealed class RankedReward
	{
		public bool settled;
		public bool hasHonor, honorPending;
		public int gold, honorDelta;
	}
	[Serializable]
	sealed class CampaignReward
	{
		public bool superseded;
		public string[] cards;
		public int gold;
	}
	/// <summary>The room state response.</summary>
	[Serializable]
	sealed class RankedRoom
	{
		/// <summary>
		/// Last snapshot in use. Opponent and Play's label checks read it, so it must be set first.
		/// </summary>
		internal static RankedRoom Current;
		public bool canForfeit, friendly;
		public string code, reason, encounter;
		public CampaignReward campaignReward;
		public MatchTotals[] totals;
		public int revision, seat, side, turn, first, elapsed;
		public CommanderAward commander;
		public int winner;
		public bool[] lockedEarth;
		public string[] players, terrain;
		public string[] ranks;
		public string[] titles;
		public string[] cardBacks, battlefields;
		public string[] portraits;
		public int[] levels;
		public RankedActivity[] history;
		public RankedCombat combat;
		public int[] tiles, mana, deckCounts;
		public RankedHandCard[] hand, search;
		public int[] spellCounts;
		public HandPreview handPreview;
		public int namedCards;
		public bool recentDeaths;
		public bool canShift;
		public RankedUnit[] units;
		public RankedReward rewards;
		public long deadline, remaining;
		public bool paused, reader;
		public string openingPhase;
		public int openingSeconds, openingMask;
		public int openingSerial;
		public long openingMs;
		public bool openingLocked;
		public int manaGain;
		public int[] idle;
		public RankedStep[] sequence;
		public RankedHandCard[] draws;
		/// <summary>
		/// Local arrival time, set by Parse and kept out of the JSON so Seconds can count down
		/// between polls.
		/// </summary>
		[NonSerialized] public float received;
		internal bool IsCampaign => !string.IsNullOrEmpty(encounter);
		/// <summary>
		/// Conquest takes precedence over friendly when both are set.
		/// </summary>
		internal string DuelTitle => IsCampaign ? "CONQUEST" : friendly ? "FRIENDLY DUEL" : "RANKED DUEL";
		internal string Reconnecting => IsCampaign ? "Reconnecting to your Conquest battle…"
			: friendly ? "Reconnecting to your friendly duel…" : "Reconnecting to your ranked duel…";
		internal static string Opponent => Current.players[1 - Current.seat];
		/// <summary>
		/// Subtracts the real time since receipt from the remaining milliseconds unless paused,
		/// rounds up and clamps to 0..60. For example, 60000 ms after 2.3 unpaused seconds gives
		/// ceil(57.7) = 58.
		/// </summary>
		internal int Seconds => Mathf.Clamp(Mathf.CeilToInt(remaining/1000f
			- (paused ? 0 : Time.realtimeSinceStartup - received)), 0, 60);
		/// <summary>A seat's tiles as their own client displayed them.</summary>
		internal int Tile(int tile) => tile < 0 || seat == 0 ? tile : tile / Battle.Width * Battle.Width + 13 - tile % Battle.Width;
		/// <summary>
		/// Rejects a reply that lacks a code, 98 tiles, two players, a hand or units. Given a
		/// previous snapshot, code and seat must also match, and encounter and friendly are always
		/// copied from it, overriding the reply.
		/// </summary>
		internal static RankedRoom Parse(string json, RankedRoom previous = null)
		{
			var room = JsonUtility.FromJson<RankedRoom>(json);
			if(room?.code == null || room.tiles?.Length != Battle.Area || room.players?.Length != 2 ||
				room.hand == null || room.units == null) throw new InvalidDataException("Invalid match data.");
			if(previous != null)
			{
				if(room.code != previous.code || room.seat != previous.seat) throw new InvalidDataException("Match changed.");
				room.encounter = previous.encounter;
				room.friendly = previous.friendly;
			}
			room.received = Time.realtimeSinceStartup;
			return room;
		}
		[Serializable]
		internal sealed class HandPreview
		{
			public int namedCards;
			public bool recentDeaths, hasForgeCard;
		}
	}

	[Serializable]
	sealed class RankedMove
	{
		public string kind;
		public int[] discard;
		/// <summary>
		/// Indices default to -1, so a field the move leaves out cannot be mistaken for index 0.
		/// </summary>
		public int choice = -1, index = -1, tile = -1, destination = -1, ward = -1;
	}
	[Serializable]
	sealed class RankedCommand
	{
		/// <summary>
		/// Must equal the room's current revision; the fixture rejects any other value as stale.
		/// </summary>
		public int revision;
		public RankedMove move;
	}
	[Serializable]
	sealed class QueueReply
	{
		public string status, code;
		public int secondsRemaining, elapsedSeconds;
	}

	/// <summary>
	/// One projectile flight on the client. Unlike the shapes above it is not serializable, and
	/// Copies starts at 1.
	/// </summary>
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
}
