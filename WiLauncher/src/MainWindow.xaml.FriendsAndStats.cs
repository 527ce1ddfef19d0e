/*
 * Builds the friends page into PageBody and keeps its live parts up to date. RenderFriends lays
 * out the counters, the search-and-request card, the player's own tag and the filter controls. It
 * then creates two empty panels and stores them, with the counter outputs, in fields.
 * RefreshFriends and RefreshInvites rebuild only those panels and counters, and do nothing until
 * RenderFriends has run. Social sends one relation command to the client and reports the outcome
 * in the status bar.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using PribeTec.Core;

namespace WiLauncher;

public partial class MainWindow : Window
{
    private void RenderFriends()
    {
        Heading("Twoja ekipa", "Dodawaj znajomych raz. Spotykaj się z nimi w swoich grach.");
        // Without an account the page shows only the sign-in prompt, and none of the panel fields
        // are assigned here.
        if (client.Account == null) { RequireAccount("Zobacz, kto jest online, przyjmuj prośby i zbierz znajomych na wspólną partię WigoPoly."); return; }
        var cards = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        // The out parameter keeps the counter element, so RefreshFriends can later update the
        // number through SetCounter without rebuilding the cards.
        Border total = SocialMetric(client.Account.friends.Count(f => f.relation == "friends").ToString(), "Twoja ekipa", "znajomych na liście", out friendTotalCount);
        // While presence is stale, a dash replaces the count, because a count built from old
        // statuses would be misleading.
        Border available = SocialMetric(PresenceStale ? "—" : client.Account.friends.Count(f => f.relation == "friends" && (f.profile.status == "online" || f.profile.status == "lobby" || f.profile.status == "game")).ToString(), "Dostępni teraz", "online, w lobby lub w grze", out friendAvailableCount);
        Border requests = SocialMetric(client.Account.friends.Count(f => f.relation == "received").ToString(), "Prośby do Ciebie", "czekają na Twoją odpowiedź", out friendRequestCount);
        // Only the first two cards get a right margin, so the gap sits between columns and not
        // after the third card.
        total.Margin = available.Margin = new Thickness(0, 0, 14, 18);
        cards.Children.Add(total); cards.Children.Add(available); cards.Children.Add(requests);
        PageBody.Children.Add(cards);
        StackPanel add = new();
        add.Children.Add(Text("Dodaj znajomego", 17, "Ink", FontWeights.Medium));
        TextBlock hint = Text("Poproś znajomego o jego identyfikator z profilu, np. ZB-1234ABCD.", 13, "Ink3"); hint.Margin = new Thickness(0, 7, 0, 14);
        add.Children.Add(hint);
        StackPanel result = new();
        TextBox input = new() { MaxLength = 24, FontSize = 14, ToolTip = "Pełny identyfikator gracza" }; AutomationProperties.SetName(input, "Identyfikator znajomego");
        Button search = Button("Znajdź", async () =>
        {
            // Empty or whitespace input stops before anything is cleared, so a previous result
            // stays visible.
            if (string.IsNullOrWhiteSpace(input.Text)) throw new InvalidOperationException("Wpisz identyfikator znajomego.");
            // Clearing happens before the await, so a failed Search leaves the result area empty
            // rather than showing the previous player.
            result.Children.Clear();
            PublicProfile found = await client.Search(input.Text);
            DockPanel row = new() { Margin = new Thickness(0, 18, 0, 0) };
            Border avatar = Avatar(found, 36); avatar.Margin = new Thickness(0, 0, 13, 0); DockPanel.SetDock(avatar, Dock.Left); row.Children.Add(avatar);
            row.Children.Add(Text(found.name + "\n" + found.tag, 13, "Ink"));
            result.Children.Add(row);
            // The request targets found.tag from this search, so editing the box after searching
            // does not change who receives it.
            Button send = Button("Wyślij prośbę", async () => { await client.Command("request", found.tag); result.Children.Clear(); SetStatus("Prośba wysłana. Znajomy musi ją zaakceptować."); }, primary: true);
            send.HorizontalAlignment = HorizontalAlignment.Left; send.Margin = new Thickness(0, 12, 0, 0); result.Children.Add(send);
        });
        // Enter raises the search button's Click routed event, so the handlers attached to Click
        // run just as they would for a mouse click.
        input.KeyDown += (_, e) => { if (e.Key == Key.Enter) search.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
        search.Margin = new Thickness(0);
        add.Children.Add(SocialActionRow(input, search));
        add.Children.Add(result);
        StackPanel own = new();
        own.Children.Add(Text("Twój identyfikator", 10, "Ink5", FontWeights.Medium));
        // The tag is read once; the copy link uses this captured string.
        string playerTag = client.Account.profile.tag;
        TextBlock tag = Text(playerTag, 22, "Ink", FontWeights.Medium); tag.Margin = new Thickness(0, 10, 0, 6);
        own.Children.Add(tag); own.Children.Add(Text("Podaj go znajomym, żeby mogli Cię znaleźć.", 12, "Ink3"));
        own.Children.Add(LinkButton("Kopiuj identyfikator", () => CopyPlayerTag(playerTag)));
        PageBody.Children.Add(SocialColumns(Card(add), Card(own), 1.4));
        PageBody.Children.Add(Text("Filtruj po nazwie lub identyfikatorze", 11, "Ink3"));
        var controls = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 6, 0, 9) };
        Button refresh = Button("Odśwież", async () => { await client.Refresh(); SetStatus("Lista znajomych odświeżona."); });
        refresh.Margin = new Thickness(0, 0, 0, 8);
        // The box starts from friendFilter, so typed text survives when the page is rendered
        // again.
        TextBox filter = new() { Text = friendFilter, Width = 280, MaxLength = 50, Margin = new Thickness(0, 0, 16, 8), FontSize = 14, ToolTip = "Filtruj listę po nazwie lub identyfikatorze" }; AutomationProperties.SetName(filter, "Filtruj znajomych po nazwie lub identyfikatorze");
        // Every text change stores the text and rebuilds the whole friends list.
        filter.TextChanged += (_, _) => { friendFilter = filter.Text; RefreshFriends(); };
        controls.Children.Add(filter);
        var onlyOnline = new CheckBox { Content = Text("Tylko dostępni", 13, "Ink"), IsChecked = friendsOnlineOnly, Margin = new Thickness(0, 9, 18, 8) };
        // IsChecked is a nullable bool; comparing with true turns null into false.
        onlyOnline.Click += (_, _) => { friendsOnlineOnly = onlyOnline.IsChecked == true; RefreshFriends(); };
        controls.Children.Add(onlyOnline); controls.Children.Add(refresh);
        PageBody.Children.Add(controls);
        // New panels are made on every render, and the fields are repointed so later refreshes
        // draw into the current page.
        inviteRows = new(); PageBody.Children.Add(inviteRows);
        friendRows = new(); PageBody.Children.Add(friendRows);
        RefreshFriends(); RefreshInvites();
    }

    private void RefreshFriends()
    {
        // Either condition means there is no list to draw into or nothing to draw.
        if (friendRows == null || client.Account == null) return;
        friendRows.Children.Clear();
        var all = client.Account.friends;
        // The counters use the same rules as RenderFriends. They are null-checked because they
        // exist only after the page has been rendered.
        if (friendTotalCount != null) SetCounter(friendTotalCount, all.Count(f => f.relation == "friends").ToString());
        if (friendAvailableCount != null) SetCounter(friendAvailableCount, PresenceStale ? "—" : all.Count(f => f.relation == "friends" && (f.profile.status is "online" or "lobby" or "game")).ToString());
        if (friendRequestCount != null) SetCounter(friendRequestCount, all.Count(f => f.relation == "received").ToString());
        // The array order is the display order: incoming requests, friends, sent requests, then
        // blocked players.
        var groups = new[] { ("received", "Prośby do Ciebie"), ("friends", "Znajomi"), ("sent", "Wysłane prośby"), ("blocked", "Zablokowani") };
        for (int g = 0; g < groups.Length; g++)
        {
            var selected = all.Where(f => f.relation == groups[g].Item1).ToArray();
            // Empty groups are skipped, except friends, which always shows its heading and an
            // empty-state card.
            if (selected.Length == 0 && groups[g].Item1 != "friends") continue;
            // The typed name or identifier filter and the online-only filter apply to every group.
            // Available players sort first, then by name, ignoring case. For example, Adam offline,
            // Zosia online and bartek in game come out as bartek, Zosia, Adam.
            var visible = selected.Where(f => !friendsOnlineOnly || f.profile.status is "online" or "lobby" or "game")
                .Where(f => f.profile.name.Contains(friendFilter, StringComparison.CurrentCultureIgnoreCase) || f.profile.tag.Contains(friendFilter, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.profile.status is "online" or "lobby" or "game" ? 0 : 1).ThenBy(f => f.profile.name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            // The heading count is the number of rows after filtering, not the group's full size.
            var heading = Text(groups[g].Item2 + "  ·  " + visible.Length, 17, "Ink", FontWeights.Medium);
            heading.Margin = new Thickness(0, 6, 0, 12);
            friendRows.Children.Add(heading);
            if (visible.Length == 0)
            {
                var empty = new StackPanel();
                // This distinguishes a group with nobody in it from one where filtering hid
                // everyone. The second message explains stale presence only when that is what the
                // online-only filter is hiding.
                empty.Children.Add(Text(selected.Length == 0 ? "Zrób miejsce dla swojej ekipy" : "Brak osób pasujących do filtra", 17, "Ink", FontWeights.Medium));
                var copy = Text(selected.Length == 0 ? "Dodaj pierwszą osobę przez identyfikator powyżej lub udostępnij jej swój." : friendsOnlineOnly && PresenceStale ? "Statusy są chwilowo niedostępne. Wyłącz filtr dostępności, żeby zobaczyć zapisanych znajomych." : "Zmień wpisaną nazwę albo wyłącz filtr dostępności.", 13, "Ink3");
                copy.Margin = new Thickness(0, 7, 0, 0); empty.Children.Add(copy);
                friendRows.Children.Add(Card(empty, 23));
                continue;
            }
            foreach (var item in visible)
            {
                DockPanel row = new() { LastChildFill = true };
                WrapPanel buttons = new();
                // The tag is copied to a local, so each row's lambdas capture that row's player.
                string tag = item.profile.tag;
                if (groups[g].Item1 == "received") { buttons.Children.Add(Button("Przyjmij", () => Social("accept", tag))); buttons.Children.Add(Button("Odrzuć", () => Social("reject", tag))); }
                else if (groups[g].Item1 == "sent") buttons.Children.Add(Button("Anuluj prośbę", () => Social("cancel", tag)));
                else if (groups[g].Item1 == "blocked") buttons.Children.Add(Button("Odblokuj", () => Social("unblock", tag)));
                else
                {
                    // Only accepted friends get the options menu. Its items are copy, remove and
                    // block.
                    Button more = new() { Content = Theme.Icon("ellipsis", 16), Padding = new Thickness(13, 9, 13, 9), ToolTip = "Opcje znajomego" };
                    AutomationProperties.SetName(more, "Opcje znajomego " + item.profile.name);
                    ContextMenu menu = new() { Background = Theme.Brush("Surface"), Foreground = Theme.Brush("Ink"), BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(0.5), FontSize = 14, Effect = Theme.Shadow("Modal") };
                    MenuItem copy = new() { Header = "Kopiuj identyfikator", Padding = new Thickness(13, 8, 13, 8) }; copy.Click += (_, _) => CopyPlayerTag(tag); menu.Items.Add(copy);
                    foreach (var option in new[] { ("remove", "Usuń ze znajomych"), ("block", "Zablokuj gracza") })
                    {
                        MenuItem choice = new() { Header = option.Item2, Padding = new Thickness(13, 8, 13, 8) };
                        string kind = option.Item1;
                        choice.Click += async (_, _) => await Run(() => Social(kind, tag));
                        menu.Items.Add(choice);
                    }
                    // The menu opens on a normal click by setting its placement target and IsOpen,
                    // not only on right-click.
                    more.ContextMenu = menu; more.Click += (_, _) => { menu.PlacementTarget = more; menu.IsOpen = true; };
                    buttons.Children.Add(more);
                }
                // Margins are applied after every button for the group has been added, so all rows
                // get the same spacing.
                foreach (UIElement child in buttons.Children) ((FrameworkElement)child).Margin = new Thickness(0, 4, 8, 4);
                Border avatar = Avatar(item.profile, 42); avatar.Margin = new Thickness(0, 0, 13, 0); DockPanel.SetDock(avatar, Dock.Left); row.Children.Add(avatar);
                StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                text.Children.Add(Text(item.profile.name, 13, "Ink", FontWeights.Medium));
                TextBlock idLine = Text(item.profile.tag + "  ·  Poziom " + item.profile.level, 11, "Ink4");
                idLine.Margin = new Thickness(0, 3, 0, 4);
                text.Children.Add(idLine);
                // Any relation other than friends, received or sent falls through to the blocked
                // text.
                string state = item.relation == "friends" ? (PresenceStale ? "Brak aktualnego statusu" : Status(item.profile.status)) : item.relation == "received" ? "Chce dołączyć do Twoich znajomych" : item.relation == "sent" ? "Czeka na odpowiedź" : "Nie może wysyłać Ci zaproszeń";
                // The "Ok" colour is used only for a friend whose status is fresh and online, in a
                // lobby or in a game.
                text.Children.Add(Text(state, 12, item.relation == "friends" && !PresenceStale && item.profile.status is "online" or "lobby" or "game" ? "Ok" : "Ink3"));
                row.Children.Add(text);
                Border card = Card(SocialActionRow(row, buttons, 660), 16); card.Margin = new Thickness(0, 0, 0, 10);
                friendRows.Children.Add(card);
            }
        }
    }

    private async Task Social(string kind, string target)
    {
        // The status message is set only after the command completes; if Command throws, the
        // caller's Run shows the error instead.
        await client.Command(kind, target);
        // An unknown kind still gets a generic confirmation.
        SetStatus(kind switch { "accept" => "Znajomy dodany. Możecie już zapraszać się do lobby w grze.", "reject" => "Prośba odrzucona.", "cancel" => "Prośba anulowana.", "remove" => "Gracz usunięty ze znajomych.", "block" => "Gracz zablokowany.", "unblock" => "Gracz odblokowany.", _ => "Zmiana zapisana." });
    }

    private void RefreshInvites()
    {
        if (inviteRows == null) return;
        // Clearing before the account check means that signing out also removes old invitations.
        inviteRows.Children.Clear();
        if (client.Account == null) return;
        // Invitation lifetimes count from the last successful refresh. Elapsed is the whole
        // seconds since then, truncated, and clamped at zero if that time lies in the future.
        int elapsed = (int)Math.Max(0, (DateTimeOffset.UtcNow - client.LastSuccessfulRefreshUtc).TotalSeconds);
        // Strict comparison drops expired invitations: with 30 seconds elapsed, an invitation with
        // 30 seconds is hidden and one with 90 seconds shows 60 s left.
        var live = client.Account.invites.Where(i => i.seconds > elapsed).ToArray();
        // With no live invitations, even the heading is left out.
        if (live.Length == 0) return;
        var heading = Text("Zaproszenia do WigoPoly", 17, "Ink", FontWeights.Medium);
        heading.Margin = new Thickness(0, 9, 0, 12);
        inviteRows.Children.Add(heading);
        foreach (var invite in live)
        {
            StackPanel stack = new();
            stack.Children.Add(SocialBadge("Miejsce przy planszy czeka"));
            Button open = Button("Otwórz grę", () => Launch(false));
            StackPanel copy = new() { Margin = new Thickness(0, 0, 14, 0) };
            copy.Children.Add(Text(invite.from.name + " zaprasza do gry", 17, "Ink", FontWeights.Medium));
            // The remaining time is fixed when the row is built and changes only when
            // RefreshInvites runs again.
            TextBlock line = Text($"Lobby {invite.code} · pozostało {invite.seconds - elapsed} s\nZaproszenie przyjmiesz po otwarciu gry.", 12, "Ink2");
            line.Margin = new Thickness(0, 6, 0, 0);
            copy.Children.Add(line);
            var actions = SocialActionRow(copy, open, 660); actions.Margin = new Thickness(0, 14, 0, 0);
            stack.Children.Add(actions);
            inviteRows.Children.Add(Card(stack));
        }
    }
}
