/*
 * Picks a single action for a computer-controlled player from a PublicView, using one of three
 * difficulty levels. Decide routes to DecideEasy, DecideNormal or DecideHard. Each of these checks
 * the phase in turn: auction bid, reply to a trade, debt rescue, purchase, and finally turn
 * management (redeem, build, offer a trade, leave jail, roll or end). Valuations copy the property
 * array, move ownership in the copy, and compare a score before and after. Spending is capped by a
 * cash floor: Reserve, HardReserve or a fixed 650. A null result means the actor has nothing to do
 * in this phase.
 */
using System;
using System.Linq;

namespace PribeTec.Core;

public static class Bot
{
    /// <summary>
    /// Only 0, 1 and 2 are accepted; DifficultyName and DifficultyDescription map any other value
    /// to the same text as 0.
    /// </summary>
    public static bool ValidDifficulty(int value) => value is >= 0 and <= 2;
    public static string DifficultyName(int value) => value switch { 2 => "Trudny", 1 => "Łatwy", _ => "Normalny" };
    public static string DifficultyDescription(int value) => value switch
    {
        2 => "Ocenia ryzyko opłat, walczy o komplety i negocjuje warunki.",
        1 => "Ostrożne licytacje, wolniejsza rozbudowa i proste wymiany.",
        _ => "Zrównoważone zakupy, rozbudowa i wymiany. Dotychczasowy poziom gry."
    };
    /// <summary>
    /// Cost to lift a mortgage is half the price plus 5% of the price rounded up. For price 150:
    /// 150/2 = 75 (integer division) plus ceil(7.5) = 8, giving 83. The property id is used
    /// directly as an index into fields.
    /// </summary>
    static int Redeem(PublicView v, int id) => v.Economy.fields[id].price / 2 + (int)Math.Ceiling(v.Economy.fields[id].price / 20.0);
    /// <summary>
    /// Filters props, or all properties when props is null, down to those whose field belongs to
    /// the named group.
    /// </summary>
    static PropertyState[] Group(PublicView v, string group, PropertyState[]? props = null) =>
        (props ?? v.Properties).Where(p => v.Economy.fields[p.id].group == group).ToArray();
    /// <summary>
    /// A property can change hands only if it has no group, or if no property in its group has been
    /// built on. The check always reads the live v.Properties, never a projection.
    /// </summary>
    static bool Transferable(PublicView v, PropertyState p) => v.Economy.fields[p.id].group is not { } group || Group(v, group).All(q => q.level == 0);

    /// <summary>
    /// Cash floor for Normal play, based on the rents opponents could charge right now.
    /// </summary>
    public static int Reserve(PublicView v, int actor)
    {
        // Collects the current-level rent of each unmortgaged business owned by someone other than
        // the actor, sorted ascending.
        var effective = v.Properties.Where(p => p.owner >= 0 && p.owner != actor && !p.mortgaged && v.Economy.fields[p.id].type == "business")
            .Select(p => v.Economy.fields[p.id].rents[p.level]).OrderBy(x => x).ToArray();
        // Takes the 70th-percentile rent. With rents [10,20,50,100,200], index (int)3.5 = 3 gives
        // 100, so the floor is 400 + 25 = 425. It is 400 when no such rent exists and never more
        // than 1500.
        return Math.Min(1500, 400 + (effective.Length == 0 ? 0 : effective[(int)(effective.Length * 0.7)] / 4));
    }

    /// <summary>
    /// Heuristic worth of the actor's holdings in props, which defaults to the live board. Passing
    /// a projected array lets callers measure the effect of a hypothetical ownership change.
    /// </summary>
    public static double Value(PublicView v, int actor, PropertyState[]? props = null)
    {
        props ??= v.Properties;
        double score = 0;
        foreach (var group in v.Economy.groups)
        {
            var all = Group(v, group.id, props);
            var owned = all.Where(p => p.owner == actor).ToArray();
            double gross = all.Sum(p => v.Economy.fields[p.id].price);
            // Each owned property counts its price, less the redemption cost if mortgaged, plus
            // half the upgrade spend. For example, level 2 with upgradeCost 100 adds 100.
            score += owned.Sum(p => v.Economy.fields[p.id].price - (p.mortgaged ? Redeem(v, p.id) : 0) + p.level * group.upgradeCost / 2);
            // Partial ownership adds a cubic share of 60% of the group's total price. Owning 2 of
            // 3 in a group worth 600 adds 600 * 0.6 * 8/27 ≈ 106.7.
            score += gross * 0.6 * Math.Pow((double)owned.Length / all.Length, 3);
            // A complete group earns a further 1.2 times its total price on top of the share
            // bonus.
            if (owned.Length == all.Length) score += gross * 1.2;
        }
        foreach (var type in new[] { "transport", "utility" })
        {
            var owned = props.Where(p => p.owner == actor && v.Economy.fields[p.id].type == type).ToArray();
            // Transports and utilities grow quadratically with count. Two transports add 70 * 4 =
            // 280 beyond their prices.
            score += owned.Sum(p => v.Economy.fields[p.id].price - (p.mortgaged ? Redeem(v, p.id) : 0)) + (type == "transport" ? 70 : 80) * owned.Length * owned.Length;
        }
        return score;
    }

    /// <summary>
    /// Highest price the Normal bot will pay for field id. It is the lesser of cash above Reserve
    /// and the Value gained by owning the field unmortgaged, truncated to a multiple of 10 and
    /// clamped at 0. Example: cash 1000, Reserve 425, gain 312.4 → min(575, 312.4) → 310.
    /// </summary>
    public static int Budget(PublicView v, int actor, int id)
    {
        var projected = v.Properties.Select(p => p.Copy()).ToArray();
        // Single throws if the id is absent or appears twice in the properties.
        var p = projected.Single(p => p.id == id);
        p.owner = actor;
        p.mortgaged = false;
        return Math.Max(0, (int)(Math.Min(v.Players[actor].cash - Reserve(v, actor), Value(v, actor, projected) - Value(v, actor)) / 10) * 10);
    }

    /// <summary>
    /// The stored integer is cast straight to the enum, so any value other than Easy or Hard plays
    /// at Normal.
    /// </summary>
    public static BotDecision? Decide(PublicView v, int actor) => Decide(v, actor, (BotDifficulty)v.BotDifficulty);

    public static BotDecision? Decide(PublicView v, int actor, BotDifficulty difficulty) => difficulty switch
    {
        BotDifficulty.Easy => DecideEasy(v, actor),
        BotDifficulty.Hard => DecideHard(v, actor),
        _ => DecideNormal(v, actor)
    };

    /// <summary>
    /// Normal strategy. The phase checks run in a fixed order, and the first one that applies
    /// returns.
    /// </summary>
    static BotDecision? DecideNormal(PublicView v, int actor)
    {
        var me = v.Players[actor];
        if (!me.alive) return null;
        BotDecision action(string kind) => new() { kind = kind, actor = actor };
        if (v.Phase == Phase.Auction)
        {
            var a = v.Auction!;
            // The current leader and anyone who has already passed stay silent.
            if (a.leader == actor || a.passed.Contains(actor)) return null;
            // Amount is always the next step of highBid + 10, even when passing.
            return action(Budget(v, actor, a.field) >= a.highBid + 10 ? "bid" : "pass") with { amount = a.highBid + 10 };
        }
        if (v.Phase == Phase.Trade)
        {
            var o = v.Offer!;
            // Only the two parties may answer, and never the author of the current revision. &&
            // binds before ||.
            if (actor != o.initiator && actor != o.other || actor == o.author) return null;
            var projected = v.Properties.Select(p => p.Copy()).ToArray();
            // give moves from the initiator to the other party, and get moves to the initiator.
            // Both are treated as unmortgaged in the projection.
            foreach (var id in o.terms.give) { var p = projected.Single(p => p.id == id); p.owner = o.other; p.mortgaged = false; }
            foreach (var id in o.terms.get) { var p = projected.Single(p => p.id == id); p.owner = o.initiator; p.mortgaged = false; }
            // Whoever receives mortgaged properties pays to redeem them, and that cost is
            // subtracted from the cash side.
            int redeem = (actor == o.initiator ? o.terms.get : o.terms.give)
                .Where(id => v.Properties.Single(p => p.id == id).mortgaged).Sum(id => Redeem(v, id));
            // A positive terms.cash is paid by the initiator to the other party.
            int cash = (actor == o.initiator ? -o.terms.cash : o.terms.cash) - redeem;
            // Each card received is worth 60, and each card given away costs 60.
            int cards = (actor == o.initiator ? o.terms.getCards.Count - o.terms.giveCards.Count : o.terms.giveCards.Count - o.terms.getCards.Count) * 60;
            // Accepts when the net gain is at least 20 and the cash after the deal stays at or
            // above Reserve.
            bool accept = Value(v, actor, projected) - Value(v, actor) + cash + cards >= 20 && me.cash + cash >= Reserve(v, actor);
            return action(accept ? "accept" : "reject") with { revision = o.revision };
        }
        // Only the debtor acts. It first looks for a sale of a property for cash (debt mode),
        // otherwise it asks for rescue.
        if (v.Phase == Phase.Debt) return v.Debt!.player != actor ? null : FindTrade(v, actor, true) ?? action("rescue");
        if (v.Active != actor) return null;
        if (v.Phase == Phase.Purchase) return action(Budget(v, actor, v.Purchase!.Value) >= v.Economy.fields[v.Purchase.Value].price ? "buy" : "decline");
        if (v.Phase is not (Phase.BeforeRoll or Phase.ExtraRoll or Phase.AfterMove)) return null;
        // funds may be negative, which blocks every redemption and build below.
        int funds = me.cash - Reserve(v, actor);
        // Redeems the cheapest affordable mortgaged property, one per decision.
        var redeemable = v.Properties.Where(p => p.owner == actor && p.mortgaged && Redeem(v, p.id) <= funds)
            .OrderBy(p => v.Economy.fields[p.id].price).FirstOrDefault();
        if (redeemable is not null) return action("redeem") with { field = redeemable.id };
        int bestField = -1; double best = -1;
        foreach (var group in v.Economy.groups)
        {
            var props = Group(v, group.id);
            // Builds only on groups the actor fully owns with nothing mortgaged, and only when
            // funds cover one upgrade.
            if (funds < group.upgradeCost || props.Any(p => p.owner != actor || p.mortgaged)) continue;
            var min = props.Min(p => p.level);
            // Even building: only properties at the group's lowest level below 5 are candidates.
            foreach (var p in props.Where(p => p.level == min && p.level < 5))
            {
                var field = v.Economy.fields[p.id];
                // At level 0 the comparison is against doubled base rent, because PublicRent
                // doubles unbuilt rent on a complete group. With rents 10 → 50 the gain is 30; at
                // upgradeCost 100 the score is 0.3.
                double gain = field.rents[p.level + 1] - field.rents[p.level] * (p.level == 0 ? 2 : 1);
                double score = gain / group.upgradeCost;
                if (score > best) (best, bestField) = (score, p.id);
            }
        }
        if (bestField >= 0) return action("build") with { field = bestField };
        var trade = FindTrade(v, actor, false);
        if (trade is not null) return trade;
        // After moving, nothing but ending the turn is left once building and trading are done.
        if (v.Phase == Phase.AfterMove) return action("end");
        if (me.jailed)
        {
            // Leaving jail early is chosen when at least 8 properties are still unowned. A card is
            // also used once jailAttempts reaches 2.
            bool ownable = v.Properties.Count(p => p.owner < 0) >= 8;
            if ((ownable || me.jailAttempts >= 2) && me.cards.Count > 0) return action("card") with { card = me.cards[0] };
            if (ownable && funds >= v.Economy.jailRelease) return action("payJail");
        }
        return action("roll");
    }

    static BotDecision Action(int actor, string kind, int field = 0) => new() { actor = actor, kind = kind, field = field };

    /// <summary>
    /// Easy strategy: a fixed cash floor of 650, no rent-based valuation, and building only after
    /// moving.
    /// </summary>
    static BotDecision? DecideEasy(PublicView v, int actor)
    {
        var me = v.Players[actor];
        if (!me.alive || v.Phase == Phase.Finished) return null;
        if (v.Phase == Phase.Auction)
        {
            var auction = v.Auction!;
            if (auction.leader == actor || auction.passed.Contains(actor)) return null;
            // Stops highBid + 10 from overflowing int.
            if (auction.highBid > int.MaxValue - 10) return Action(actor, "pass");
            // Bids up to 80% of the price, limited to cash above 650. With cash 1000 and price
            // 200: min(350, 160) = 160.
            int ceiling = Math.Max(0, Math.Min(me.cash - 650, v.Economy.fields[auction.field].price * 4 / 5));
            return Action(actor, ceiling >= auction.highBid + 10 ? "bid" : "pass") with { amount = auction.highBid + 10 };
        }
        if (v.Phase == Phase.Trade) return RespondToTrade(v, actor, false);
        if (v.Phase == Phase.Debt) return v.Debt!.player != actor ? null : Action(actor, "rescue");
        if (v.Active != actor) return null;
        // Buys only if at least 650 remains after paying the price.
        if (v.Phase == Phase.Purchase) return Action(actor, me.cash - v.Economy.fields[v.Purchase!.Value].price >= 650 ? "buy" : "decline");
        if (!ManagementPhase(v.Phase)) return null;
        int funds = me.cash - 650;
        // Takes the first affordable mortgaged property in array order, with no sorting.
        var redeemable = v.Properties.Where(p => p.owner == actor && p.mortgaged && Redeem(v, p.id) <= funds).FirstOrDefault();
        if (redeemable is not null) return Action(actor, "redeem", redeemable.id);
        if (v.Phase == Phase.AfterMove)
        {
            int free = v.Properties.Count(p => p.owner < 0);
            // Target build level depends on unowned properties: more than 8 → 1, none → 5,
            // otherwise 3.
            int target = free > 8 ? 1 : free == 0 ? 5 : 3;
            foreach (var group in v.Economy.groups)
            {
                var props = Group(v, group.id);
                if (props.Any(p => p.owner != actor || p.mortgaged)) continue;
                int lowest = props.Min(p => p.level);
                // Needs funds for lowestLevel + 2 upgrades before building one. At level 0 with
                // cost 100 that is 200. It builds on the first property at the lowest level.
                if (lowest < target && funds >= group.upgradeCost * (lowest + 2))
                    return Action(actor, "build", props.First(p => p.level == lowest).id);
            }
        }
        return EasyLateTrade(v, actor) ?? FinishManagement(v, actor, funds, false);
    }
    /// <summary>
    /// Late-game Easy offer, tried only when at most 6 properties are unowned. It keeps the pairing
    /// FindTrade chose but reprices the cash using EasyValue.
    /// </summary>
    static BotDecision? EasyLateTrade(PublicView v, int actor)
    {
        if (v.Properties.Count(p => p.owner < 0) > 6) return null;
        var trade = FindTrade(v, actor, false);
        if (trade is null) return null;
        var terms = trade.terms;
        // Cash is zeroed so both gains measure properties, cards and redemption costs only.
        terms.cash = 0;
        double mine = TradeGain(v, terms, actor, actor, trade.other, false);
        double theirs = TradeGain(v, terms, trade.other, actor, trade.other, false);
        long mineCash = v.Players[actor].cash + TradeCash(v, terms, actor, actor) - 650;
        long theirCash = v.Players[trade.other].cash + TradeCash(v, terms, trade.other, actor) - 650;
        // Lower bound: enough to lift the partner's gain to 20, but no lower than minus the
        // partner's cash above 650. Rounded up to a multiple of 10.
        double minCash = Math.Ceiling(Math.Max(20 - theirs, -theirCash) / 10) * 10;
        // Upper bound: the actor keeps a gain of at least 20 and cash above 650. Rounded down to a
        // multiple of 10.
        double maxCash = Math.Floor(Math.Min(mine - 20, mineCash) / 10) * 10;
        if (minCash > maxCash) return null;
        // Midpoint on the 10 grid. For -50 and 130, 80/20 = 4 gives 40. Math.Round rounds exact
        // halves to even.
        terms.cash = (int)(Math.Round((minCash + maxCash) / 20) * 10);
        if (!AffordableTrade(v, terms, actor, trade.other)) return null;
        return trade;
    }
    static bool ManagementPhase(Phase phase) => phase is Phase.BeforeRoll or Phase.ExtraRoll or Phase.AfterMove;
    /// <summary>
    /// Shared ending for Easy and Hard: end after the move, otherwise try to leave jail, otherwise
    /// roll.
    /// </summary>
    static BotDecision? FinishManagement(PublicView v, int actor, int funds, bool hard)
    {
        var me = v.Players[actor];
        if (v.Phase == Phase.AfterMove) return Action(actor, "end");
        if (me.jailed)
        {
            bool ownable = v.Properties.Count(p => p.owner < 0) >= 8;
            if ((ownable || me.jailAttempts >= 2) && me.cards.Count > 0) return new BotDecision { actor = actor, kind = "card", card = me.cards[0] };
            if (ownable && funds >= v.Economy.jailRelease) return Action(actor, "payJail");
            if (hard) return Action(actor, "roll");
        }
        return Action(actor, "roll");
    }
    /// <summary>
    /// Rent another player would owe now. It is 0 when the property is unowned or mortgaged.
    /// properties lets it be evaluated on a projection.
    /// </summary>
    static int PublicRent(PublicView v, PropertyState property, PropertyState[]? properties = null)
    {
        if (property.owner < 0 || property.mortgaged) return 0;
        var field = v.Economy.fields[property.id];
        properties ??= v.Properties;
        if (field.type == "business")
            return field.rents[property.level] * (property.level == 0 && Group(v, field.group!, properties).All(p => p.owner == property.owner) ? 2 : 1);
        // Counts same-type properties of the owner, mortgaged ones included. The property itself
        // is counted, so count - 1 is a valid index. Any non-business type other than transport
        // uses the utility multiplier times 7.
        int count = properties.Count(p => p.owner == property.owner && v.Economy.fields[p.id].type == field.type);
        return field.type == "transport" ? v.Economy.transportRents[count - 1] : v.Economy.utilityMultipliers[count - 1] * 7;
    }
    /// <summary>
    /// Chance that a two-dice sum equals the forward distance on a board of the given length.
    /// Distance 7 gives 6/36, 2 or 12 give 1/36, and anything else gives 0.
    /// </summary>
    static double LandingChance(int start, int field, int length)
    {
        int distance = (field - start + length) % length;
        return distance is < 2 or > 12 ? 0 : (6 - Math.Abs(7 - distance)) / 36.0;
    }
    /// <summary>
    /// Hard cash floor from the squares 2 to 12 ahead: the charge for each is tax or an opponent's
    /// PublicRent, weighted by its dice probability.
    /// </summary>
    public static int HardReserve(PublicView v, int actor)
    {
        var player = v.Players[actor];
        double expected = 0, worst = 0;
        for (int distance = 2; distance <= 12; distance++)
        {
            // Indexes fields by board position, then finds the property by that field's id.
            var field = v.Economy.fields[(player.position + distance) % v.Economy.fields.Length];
            var property = v.Properties.FirstOrDefault(p => p.id == field.id);
            int amount = field.type == "tax" ? field.amount
                : property is not null && property.owner >= 0 && property.owner != actor ? PublicRent(v, property) : 0;
            expected += amount * (6 - Math.Abs(7 - distance)) / 36.0;
            worst = Math.Max(worst, amount);
        }
        // 260 + 0.95 × expected + 0.18 × worst, capped at 1800. With expected 40 and worst 500:
        // 260 + 38 + 90 = 388.
        return (int)Math.Min(1800, 260 + expected * 0.95 + worst * 0.18);
    }
    /// <summary>
    /// Value plus 16% of the total rent the actor's properties could currently charge.
    /// </summary>
    static double HardValue(PublicView v, int actor, PropertyState[]? properties = null)
    {
        properties ??= v.Properties;
        double income = properties.Where(p => p.owner == actor).Sum(p => PublicRent(v, p, properties));
        return Value(v, actor, properties) + income * 0.16;
    }
    /// <summary>
    /// Simpler score for Easy: prices net of redemption, half the upgrade spend, and 60% of a
    /// group's total price when the actor owns all of it. There is no partial-group or transport
    /// bonus.
    /// </summary>
    static double EasyValue(PublicView v, int actor, PropertyState[] properties)
    {
        double score = properties.Where(p => p.owner == actor).Sum(p => v.Economy.fields[p.id].price - (p.mortgaged ? Redeem(v, p.id) : 0));
        foreach (var group in v.Economy.groups)
        {
            var all = Group(v, group.id, properties);
            score += all.Where(p => p.owner == actor).Sum(p => p.level * group.upgradeCost / 2);
            if (all.All(p => p.owner == actor)) score += all.Sum(p => v.Economy.fields[p.id].price) * 0.6;
        }
        return score;
    }
    /// <summary>
    /// Hard buy or bid limit. It is the HardValue gain plus a bonus for denying a set, capped by a
    /// multiple of the price and by cash above HardReserve, truncated to 10.
    /// </summary>
    static int HardBudget(PublicView v, int actor, int field)
    {
        var projected = v.Properties.Select(p => p.Copy()).ToArray();
        var target = projected.Single(p => p.id == field);
        target.owner = actor;
        target.mortgaged = false;
        double over = HardValue(v, actor, projected) - HardValue(v, actor);
        var auctioned = v.Economy.fields[field];
        bool sweep = auctioned.type == "business" && Group(v, auctioned.group!, projected).All(p => p.owner == actor);
        double marketBonus = 0;
        if (auctioned.type == "business")
            foreach (var opponent in v.Players.Where(p => p.alive && p.id != actor))
            {
                var group = Group(v, auctioned.group!);
                // An opponent holding all but one of the group makes this field a blocker, worth
                // 65% of its price.
                if (group.Count(p => p.owner == opponent.id) == group.Length - 1) marketBonus = Math.Max(marketBonus, auctioned.price * 0.65);
            }
        // Price multiple cap: 3.0 if the field completes the actor's group, 1.8 if it blocks, 1.3
        // otherwise. For price 200 that is 600, 360 or 260.
        double ceiling = auctioned.price * (sweep ? 3.0 : marketBonus > 0 ? 1.8 : 1.3);
        return Math.Max(0, (int)(Math.Min(v.Players[actor].cash - HardReserve(v, actor), Math.Min(over + marketBonus, ceiling)) / 10) * 10);
    }
    /// <summary>
    /// Hard strategy: rent-aware reserves and valuations, landing-weighted building, and
    /// counter-offers.
    /// </summary>
    static BotDecision? DecideHard(PublicView v, int actor)
    {
        var me = v.Players[actor];
        if (!me.alive || v.Phase == Phase.Finished) return null;
        if (v.Phase == Phase.Auction)
        {
            var auction = v.Auction!;
            if (auction.leader == actor || auction.passed.Contains(actor)) return null;
            if (auction.highBid > int.MaxValue - 10) return Action(actor, "pass");
            return Action(actor, HardBudget(v, actor, auction.field) >= auction.highBid + 10 ? "bid" : "pass") with { amount = auction.highBid + 10 };
        }
        if (v.Phase == Phase.Trade) return RespondToTrade(v, actor, true);
        if (v.Phase == Phase.Debt) return v.Debt!.player != actor ? null : HardTrade(v, actor, true) ?? Action(actor, "rescue");
        if (v.Active != actor) return null;
        if (v.Phase == Phase.Purchase) return Action(actor, HardBudget(v, actor, v.Purchase!.Value) >= v.Economy.fields[v.Purchase.Value].price ? "buy" : "decline");
        if (!ManagementPhase(v.Phase)) return null;
        int funds = me.cash - HardReserve(v, actor);
        // Ranks by price-to-redemption ratio, which is close to 1.8 for most prices, plus 2 for a
        // fully owned group, so complete groups come first. Ties go to the lowest id.
        var redeemable = v.Properties.Where(p => p.owner == actor && p.mortgaged && Redeem(v, p.id) <= funds)
            .OrderByDescending(p => (double)v.Economy.fields[p.id].price / Math.Max(1, Redeem(v, p.id)) + (v.Economy.fields[p.id].group is not null && Group(v, v.Economy.fields[p.id].group!).All(q => q.owner == actor) ? 2 : 0))
            .ThenBy(p => p.id).FirstOrDefault();
        if (redeemable is not null) return Action(actor, "redeem", redeemable.id);
        int field = -1; double score = -1;
        foreach (var group in v.Economy.groups)
        {
            var properties = Group(v, group.id);
            if (funds < group.upgradeCost || properties.Any(p => p.owner != actor || p.mortgaged)) continue;
            int lowest = properties.Min(p => p.level);
            foreach (var property in properties.Where(p => p.level == lowest && p.level < 5))
            {
                var destination = v.Economy.fields[property.id];
                double gain = destination.rents[property.level + 1] - destination.rents[property.level] * (property.level == 0 ? 2 : 1);
                // Weights a build by how likely opponents are to land on it. For one free opponent
                // 7 squares away: 0.06 + 6/36 × 2 ≈ 0.393. A jailed opponent counts at 0.5 instead
                // of 2.
                double demand = 0.06 + v.Players.Where(p => p.alive && p.id != actor).Sum(p =>
                    LandingChance(p.position, destination.id, v.Economy.fields.Length) * (p.jailed ? 0.5 : 2));
                double best = gain / group.upgradeCost * demand;
                if (best > score) (score, field) = (best, property.id);
            }
        }
        if (field >= 0) return Action(actor, "build", field);
        return HardTrade(v, actor, false) ?? FinishManagement(v, actor, funds, true);
    }
    /// <summary>
    /// Projection of the board after a trade: give goes to other, get goes to initiator, and both
    /// are unmortgaged.
    /// </summary>
    static PropertyState[] AfterTrade(PublicView v, TradeTerms terms, int initiator, int other)
    {
        var projected = v.Properties.Select(p => p.Copy()).ToArray();
        foreach (var id in terms.give) { var p = projected.Single(p => p.id == id); p.owner = other; p.mortgaged = false; }
        foreach (var id in terms.get) { var p = projected.Single(p => p.id == id); p.owner = initiator; p.mortgaged = false; }
        return projected;
    }
    /// <summary>
    /// Cash change for actor: the initiator pays terms.cash, the other party receives it, and each
    /// side pays redemption on mortgaged properties it receives. long keeps the negation within
    /// range.
    /// </summary>
    static long TradeCash(PublicView v, TradeTerms terms, int actor, int initiator)
    {
        int redeem = (actor == initiator ? terms.get : terms.give).Where(id => v.Properties.Single(p => p.id == id).mortgaged).Sum(id => Redeem(v, id));
        return (actor == initiator ? -(long)terms.cash : terms.cash) - redeem;
    }
    /// <summary>
    /// Both parties must end with cash from 0 to int.MaxValue. During debt, the debtor's cash after
    /// the trade must be strictly higher than now.
    /// </summary>
    static bool AffordableTrade(PublicView v, TradeTerms terms, int initiator, int other)
    {
        long openingCash = v.Players[initiator].cash + TradeCash(v, terms, initiator, initiator);
        long responderCash = v.Players[other].cash + TradeCash(v, terms, other, initiator);
        if (openingCash < 0 || responderCash < 0 || openingCash > int.MaxValue || responderCash > int.MaxValue) return false;
        return v.Debt is null || (v.Debt.player == initiator ? openingCash : responderCash) > v.Players[v.Debt.player].cash;
    }
    /// <summary>
    /// Net worth of a trade to actor: change in holdings plus cash change plus 60 per card.
    /// </summary>
    static double TradeGain(PublicView v, TradeTerms terms, int actor, int initiator, int other, bool hard)
    {
        var properties = AfterTrade(v, terms, initiator, other);
        double holdings = hard ? HardValue(v, actor, properties) - HardValue(v, actor)
            : EasyValue(v, actor, properties) - EasyValue(v, actor, v.Properties);
        int cards = (actor == initiator ? terms.getCards.Count - terms.giveCards.Count : terms.giveCards.Count - terms.getCards.Count) * 60;
        return holdings + TradeCash(v, terms, actor, initiator) + cards;
    }
    /// <summary>
    /// Base requirement of 30. If the trade completes a group for the opponent while completing
    /// none for actor, 25% of the opponent's gain is added. An opponent gain of 400 raises it to
    /// 130.
    /// </summary>
    static double HardTradeThreshold(PublicView v, TradeTerms terms, int actor, int initiator, int other)
    {
        int opponent = actor == initiator ? other : initiator;
        var after = AfterTrade(v, terms, initiator, other);
        bool blocks = v.Economy.groups.Any(g => !Group(v, g.id).All(p => p.owner == opponent) && Group(v, g.id, after).All(p => p.owner == opponent));
        bool prevents = v.Economy.groups.Any(g => !Group(v, g.id).All(p => p.owner == actor) && Group(v, g.id, after).All(p => p.owner == actor));
        double opponentGain = Math.Max(0, HardValue(v, opponent, after) - HardValue(v, opponent) + TradeCash(v, terms, opponent, initiator));
        return 30 + (blocks && !prevents ? opponentGain * 0.25 : 0);
    }
    static BotDecision? RespondToTrade(PublicView v, int actor, bool hard)
    {
        var o = v.Offer!; if (actor != o.initiator && actor != o.other || actor == o.author) return null;
        var me = v.Players[actor];
        // A debtor gives up its cash floor so that it can accept any deal that raises money.
        int preservedCash = v.Debt?.player == actor ? 0 : hard ? HardReserve(v, actor) : 650;
        double approvalThreshold = hard ? HardTradeThreshold(v, o.terms, actor, o.initiator, o.other) : 20;
        double gain = TradeGain(v, o.terms, actor, o.initiator, o.other, hard);
        long resultingCash = me.cash + TradeCash(v, o.terms, actor, o.initiator);
        bool affordable = AffordableTrade(v, o.terms, o.initiator, o.other);
        var response = Action(actor, affordable && gain >= approvalThreshold && resultingCash >= preservedCash ? "accept" : "reject") with { revision = o.revision };
        // Hard counters only as the receiving party answering the initiator's own revision.
        if (response.kind == "reject" && hard && actor == o.other && o.author == o.initiator)
        {
            var terms = o.terms.Copy();
            // Asks for the larger shortfall, in gain or in cash, rounded up to 10 and at least 10.
            // A threshold of 30 against a gain of 12 asks for 20 more. Since positive cash flows
            // to the other party, the raise favours the actor.
            double change = Math.Ceiling(Math.Max(approvalThreshold - gain, preservedCash - resultingCash) / 10) * 10;
            double proposedCash = terms.cash + Math.Max(10, change);
            // Ignore counters that require more cash than the protocol can represent.
            if (proposedCash >= int.MinValue && proposedCash <= int.MaxValue)
            {
                terms.cash = (int)proposedCash;
                // The counter is sent only if it passes the same affordability, threshold and
                // cash-floor checks as an acceptance.
                if (AffordableTrade(v, terms, o.initiator, o.other) && TradeGain(v, terms, actor, o.initiator, o.other, true) >= HardTradeThreshold(v, terms, actor, o.initiator, o.other)
                    && me.cash + TradeCash(v, terms, actor, o.initiator) >= preservedCash)
                    response = response with { kind = "counter", terms = terms };
            }
        }
        return response;
    }
    /// <summary>
    /// Hard filter over FindTrade. The offer must be affordable and keep HardReserve, or 0 in debt.
    /// Outside debt it must also meet HardTradeThreshold.
    /// </summary>
    static BotDecision? HardTrade(PublicView v, int actor, bool debt)
    {
        var trade = FindTrade(v, actor, debt);
        if (trade is null) return null;
        long cash = v.Players[actor].cash + TradeCash(v, trade.terms, actor, actor);
        if (!AffordableTrade(v, trade.terms, actor, trade.other) || cash < (debt ? 0 : HardReserve(v, actor))) return null;
        if (!debt && TradeGain(v, trade.terms, actor, actor, trade.other, true) < HardTradeThreshold(v, trade.terms, actor, actor, trade.other)) return null;
        return trade;
    }
    /// <summary>
    /// Searches one-for-one deals with every living partner not listed in DeclinedPairs under
    /// "actor:partner". Outside debt it targets a partner's business that would complete the
    /// actor's group, paired with a cash-only offer or with one of the actor's properties from
    /// another group. In debt it only sells each transferable property for cash. All scoring uses
    /// Value, whatever the difficulty.
    /// </summary>
    static BotDecision? FindTrade(PublicView v, int actor, bool debt)
    {
        BotDecision? best = null; double bestScore = double.MinValue;
        var partners = v.Players.Where(p => p.alive && p.id != actor &&
            !v.DeclinedPairs.Contains(actor + ":" + p.id));
        foreach (var partner in partners)
        {
            // In debt there is no target, so a single null stands in for one iteration.
            var properties = debt
                ? new PropertyState?[] { null }
                : v.Properties.Where(p => p.owner == partner.id && v.Economy.fields[p.id].type == "business" && Transferable(v, p) &&
                    Group(v, v.Economy.fields[p.id].group!).Count(p => p.owner == actor) == Group(v, v.Economy.fields[p.id].group!).Length - 1).ToArray();
            foreach (var target in properties)
            {
                var gives = v.Properties.Where(p => p.owner == actor && Transferable(v, p) && (target is null || v.Economy.fields[p.id].group != v.Economy.fields[target.id].group))
                    .Cast<PropertyState?>();
                // Outside debt, a cash-only offer with nothing given is tried first.
                if (!debt) gives = new PropertyState?[] { null }.Concat(gives);
                foreach (var give in gives)
                {
                    var projected = v.Properties.Select(p => p.Copy()).ToArray();
                    if (target is not null)
                    {
                        var p = projected.Single(p => p.id == target.id);
                        p.owner = actor;
                        p.mortgaged = false;
                    }
                    if (give is not null)
                    {
                        var p = projected.Single(p => p.id == give.id);
                        p.owner = partner.id;
                        p.mortgaged = false;
                    }
                    // The actor redeems a mortgaged target, and the partner redeems a mortgaged
                    // give.
                    int targetRedeem = target is { mortgaged: true } ? Redeem(v, target.id) : 0;
                    int giveRedeem = give is { mortgaged: true } ? Redeem(v, give.id) : 0;
                    double gain = Value(v, actor, projected) - Value(v, actor) - targetRedeem;
                    double giving = Value(v, partner.id, projected) - Value(v, partner.id) - giveRedeem;
                    // Searching against the responder's reserve prevents AI-to-AI deals
                    // that the local recipient would immediately reject.
                    double minCash = Math.Ceiling(Math.Max(20 - giving, -(partner.cash - Reserve(v, partner.id) - giveRedeem)) / 10) * 10;
                    // In debt the cap is negative: the actor must receive at least 85% of the
                    // property's net price, and at least 10. Price 200 unmortgaged gives -170.
                    double maxPayment = Math.Floor(Math.Min(debt ? -Math.Max(10, (v.Economy.fields[give!.id].price - giveRedeem) * 0.85) : gain - 20,
                        v.Players[actor].cash - (debt ? 0 : Reserve(v, actor)) - targetRedeem) / 10) * 10;
                    if (minCash > maxPayment) continue;
                    // Midpoint on the 10 grid, where a negative cash means the partner pays the
                    // actor. For -200 and -170: -18.5 rounds to even → -180.
                    int cash = (int)(Math.Round((minCash + maxPayment) / 20) * 10);
                    // Debt prefers the largest payment received. Otherwise it prefers the largest
                    // combined gain for both sides.
                    double score = debt ? -cash : gain + giving;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        var terms = new TradeTerms { cash = cash };
                        if (target is not null) terms.get.Add(target.id);
                        if (give is not null) terms.give.Add(give.id);
                        // The actor is always the initiator: get holds the target it receives, and
                        // give holds its own property.
                        best = new BotDecision { actor = actor, other = partner.id, kind = "offer", terms = terms };
                    }
                }
            }
        }
        return best;
    }
}
