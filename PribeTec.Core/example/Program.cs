/*
 * Plays one game of four bots at the difficulty given on the command line (normal, easy or hard)
 * with the shipped economy, then prints the game log and the winner.
 */
using System.Text.Json;
using PribeTec.Core;

var difficulty = (args.FirstOrDefault() ?? "normal").ToLowerInvariant() switch { "easy" or "latwy" => BotDifficulty.Easy, "hard" or "trudny" => BotDifficulty.Hard, _ => BotDifficulty.Normal };
var economy = JsonSerializer.Deserialize<Economy>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "economy.json")), new JsonSerializerOptions { IncludeFields = true })!;
var game = new Game(economy, "Gracz", 4, (uint)Environment.TickCount, allBots: true, botDifficulty: (int)difficulty);

while (game.State.phase != Phase.Finished && game.State.turn < 1000)
{
    var view = game.View();
    var d = Enumerable.Range(0, view.Players.Length).Select(i => Bot.Decide(view, i)).FirstOrDefault(d => d != null);
    switch (d?.kind)
    {
        case "bid": game.Bid(d.actor, d.amount); break;
        case "pass": game.Pass(d.actor); break;
        case "accept": game.Accept(d.actor, d.revision); break;
        case "reject": game.Reject(d.actor, d.revision); break;
        case "counter": game.Counter(d.actor, d.revision, d.terms); break;
        case "offer": game.Offer(d.actor, d.other, d.terms); break;
        case "rescue": game.AutoRescue(d.actor); break;
        case "buy": game.Buy(d.actor); break;
        case "decline": game.DeclinePurchase(d.actor); break;
        case "redeem": game.Redeem(d.actor, d.field); break;
        case "build": game.Build(d.actor, d.field); break;
        case "end": game.EndTurn(d.actor); break;
        case "card": game.UseJailCard(d.actor, d.card); break;
        case "payJail": game.PayJail(d.actor); break;
        case "roll": game.Roll(d.actor); break;
    }
    // Each decision takes a second of the auction and offer clocks.
    game.Tick(1);
}

foreach (var line in game.State.log) Console.WriteLine(line);
Console.WriteLine("Poziom botów: " + Bot.DifficultyName((int)difficulty) + ", tur: " + game.State.turn + ".");
Console.WriteLine(game.State.phase == Phase.Finished ? "Zwycięzca: " + game.Player(game.State.winner).name + "." : "Limit tur — brak zwycięzcy.");
