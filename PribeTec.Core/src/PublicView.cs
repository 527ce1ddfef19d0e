/*
 * What bots and hosts see of a game, and what a bot decides.
 */
using System;
using System.Collections.Generic;

namespace PribeTec.Core
{
    /// <summary>
    /// Copies of the game's mutable state made by Game.View; Purchase is -1 when nothing is offered.
    /// </summary>
    public sealed class PublicView
    {
        public Economy Economy { get; set; } = null!;
        public PlayerState[] Players { get; set; } = Array.Empty<PlayerState>();
        public PropertyState[] Properties { get; set; } = Array.Empty<PropertyState>();
        public Phase Phase { get; set; }
        public int Active { get; set; }
        public int BotDifficulty { get; set; }
        public AuctionState? Auction { get; set; }
        public int? Purchase { get; set; }
        public DebtState? Debt { get; set; }
        public string[] DeclinedPairs { get; set; } = Array.Empty<string>();
        public OfferState? Offer { get; set; }
    }

    public enum BotDifficulty { Normal = 0, Easy = 1, Hard = 2 }

    /// <summary>
    /// One bot action; kind names the Game call (bid, pass, accept, reject, counter, offer, rescue,
    /// buy, decline, redeem, build, end, card, payJail, roll) and only its own members are set.
    /// </summary>
    public sealed record BotDecision
    {
        public string kind = "";
        public int actor;
        public int amount;
        public int field;
        public string card = "";
        public int revision;
        public int other;
        public TradeTerms terms = null!;
    }
}
