/*
 * Rules data of the board: fields, groups, card decks and prices, read from economy.json.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeTec.Core
{
    [Serializable]
    public sealed class Economy
    {
        public int version;
        public int startMoney;
        public int startBonus;
        public int jailRelease;
        public int maxLevel;
        public FieldDefinition[] fields = Array.Empty<FieldDefinition>();
        public List<GroupDefinition> groups = new List<GroupDefinition>();
        public List<DeckDefinition> decks = new List<DeckDefinition>();
        /// <summary>
        /// Indexed by the number of transport fields owned, minus one.
        /// </summary>
        public int[] transportRents = Array.Empty<int>();
        /// <summary>
        /// Indexed by the number of utility fields owned, minus one; multiplies the dice total.
        /// </summary>
        public int[] utilityMultipliers = Array.Empty<int>();

        private static readonly string[] Effects = { "jail_release", "move_to", "move_back", "move_nearest", "go_to_jail", "bank_cash", "repairs", "collect_each" };

        /// <summary>
        /// Refuses data the engine cannot play: the board, jail and level limits are fixed in Game.
        /// </summary>
        public void Validate()
        {
            Require(startMoney > 0 && startBonus >= 0 && jailRelease > 0 && maxLevel == 5, "Niepoprawne kwoty lub poziom rozbudowy.");
            Require(fields.Length == 40 && fields.Select((f, i) => f != null && f.id == i && !string.IsNullOrEmpty(f.type)).All(ok => ok), "Plansza musi mieć 40 pól o kolejnych numerach.");
            Require(fields[10].price == 0 && fields[10].type is not ("tax" or "card" or "go_to_jail"), "Pole 10 musi być więzieniem.");
            Require(groups.All(g => !string.IsNullOrEmpty(g.id) && g.upgradeCost > 0) && groups.Select(g => g.id).Distinct().Count() == groups.Count, "Niepoprawne grupy.");
            Require(decks.All(d => d.id?.Length == 1 && d.cards.Any(c => c.effect.type != "jail_release")) && decks.Select(d => d.id).Distinct().Count() == decks.Count, "Niepoprawne talie.");
            foreach (var f in fields)
            {
                var priced = f.type is "business" or "transport" or "utility";
                Require(priced ? f.price > 0 : f.price == 0, "Niepoprawna cena pola " + f.id + ".");
                Require(f.type == "business" ? groups.Any(g => g.id == f.group) && f.rents?.Length >= 6 : f.group == null, "Niepoprawna grupa lub czynsze pola " + f.id + ".");
                Require(f.type != "tax" || f.amount > 0, "Niepoprawny podatek pola " + f.id + ".");
                Require(f.type != "card" || decks.Any(d => d.id == f.deck), "Nieznana talia pola " + f.id + ".");
            }
            Require(groups.All(g => fields.Any(f => f.group == g.id)), "Grupa bez pól.");
            Require(transportRents.Length >= fields.Count(f => f.type == "transport") && utilityMultipliers.Length >= fields.Count(f => f.type == "utility"), "Za krótkie tabele opłat.");
            var cards = decks.SelectMany(d => d.cards.Select(c => (deck: d.id, card: c))).ToArray();
            Require(cards.All(c => !string.IsNullOrEmpty(c.card.id) && c.card.id.StartsWith(c.deck))
                && cards.Select(c => c.card.id).Distinct().Count() == cards.Length, "Niepoprawne karty.");
            foreach (var e in cards.Select(c => c.card.effect))
            {
                Require(Effects.Contains(e.type), "Nieobsługiwany efekt: " + e.type);
                Require(e.type != "move_to" || e.target is >= 0 and < 40, "Niepoprawny cel karty.");
                Require(e.type != "move_back" || e.steps > 0, "Niepoprawna liczba pól karty.");
                Require(e.type != "move_nearest" || fields.Any(f => f.type == e.fieldType), "Karta wskazuje nieistniejący typ pola.");
                Require(e.type != "collect_each" || e.amount > 0, "Niepoprawna kwota karty.");
                Require(e.type != "repairs" || (e.perLevel >= 0 && e.flagship >= 0), "Niepoprawny koszt napraw.");
            }
        }

        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    }

    [Serializable]
    public sealed class FieldDefinition
    {
        public int id;
        public string? name;
        /// <summary>
        /// business, transport, utility, tax, card, go_to_jail; any other type is inert.
        /// </summary>
        public string type = "";
        public int price;
        public string? group;
        /// <summary>
        /// Business rent by level 0 to 5.
        /// </summary>
        public int[] rents = Array.Empty<int>();
        /// <summary>
        /// The tax paid on a tax field.
        /// </summary>
        public int amount;
        public string? deck;
    }

    [Serializable]
    public sealed class GroupDefinition
    {
        public string id = "";
        public int upgradeCost;
    }

    [Serializable]
    public sealed class DeckDefinition
    {
        /// <summary>
        /// One character, the first character of each of its card ids.
        /// </summary>
        public string id = "";
        public List<CardDefinition> cards = new List<CardDefinition>();
    }

    [Serializable]
    public sealed class CardDefinition
    {
        public string id = "";
        public string title = "";
        public string text = "";
        public EffectDefinition effect = new EffectDefinition();
    }

    [Serializable]
    public sealed class EffectDefinition
    {
        public string type = "";
        public int target;
        public int steps;
        public string? fieldType;
        /// <summary>
        /// Signed for bank_cash: negative amounts are paid to the bank.
        /// </summary>
        public int amount;
        public int perLevel;
        public int flagship;
    }
}
