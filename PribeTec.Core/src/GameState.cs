/*
 * Saved state of one game: plain serializable data holders with public fields, checked by
 * Game.Validate rather than here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeTec.Core
{
    /// <summary>
    /// The three settled phases are stored as 0, 1 and 2 by ResumePhase.
    /// </summary>
    public enum Phase { BeforeRoll = 0, ExtraRoll = 1, AfterMove = 2, Resolving, Purchase, Auction, Debt, Trade, Finished }

    [Serializable]
    public sealed class GameState
    {
        public int format = 1;
        public int economyVersion;
        public int botDifficulty;
        public uint diceState;
        public uint utilityState;
        public Phase phase;
        public List<PlayerState> players = new List<PlayerState>();
        public List<int> order = new List<int>();
        public List<PropertyState> properties = new List<PropertyState>();
        public List<DeckState> decks = new List<DeckState>();
        public int seat;
        public int active;
        public int turn;
        public int doubles;
        public int lastDie1;
        public int lastDie2;
        /// <summary>
        /// The field offered for purchase, or -1 when none is.
        /// </summary>
        public int purchase = -1;
        public AuctionState? auction;
        public DebtState? debt;
        public OfferState? offer;
        /// <summary>
        /// Entries are "initiator:other" for offers refused this turn.
        /// </summary>
        public List<string> declinedPairs = new List<string>();
        public int revision;
        public int winner = -1;
        public List<PendingStep> steps = new List<PendingStep>();
        public List<string> log = new List<string>();
        /// <summary>
        /// Net cash paid by the bank to players since the start.
        /// </summary>
        public long bankFlow;
    }

    [Serializable]
    public sealed class PlayerState
    {
        public int id;
        public string name = "";
        public int cash;
        public bool bot;
        public bool alive = true;
        public bool surrendered;
        public bool jailed;
        public int jailAttempts;
        public int position;
        public List<string> cards = new List<string>();

        public PlayerState Copy() { var copy = (PlayerState)MemberwiseClone(); copy.cards = new List<string>(cards); return copy; }
    }

    [Serializable]
    public sealed class PropertyState
    {
        public int id;
        /// <summary>
        /// The owning player, or -1 for the bank.
        /// </summary>
        public int owner = -1;
        public int level;
        public bool mortgaged;

        public PropertyState Copy() => (PropertyState)MemberwiseClone();
    }

    [Serializable]
    public sealed class AuctionState
    {
        public int field;
        public int highBid;
        public int leader = -1;
        public double elapsed;
        public double remaining = 20;
        public List<int> passed = new List<int>();
    }

    [Serializable]
    public sealed class DebtState
    {
        public int player;
        /// <summary>
        /// The player owed, or -1 for the bank.
        /// </summary>
        public int creditor = -1;
        public int amount;
        public string reason = "";
    }

    [Serializable]
    public sealed class OfferState
    {
        public int initiator;
        public int other;
        public int author;
        public int revision;
        public Phase returnPhase;
        public double remaining = 60;
        public TradeTerms terms = new TradeTerms();
    }

    [Serializable]
    public sealed class TradeTerms
    {
        /// <summary>
        /// Field ids the initiator gives.
        /// </summary>
        public List<int> give = new List<int>();
        /// <summary>
        /// Field ids the initiator gets.
        /// </summary>
        public List<int> get = new List<int>();
        public List<string> giveCards = new List<string>();
        public List<string> getCards = new List<string>();
        /// <summary>
        /// Positive when the initiator pays.
        /// </summary>
        public int cash;

        public TradeTerms Copy() => new TradeTerms { give = give.ToList(), get = get.ToList(), giveCards = giveCards.ToList(), getCards = getCards.ToList(), cash = cash };
    }

    public enum StepKind { Move, MoveTo, MoveBack, MoveNearest, Land, Payment, Draw, Jail, ReleaseAndMove, Auction, FinishMove, ResumePhase }

    [Serializable]
    public sealed class PendingStep
    {
        public StepKind kind;
        public int player;
        public int value;
        /// <summary>
        /// The other party, or -1 for the bank.
        /// </summary>
        public int other;
        public bool flag;
        public string? text;

        public PendingStep(StepKind kind, int player, int value = 0, int other = -1, bool flag = false, string? text = null)
        {
            this.kind = kind; this.player = player; this.value = value; this.other = other; this.flag = flag; this.text = text;
        }
    }
}
