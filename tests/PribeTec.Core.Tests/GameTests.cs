using System.Text.Json;
using PribeTec.Core;
using Xunit;

namespace PribeTec.Core.Tests;

public class GameTests
{
    static string Decks(Game g) => string.Join("|", g.State.decks.Select(d => string.Join(",", d.cards)));

    [Fact]
    public void NewGameSeatsPlayersWithStartingCashAndShuffledDecks()
    {
        var g = new Game(Fixture.Rules(), "  Ala ", 3, 7);
        Assert.Equal(new[] { "Ala", "Maja", "Kuba" }, g.State.players.Select(p => p.name));
        Assert.Equal(new[] { false, true, true }, g.State.players.Select(p => p.bot));
        Assert.All(g.State.players, p => Assert.Equal(1500, p.cash));
        Assert.Equal(28, g.State.properties.Count(p => p.owner == -1));
        var defined = string.Join("|", g.Rules.decks.Select(d => string.Join(",", d.cards.Select(c => c.id))));
        Assert.NotEqual(defined, Decks(g));
        Assert.Equal(Decks(g), Decks(new Game(Fixture.Rules(), "Ala", 3, 7)));
        g.Validate();
    }

    [Fact]
    public void RollMovesPastStartLandsAndBuys()
    {
        var (g, s) = Fixture.New();
        g.Player(0).position = 38;
        g.Roll(s, 1, 2);
        Assert.Equal((1, Phase.Purchase, 1, 1700), (g.Player(0).position, g.State.phase, g.State.purchase, g.Player(0).cash));
        g.Buy(0);
        Assert.Equal((0, Phase.AfterMove, 1640), (g.Property(1).owner, g.State.phase, g.Player(0).cash));
        g.EndTurn(0);
        g.Roll(s, 3, 3);
        g.Buy(1);
        Assert.Equal((6, Phase.ExtraRoll), (g.Player(1).position, g.State.phase));
        g.Validate();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DeclineStartsAnAuctionClosedByPassesOrTheClock(bool clock)
    {
        var (g, s) = Fixture.New();
        g.Roll(s, 1, 2);
        g.DeclinePurchase(0);
        Assert.Equal(3, g.State.auction!.field);
        Assert.Throws<InvalidOperationException>(() => g.Bid(1, 5));
        g.Bid(1, 10); g.Bid(2, 30);
        Assert.Throws<InvalidOperationException>(() => g.Bid(1, 35));
        if (clock) { g.Tick(19.5); Assert.Equal(Phase.Auction, g.State.phase); g.Tick(0.5); }
        else { g.Pass(0); g.Pass(1); }
        Assert.Equal((2, 1470, Phase.AfterMove), (g.Property(3).owner, g.Player(2).cash, g.State.phase));
    }

    [Theory]
    [InlineData(new[] { 1 }, 1, 0, 2)]
    [InlineData(new[] { 1, 3 }, 1, 0, 4)]
    [InlineData(new[] { 1, 3 }, 1, 2, 30)]
    [InlineData(new[] { 5, 15 }, 5, 0, 50)]
    [InlineData(new[] { 12, 28 }, 12, 0, 80)]
    public void LandingOnAnOwnedFieldPaysItsRent(int[] owned, int field, int level, int rent)
    {
        var (g, s) = Fixture.New();
        g.Own(1, owned); g.Property(field).level = level;
        g.Player(0).position = (field + 32) % 40;
        g.Roll(s, 3, 5);
        Assert.Equal((1500 + rent, Phase.AfterMove), (g.Player(1).cash, g.State.phase));
    }

    [Fact]
    public void BuildingAndSellingStayEvenAcrossTheGroup()
    {
        var (g, _) = Fixture.New();
        Assert.Throws<InvalidOperationException>(() => g.Build(0, 1));
        g.Own(0, 1, 3);
        g.Build(0, 1);
        Assert.Throws<InvalidOperationException>(() => g.Build(0, 1));
        g.Build(0, 3); g.Build(0, 1);
        Assert.Throws<InvalidOperationException>(() => g.SellLevel(0, 3));
        g.SellLevel(0, 1);
        Assert.Equal((1, 1, 1375), (g.Property(1).level, g.Property(3).level, g.Player(0).cash));
        g.Validate();
    }

    [Fact]
    public void MortgageNeedsNoBuildingsAndRedeemingCostsAFee()
    {
        var (g, _) = Fixture.New();
        g.Own(0, 37, 39);
        g.Build(0, 39);
        Assert.Throws<InvalidOperationException>(() => g.Mortgage(0, 37));
        g.SellLevel(0, 39); g.Mortgage(0, 39);
        Assert.Equal((0, 1600), (g.Rent(39, 7), g.Player(0).cash));
        Assert.Throws<InvalidOperationException>(() => g.Build(0, 37));
        g.Redeem(0, 39);
        Assert.Equal((false, 1380), (g.Property(39).mortgaged, g.Player(0).cash));
        g.Validate();
    }

    [Theory]
    [InlineData("sell")]
    [InlineData("rescue")]
    [InlineData("player")]
    [InlineData("bank")]
    public void DebtIsPaidBySellingOrEndsInBankruptcy(string how)
    {
        var (g, s) = Fixture.New();
        g.Own(1, 37, 39); g.Property(39).level = 1;
        g.Cash(0, how == "bank" ? 50 : 100);
        if (how is "sell" or "rescue") { g.Own(0, 1, 3); g.Property(1).level = g.Property(3).level = 1; }
        else { g.Own(0, 1); g.Property(1).mortgaged = true; g.Hand(0, "s7"); }
        // Field 39 charges 200 rent; field 38 is a 100 tax.
        g.Player(0).position = how == "bank" ? 30 : 31;
        g.Roll(s, 3, 5);
        Assert.Equal(Phase.Debt, g.State.phase);
        if (how == "sell") { g.SellLevel(0, 1); g.SellLevel(0, 3); g.Mortgage(0, 1); Assert.Equal(Phase.Debt, g.State.phase); g.Mortgage(0, 3); }
        else g.AutoRescue(0);
        g.Validate();
        if (how is "sell" or "rescue") Assert.Equal((10, 1700, Phase.AfterMove), (g.Player(0).cash, g.Player(1).cash, g.State.phase));
        else if (how == "player") Assert.Equal((false, 1600, 1, true, "s7", 1), (g.Player(0).alive, g.Player(1).cash, g.Property(1).owner, g.Property(1).mortgaged, g.Player(1).cards.Single(), g.State.active));
        else Assert.Equal((false, Phase.Auction, 1, false, "s7"), (g.Player(0).alive, g.State.phase, g.State.auction!.field, g.Property(1).mortgaged, g.State.decks[0].cards.Last()));
    }

    [Fact]
    public void TradeOffersAreCounteredAcceptedRejectedOrExpire()
    {
        var (g, _) = Fixture.New(4);
        g.Own(0, 1); g.Own(1, 39); g.Property(39).mortgaged = true;
        g.Offer(0, 1, new TradeTerms { give = { 1 }, get = { 39 }, cash = 100 });
        Assert.Throws<InvalidOperationException>(() => g.Accept(0, 1));
        g.Counter(1, 1, new TradeTerms { give = { 1 }, get = { 39 }, cash = 150 });
        Assert.Throws<InvalidOperationException>(() => g.Accept(0, 1));
        g.Accept(0, 2);
        // The receiver of the mortgaged field pays its redemption, 200 + 20, to the bank.
        Assert.Equal((1130, 1650, 0, false, 1), (g.Player(0).cash, g.Player(1).cash, g.Property(39).owner, g.Property(39).mortgaged, g.Property(1).owner));
        Assert.Throws<InvalidOperationException>(() => g.Offer(0, 1, new TradeTerms { get = { 1 } }));
        g.Offer(0, 2, new TradeTerms { give = { 39 }, cash = -100 });
        g.Reject(2, 3);
        g.Offer(0, 3, new TradeTerms { give = { 39 } });
        g.Tick(59);
        Assert.Equal(Phase.Trade, g.State.phase);
        g.Tick(1);
        Assert.Equal((Phase.BeforeRoll, 3, 0, 1130), (g.State.phase, g.State.declinedPairs.Count, g.Property(39).owner, g.Player(0).cash));
        g.Validate();
    }

    [Theory]
    [InlineData("doubles")]
    [InlineData("pay")]
    [InlineData("card")]
    [InlineData("third")]
    [InlineData("double")]
    public void JailIsEnteredByThreeDoublesAndLeftByPayingCardOrDice(string how)
    {
        var (g, s) = Fixture.New();
        var p = g.Player(0);
        if (how == "doubles")
        {
            g.Roll(s, 5, 5); g.Roll(s, 5, 5); g.Roll(s, 1, 1);
            Assert.Equal((10, true, 1), (p.position, p.jailed, g.State.active));
            return;
        }
        p.position = 10; p.jailed = true;
        if (how == "pay") g.PayJail(0);
        if (how == "card") { g.Hand(0, "s7"); g.UseJailCard(0, "s7"); Assert.Equal("s7", g.State.decks[0].cards.Last()); }
        if (how == "third") { p.jailAttempts = 2; g.Roll(s, 1, 2); }
        if (how == "double") { g.Roll(s, 2, 2); g.Buy(0); Assert.Equal(Phase.AfterMove, g.State.phase); }
        Assert.Equal((false, how switch { "pay" or "third" => 1450, "double" => 1340, _ => 1500 }, how switch { "third" => 13, "double" => 14, _ => 10 }), (p.jailed, p.cash, p.position));
        g.Validate();
    }

    [Theory]
    [InlineData("s1", 0, 200, false)]
    [InlineData("s3", 4, -200, false)]
    [InlineData("s4", 15, 0, false)]
    [InlineData("s6", 10, 0, true)]
    [InlineData("s7", 7, 0, false)]
    [InlineData("s8", 7, 50, false)]
    [InlineData("k3", 17, -50, false)]
    [InlineData("k4", 17, 20, false)]
    [InlineData("k7", 17, -80, false)]
    public void EachCardEffectApplies(string card, int position, int cash, bool jailed)
    {
        var (g, s) = Fixture.New();
        g.Own(0, 1, 3); g.Property(1).level = g.Property(3).level = 1;
        var deck = g.State.decks.Single(d => d.id == card[..1]).cards;
        deck.Remove(card); deck.Insert(0, card);
        g.Player(0).position = card[0] == 's' ? 4 : 14;
        g.Roll(s, 1, 2);
        Assert.Equal((position, 1500 + cash, jailed, card == "s7"), (g.Player(0).position, g.Player(0).cash, g.Player(0).jailed, g.Player(0).cards.Contains(card)));
        g.Validate();
    }

    [Theory]
    [InlineData("debt")]
    [InlineData("auction")]
    [InlineData("leader")]
    public void SurrenderHandsOverTheEstate(string how)
    {
        var (g, s) = Fixture.New();
        if (how == "debt")
        {
            g.Own(1, 37, 39); g.Own(0, 1); g.Cash(0, 10);
            g.Player(0).position = 31;
            g.Roll(s, 3, 5);
            g.Surrender(0);
            Assert.Equal((false, true, 1510, 1, 1, Phase.BeforeRoll), (g.Player(0).alive, g.Player(0).surrendered, g.Player(1).cash, g.Property(1).owner, g.State.active, g.State.phase));
        }
        else
        {
            g.Own(2, 5);
            g.Roll(s, 1, 2); g.DeclinePurchase(0); g.Bid(1, 10);
            g.Surrender(how == "leader" ? 1 : 2);
            if (how == "leader") Assert.Equal((-1, 0, 3), (g.State.auction!.leader, g.State.auction.highBid, g.State.auction.field));
            else { g.Pass(0); Assert.Equal((1, 5, -1), (g.Property(3).owner, g.State.auction!.field, g.Property(5).owner)); }
        }
        g.Validate();
    }

    [Fact]
    public void SaveRestoresThroughJsonWithTheSameDice()
    {
        var g = new Game(Fixture.Rules(), "Ala", 3, 42, allBots: true);
        while (g.State.steps.Count == 0) Fixture.Step(g);
        var copy = new Game(Fixture.Rules(), JsonSerializer.Deserialize<GameState>(Fixture.Save(g), Fixture.Json)!);
        for (var i = 0; i < 300; i++) { Fixture.Step(g); Fixture.Step(copy); }
        Assert.Equal(Fixture.Save(g), Fixture.Save(copy));
    }

    [Fact]
    public void ViewCopiesDoNotChangeTheGame()
    {
        var (g, _) = Fixture.New();
        g.Own(0, 1); g.Hand(0, "s7");
        g.Offer(0, 1, new TradeTerms { give = { 1 } });
        var before = Fixture.Save(g);
        var v = g.View();
        v.Players[0].cash = 0; v.Players[0].cards.Clear(); v.Properties[0].owner = 2;
        v.Offer!.terms.give.Clear(); v.Offer.remaining = 0;
        Assert.Equal(before, Fixture.Save(g));
    }

    [Theory]
    [InlineData(BotDifficulty.Normal)]
    [InlineData(BotDifficulty.Easy)]
    [InlineData(BotDifficulty.Hard)]
    public void BotsPlayToAWinnerKeepingTheStateValid(BotDifficulty level)
    {
        var g = new Game(Fixture.Rules(), "Ala", 4, 2024, allBots: true, botDifficulty: (int)level);
        for (var i = 0; i < 50000 && g.State.phase != Phase.Finished && g.State.turn < 600; i++) { Fixture.Step(g); g.Validate(); }
        Assert.True(g.State.phase == Phase.Finished || g.State.turn >= 600);
    }
}
