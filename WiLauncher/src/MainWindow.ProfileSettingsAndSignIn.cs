/*
 * Builds the profile page, the settings page and the sign-in dialog as WPF element trees in code.
 * The render methods add cards to PageBody and the dialog adds its controls to ModalBody. The
 * profile is read from client.Account each time it renders. Actions that change the account await
 * a client call, report through SetStatus and then call RenderPage. Settings checkboxes write into
 * the preferences object and persist it with SaveSettings. The dialog keeps its mode in the
 * authMode field and its error line in authError, and the submit handler reads both when it runs.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using PribeTec.Core;

namespace WiLauncher
{
    public partial class MainWindow : Window
    {
        private void RenderProfile()
        {
            Heading("Mój profil", "Jedno konto WiLauncher. Twoja nazwa, znajomi i postęp w grach.");
            // A null account means nobody is signed in, so only the sign-in prompt is shown and no
            // profile cards are built.
            var account = client.Account;
            if (account is null)
            {
                RequireAccount("Zaloguj się na istniejące konto WigoPoly lub utwórz nowe konto. Dotychczasowy postęp zostanie zachowany.");
                return;
            }

            var identity = new StackPanel();
            var identityRow = new DockPanel();
            var profileAvatar = AvatarUpload(account.profile, 96);
            profileAvatar.Margin = new Thickness(0, 0, 22, 0);
            DockPanel.SetDock(profileAvatar, Dock.Left);
            identityRow.Children.Add(profileAvatar);
            var identityText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            identityText.Children.Add(Text("Twój profil WiLauncher", 10, "Ink5", FontWeights.Medium));
            var nameText = Text(account.profile.name, 22, "Ink", FontWeights.Medium);
            nameText.Margin = new Thickness(0, 5, 0, 5);
            identityText.Children.Add(nameText);
            // Only entries whose relation is exactly "friends" are counted, so other relation
            // values on the list do not raise the number. PresenceStale replaces the visibility
            // label with an unavailable notice but leaves the count in place.
            identityText.Children.Add(Text((PresenceStale ? "Status chwilowo niedostępny" : Status(account.visibility)) + "  ·  " + account.friends.Count(f => f.relation == "friends") + " znajomych", 13, "Ink2"));
            identityRow.Children.Add(identityText);
            identity.Children.Add(identityRow);
            // The tag sits in a read-only TextBox rather than a TextBlock, so it can still be
            // selected and copied by hand but not edited.
            var tag = new TextBox
            {
                Text = account.profile.tag,
                IsReadOnly = true,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Width = 220,
                Margin = new Thickness(0, 17, 12, 0),
                ToolTip = "Twój identyfikator gracza"
            };
            // Button takes a Task-returning delegate, so this synchronous copy returns
            // Task.CompletedTask.
            var copyId = Button("Kopiuj identyfikator", () =>
            {
                CopyPlayerTag(account.profile.tag);
                return Task.CompletedTask;
            }, false);
            copyId.Margin = new Thickness(0, 17, 0, 0);
            identity.Children.Add(SocialActions(tag, copyId));
            PageBody.Children.Add(Card(identity, 24));

            var profile = new StackPanel();
            profile.Children.Add(Text("Jak widzą Cię inni", 17, "Ink", FontWeights.Medium));
            profile.Children.Add(FieldLabel("Nazwa gracza"));
            // MaxLength only limits typing in this box. Nothing in this method checks the length
            // or content of the name before it is sent.
            var name = new TextBox { Text = account.profile.name, MaxLength = 24 };
            AutomationProperties.SetName(name, "Nazwa gracza");
            profile.Children.Add(name);
            var nameHint = Text("Taką nazwę zobaczą znajomi i gracze przy planszy.", 12, "Ink3");
            nameHint.Margin = new Thickness(0, 10, 0, 18);
            profile.Children.Add(nameHint);
            profile.Children.Add(SocialActions(Button("Zapisz profil", async () =>
            {
                // The current avatar is passed back unchanged, so this button changes only the
                // name. The empty second argument matches the shape of the visibility command
                // below.
                await client.Command("profile", "", name.Text, account.profile.avatar);
                SetStatus("Profil zapisany.", false);
                RenderPage();
            })));

            var presence = new StackPanel();
            presence.Children.Add(Text("Twój status", 17, "Ink", FontWeights.Medium));
            var presenceHint = Text("Niewidoczny pokaże Cię znajomym jako osobę offline.", 12, "Ink3");
            presenceHint.Margin = new Thickness(0, 7, 0, 15);
            presence.Children.Add(presenceHint);
            // Each tuple pairs a visibility value sent to the client with its explanation line.
            // Status turns the value into the label shown on the button.
            foreach (var (status, explanation) in new[] { ("online", "Gotowość do wspólnej gry"), ("away", "Chwila przerwy od planszy"), ("invisible", "Dla znajomych wyglądasz na offline") })
            {
                // The foreach variable is fresh on each pass, so each lambda captures its own
                // status and sends that value rather than the last one in the array.
                var button = Button(Status(status), async () =>
                {
                    await client.Command("visibility", "", status);
                    SetStatus("Status: " + Status(status), false);
                    RenderPage();
                }, false);
                // The entry equal to account.visibility gets the "Ink" border and a check icon;
                // the others get "Line" and a circle. For example, with visibility "away" only the
                // middle button is marked.
                button.BorderBrush = Theme.Brush(account.visibility == status ? "Ink" : "Line");
                var statusLabel = Text(Status(status), 13, "Ink");
                statusLabel.Margin = new Thickness(9, 0, 0, 0);
                // Replacing Content after Button(...) swaps the plain label for the icon-and-text
                // row, while the click handler passed to Button stays attached.
                button.Content = Row(Theme.Icon(account.visibility == status ? "check" : "circle", 14), statusLabel);
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Margin = new Thickness(0, 0, 0, 5);
                presence.Children.Add(button);
                var explanationText = Text(explanation, 11, "Ink3");
                explanationText.Margin = new Thickness(3, 0, 0, 13);
                presence.Children.Add(explanationText);
            }
            PageBody.Children.Add(SocialColumns(Card(profile, 22), Card(presence, 22), 1.15));

            // The property pattern both tests for null and binds progress, so the whole statistics
            // card is skipped for accounts without progress.
            if (account.progress is { } progress)
            {
                var stats = new StackPanel();
                stats.Children.Add(Text("WigoPoly · Twój postęp", 17, "Ink", FontWeights.Medium));
                var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 18, 0, 10) };
                foreach (var item in new[] { (progress.level.ToString(), "Poziom"), (progress.games.ToString(), "Zakończone partie"), (progress.wins.ToString(), "Zwycięstwa") })
                {
                    var block = new StackPanel();
                    block.Children.Add(Text(item.Item1, 22, "Ink", FontWeights.Medium));
                    block.Children.Add(Text(item.Item2, 10, "Ink3"));
                    grid.Children.Add(block);
                }
                stats.Children.Add(grid);
                // A toNext of zero or less is treated as the top level, which shows the
                // maximum-level text instead of a target level and an XP ratio.
                var nextLevel = progress.toNext > 0
                    ? $"Droga do poziomu {progress.level + 1}  ·  {progress.intoLevel:N0} / {progress.toNext:N0} XP"
                    : "Osiągnięto maksymalny poziom";
                var nextLevelText = Text(nextLevel, 13, "Ink2", FontWeights.Medium);
                nextLevelText.Margin = new Thickness(0, 12, 0, 0);
                stats.Children.Add(nextLevelText);
                // Maximum is at least 1 so the bar never has an empty range. With toNext 0, Value
                // is 1 of 1 and the bar shows full. With toNext 500 and intoLevel 620, Value is
                // clamped to 500, and a negative intoLevel is clamped to 0.
                var xp = new ProgressBar { Minimum = 0, Maximum = Math.Max(1, progress.toNext), Value = progress.toNext > 0 ? Math.Clamp(progress.intoLevel, 0, progress.toNext) : 1, Height = 7, Margin = new Thickness(0, 12, 0, 14) };
                stats.Children.Add(xp);
                // The win rate is added only when games is above zero, because 100.0 * wins / 0
                // would produce NaN or infinity. With 3 wins in 8 games, 37.5 is formatted with
                // "0" and shows as 38%.
                string[] details = ["Pionek: ", Progression.Skin(progress.equipped).name, "  ·  Odblokowane pionki: ", progress.unlocked.Count.ToString(), progress.games > 0 ? $"  ·  Wygrane: {100.0 * progress.wins / progress.games:0}%" : ""];
                stats.Children.Add(Text(string.Concat(details), 12, "Ink2"));
                var collectionHint = Text("Kolekcję pionków i szczegóły rozgrywek znajdziesz w grze.", 12, "Ink3");
                collectionHint.Margin = new Thickness(0, 8, 0, 0);
                stats.Children.Add(collectionHint);
                PageBody.Children.Add(Card(stats, 22));
            }

            // Logout goes through Run rather than Button, so it is started from a link. Afterwards
            // RenderPage finds client.Account in whatever state Logout left it.
            PageBody.Children.Add(LinkButton("Wyloguj się z WiLauncher", () => Run(async () =>
            {
                await client.Logout();
                SetStatus("Wylogowano. Możesz nadal grać offline z botami.", false);
                RenderPage();
            })));
        }

        private void RenderSettings()
        {
            Heading("Ustawienia", "Dopasuj WiLauncher do swojego sposobu grania.");
            // The launcher update card comes from RenderLauncherUpdateCard and is placed above the
            // game update settings.
            PageBody.Children.Add(RenderLauncherUpdateCard());

            var updates = new StackPanel();
            var updatesBadge = SocialBadge("Pobieranie i instalacja");
            updatesBadge.Margin = new Thickness(0, 0, 0, 14);
            updates.Children.Add(updatesBadge);
            updates.Children.Add(Text("Gry gotowe, kiedy Ty jesteś", 17, "Ink", FontWeights.Medium));
            // IsChecked is a nullable bool, so the comparison with true below maps both false and
            // the indeterminate null to off.
            var automatic = new CheckBox { Content = Text("Pobieraj nowe wersje zainstalowanych gier automatycznie"), IsChecked = preferences.AutoUpdate };
            // The handler is async void, so an exception escaping it would reach no caller. The
            // try/catch turns failures from SaveSettings or AutoUpdate into an error status. The
            // preference is set before saving, and AutoUpdate runs only after the save succeeds.
            automatic.Click += async (_, _) =>
            {
                preferences.AutoUpdate = automatic.IsChecked == true;
                try
                {
                    SaveSettings();
                    SetStatus("Ustawienia zapisane.", false);
                    await AutoUpdate();
                }
                catch (Exception ex)
                {
                    SetStatus(Friendly(ex), true);
                }
            };
            updates.Children.Add(automatic);
            updates.Children.Add(Text("WiLauncher sprawdza nowe wersje po uruchomieniu i co 5 minut. Aktualizacja poczeka na zamknięcie gry; Twoje zapisy pozostaną zachowane.", 13, "Ink3"));
            // The checkbox and this button work independently: manual checks run through
            // LoadCatalog whatever the automatic setting is.
            var checkButton = Button("Sprawdź aktualizacje teraz", () => LoadCatalog(false), false);
            checkButton.Margin = new Thickness(0, 18, 0, 0);
            checkButton.HorizontalAlignment = HorizontalAlignment.Left;
            updates.Children.Add(checkButton);
            PageBody.Children.Add(Card(updates, 22));

            var appearance = new StackPanel();
            appearance.Children.Add(Text("Wygląd i ruch", 17, "Ink", FontWeights.Medium));
            var animations = new CheckBox
            {
                Content = Text("Animacje interfejsu"),
                IsChecked = preferences.Animations
            };
            // Unlike the update toggle, this handler starts no follow-up work; it only stores and
            // saves the flag.
            animations.Click += (_, _) =>
            {
                preferences.Animations = animations.IsChecked == true;
                try
                {
                    SaveSettings();
                    SetStatus("Ustawienia wyglądu zapisane.", false);
                }
                catch (Exception ex)
                {
                    SetStatus(Friendly(ex), true);
                }
            };
            appearance.Children.Add(animations);
            appearance.Children.Add(Text(
                "Płynne wejścia stron i przejścia elementów. Wyłącz, jeśli wolisz spokojny interfejs bez ruchu.",
                13,
                "Ink3"));
            var themeBadge = SocialBadge("Jasny motyw · subtelne cienie");
            themeBadge.Margin = new Thickness(0, 17, 0, 0);
            appearance.Children.Add(themeBadge);

            var about = new StackPanel();
            about.Children.Add(Text("WiLauncher", 17, "Ink", FontWeights.Medium));
            // The version is read once and joined into the text, so this page shows the value
            // current at render time.
            var currentVersion = CurrentLauncherVersion;
            var versionText = Text("Wersja " + currentVersion + " · Windows\nTwoje gry. Twoja ekipa.", 13, "Ink3");
            versionText.Margin = new Thickness(0, 10, 0, 16);
            about.Children.Add(versionText);
            about.Children.Add(Text("WigoPoly", 13, "Ink", FontWeights.Medium));
            var gameText = Text("Lokalne biznesy, wspólna plansza i kolejna partia z ekipą.", 13, "Ink3");
            gameText.Margin = new Thickness(0, 6, 0, 0);
            about.Children.Add(gameText);
            PageBody.Children.Add(SocialColumns(Card(appearance, 22), Card(about, 22), 1));

            var files = new StackPanel();
            files.Children.Add(Text("Pliki na tym komputerze", 17, "Ink", FontWeights.Medium));
            // stateRoot is shown read-only with wrapping, so long paths stay visible and can be
            // selected without being edited.
            var folder = new TextBox { Text = stateRoot, IsReadOnly = true, FontSize = 14, Margin = new Thickness(0, 14, 0, 13), TextWrapping = TextWrapping.Wrap };
            files.Children.Add(folder);
            files.Children.Add(Text("Gry i zapisy są przechowywane oddzielnie. Konto zapamiętane na tym komputerze jest chronione przez Twoje konto Windows.", 13, "Ink3"));
            var fileActions = SocialActions(
                Button("Otwórz folder WiLauncher", () =>
                {
                    // ArgumentList passes stateRoot to explorer.exe as a single argument, so a
                    // path with spaces is not split into several arguments.
                    Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { stateRoot }, UseShellExecute = true }); return Task.CompletedTask;
                }, false),
                Button("Kopiuj ścieżkę", () => { Clipboard.SetText(stateRoot); SetStatus("Ścieżka folderu skopiowana.", false); return Task.CompletedTask; }, false));
            fileActions.Margin = new Thickness(0, 15, 0, 0);
            files.Children.Add(fileActions);
            PageBody.Children.Add(Card(files, 22));
        }

        /// <summary>
        /// Shared by the profile form and the auth dialog so that every field heading has the same
        /// style and the same 17/7 spacing above and below.
        /// </summary>
        private static TextBlock FieldLabel(string text)
        {
            var label = Text(text, 13, "Ink2", FontWeights.Medium);
            label.Margin = new Thickness(0, 17, 0, 7);
            return label;
        }

        /// <summary>
        /// The mode is "login", "register" or "recover". Any other value falls through the
        /// conditionals to the recovery wording but gets no key field. The mode is stored in
        /// authMode before anything is built because the submit lambda reads the field, not the
        /// parameter.
        /// </summary>
        private void OpenAuth(string mode)
        {
            authMode = mode;
            // ModalBody is cleared so that switching modes through the links below rebuilds the
            // dialog instead of stacking a second form under the first.
            ModalBody.Children.Clear();
            var badge = SocialBadge(mode == "recover" ? "Dostęp do konta" : "Witaj w WiLauncher");
            badge.Margin = new Thickness(0, 0, 0, 15);
            ModalBody.Children.Add(badge);
            ModalBody.Children.Add(Text(mode == "register" ? "Dołącz do WiLauncher" : mode == "recover" ? "Odzyskaj konto" : "Dobrze Cię widzieć", 22, "Ink", FontWeights.Medium));
            var intro = Text(mode == "login"
                ? "Użyj swojego konta WigoPoly. Znajomi i postęp czekają na Ciebie."
                : mode == "register"
                    ? "Jedno konto dla Twoich gier. Wybierz login, nazwę i mocne hasło."
                    : "Podaj login, zapisany klucz odzyskiwania i nowe hasło.", 13, "Ink3");
            intro.Margin = new Thickness(0, 12, 0, 4);
            ModalBody.Children.Add(intro);

            ModalBody.Children.Add(FieldLabel("Login"));
            var login = new TextBox { MaxLength = 20 };
            AutomationProperties.SetName(login, "Login");
            ModalBody.Children.Add(login);
            // Name and key stay null outside register and recover modes. The credentials object
            // below turns the missing field into an empty string with ?. and ??.
            TextBox? name = null;
            if (mode == "register")
            {
                ModalBody.Children.Add(FieldLabel("Nazwa widoczna dla innych"));
                name = new TextBox { MaxLength = 24 };
                AutomationProperties.SetName(name, "Nazwa widoczna dla innych");
                ModalBody.Children.Add(name);
            }
            var passwordLabel = mode == "recover" ? "Nowe hasło" : "Hasło";
            ModalBody.Children.Add(FieldLabel(passwordLabel));
            var password = new PasswordBox { MaxLength = 128 };
            AutomationProperties.SetName(password, passwordLabel);
            ModalBody.Children.Add(password);
            // The length hint appears only when a new password is chosen. MaxLength enforces the
            // 128 upper bound, but nothing here enforces the 15-character minimum.
            if (mode != "login")
            {
                var passwordHint = Text("15–128 znaków. Możesz użyć zdania ze spacjami.", 12, "Ink3");
                passwordHint.Margin = new Thickness(0, 7, 0, 0);
                ModalBody.Children.Add(passwordHint);
            }
            PasswordBox? key = null;
            if (mode == "recover")
            {
                ModalBody.Children.Add(FieldLabel("Klucz odzyskiwania"));
                key = new PasswordBox { MaxLength = 128 };
                AutomationProperties.SetName(key, "Klucz odzyskiwania");
                ModalBody.Children.Add(key);
            }
            // Remember-me starts checked, and its value is read only when submit runs.
            var remember = new CheckBox { Content = Text("Zapamiętaj mnie na tym komputerze"), IsChecked = true, Margin = new Thickness(0, 21, 0, 12) };
            ModalBody.Children.Add(remember);
            // authError is a field and is replaced with a new TextBlock on every open. The polite
            // live setting makes screen readers announce error text when it changes without
            // interrupting.
            authError = Text("", 13, "Danger");
            authError.Margin = new Thickness(0, 0, 0, 13);
            AutomationProperties.SetLiveSetting(authError, AutomationLiveSetting.Polite);
            ModalBody.Children.Add(authError);
            var submit = Button(mode == "register" ? "Utwórz konto" : mode == "recover" ? "Odzyskaj i zaloguj" : "Zaloguj się", async () =>
            {
                authError.Text = "";
                // Secrets are copied out of the PasswordBox controls into a plain object only for
                // the length of the Authenticate call.
                var credentials = new Credentials { login = login.Text, name = name?.Text ?? "", password = password.Password, recoveryKey = key?.Password ?? "" };
                string? recoveryKey;
                // The finally block wipes the passwords from the credentials and both boxes
                // whether Authenticate succeeds or throws. A thrown exception still propagates, so
                // the success steps below are skipped.
                try
                {
                    recoveryKey = await client.Authenticate(authMode, credentials, remember.IsChecked == true);
                }
                finally
                {
                    credentials.password = "";
                    credentials.recoveryKey = "";
                    password.Clear();
                    key?.Clear();
                }
                // On success the error field is dropped, so later code has no stale reference to
                // this dialog's error line.
                authError = null;
                RenderPage();
                SetStatus("Zalogowano. Witaj w WiLauncher!", false);
                // A non-empty returned recovery key means the account has a new key to show, so
                // the dialog moves to ShowRecoveryKey instead of closing. Otherwise it closes with
                // CloseModal(false).
                if (!string.IsNullOrEmpty(recoveryKey))
                {
                    ShowRecoveryKey(recoveryKey);
                }
                else
                {
                    CloseModal(false);
                }
            });
            submit.Margin = new Thickness(0, 0, 0, 6);
            ModalBody.Children.Add(submit);
            // Enter is handled only in the password box. It raises the button's Click event so
            // that the same submit handler runs as for a mouse click.
            password.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    submit.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
            };
            // The mode-switching and back links do nothing while busy is set, so the form cannot
            // be rebuilt or closed while a request started from it is in flight.
            ModalBody.Children.Add(LinkButton(mode == "login" ? "Nie masz konta? Utwórz je" : "Mam już konto — zaloguj się", () => { if (!busy) OpenAuth(mode == "login" ? "register" : "login"); }));
            if (mode == "login")
            {
                ModalBody.Children.Add(LinkButton("Nie pamiętam hasła", () => { if (!busy) OpenAuth("recover"); }));
            }
            var backButton = LinkButton("Wróć do launchera", () => { if (!busy) CloseModal(false); });
            backButton.Foreground = Theme.Brush("Ink3");
            ModalBody.Children.Add(backButton);
            // The callback given to ShowModal clears both secret boxes and drops authError, so no
            // password is left behind in the dialog's controls.
            ShowModal(true, () =>
            {
                password.Clear();
                key?.Clear();
                authError = null;
            });
            // Focus goes to the login box after ShowModal, so the user can start typing in every
            // mode.
            login.Focus();
        }

        /// <summary>
        /// Replaces the sign-in form with the recovery key returned after register or recover. The
        /// dialog can be left only through its button, so the key is not dismissed by accident, and
        /// closing clears the key box.
        /// </summary>
        private void ShowRecoveryKey(string recoveryKey)
        {
            ModalBody.Children.Clear();
            ModalBody.Children.Add(Text("Zapisz klucz odzyskiwania", 22, "Ink", FontWeights.Medium));
            var intro = Text("Ten klucz pozwoli odzyskać konto, gdy zapomnisz hasła. Zapisz go w bezpiecznym miejscu — nie pokażemy go ponownie.", 13, "Ink3");
            intro.Margin = new Thickness(0, 12, 0, 4);
            ModalBody.Children.Add(intro);
            ModalBody.Children.Add(FieldLabel("Klucz odzyskiwania"));
            var key = new TextBox { Text = recoveryKey, IsReadOnly = true, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 15) };
            AutomationProperties.SetName(key, "Klucz odzyskiwania");
            ModalBody.Children.Add(key);
            ModalBody.Children.Add(SocialActions(
                Button("Kopiuj klucz", () => { Clipboard.SetText(recoveryKey); SetStatus("Klucz odzyskiwania skopiowany.", false); return Task.CompletedTask; }, false),
                Button("Klucz zapisany", () => { CloseModal(false); return Task.CompletedTask; }, true)));
            ShowModal(false, () => key.Clear());
        }
    }
}
