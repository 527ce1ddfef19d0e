using System.Text.Json;
using PribeTec.Core;

namespace PribeTec.Core.Tests;

/// <summary>
/// Scripted randomness: queued values first, then max - 1, which leaves shuffled decks in their
/// defined order.
/// </summary>
sealed class Script : IRandomSource
{
    public readonly Queue<int> Values = new();
    public int Next(int max) => Values.Count > 0 ? Values.Dequeue() : max - 1;
}

static class Fixture
{
    public static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    public static Economy Rules() => JsonSerializer.Deserialize<Economy>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "economy.json")), Json)!;
    public static (Game, Script) New(int players = 3) { var s = new Script(); return (new Game(Rules(), "Ala", players, 1, false, s), s); }
    public static string Save(Game g) => JsonSerializer.Serialize(g.State, Json);

    public static void Roll(this Game g, Script s, int a, int b) { s.Values.Enqueue(a - 1); s.Values.Enqueue(b - 1); g.Roll(g.State.active); }
    public static void Own(this Game g, int player, params int[] ids) { foreach (var id in ids) g.Property(id).owner = player; }
    /// <summary>Sets cash through the bank so the money balance still holds.</summary>
    public static void Cash(this Game g, int player, int cash) { g.State.bankFlow += cash - g.Player(player).cash; g.Player(player).cash = cash; }
    public static void Hand(this Game g, int player, string card) { g.State.decks.Single(d => d.id == card[..1]).cards.Remove(card); g.Player(player).cards.Add(card); }

    /// <summary>Feeds one bot decision to the Game call of its kind, as a host does, then ticks a second.</summary>
    public static void Step(Game g)
    {
        var v = g.View();
        var d = Enumerable.Range(0, v.Players.Length).Select(i => Bot.Decide(v, i)).FirstOrDefault(d => d != null);
        switch (d?.kind)
        {
            case "bid": g.Bid(d.actor, d.amount); break;
            case "pass": g.Pass(d.actor); break;
            case "accept": g.Accept(d.actor, d.revision); break;
            case "reject": g.Reject(d.actor, d.revision); break;
            case "counter": g.Counter(d.actor, d.revision, d.terms); break;
            case "offer": g.Offer(d.actor, d.other, d.terms); break;
            case "rescue": g.AutoRescue(d.actor); break;
            case "buy": g.Buy(d.actor); break;
            case "decline": g.DeclinePurchase(d.actor); break;
            case "redeem": g.Redeem(d.actor, d.field); break;
            case "build": g.Build(d.actor, d.field); break;
            case "end": g.EndTurn(d.actor); break;
            case "card": g.UseJailCard(d.actor, d.card); break;
            case "payJail": g.PayJail(d.actor); break;
            case "roll": g.Roll(d.actor); break;
        }
        g.Tick(1);
    }
}
