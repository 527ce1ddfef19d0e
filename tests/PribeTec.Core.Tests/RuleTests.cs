using PribeTec.Core;
using Xunit;

namespace PribeTec.Core.Tests;

public class RuleTests
{
    [Theory]
    [InlineData("board")]
    [InlineData("ids")]
    [InlineData("jail")]
    [InlineData("level")]
    [InlineData("group")]
    [InlineData("rents")]
    [InlineData("price")]
    [InlineData("tax")]
    [InlineData("deck")]
    [InlineData("transport")]
    [InlineData("deckId")]
    [InlineData("prefix")]
    [InlineData("duplicate")]
    [InlineData("effect")]
    [InlineData("nearest")]
    [InlineData("onlyRelease")]
    public void EconomyValidateRefusesDataTheEngineCannotPlay(string fault)
    {
        var e = Fixture.Rules();
        e.Validate();
        Action change = fault switch
        {
            "board" => () => e.fields = e.fields[..39],
            "ids" => () => e.fields[5].id = 6,
            "jail" => () => e.fields[10].type = "go_to_jail",
            "level" => () => e.maxLevel = 4,
            "group" => () => e.fields[1].group = "brak",
            "rents" => () => e.fields[1].rents = new int[5],
            "price" => () => e.fields[0].price = 10,
            "tax" => () => e.fields[4].amount = 0,
            "deck" => () => e.fields[2].deck = "x",
            "transport" => () => e.transportRents = new[] { 25 },
            "deckId" => () => e.decks[0].id = "sz",
            "prefix" => () => e.decks[0].cards[0].id = "x1",
            "duplicate" => () => e.decks[0].cards[1].id = "s1",
            "effect" => () => e.decks[0].cards[0].effect.type = "teleport",
            "nearest" => () => e.decks[0].cards[3].effect.fieldType = "lotnisko",
            _ => () => e.decks[0].cards.RemoveAll(c => c.effect.type != "jail_release"),
        };
        change();
        Assert.Throws<InvalidOperationException>(e.Validate);
    }

    [Theory]
    [InlineData("roll", "To nie Twoja tura.")]
    [InlineData("buy", "Brak zakupu do rozpatrzenia.")]
    [InlineData("end", "Najpierw rozpatrz ruch i wszystkie rzuty.")]
    [InlineData("bid", "Brak aktywnej licytacji.")]
    [InlineData("tick", "Niepoprawny czas.")]
    [InlineData("payJail", "Nie można opłacić wyjścia.")]
    [InlineData("emptyOffer", "Oferta musi zawierać pole lub kartę.")]
    [InlineData("foreignField", "Nie można przekazać oferowanego pola.")]
    [InlineData("accept", "Nie ma aktywnej oferty.")]
    [InlineData("rescue", "Ten gracz nie ma obowiązkowej płatności.")]
    [InlineData("surrender", "Ten gracz już zakończył udział w partii.")]
    [InlineData("player", "Nieznany gracz.")]
    [InlineData("property", "To pole nie jest własnością.")]
    [InlineData("balance", "Bilans pieniędzy się nie zgadza.")]
    [InlineData("uneven", "Nierówny rozwój grupy.")]
    [InlineData("save", "Zapis pochodzi z innej wersji gry.")]
    [InlineData("count", "Wybierz od 2 do 6 graczy.")]
    [InlineData("difficulty", "Niepoprawny poziom trudności botów.")]
    public void RefusedCallsThrowTheirMessage(string call, string message)
    {
        var (g, _) = Fixture.New();
        Action act = call switch
        {
            "roll" => () => g.Roll(1),
            "buy" => () => g.Buy(0),
            "end" => () => g.EndTurn(0),
            "bid" => () => g.Bid(1, 10),
            "tick" => () => g.Tick(double.NaN),
            "payJail" => () => g.PayJail(0),
            "emptyOffer" => () => g.Offer(0, 1, new TradeTerms()),
            "foreignField" => () => g.Offer(0, 1, new TradeTerms { give = { 1 } }),
            "accept" => () => g.Accept(1, 0),
            "rescue" => () => g.AutoRescue(0),
            "surrender" => () => { g.Surrender(2); g.Surrender(2); },
            "player" => () => g.Player(3),
            "property" => () => g.Property(0),
            "balance" => () => { g.Player(0).cash += 1; g.Validate(); },
            "uneven" => () => { g.Own(0, 1, 3); g.Property(1).level = 2; g.Validate(); },
            "save" => () => { g.State.format = 2; new Game(Fixture.Rules(), g.State); },
            "count" => () => new Game(Fixture.Rules(), "Ala", 1, 0),
            _ => () => new Game(Fixture.Rules(), "Ala", 2, 0, botDifficulty: 3),
        };
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(act).Message);
    }
}
