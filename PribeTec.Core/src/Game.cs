/*
 * Runs one match of a property-trading board game on a 40-square board. Every rule lives in
 * `Game`, and every mutable value lives in the `GameState` it wraps. Each public action first
 * checks actor and phase through `Require`, which throws `InvalidOperationException` with a
 * player-facing message, and only then changes state. Rolls and card effects do not act at once:
 * they queue `PendingStep` entries in `State.steps`, and `Pump` drains that queue while the phase
 * is `Resolving`. The queue pauses when a step hands control to a decision (purchase, auction,
 * debt, trade), and `Buy`, `Bid`, `Pass`, `Tick`, debt payment or trade closing call `Resume` to
 * continue it. Money moved through `Bank` is summed in `bankFlow`, so `Validate` can check that
 * total cash equals the starting money plus that flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeTec.Core
{
    public sealed class Game
    {
        /// <summary>
        /// Optional injected randomness. When it is null, dice and shuffles come from
        /// `RandomStream`, driven by the `uint` states kept in `State`, so a saved game continues
        /// the same sequence after loading.
        /// </summary>
        private readonly IRandomSource? random;

        public Economy Rules { get; }
        public GameState State { get; }
        public bool IsPresentation { get; }

        /// <summary>
        /// With an injected source, the `ref` state is left untouched, so `diceState` and
        /// `utilityState` only advance on the seeded path.
        /// </summary>
        private int Die(ref uint state) => random != null ? random.Next(6) + 1 : RandomStream.Die(ref state);

        /// <summary>
        /// Starts a new match for `count` players. Seat 0 takes the human name, and the remaining
        /// seats take fixed bot names. Three separate seeded streams are derived from `seed` by XOR
        /// with different constants: one for the main dice, one for the extra utility roll and one
        /// for deck shuffling. This keeps, for example, a card shuffle from shifting later dice
        /// rolls.
        /// </summary>
        public Game(Economy rules, string human, int count, uint seed, bool allBots = false, IRandomSource? random = null, int botDifficulty = 0)
        {
            this.random = random;
            // The rules are checked before any state is built, so invalid rules throw without
            // leaving a half-made game.
            rules.Validate();
            Require(count >= 2 && count <= 6, "Wybierz od 2 do 6 graczy.");
            Require(Bot.ValidDifficulty(botDifficulty), "Niepoprawny poziom trudności botów.");
            Rules = rules;
            State = new GameState
            {
                economyVersion = rules.version, botDifficulty = botDifficulty,
                diceState = seed ^ 0x517CC1B7, utilityState = seed ^ 0x9E3779B9, phase = Phase.BeforeRoll
            };
            // Six names cover the largest allowed `count`. A blank human name falls back to a
            // default, and a non-blank one is trimmed.
            var names = new[] { string.IsNullOrWhiteSpace(human) ? "Gracz" : human.Trim(), "Maja", "Kuba", "Ola", "Tomek", "Lena" };
            for (var i = 0; i < count; i++)
            {
                // Only seat 0 is human, unless `allBots` makes every seat a bot. Player ids equal
                // their list positions, which `Player(id)` relies on.
                State.players.Add(new PlayerState { id = i, name = names[i], cash = rules.startMoney, bot = allBots || i > 0 });
                // `order` maps seat index to player id. `State.seat` indexes into it, and
                // `NextTurn` walks it cyclically.
                State.order.Add(i);
            }
            // Only fields with a positive price get a `PropertyState`, so `Property(id)` throws
            // for squares such as taxes or cards.
            foreach (var field in rules.fields.Where(f => f.price > 0)) State.properties.Add(new PropertyState { id = field.id });
            var deckState = seed ^ 0x85EBCA6Bu;
            foreach (var deckDefinition in rules.decks)
            {
                var deck = new DeckState { id = deckDefinition.id, cards = deckDefinition.cards.Select(card => card.id).ToList() };
                // The injected-source branch below is a Fisher–Yates shuffle: walking from the
                // last card down to index 1, each card swaps with an index drawn by `Next(i + 1)`.
                if (random == null) RandomStream.Shuffle(deck.cards, ref deckState);
                else
                    for (var i = deck.cards.Count - 1; i > 0; i--)
                    {
                        var other = random.Next(i + 1);
                        (deck.cards[i], deck.cards[other]) = (deck.cards[other], deck.cards[i]);
                    }
                // Deck order is the draw order. `Draw` takes index 0 and returns most cards to the
                // end.
                State.decks.Add(deck);
            }
            Log("Nowa partia — " + count + " graczy, po " + rules.startMoney + " zł.");
        }

        /// <summary>
        /// Restores a saved match. The save must carry format 1 and the same economy version as
        /// `rules`, and must pass the full `Validate` invariant check before play continues.
        /// </summary>
        public Game(Economy rules, GameState saved, IRandomSource? random = null)
        {
            this.random = random;
            rules.Validate();
            Rules = rules;
            State = saved;
            Require(saved != null && saved.format == 1 && saved.economyVersion == rules.version, "Zapis pochodzi z innej wersji gry.");
            Validate();
            // A state saved in the middle of step resolution still has queued steps. Pumping here
            // runs them until the game waits on a player decision again.
            if (State.phase == Phase.Resolving) Pump();
        }

        /// <summary>
        /// Builds a display-only game over a snapshot, without checking rules or state and with no
        /// injected randomness. `IsPresentation` makes `Surrender` refuse to run on it.
        /// </summary>
        internal Game(Economy rules, GameState snapshot, bool presentation)
        {
            Require(Bot.ValidDifficulty(snapshot.botDifficulty), "Niepoprawny poziom trudności botów.");
            Rules = rules; State = snapshot; IsPresentation = presentation;
        }

        /// <summary>
        /// Builds a snapshot for callers. Auction, debt and offer are rebuilt as new objects here,
        /// and the auction's passed list is a new list, so changing them in the view does not reach
        /// `State`. `Economy` is handed over by reference.
        /// </summary>
        public PublicView View() => new PublicView
        {
            Economy = Rules,
            Players = State.players.Select(p => p.Copy()).ToArray(),
            Properties = State.properties.Select(p => p.Copy()).ToArray(),
            Phase = State.phase,
            Active = State.active,
            BotDifficulty = State.botDifficulty,
            Auction = State.auction == null ? null : new AuctionState { field = State.auction.field, highBid = State.auction.highBid, leader = State.auction.leader, elapsed = State.auction.elapsed, remaining = State.auction.remaining, passed = new List<int>(State.auction.passed) },
            Purchase = State.purchase,
            Debt = State.debt == null ? null : new DebtState { player = State.debt.player, creditor = State.debt.creditor, amount = State.debt.amount, reason = State.debt.reason },
            DeclinedPairs = State.declinedPairs.ToArray(),
            Offer = State.offer == null ? null : new OfferState { initiator = State.offer.initiator, other = State.offer.other, author = State.offer.author, revision = State.offer.revision, returnPhase = State.offer.returnPhase, remaining = State.offer.remaining, terms = State.offer.terms.Copy() }
        };

        /// <summary>
        /// Indexing by id works because `Validate` requires player ids to be exactly 0..Count-1 in
        /// list order.
        /// </summary>
        public PlayerState Player(int id) { Require(id >= 0 && id < State.players.Count, "Nieznany gracz."); return State.players[id]; }
        /// <summary>
        /// Throws for any field id without a `PropertyState`, that is, any field whose price is not
        /// positive.
        /// </summary>
        public PropertyState Property(int id) { var p = State.properties.FirstOrDefault(f => f.id == id); Require(p != null, "To pole nie jest własnością."); return p!; }
        /// <summary>
        /// Looks up each property's field by `Rules.fields[p.id]`, which relies on a field's index
        /// in `fields` matching its id.
        /// </summary>
        public IEnumerable<PropertyState> Group(string group) => State.properties.Where(p => Rules.fields[p.id].group == group);
        /// <summary>
        /// A null group (transport or utility fields) never counts as complete. Otherwise every
        /// property in the group must belong to `player`.
        /// </summary>
        public bool Complete(int player, string group) => group != null && Group(group).All(p => p.owner == player);
        /// <summary>
        /// A player may manage assets as the active player in `BeforeRoll`, `ExtraRoll` or
        /// `AfterMove`, or as the debtor during `Debt`. Auctions, trades and purchases block
        /// management.
        /// </summary>
        public bool Manageable(int actor) => Player(actor).alive && ((State.active == actor && (State.phase == Phase.BeforeRoll || State.phase == Phase.ExtraRoll || State.phase == Phase.AfterMove)) || (State.phase == Phase.Debt && State.debt!.player == actor));
        /// <summary>
        /// A property with buildings anywhere in its group cannot be traded or mortgaged, even if
        /// that property itself has level 0.
        /// </summary>
        public bool Transferable(int id) { var f = Rules.fields[id]; return f.group == null || Group(f.group).All(p => p.level == 0); }
        /// <summary>
        /// Half the price plus 5% of the price rounded up. For example, price 150 gives 75 +
        /// ceil(7.5) = 83, and price 220 gives 110 + 11 = 121.
        /// </summary>
        public int RedeemCost(int id) => Rules.fields[id].price / 2 + (int)Math.Ceiling(Rules.fields[id].price / 20d);

        /// <summary>
        /// Returns the rent owed on field `id`. `dice` matters only for utilities.
        /// </summary>
        public int Rent(int id, int dice)
        {
            var p = Property(id);
            var f = Rules.fields[id];
            // Bank-owned and mortgaged properties charge nothing.
            if (p.owner < 0 || p.mortgaged) return 0;
            // A business charges its rent for the current level. The rent is doubled only when the
            // property is undeveloped and the owner holds the whole group.
            if (f.type == "business") return f.rents![p.level] * (p.level == 0 && Complete(p.owner, f.group!) ? 2 : 1);
            // Counts every property the owner has of this type, mortgaged ones included, so owning
            // 2 transports uses `transportRents[1]`.
            var owned = State.properties.Count(q => q.owner == p.owner && Rules.fields[q.id].type == f.type);
            // Any non-business, non-transport type is priced as a utility: a dice sum of 7 with 2
            // utilities owned costs 7 × `utilityMultipliers[1]`.
            return f.type == "transport" ? Rules.transportRents[owned - 1] : dice * Rules.utilityMultipliers[owned - 1];
        }

        /// <summary>
        /// Rolls two dice for the active player and queues the resulting steps.
        /// </summary>
        public void Roll(int actor)
        {
            Active(actor);
            Require(State.phase == Phase.BeforeRoll || State.phase == Phase.ExtraRoll, "Teraz nie można rzucać.");
            var p = Player(actor);
            // Both dice come from the same stream, first `d1` and then `d2`. The sum is kept for
            // rent on utilities reached by a normal move.
            var d1 = Die(ref State.diceState); var d2 = Die(ref State.diceState);
            State.lastDie1 = d1; State.lastDie2 = d2;
            // The phase must be `Resolving` before steps are queued, or the closing `Pump` would
            // do nothing.
            State.phase = Phase.Resolving;
            Log(p.name + ": rzut " + d1 + " + " + d2 + ".");
            // While jailed, every roll counts as an attempt. Doubles release the player and move
            // them by the sum, but with no extra roll.
            if (p.jailed)
            {
                p.jailAttempts++;
                if (d1 == d2) { p.jailed = false; p.jailAttempts = 0; AddMove(actor, d1 + d2, false); }
                else if (p.jailAttempts == 3)
                {
                    State.steps.Add(new PendingStep(StepKind.Payment, actor, Rules.jailRelease, -1, false, "Trzecia próba wyjścia z więzienia"));
                    State.steps.Add(new PendingStep(StepKind.ReleaseAndMove, actor, d1 + d2, -1, false, null));
                    State.steps.Add(new PendingStep(StepKind.FinishMove, actor));
                }
                else State.steps.Add(new PendingStep(StepKind.FinishMove, actor));
            }
            else
            {
                // The doubles streak resets on any non-double, and `NextTurn` resets it at the
                // start of each turn.
                State.doubles = d1 == d2 ? State.doubles + 1 : 0;
                // A third double in a row sends the player to jail without moving. `GoToJail`
                // leaves `jailAttempts` at 0, which `FinishMove` reads as "just jailed", so the
                // turn ends.
                if (State.doubles == 3) { GoToJail(actor); State.steps.Add(new PendingStep(StepKind.FinishMove, actor)); }
                else AddMove(actor, d1 + d2, d1 == d2);
            }
            Pump();
        }

        /// <summary>
        /// Queues a move followed by the turn's finishing step. The move later prepends its `Land`
        /// step, so landing resolves before `FinishMove`. `bonus` grants the extra roll for
        /// doubles.
        /// </summary>
        private void AddMove(int actor, int distance, bool bonus)
        {
            State.steps.Add(new PendingStep(StepKind.Move, actor, distance, -1, false, null));
            State.steps.Add(new PendingStep(StepKind.FinishMove, actor, 0, -1, bonus, null));
        }

        /// <summary>
        /// Only allowed before the first roll of a turn, and only with enough cash. No debt path
        /// exists here, and the phase stays `BeforeRoll`, so the player then rolls normally.
        /// </summary>
        public void PayJail(int actor)
        {
            Active(actor);
            var p = Player(actor);
            Require(State.phase == Phase.BeforeRoll && p.jailed && p.cash >= Rules.jailRelease, "Nie można opłacić wyjścia.");
            Bank(actor, -Rules.jailRelease); p.jailed = false; p.jailAttempts = 0;
            Log(p.name + " opłaca wyjście z więzienia.");
        }

        public void UseJailCard(int actor, string card)
        {
            Active(actor);
            var p = Player(actor);
            Require(State.phase == Phase.BeforeRoll && p.jailed && p.cards.Contains(card), "Nie można użyć tej karty.");
            p.cards.Remove(card);
            // The owning deck is found by the card id's first character. The card goes back to the
            // end of that deck.
            State.decks.Single(d => d.id == card[..1]).cards.Add(card);
            p.jailed = false; p.jailAttempts = 0;
            Log(p.name + " wykorzystuje kartę wyjścia.");
        }

        /// <summary>
        /// Ends the turn. `ExtraRoll` is excluded, so a player who rolled doubles must roll again
        /// before ending.
        /// </summary>
        public void EndTurn(int actor)
        {
            Active(actor);
            Require(State.phase == Phase.AfterMove, "Najpierw rozpatrz ruch i wszystkie rzuty.");
            NextTurn();
        }

        /// <summary>
        /// Moves play to the next living player. A winner check comes first, so a finished game is
        /// not advanced.
        /// </summary>
        private void NextTurn()
        {
            if (CheckWinner()) return;
            do
            {
                // Advances cyclically through `order`, skipping players who are no longer alive.
                State.seat = (State.seat + 1) % State.order.Count;
            } while (!Player(State.order[State.seat]).alive);
            State.active = State.order[State.seat]; State.turn++; State.doubles = 0; State.phase = Phase.BeforeRoll;
            // Refusals from this turn's trade talks are forgotten, so the same pairs may negotiate
            // again next turn.
            State.declinedPairs.Clear();
        }

        /// <summary>
        /// Buys the field that triggered `Purchase` at list price. There is no debt path: a player
        /// without enough cash must decline and let the field go to auction.
        /// </summary>
        public void Buy(int actor)
        {
            Active(actor);
            Require(State.phase == Phase.Purchase, "Brak zakupu do rozpatrzenia.");
            var f = Rules.fields[State.purchase];
            Require(Player(actor).cash >= f.price, "Za mało gotówki. Wybierz licytację.");
            Property(f.id).owner = actor; Bank(actor, -f.price);
            Log(Player(actor).name + " kupuje " + f.name + " za " + f.price + " zł.");
            // Clearing the purchase and resuming lets the remaining queued steps, such as
            // `FinishMove`, run.
            State.purchase = -1; Resume();
        }

        public void DeclinePurchase(int actor)
        {
            Active(actor);
            Require(State.phase == Phase.Purchase, "Brak zakupu do rozpatrzenia.");
            var id = State.purchase; State.purchase = -1; StartAuction(id);
        }

        /// <summary>
        /// A winner check runs first, because this can also be reached from queued auction steps
        /// after bankruptcies.
        /// </summary>
        private void StartAuction(int id)
        {
            if (CheckWinner()) return;
            State.phase = Phase.Auction;
            State.auction = new AuctionState { field = id };
            // The auction starts with no leader and `highBid` at 0, so `Bid`'s +10 rule makes 10
            // the smallest first bid.
            Log("Licytacja: " + Rules.fields[id].name + ". Cena startowa: 10 zł.");
        }

        /// <summary>
        /// Any living player may bid, not only the active one, unless they have passed or already
        /// lead.
        /// </summary>
        public void Bid(int actor, int amount)
        {
            Require(State.phase == Phase.Auction && Player(actor).alive, "Brak aktywnej licytacji.");
            var a = State.auction!;
            Require(!a.passed.Contains(actor) && a.leader != actor, "Nie możesz teraz podbić.");
            // Each bid must beat the high bid by at least 10 and be covered by the bidder's own
            // cash.
            Require(amount >= a.highBid + 10 && amount <= Player(actor).cash, "Przebij o co najmniej 10 zł, używając własnej gotówki.");
            // After a bid, at least 10 seconds stay on the clock, without running past 120 seconds
            // total. For example, elapsed 115 with 3 left gives min(5, 10) = 5, and elapsed 30
            // with 25 left keeps 25.
            a.highBid = amount; a.leader = actor; a.remaining = Math.Min(120 - a.elapsed, Math.Max(a.remaining, 10));
            Log(Player(actor).name + " licytuje " + amount + " zł.");
            TryCloseAuction();
        }

        public void Pass(int actor)
        {
            Require(State.phase == Phase.Auction && Player(actor).alive, "Brak aktywnej licytacji.");
            var a = State.auction!;
            // The current leader cannot pass, and no one can pass twice.
            Require(a.leader != actor && !a.passed.Contains(actor), "Nie możesz teraz spasować.");
            a.passed.Add(actor); TryCloseAuction();
        }

        private void TryCloseAuction()
        {
            var a = State.auction!;
            // The auction closes once every living player other than the leader has passed. With
            // no leader (-1), every living player must have passed.
            if (State.players.Where(p => p.alive && p.id != a.leader).All(p => a.passed.Contains(p.id))) CloseAuction();
        }

        /// <summary>
        /// Hands the field to the leader at the high bid, or leaves it with the bank if no one bid.
        /// Then the queued steps resume.
        /// </summary>
        private void CloseAuction()
        {
            var a = State.auction!;
            // The bid was checked against the leader's cash when placed.
            if (a.leader >= 0) { Property(a.field).owner = a.leader; Bank(a.leader, -a.highBid); Log(Player(a.leader).name + " wygrywa licytację: " + a.highBid + " zł."); }
            else Log("Brak ofert. Pole pozostaje w banku.");
            State.auction = null; Resume();
        }

        /// <summary>
        /// Advances the auction or offer timers by a finite, non-negative number of seconds. Every
        /// other phase ignores time.
        /// </summary>
        public void Tick(double seconds)
        {
            Require(!double.IsNaN(seconds) && !double.IsInfinity(seconds) && seconds >= 0, "Niepoprawny czas.");
            if (State.phase == Phase.Auction)
            {
                var a = State.auction!;
                a.elapsed += seconds; a.remaining -= seconds;
                // Closes on whichever comes first: the per-bid countdown or 120 seconds total.
                if (a.remaining <= 0 || a.elapsed >= 120) CloseAuction();
            }
            else if (State.phase == Phase.Trade)
            {
                State.offer!.remaining -= seconds;
                // An expired offer closes like a rejection, recording the pair as declined for
                // this turn.
                if (State.offer.remaining <= 0) CloseOffer("Oferta wygasła.");
            }
        }

        /// <summary>
        /// Adds one upgrade level. Building needs the full group with no mortgages, and is not
        /// allowed while paying a debt.
        /// </summary>
        public void Build(int actor, int id)
        {
            Require(Manageable(actor) && State.phase != Phase.Debt, "Nie można teraz inwestować.");
            var p = Property(id);
            var f = Rules.fields[id];
            Require(f.type == "business" && Complete(actor, f.group!) && Group(f.group!).All(q => !q.mortgaged), "Potrzebujesz pełnej grupy bez zastawów.");
            var cost = Rules.groups.Single(g => g.id == f.group).upgradeCost;
            // Building must stay even: only a property at the group's lowest level can be raised.
            // Levels 1, 1, 0 allow building only on the 0.
            Require(p.level < Rules.maxLevel && p.level == Group(f.group!).Min(q => q.level) && Player(actor).cash >= cost, "Buduj równomiernie; sprawdź gotówkę i poziom.");
            Bank(actor, -cost); p.level++;
            Log(f.name + ": rozwój do poziomu " + p.level + ".");
        }

        /// <summary>
        /// Sells one level back for half the group's upgrade cost, rounded down. This is allowed
        /// during `Debt`, after which `TryPayDebt` may settle the debt.
        /// </summary>
        public void SellLevel(int actor, int id)
        {
            Require(Manageable(actor), "Nie możesz teraz zarządzać.");
            var p = Property(id);
            var f = Rules.fields[id];
            // Selling mirrors building: only a property at the group's highest level can drop.
            Require(p.owner == actor && p.level > 0 && p.level == Group(f.group!).Max(q => q.level), "Sprzedawaj równomiernie od najwyższego poziomu.");
            var refund = Rules.groups.Single(g => g.id == f.group).upgradeCost / 2;
            p.level--; Bank(actor, refund);
            Log(f.name + ": sprzedaż poziomu za " + refund + " zł.");
            TryPayDebt();
        }

        /// <summary>
        /// Mortgaging pays half the price, rounded down. `Transferable` demands that the whole
        /// group has no buildings first.
        /// </summary>
        public void Mortgage(int actor, int id)
        {
            Require(Manageable(actor), "Nie możesz teraz zarządzać.");
            var p = Property(id);
            Require(p.owner == actor && !p.mortgaged && Transferable(id), "Najpierw sprzedaj ulepszenia w całej grupie.");
            p.mortgaged = true; Bank(actor, Rules.fields[id].price / 2);
            Log("Zastaw: " + Rules.fields[id].name + ".");
            // During `Debt`, the new cash may now cover the debt, which `TryPayDebt` settles and
            // resumes.
            TryPayDebt();
        }

        /// <summary>
        /// Lifting a mortgage costs `RedeemCost`, and is blocked while a debt is pending.
        /// </summary>
        public void Redeem(int actor, int id)
        {
            Require(Manageable(actor) && State.phase != Phase.Debt, "Nie możesz teraz wykupić zastawu.");
            var p = Property(id);
            Require(p.owner == actor && p.mortgaged && Player(actor).cash >= RedeemCost(id), "Brak zastawu lub gotówki.");
            Bank(actor, -RedeemCost(id)); p.mortgaged = false;
            Log("Wykup zastawu: " + Rules.fields[id].name + ".");
        }

        /// <summary>
        /// Raises cash for the debtor until the current debt is settled. It sells building levels
        /// first, highest upgrade cost first and ties by id, always at the group maximum. When no
        /// levels remain, it mortgages the cheapest transferable property. With nothing left, the
        /// player goes bankrupt to the creditor.
        /// </summary>
        public void AutoRescue(int actor)
        {
            Require(State.phase == Phase.Debt && State.debt!.player == actor, "Ten gracz nie ma obowiązkowej płatności.");
            var debt = State.debt!;
            // `ReferenceEquals` stops the loop once this debt is cleared, even if resumed steps
            // immediately create a new debt. Each pass removes a level or adds a mortgage, so the
            // loop ends.
            while (State.phase == Phase.Debt && ReferenceEquals(State.debt, debt))
            {
                var building = State.properties.Where(p => p.owner == actor && p.level > 0 && p.level == Group(Rules.fields[p.id].group!).Max(q => q.level)).OrderByDescending(p => Rules.groups.Single(g => g.id == Rules.fields[p.id].group).upgradeCost).ThenBy(p => p.id).FirstOrDefault();
                if (building != null) { SellLevel(actor, building.id); continue; }
                var mortgage = State.properties.Where(p => p.owner == actor && !p.mortgaged && Transferable(p.id)).OrderBy(p => Rules.fields[p.id].price).ThenBy(p => p.id).FirstOrDefault();
                if (mortgage != null) Mortgage(actor, mortgage.id);
                else { Bankrupt(actor, debt.creditor); break; }
            }
        }

        /// <summary>
        /// Charges `amount` from `actor` to `creditor`, with the bank when `creditor` is negative.
        /// Nothing is charged for a zero amount, a dead payer or a dead player creditor.
        /// </summary>
        private void Pay(int actor, int amount, int creditor, string reason)
        {
            if (amount == 0 || !Player(actor).alive) return;
            if (creditor >= 0 && !Player(creditor).alive) return;
            // No partial payment is made. A shortfall records the whole debt and switches to
            // `Debt`, which also stops `Pump`.
            if (Player(actor).cash < amount)
            {
                State.debt = new DebtState { player = actor, amount = amount, creditor = creditor, reason = reason };
                State.phase = Phase.Debt;
                Log(Player(actor).name + ": do zapłaty " + amount + " zł — " + reason + ".");
            }
            else
            {
                TransferCash(actor, creditor, amount);
                Log(Player(actor).name + " płaci " + amount + " zł" + (creditor < 0 ? " do banku" : " graczowi " + Player(creditor).name) + " — " + reason + ".");
            }
        }

        /// <summary>
        /// Settles the pending debt only when the debtor's cash now covers the full amount.
        /// </summary>
        private void TryPayDebt()
        {
            if (State.phase != Phase.Debt || State.debt == null) return;
            var d = State.debt;
            if (Player(d.player).cash < d.amount) return;
            // The debt is cleared before resuming, so the queued steps behind it run with the
            // phase back at `Resolving`.
            State.debt = null;
            TransferCash(d.player, d.creditor, d.amount);
            Log(Player(d.player).name + " spłaca " + d.amount + " zł.");
            Resume();
        }

        /// <summary>
        /// Makes `actor` lose the game to `creditor`, or to the bank when `creditor` is negative.
        /// </summary>
        private void Bankrupt(int actor, int creditor)
        {
            var player = Player(actor);
            // All remaining cash goes to the creditor, even when it is less than the debt.
            TransferCash(actor, creditor, player.cash);
            player.alive = false; State.debt = null;
            var owned = State.properties.Where(q => q.owner == actor).OrderBy(q => q.id).ToArray();
            foreach (var property in owned)
            {
                property.owner = creditor;
                // A player creditor takes properties with their levels and mortgages as they are.
                // The bank takes them back clean, with no buildings and no mortgage.
                if (creditor < 0) { property.mortgaged = false; property.level = 0; }
            }
            foreach (var card in player.cards)
                if (creditor >= 0) Player(creditor).cards.Add(card);
                else State.decks.Single(d => d.id == card[..1]).cards.Add(card);
            player.cards.Clear();
            Log(player.name + " bankrutuje.");
            if (CheckWinner()) return;
            // Bank-owned leftovers are auctioned one by one before any other queued step. The
            // auction steps carry the active player's id, and `Pump` runs them even if that player
            // is dead.
            if (creditor < 0) Prepend(owned.Select(f => new PendingStep(StepKind.Auction, State.active, f.id)).ToArray());
            Resume();
        }

        /// <summary>
        /// Opens trade talks with `other`. The current phase is stored in `returnPhase` and
        /// restored when the offer closes.
        /// </summary>
        public void Offer(int actor, int other, TradeTerms terms)
        {
            Require(Manageable(actor), "Ofertę składa aktywny gracz lub gracz spłacający dług.");
            // The key is ordered "initiator:other", so only the same initiator is blocked from
            // re-offering to the same partner this turn.
            Require(!State.declinedPairs.Contains(actor + ":" + other), "Zakończono już negocjacje z tym graczem w tej turze.");
            ValidateTerms(actor, other, terms);
            // `revision` comes from a game-wide counter. Responses must quote it, so an answer to
            // superseded terms is rejected.
            State.offer = new OfferState { initiator = actor, other = other, author = actor, revision = ++State.revision, terms = terms.Copy(), returnPhase = State.phase };
            State.phase = Phase.Trade;
            Log(Player(actor).name + " składa ofertę graczowi " + Player(other).name + ".");
        }

        /// <summary>
        /// Only the side that did not write the current terms may counter. The terms keep their
        /// roles: `give` is always the initiator's side and `get` the other side's. Each counter
        /// restarts a 60-second clock.
        /// </summary>
        public void Counter(int actor, int revision, TradeTerms terms)
        {
            var o = RequireOffer(actor, revision);
            Require(actor != o.author, "Czekasz na odpowiedź drugiej strony.");
            ValidateTerms(o.initiator, o.other, terms);
            o.author = actor; o.terms = terms.Copy(); o.revision = ++State.revision; o.remaining = 60;
            Log(Player(actor).name + " proponuje kontrofertę.");
        }

        public void Accept(int actor, int revision)
        {
            var o = RequireOffer(actor, revision);
            Require(actor != o.author, "Nie możesz zaakceptować własnej propozycji.");
            // The terms are checked again at acceptance, so an accepted deal still meets every
            // ownership and cash rule.
            ValidateTerms(o.initiator, o.other, o.terms);
            var t = o.terms;
            // Each side pays `RedeemCost` to the bank for every mortgaged property it receives.
            // With `cash` 100 and one mortgaged 200-price field in `get`, the initiator pays 100 +
            // 110 = 210.
            var initiatorRedeem = t.get.Where(id => Property(id).mortgaged).Sum(RedeemCost);
            var otherRedeem = t.give.Where(id => Property(id).mortgaged).Sum(RedeemCost);
            // Cash is changed directly rather than through `Bank`. The player-to-player part nets
            // to zero, so only the redeem costs are subtracted from `bankFlow` by hand.
            Player(o.initiator).cash -= t.cash + initiatorRedeem;
            Player(o.other).cash += t.cash - otherRedeem;
            State.bankFlow -= initiatorRedeem + otherRedeem;
            // Every transferred property arrives unmortgaged, since its redeem cost was charged
            // above.
            foreach (var id in t.give) { Property(id).owner = o.other; Property(id).mortgaged = false; }
            foreach (var id in t.get) { Property(id).owner = o.initiator; Property(id).mortgaged = false; }
            foreach (var card in t.giveCards) { Player(o.initiator).cards.Remove(card); Player(o.other).cards.Add(card); }
            foreach (var card in t.getCards) { Player(o.other).cards.Remove(card); Player(o.initiator).cards.Add(card); }
            CloseOffer("Wymiana zatwierdzona przez obie strony.");
        }

        /// <summary>
        /// Either party, including the author of the current terms, may end the talks.
        /// </summary>
        public void Reject(int actor, int revision) { RequireOffer(actor, revision); CloseOffer("Negocjacje zakończone bez wymiany."); }

        private OfferState RequireOffer(int actor, int revision)
        {
            Require(State.phase == Phase.Trade && State.offer != null, "Nie ma aktywnej oferty.");
            var o = State.offer!;
            // Only the two parties may act, and only on the latest revision.
            Require((actor == o.initiator || actor == o.other) && o.revision == revision, "Nie jesteś stroną tej wersji oferty.");
            return o;
        }

        /// <summary>
        /// Ends talks for any reason. The pair is always recorded as done for the turn, and the
        /// saved phase comes back.
        /// </summary>
        private void CloseOffer(string message)
        {
            var o = State.offer!;
            State.declinedPairs.Add(o.initiator + ":" + o.other);
            State.phase = o.returnPhase; State.offer = null;
            // If talks began during a debt, a trade may have raised enough cash, so the debt is
            // retried. Auctions queued by a surrender during the talks then get their chance to
            // run.
            Log(message); TryPayDebt(); ResumeQueuedSurrenderAuctions();
        }

        /// <summary>
        /// `a` is the initiator and `b` the other party. Positive `t.cash` flows from `a` to `b`,
        /// and negative from `b` to `a`.
        /// </summary>
        private void ValidateTerms(int a, int b, TradeTerms t)
        {
            Require(a != b && Player(a).alive && Player(b).alive && t != null, "Wybierz dwóch aktywnych graczy.");
            Require(t.give != null && t.get != null && t.giveCards != null && t.getCards != null, "Niekompletna oferta.");
            Require(t.give.Count + t.get.Count + t.giveCards.Count + t.getCards.Count > 0, "Oferta musi zawierać pole lub kartę.");
            // Rejects a property or card listed twice, whether within one list or across both
            // sides.
            Require(t.give.Concat(t.get).Distinct().Count() == t.give.Count + t.get.Count && t.giveCards.Concat(t.getCards).Distinct().Count() == t.giveCards.Count + t.getCards.Count, "Oferta zawiera powtórzenia.");
            foreach (var id in t.give) Require(Property(id).owner == a && Transferable(id), "Nie można przekazać oferowanego pola.");
            foreach (var id in t.get) Require(Property(id).owner == b && Transferable(id), "Nie można otrzymać wskazanego pola.");
            foreach (var c in t.giveCards) Require(Player(a).cards.Contains(c), "Brak oferowanej karty.");
            foreach (var c in t.getCards) Require(Player(b).cards.Contains(c), "Brak żądanej karty.");
            // Computed in `long` so that large cash values are caught by the range check rather
            // than wrapping. Each side also pays redeem costs on the mortgaged fields it receives.
            var initiatorAfter = (long)Player(a).cash - t.cash - t.get.Where(id => Property(id).mortgaged).Sum(RedeemCost);
            var otherAfter = (long)Player(b).cash + t.cash - t.give.Where(id => Property(id).mortgaged).Sum(RedeemCost);
            Require(initiatorAfter >= 0 && otherAfter >= 0 && initiatorAfter <= int.MaxValue && otherAfter <= int.MaxValue, "Brak gotówki na rozliczenie i wykup zastawów.");
            // In a rescue trade, the debtor must end up with more cash than now. For example, a
            // debtor holding 50 must finish above 50.
            if (State.debt != null) Require((State.debt.player == a ? initiatorAfter : otherAfter) > Player(State.debt.player).cash, "Wymiana ratunkowa musi zwiększyć gotówkę dłużnika.");
        }

        /// <summary>
        /// Runs queued steps in order until the phase leaves `Resolving` or the queue empties.
        /// Movement steps prepend their `Land` step, so a landing finishes before anything queued
        /// earlier.
        /// </summary>
        private void Pump()
        {
            while (State.phase == Phase.Resolving && State.steps.Count > 0)
            {
                var step = State.steps[0];
                State.steps.RemoveAt(0);
                var p = Player(step.player);
                // Steps of players no longer alive are dropped, except those that keep the game
                // moving: finishing a turn, running an auction or restoring a phase.
                if (!p.alive && step.kind != StepKind.FinishMove && step.kind != StepKind.Auction && step.kind != StepKind.ResumePhase) continue;
                switch (step.kind)
                {
                    case StepKind.Move: Move(step.player, step.value, true); Prepend(new PendingStep(StepKind.Land, step.player)); break;
                    // Moves forward to the target square. From 36 to 5 the distance is (5 - 36 +
                    // 40) % 40 = 9. A target of 0 when already on 0 becomes a full 40-square lap,
                    // so the start bonus is still paid.
                    case StepKind.MoveTo: { var d = (step.value - p.position + 40) % 40; if (step.value == 0 && d == 0) d = 40; Move(step.player, d, true); Prepend(new PendingStep(StepKind.Land, step.player, 0, -1, true)); break; }
                    // Backward moves never pay the start bonus. The `Land` flag marks card-driven
                    // movement.
                    case StepKind.MoveBack: Move(step.player, -step.value, false); Prepend(new PendingStep(StepKind.Land, step.player, 0, -1, true)); break;
                    // Walks 1..40 squares ahead to the first field of the requested type. `First`
                    // throws if the board has none.
                    case StepKind.MoveNearest: { var d = Enumerable.Range(1, 40).First(i => Rules.fields[(p.position + i) % 40].type == step.text); Move(step.player, d, true); Prepend(new PendingStep(StepKind.Land, step.player, 0, -1, true)); break; }
                    case StepKind.Land: Land(step.player, step.flag); break;
                    case StepKind.Payment: Pay(step.player, step.value, step.other, step.text!); break;
                    case StepKind.Draw: Draw(step.player, step.text!); break;
                    case StepKind.Jail: GoToJail(step.player); break;
                    case StepKind.ReleaseAndMove: p.jailed = false; p.jailAttempts = 0; Move(step.player, step.value, true); Prepend(new PendingStep(StepKind.Land, step.player)); break;
                    case StepKind.Auction: StartAuction(step.value); break;
                    case StepKind.FinishMove:
                        // The turn ends if the player died or was just jailed. Otherwise a doubles
                        // bonus gives `ExtraRoll`, unless the player is in jail, and anything else
                        // gives `AfterMove`.
                        if (!p.alive || (p.jailed && p.jailAttempts == 0)) NextTurn();
                        else State.phase = step.flag && !p.jailed ? Phase.ExtraRoll : Phase.AfterMove;
                        break;
                    case StepKind.ResumePhase:
                        // Restores the phase saved by `ResumeQueuedSurrenderAuctions` after queued
                        // auctions finish, or passes the turn if that player is gone.
                        if (!p.alive) NextTurn();
                        else State.phase = (Phase)step.value;
                        break;
                }
            }
        }

        /// <summary>
        /// Resolves the square the player is on. An unowned property stops resolution in
        /// `Purchase`, and rent is charged for a property owned by someone else. For other squares:
        /// a tax is paid to the bank, a card square draws, and go-to-jail jails. Any other square
        /// does nothing.
        /// </summary>
        private void Land(int actor, bool cardMovement)
        {
            var p = Player(actor);
            var f = Rules.fields[p.position];
            Log(p.name + ": " + f.name + ".");
            if (f.price > 0)
            {
                var prop = Property(f.id);
                // Returning here leaves the remaining steps queued until `Buy` or an auction
                // resumes them.
                if (prop.owner == -1) { State.purchase = f.id; State.phase = Phase.Purchase; return; }
                if (prop.owner != actor && !prop.mortgaged)
                {
                    var dice = State.lastDie1 + State.lastDie2;
                    // A utility reached by card movement charges on a fresh two-dice roll from
                    // `utilityState` instead of the turn's dice.
                    if (cardMovement && f.type == "utility") { dice = Die(ref State.utilityState) + Die(ref State.utilityState); Log("Rzut pomocniczy infrastruktury: " + dice + "."); }
                    Pay(actor, Rent(f.id, dice), prop.owner, f.name!);
                }
            }
            else
            {
                if (f.type == "tax") Pay(actor, f.amount, -1, f.name!);
                else if (f.type == "card") Draw(actor, f.deck!);
                else if (f.type == "go_to_jail") GoToJail(actor);
            }
        }

        /// <summary>
        /// Draws the top card of `deckId` and applies its effect.
        /// </summary>
        private void Draw(int actor, string deckId)
        {
            var drawDeck = State.decks.Single(d => d.id == deckId);
            var id = drawDeck.cards[0];
            drawDeck.cards.RemoveAt(0);
            var card = Rules.decks.SelectMany(d => d.cards).Single(c => c.id == id);
            var e = card.effect;
            Log(card.title + ": " + card.text);
            // A jail-release card stays with the player instead of returning to the deck, until it
            // is used or handed on.
            if (e.type == "jail_release") { Player(actor).cards.Add(id); return; }
            // Every other card goes to the bottom, so the deck cycles in its shuffled order.
            drawDeck.cards.Add(id);
            if (e.type == "move_to") Prepend(new PendingStep(StepKind.MoveTo, actor, e.target));
            else if (e.type == "move_back") Prepend(new PendingStep(StepKind.MoveBack, actor, e.steps));
            else if (e.type == "move_nearest") Prepend(new PendingStep(StepKind.MoveNearest, actor, 0, -1, false, e.fieldType));
            else if (e.type == "go_to_jail") GoToJail(actor);
            else if (e.type == "bank_cash") { if (e.amount >= 0) Bank(actor, e.amount); else Pay(actor, -e.amount, -1, card.title); }
            else if (e.type == "repairs")
            {
                var owned = State.properties.Where(p => p.owner == actor);
                // Level 5 is charged the flat `flagship` amount, and any other level pays per
                // level. Levels 2, 0 and 5 with `perLevel` 25 and `flagship` 100 cost 50 + 0 + 100
                // = 150.
                var cost = owned.Sum(p => p.level == 5 ? e.flagship : p.level * e.perLevel);
                Pay(actor, cost, -1, card.title);
            }
            else if (e.type == "collect_each")
            {
                var seat = State.order.IndexOf(actor);
                // Every other living player, in seat order starting after the drawer, owes the
                // drawer `amount`. The whole batch is prepended, so it keeps that order ahead of
                // the rest of the queue.
                Prepend(Enumerable.Range(1, State.order.Count - 1).Select(n => State.order[(seat + n) % State.order.Count]).Where(i => Player(i).alive)
                    .Select(i => new PendingStep(StepKind.Payment, i, e.amount, actor, false, card.title)).ToArray());
            }
            else throw new InvalidOperationException("Nieobsługiwany efekt: " + e.type);
        }

        /// <summary>
        /// Moves by a signed distance on the 40-square ring.
        /// </summary>
        private void Move(int actor, int distance, bool startBonus)
        {
            var p = Player(actor);
            // The start bonus is paid when a forward move reaches or passes square 0.
            if (startBonus && p.position + distance >= 40) { Bank(actor, Rules.startBonus); Log(p.name + " odbiera " + Rules.startBonus + " zł za START."); }
            // Wraps both ways: position 2 moved by -3 gives ((2 - 3) + 40) % 40 = 39, and a
            // distance of 40 leaves the position unchanged.
            p.position = ((p.position + distance % 40) + 40) % 40;
        }

        private void GoToJail(int actor)
        {
            var p = Player(actor);
            // Jail is square 10. Resetting `jailAttempts` to 0 marks a fresh jailing for
            // `FinishMove`, and the doubles streak is cleared.
            p.position = 10; p.jailed = true; p.jailAttempts = 0; State.doubles = 0;
            Log(p.name + " trafia do więzienia.");
        }

        /// <summary>
        /// Returns control to the step queue after a decision has been resolved.
        /// </summary>
        private void Resume() { State.phase = Phase.Resolving; Pump(); }
        /// <summary>
        /// Inserts the steps before all queued ones, keeping their own order.
        /// </summary>
        private void Prepend(params PendingStep[] steps) => State.steps.InsertRange(0, steps);
        private void Active(int actor) => Require(actor == State.active && Player(actor).alive, "To nie Twoja tura.");
        /// <summary>
        /// Money between a player and the bank. The player total is checked for overflow, and
        /// `bankFlow` keeps the net amount the bank has paid out, so `Validate` can balance the
        /// books.
        /// </summary>
        private void Bank(int actor, int amount) { Player(actor).cash = checked(Player(actor).cash + amount); State.bankFlow += amount; }
        /// <summary>
        /// Payments to a player leave `bankFlow` alone, since the total cash of all players does
        /// not change. Only the receiving side's addition is overflow-checked.
        /// </summary>
        private void TransferCash(int actor, int creditor, int amount) { if (creditor < 0) Bank(actor, -amount); else { Player(actor).cash -= amount; Player(creditor).cash = checked(Player(creditor).cash + amount); } }

        /// <summary>
        /// With exactly one living player, the game ends. Pending decisions are cleared so the
        /// phase invariants in `Validate` hold for the finished state.
        /// </summary>
        private bool CheckWinner()
        {
            var alive = State.players.Where(p => p.alive).ToArray();
            if (alive.Length != 1) return false;
            State.phase = Phase.Finished; State.winner = alive[0].id; State.steps.Clear(); State.offer = null; State.auction = null; State.debt = null; State.purchase = -1;
            Log("Zwycięża " + alive[0].name + "!"); return true;
        }

        /// <summary>
        /// Keeps only the latest 120 log lines.
        /// </summary>
        private void Log(string text) { State.log.Add(text); if (State.log.Count > 120) State.log.RemoveAt(0); }
        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

        /// <summary>
        /// Checks every invariant the rules maintain. It throws with the first broken rule's
        /// message.
        /// </summary>
        public void Validate()
        {
            Require(Bot.ValidDifficulty(State.botDifficulty), "Niepoprawny poziom trudności botów.");
            Require(State.players.Count >= 2 && State.players.Count <= 6 && State.players.Select(p => p.id).SequenceEqual(Enumerable.Range(0, State.players.Count)), "Niepoprawni gracze.");
            Require(State.order.OrderBy(i => i).SequenceEqual(Enumerable.Range(0, State.players.Count)) && State.seat >= 0 && State.seat < State.order.Count && State.active == State.order[State.seat], "Niepoprawna kolejność.");
            Require(State.players.All(p => p.cash >= 0 && p.position >= 0 && p.position < 40), "Niepoprawny portfel lub pozycja.");
            Require(State.players.All(p => !p.surrendered || !p.alive), "Gracz, który się poddał, nie może nadal grać.");
            // Money is conserved: 4 players starting with 1500 each and a `bankFlow` of -200 must
            // hold 5800 in total.
            Require(State.players.Sum(p => (long)p.cash) == (long)State.players.Count * Rules.startMoney + State.bankFlow, "Bilans pieniędzy się nie zgadza.");
            Require(State.properties.Select(p => p.id).OrderBy(i => i).SequenceEqual(Rules.fields.Where(f => f.price > 0).Select(f => f.id)), "Niepoprawna lista własności.");
            // Bank-owned properties must be unbuilt and unmortgaged, and player owners must be
            // alive. Levels must lie in 0..5, and only businesses may have levels.
            foreach (var p in State.properties) Require(p.owner >= -1 && p.owner < State.players.Count && (p.owner < 0 ? p.level == 0 && !p.mortgaged : Player(p.owner).alive) && p.level >= 0 && p.level <= 5 && (Rules.fields[p.id].type == "business" || p.level == 0), "Niepoprawny stan własności.");
            foreach (var group in Rules.groups)
            {
                var props = Group(group.id).ToArray();
                // Levels within a group differ by at most 1, and any building needs a single owner
                // and no mortgages in the group.
                Require(props.Max(p => p.level) - props.Min(p => p.level) <= 1, "Nierówny rozwój grupy.");
                if (props.Any(p => p.level > 0)) Require(props.Select(p => p.owner).Distinct().Count() == 1 && props[0].owner >= 0 && props.All(p => !p.mortgaged), "Ulepszenia bez pełnej grupy.");
            }
            // Every card defined by the rules appears exactly once, either in a deck or in a
            // player's hand.
            Require(State.decks.SelectMany(d => d.cards).Concat(State.players.SelectMany(p => p.cards)).OrderBy(c => c).SequenceEqual(Rules.decks.SelectMany(d => d.cards).Select(c => c.id).OrderBy(c => c)), "Zgubiona lub powielona karta.");
            // A debt exists exactly when the phase is `Debt`, or when a trade was opened from
            // `Debt`.
            Require((State.phase == Phase.Debt || (State.phase == Phase.Trade && State.offer?.returnPhase == Phase.Debt)) == (State.debt != null), "Niepoprawna faza długu.");
            Require(((State.phase == Phase.Auction) == (State.auction != null)) && ((State.phase == Phase.Trade) == (State.offer != null)) && ((State.phase == Phase.Purchase) == (State.purchase >= 0)), "Niepoprawna faza decyzji.");
            Require(State.phase != Phase.Finished || (State.players.Count(p => p.alive) == 1 && State.winner == State.players.Single(p => p.alive).id), "Niepoprawny zwycięzca.");
            var pending = State.steps.Where(s => s.kind == StepKind.ResumePhase).ToArray();
            // At most one phase-restoring step may be queued. It must belong to the active player,
            // carry one of the three allowed phase values and sit at the end of the queue.
            Require(pending.Length <= 1 && pending.All(s => s.player == State.active && ((s.value is 0 or 1 or 2) && ReferenceEquals(s, State.steps.Last()))), "Niepoprawne wznowienie fazy po licytacji.");
        }

        /// <summary>
        /// Removes `actor` from the game at any decision point, outside step resolution and outside
        /// presentation games. The full state is validated first.
        /// </summary>
        public void Surrender(int actor)
        {
            Require(!IsPresentation && State.phase != Phase.Resolving && State.phase != Phase.Finished, "Nie można teraz się poddać.");
            var player = Player(actor);
            Require(player.alive, "Ten gracz już zakończył udział w partii.");
            Validate();

            // A debtor who surrenders pays their creditor. Anyone else surrenders to the bank.
            var coveredDebt = State.debt != null && State.debt.player == actor;
            var creditor = coveredDebt ? State.debt!.creditor : -1;
            Require(creditor < 0 || (creditor != actor && Player(creditor).alive), "Niepoprawny wierzyciel długu.");
            // The creditor's wallet must fit the surrendered cash, because `TransferCash` adds it
            // with an overflow check.
            Require(creditor < 0 || (long)Player(creditor).cash + player.cash <= int.MaxValue, "Portfel wierzyciela nie mieści rozliczenia.");

            var owned = State.properties.Where(p => p.owner == actor).OrderBy(p => p.id).ToArray();
            // Open talks involving the actor are dropped, and the phase saved when they began
            // comes back.
            if (State.offer != null && (State.offer.initiator == actor || State.offer.other == actor))
            {
                var offer = State.offer;
                State.declinedPairs.Add(offer.initiator + ":" + offer.other);
                State.phase = offer.returnPhase; State.offer = null;
                Log("Negocjacje wycofane: " + player.name + " poddaje partię.");
            }
            // If the actor was owed the pending debt, it is now owed to the same party that
            // receives the actor's assets.
            if (State.debt != null && State.debt.creditor == actor) State.debt.creditor = creditor;
            // Queued payments to the actor are redirected the same way.
            foreach (var step in State.steps.Where(s => s.kind == StepKind.Payment && s.other == actor)) step.other = creditor;
            // The surrender covers the actor's own debt, so the debt is cleared and queued steps
            // may continue.
            if (coveredDebt) { State.debt = null; State.phase = Phase.Resolving; }

            TransferCash(actor, creditor, player.cash);
            player.alive = false; player.surrendered = true;
            // As in `Bankrupt`, a player creditor takes properties as they are, while the bank
            // resets levels and mortgages.
            foreach (var property in owned)
            {
                property.owner = creditor;
                if (creditor < 0) { property.level = 0; property.mortgaged = false; }
            }
            foreach (var card in player.cards)
                if (creditor >= 0) Player(creditor).cards.Add(card);
                else State.decks.Single(d => d.id == card[..1]).cards.Add(card);
            player.cards.Clear();
            Log(player.name + " poddaje partię. Majątek przejmuje " + (creditor < 0 ? "bank." : Player(creditor).name + "."));

            // Decisions belonging to a leaving player cannot remain pending.
            // A bid by a leaving leader is cancelled; owned locations are
            // queued after the deterministic bank purchase decision.
            State.steps.RemoveAll(s => s.player == actor && s.kind != StepKind.Auction && s.kind != StepKind.FinishMove && s.kind != StepKind.ResumePhase);
            // If the actor was active and no turn-ending or phase-restoring step is queued, one is
            // added. `FinishMove` for a dead player passes the turn.
            if (actor == State.active && !State.steps.Any(s => s.player == actor && (s.kind == StepKind.FinishMove || s.kind == StepKind.ResumePhase))) State.steps.Add(new PendingStep(StepKind.FinishMove, actor));
            // Bank-owned leftovers are queued for auction ahead of the rest of the queue.
            if (creditor < 0) Prepend(owned.Select(f => new PendingStep(StepKind.Auction, State.active, f.id)).ToArray());
            if (State.phase == Phase.Purchase && State.active == actor)
            {
                var location = State.purchase;
                State.purchase = -1;
                // A purchase the actor left pending becomes an auction. It is prepended last, so
                // it runs before the auctions of the surrendered properties.
                Prepend(new PendingStep(StepKind.Auction, State.active, location));
                State.phase = Phase.Resolving;
            }
            // A surrender that leaves one player ends the game before any queued step runs.
            if (CheckWinner()) return;
            if (State.phase == Phase.Auction)
            {
                var auction = State.auction!;
                // In a running auction, the actor no longer counts as a bidder, and closing is
                // rechecked.
                auction.passed.Remove(actor);
                if (auction.leader == actor)
                {
                    // If the actor led, their bid is void. The auction restarts from scratch with
                    // a 20-second clock, and everyone may bid again.
                    auction.leader = -1; auction.highBid = 0; auction.passed.Clear();
                    auction.elapsed = 0; auction.remaining = 20;
                    Log("Prowadzący się poddał — licytacja zaczyna się ponownie od 10 zł.");
                }
                TryCloseAuction();
                return;
            }
            // From `Resolving` the queue runs now. From a free phase, queued auctions run as
            // described below. In other decision phases, the queue waits for that decision to
            // finish.
            if (State.phase == Phase.Resolving) Resume();
            else ResumeQueuedSurrenderAuctions();
        }

        /// <summary>
        /// Runs steps left queued outside resolution, such as surrender auctions, but only when
        /// play is in a free phase. A phase-restoring step is added at the end so the active player
        /// returns to the phase they were in. If that player is dead, the queued `FinishMove`
        /// passes the turn instead.
        /// </summary>
        private void ResumeQueuedSurrenderAuctions()
        {
            if (State.phase is not (Phase.BeforeRoll or Phase.ExtraRoll or Phase.AfterMove)) return;
            if (State.steps.Count == 0) return;
            if (Player(State.active).alive) State.steps.Add(new PendingStep(StepKind.ResumePhase, State.active, (int)State.phase));
            Resume();
        }
    }
}
