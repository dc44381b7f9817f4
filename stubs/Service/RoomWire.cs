// Stand-in of the game's online service: a match room as the client's RankedRoom, RankedCommand, QueueReply and FriendLobby read and write it, by their field names.
using Valrerex;

namespace Service
{
    sealed class HandCardView { public string name, variantId; public int cost, effectiveCost; }
    sealed class UnitView
    {
        public int movement;
        public int id, side, tile, hp, maxHP, attack, range, frozenThrough, burnDue, firePercent;
        public bool electricRoot, reloading, borrowed;
        public int evolveAfter, deathmarks, curseUntil;
        public bool titanBlessed;
        public string[] blessings;
        public string name, variantId;
        public int wallPartner = -1;
    }
    sealed class PointView { public float x, y; }
    sealed class StepView
    {
        public string kind, name, variantId;
        public int origin = -1, actor, target = -1, side, from, to, wave;
        public int value, damage, bounces, change, permanentHP, protectedAlly = -1;
        public bool charging, captures, enhanced;
        public string trait;
        public PointView[] points;
    }
    sealed class LossView { public int side; public string name; }
    sealed class ActivityView
    {
        public int revision, turn, side, attacks;
        public LossView[] losses;
        public string card, variant;
        public bool ended;
        public string[] details;
    }
    sealed class JournalView { public ActivityView[] history; }
    sealed class RewardView { public bool settled, hasHonor, honorPending; public int gold, honorDelta; }
    sealed class CampaignRewardView { public bool superseded; public string[] cards; public int gold; }
    sealed class PreviewView { public int namedCards; public bool recentDeaths, hasForgeCard; }

    /// <summary>One seat's view of a room, as RankedRoom.Parse and Battle.ReadRankedBoard read it; arrays are indexed by seat.</summary>
    sealed class RoomView
    {
        public bool canForfeit, friendly;
        public string code, reason, encounter;
        public CampaignRewardView campaignReward;
        public MatchTotals[] totals;
        public int revision, seat, side, turn, first, elapsed;
        public Award commander;
        public int winner;
        public bool[] lockedEarth;
        public string[] players, terrain, ranks, titles, cardBacks, battlefields, portraits;
        public int[] levels;
        public ActivityView[] history;
        public int[] tiles, mana, deckCounts;
        public HandCardView[] hand, search;
        public int[] spellCounts;
        public PreviewView handPreview;
        public int namedCards;
        public bool recentDeaths, canShift;
        public UnitView[] units;
        public RewardView rewards;
        public long deadline, remaining;
        public bool paused, reader;
        public string openingPhase;
        public int openingSeconds, openingMask, openingSerial;
        public long openingMs;
        public bool openingLocked;
        public int manaGain;
        public int[] idle;
        public StepView[] sequence;
        public HandCardView[] draws;
    }

    /// <summary>A move; indices left out stay -1.</summary>
    sealed class MoveAsk { public string kind; public int[] discard; public int choice = -1, index = -1, tile = -1, destination = -1, ward = -1; }
    sealed class CommandAsk { public int revision; public MoveAsk move; }
    sealed class QueueView { public string status, code; public int secondsRemaining, elapsedSeconds; }
    sealed class LobbyView { public string code, host, guest; public bool isHost, ready, started, left; }
}
