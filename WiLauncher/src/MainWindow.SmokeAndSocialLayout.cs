/*
 * Runs the launcher's automated smoke checks from command-line flags and builds the layout pieces
 * used by the social pages. Smoke stops the background timers and then either hands off to one
 * self-contained scenario or walks the standard sequence. That sequence switches page, calls
 * RenderPage, saves a PNG through Capture and asserts state, then writes result.txt and shuts the
 * app down with exit code 0 or 1. The self-update helpers check the update card and the staged
 * worker, and throw through SelfUpdateSmokeRequire so that every failure reaches Smoke's catch.
 * The social helpers build cards and grids that restack below a width breakpoint by rewriting
 * their columns on SizeChanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WiLauncher.Core;
using PribeTec.Core;

namespace WiLauncher;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Passes only when a download has fully settled: nothing preparing, no download task or cancel
    /// source left, phase Ready, and a staged release whose version equals the fixture's package
    /// version.
    /// </summary>
    private void SelfUpdateSmokeReady(SelfUpdateFixtureInfo fixture)
    {
        SelfUpdateSmokeRequire(!launcherPreparing && launcherDownloadTask == null && launcherDownloadCancel == null
            && launcherUpdatePhase == LauncherUpdatePhase.Ready && stagedLauncher?.Release.Version == fixture.PackageVersion,
            "download did not settle in verified Ready: " + launcherUpdateMessage);
        // Reads the file's own ProductVersion, so a worker whose binary differs from the release
        // metadata fails even when the metadata matches.
        SelfUpdateSmokeRequire(File.Exists(stagedLauncher!.WorkerExecutable)
            && FileVersionInfo.GetVersionInfo(stagedLauncher.WorkerExecutable).ProductVersion == fixture.PackageVersion,
            "ready worker is missing or has the wrong real PE version");
        // The null-conditional on the cancel button lets the check pass when that button is
        // missing as well as when it is hidden.
        SelfUpdateSmokeRequire(launcherUpdateAction?.IsEnabled == true && launcherUpdateAction.Content?.ToString()?.Contains("Uruchom ponownie", StringComparison.Ordinal) == true
            && launcherUpdateCancel?.IsVisible != true, "ready state does not offer restart without cancellation");
    }
    /// <summary>
    /// Checks that the update card and the banner fit at the current window size. Each edge test
    /// allows one DIP of slack, so a right edge at 800.4 on an 800-wide page still passes.
    /// </summary>
    private void SelfUpdateSmokeBounds()
    {
        // Forces a layout pass so that ActualWidth and RenderSize reflect the current size rather
        // than stale or zero values.
        UpdateLayout();
        SelfUpdateSmokeRequire(launcherUpdateTitle != null && launcherUpdateDescription != null
            && launcherUpdateDetails != null && launcherUpdateAction != null, "settings update card references are missing");
        // Walks visual parents up from the title until it reaches a Border. If none exists the
        // loop ends at null and the next line throws.
        DependencyObject? card = launcherUpdateTitle;
        while (card is not Border && card != null) card = System.Windows.Media.VisualTreeHelper.GetParent(card);
        Border border = card as Border ?? throw new InvalidOperationException("QA self update: card border was not found.");
        // WPF's TransformToAncestor throws InvalidOperationException when the border is not inside
        // PageBody, so a detached card fails here too.
        var cardBounds = border.TransformToAncestor(PageBody).TransformBounds(new Rect(border.RenderSize));
        SelfUpdateSmokeRequire(cardBounds.Left >= -1 && cardBounds.Right <= PageBody.ActualWidth + 1, "update card overflows the page horizontally");
        FrameworkElement[] children = [launcherUpdateTitle, launcherUpdateDescription, launcherUpdateDetails, launcherUpdateAction];
        foreach (FrameworkElement child in children)
        {
            var bounds = child.TransformToAncestor(border).TransformBounds(new Rect(child.RenderSize));
            // Zero width or height fails the check, which catches collapsed or unmeasured
            // children. The top edge is not tested.
            SelfUpdateSmokeRequire(bounds.Width > 0 && bounds.Height > 0 && bounds.Left >= -1 && bounds.Right <= border.ActualWidth + 1
                && bounds.Bottom <= border.ActualHeight + 1, "update label/action overflows its card");
        }
        SelfUpdateSmokeRequire(launcherUpdateDescription.FontSize >= 14 && launcherUpdateDetails.FontSize >= 12, "update description or metadata uses an unreadable font size");
        // The automation peer reports the name assistive tools would read, taken from
        // AutomationProperties.Name or from the button's content.
        SelfUpdateSmokeRequire(!string.IsNullOrWhiteSpace(new System.Windows.Automation.Peers.ButtonAutomationPeer(launcherUpdateAction).GetName()), "primary update action has no accessible name");
        var bannerButton = LauncherUpdateBannerButton.TransformToAncestor(LauncherUpdateBanner)
            .TransformBounds(new Rect(LauncherUpdateBannerButton.RenderSize));
        SelfUpdateSmokeRequire(bannerButton.Left >= -1 && bannerButton.Right <= LauncherUpdateBanner.ActualWidth + 1,
            "banner action overflows at this size");
    }
    /// <summary>
    /// Raises Click directly rather than simulating input. A null, hidden or disabled button fails
    /// the check first, so RaiseEvent is reached only on a usable button.
    /// </summary>
    private static void SelfUpdateSmokeClick(Button button, string action)
    {
        SelfUpdateSmokeRequire(button?.IsVisible == true && button.IsEnabled, "unavailable action: " + action);
        button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }
    /// <summary>
    /// Checks the condition before waiting, so a condition that already holds returns at once. Each
    /// 25 ms await yields the UI thread, letting the awaited async work advance. It throws
    /// TimeoutException once the time passes the limit, 35 seconds by default.
    /// </summary>
    private static async Task SelfUpdateSmokeWait(Func<bool> condition, string description, int seconds = 35)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("QA self update: timed out waiting for " + description + ".");
            await Task.Delay(25);
        }
    }
    /// <summary>
    /// Returns entries of the form "name:HEX" for the launcher exe and dll in the base directory,
    /// using uppercase SHA-256 hex. A missing file throws from OpenRead.
    /// </summary>
    private static string[] SelfUpdateBinaryHashes() => new[] { "WiLauncher.exe", "WiLauncher.dll" }
        .Select(name =>
        {
            using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, name));
            return name + ":" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        }).ToArray();
    /// <summary>
    /// Every smoke assertion throws InvalidOperationException with a fixed prefix, so a failure
    /// ends the run through Smoke's catch and its report files.
    /// </summary>
    private static void SelfUpdateSmokeRequire(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("QA self update: " + message);
    }
    private async Task Smoke()
    {
        // The capture directory comes from --capture-dir, or else Captures under stateRoot. It is
        // made absolute and created if missing, and all screenshots and reports go there.
        string destination = Path.GetFullPath(Option("--capture-dir") ?? Path.Combine(stateRoot, "Captures"));
        Directory.CreateDirectory(destination);
        // Stopping both timers keeps periodic refreshes from changing the screen between a render
        // and its capture.
        presenceTimer.Stop();
        catalogTimer.Stop();
        // --smoke-small shrinks the window to its minimum so that the narrow layouts, such as the
        // 860 and 660 breakpoints below, are what gets captured.
        if (args.Contains("--smoke-small"))
        {
            Width = MinWidth;
            Height = MinHeight;
        }
        try
        {
            // The website, self-update-apply and self-update-close modes are exclusive. The last
            // two return without the shared report and shutdown below.
            if (args.Contains("--smoke-website"))
            {
                await WebsiteCaptureSmoke(destination);
                System.Windows.Application.Current.Shutdown(0);
                return;
            }
            if (args.Contains("--smoke-self-update-apply"))
            {
                await SelfUpdateApplySmoke(destination);
                return;
            }
            if (args.Contains("--smoke-self-update-close"))
            {
                await SelfUpdateCloseSmoke(destination);
                return;
            }
            // These optional scenarios run first and then fall through into the standard page
            // sequence.
            if (args.Contains("--smoke-self-update")) await SelfUpdateSmoke(destination);
            if (args.Contains("--smoke-window-frame")) await WindowFrameSmoke(destination);
            if (args.Contains("--smoke-variant-b")) await VariantBSmoke(destination);
            if (args.Contains("--smoke-motion")) await MotionSmoke(destination);
            if (args.Contains("--smoke-download")) await QaDownloadSmoke(destination);
            page = "library";
            RenderPage();
            await Capture(destination, "01-library.png");
            // Offline play may be enabled only when the engine reports an installed copy of the
            // game.
            if (offlineButton?.IsEnabled == true && engine.GetInstalled(GameId) == null)
                throw new InvalidOperationException("QA: offline play enabled without installation.");
            ShowGameDetails();
            await Capture(destination, "11-game-details.png");
            // The modal shade is collapsed after each dialog capture so the next page or dialog is
            // captured without the previous overlay.
            ModalShade.Visibility = Visibility.Collapsed;
            page = "activity";
            RenderPage();
            await Capture(destination, "12-activity.png");
            page = "library";
            RenderPage();
            OpenAuth("login");
            await Capture(destination, "02-login.png");
            ModalShade.Visibility = Visibility.Collapsed;
            OpenAuth("register");
            await Capture(destination, "03-register.png");
            ModalShade.Visibility = Visibility.Collapsed;
            OpenAuth("recover");
            await Capture(destination, "04-recover.png");
            ModalShade.Visibility = Visibility.Collapsed;
            // Clears any auth error left by the dialogs before the signed-out friends page
            // renders.
            authError = null;
            page = "friends";
            RenderPage();
            await Capture(destination, "05-friends-signed-out.png");
            if (args.Contains("--smoke-online"))
            {
                // The first nine hex characters of a fresh GUID pair the two accounts for this run
                // ("wiqa_" plus suffix, "wif_" plus suffix) and keep repeated runs from colliding
                // on login names.
                string suffix = Guid.NewGuid().ToString("N")[..9];
                string password = "WiLauncher test " + Guid.NewGuid();
                var credentials = new Credentials
                {
                    login = "wiqa_" + suffix,
                    name = "WiLauncher QA",
                    password = password
                };
                await client.Authenticate("register", credentials, true);
                if (client.Account?.profile == null) throw new InvalidOperationException("QA: missing profile after register.");
                // The second client keeps its state in a separate qa-friend directory, so its
                // session does not replace the main client's session under stateRoot.
                using var friend = new AccountClient(endpoint, Path.Combine(stateRoot, "qa-friend"), null);
                await friend.Authenticate("register", new Credentials
                {
                    login = "wif_" + suffix,
                    name = "Tester lobby",
                    password = password
                }, false);
                // The friendship round trip runs in order: exact-tag search, request, the friend
                // sees "received", the friend accepts, and the main client then sees a "friends"
                // entry whose status is online.
                var profile = await client.Search(friend.Account!.profile.tag);
                await client.Command("request", profile.tag, "", 0);
                await friend.Refresh();
                if (!friend.Account.friends.Any(f => f.relation == "received")) throw new InvalidOperationException("QA: friend request missing.");
                await friend.Command("accept", client.Account.profile.tag, "", 0);
                await client.Refresh();
                if (!client.Account.friends.Any(f => f.relation == "friends" && f.profile.status == "online"))
                    throw new InvalidOperationException("QA: friend presence missing.");
                // Exercises the profile command and both visibility values, ending on online so
                // later captures show the player as online.
                await client.Command("profile", "", "WiLauncher QA", 4);
                await client.Command("visibility", "", "away", 0);
                await client.Command("visibility", "", "online", 0);
                page = "friends";
                RenderPage();
                await Capture(destination, "06-friends-online.png");
                // Two filter checks follow. The friend's tag with online-only must keep the
                // friend, and a string that matches no one must hide them. Both filters are then
                // reset so later pages show the full list.
                friendFilter = friend.Account.profile.tag;
                friendsOnlineOnly = true;
                RefreshFriends();
                if (!SmokeText(friendRows).Contains(friend.Account.profile.name))
                    throw new InvalidOperationException("QA: online friend filter hid a matching friend.");
                friendFilter = "does-not-match-any-player";
                RefreshFriends();
                if (SmokeText(friendRows).Contains(friend.Account.profile.name))
                    throw new InvalidOperationException("QA: unmatched friend was not filtered out.");
                friendFilter = "";
                friendsOnlineOnly = false;
                RefreshFriends();
                page = "profile";
                RenderPage();
                await Capture(destination, "07-profile.png");
                PageScroll.ScrollToBottom();
                await Capture(destination, "14-profile-progress.png");
                // The logout and login round trip shows that the friendship is stored with the
                // account rather than only in the local client.
                await client.Logout();
                await client.Authenticate("login", credentials, true);
                if (!client.Account.friends.Any(f => f.relation == "friends"))
                    throw new InvalidOperationException("QA: friendship lost after login.");
                // A fresh client on the same stateRoot must restore the session the main client
                // saved and resolve to the same player tag.
                using var restored = new AccountClient(endpoint, stateRoot, null);
                restored.Restore();
                await restored.Refresh();
                if (restored.Account?.profile.tag != client.Account.profile.tag)
                    throw new InvalidOperationException("QA: DPAPI session did not restore.");
                if (!args.Contains("--smoke-launch")) await friend.Logout();
            }
            // Without --smoke-online, an account already signed in from stateRoot still gets its
            // friends and profile pages captured under the same file names.
            if (client.Account != null && !args.Contains("--smoke-online"))
            {
                page = "friends";
                RenderPage();
                await Capture(destination, "06-friends-online.png");
                page = "profile";
                RenderPage();
                await Capture(destination, "07-profile.png");
                PageScroll.ScrollToBottom();
                await Capture(destination, "14-profile-progress.png");
            }
            if (args.Contains("--smoke-avatar")) await AvatarSmoke(destination);
            if (args.Contains("--smoke-install"))
            {
                // Installing needs a published release. Success means the engine's active
                // installed version equals that release's version.
                if (release == null) throw new InvalidOperationException("QA: no published release to install.");
                page = "library";
                RenderPage();
                await StartInstall();
                if (engine.GetInstalled(GameId)?.Version != release.Version)
                    throw new InvalidOperationException("QA: installation not activated.");
                await Capture(destination, "09-library-installed.png");
                ShowGameFiles();
                await Capture(destination, "15-game-files.png");
                ModalShade.Visibility = Visibility.Collapsed;
                if (args.Contains("--smoke-launch"))
                {
                    // An online launch needs a signed-in account, either one remembered in the
                    // state root or one created by --smoke-online.
                    if (!client.SignedIn) throw new InvalidOperationException("QA: use a state root with a remembered QA account or --smoke-online.");
                    await Launch(false);
                    if (!engine.IsRunning(GameId)) throw new InvalidOperationException("QA: online game failed to start.");
                    await Capture(destination, "10-game-running.png");
                }
            }
            page = "settings";
            RenderPage();
            await Capture(destination, "08-settings.png");
            // Scrolls settings to the bottom and then navigates away. After a short delay and a
            // layout pass, the library page must start at offset 0, within 0.5 DIP.
            PageScroll.ScrollToBottom();
            page = "library";
            RenderPage();
            await Task.Delay(50);
            UpdateLayout();
            if (PageScroll.VerticalOffset > 0.5)
                throw new InvalidOperationException("QA: navigation did not reset scroll position.");
            // Animations are switched off only for the reduced-motion capture, and the user's
            // preference is put back afterwards.
            bool animations = preferences.Animations;
            preferences.Animations = false;
            RenderPage();
            await Capture(destination, "13-reduced-motion.png");
            preferences.Animations = animations;
            // Each report line appears only for a flag that ran. For example, --smoke-online alone
            // gives the two base lines plus the accounts line.
            File.WriteAllText(Path.Combine(destination, "result.txt"),
                "PASS: actual WPF library, login, registration, recovery, friends, settings, game details and activity rendered.\n"
                + "PASS: unavailable offline play disabled, navigation scroll reset, reduced-motion rendering.\n"
                + (args.Contains("--smoke-online") ? "PASS: real accounts, exact-tag search, friend request/accept/presence, friend list filters, profile/status edits, logout/login, DPAPI restore.\n" : "")
                + (args.Contains("--smoke-install") ? "PASS: real catalog download, installation and active version.\n" : "")
                + (args.Contains("--smoke-launch") ? "PASS: real online game launch and one-time ticket IPC.\n" : ""));
            System.Windows.Application.Current.Shutdown(0);
        }
        catch (Exception exception)
        {
            // A failure writes the friendly message as the result, the full exception to a details
            // file and a screenshot of the failing screen, then exits with code 1.
            File.WriteAllText(Path.Combine(destination, "result.txt"), "FAIL: " + Friendly(exception));
            File.WriteAllText(Path.Combine(destination, "failure-details.txt"), exception.ToString());
            await Capture(destination, "error.png");
            System.Windows.Application.Current.Shutdown(1);
        }
    }
    /// <summary>
    /// Waits 550 ms so transitions can finish, lays out the window and renders its content to a
    /// PNG. At 96 DPI one DIP maps to one pixel, so a width of 1179.5 gives a 1180-pixel image
    /// whatever the display scaling. File.Create overwrites an existing capture of the same name.
    /// </summary>
    private async Task Capture(string directory, string name)
    {
        await Task.Delay(550);
        UpdateLayout();
        var root = (FrameworkElement)Content;
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth),
            (int)Math.Ceiling(root.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(directory, name));
        encoder.Save(stream);
    }
    /// <summary>
    /// Recursively gathers the Text of every TextBlock in the logical tree, one line each. Text
    /// created only inside control templates is not in the logical tree and is skipped.
    /// </summary>
    private static string SmokeText(System.Windows.DependencyObject parent)
    {
        var text = new StringBuilder();
        if (parent is TextBlock block) text.AppendLine(block.Text);
        foreach (object child in System.Windows.LogicalTreeHelper.GetChildren(parent))
            if (child is System.Windows.DependencyObject dependency) text.Append(SmokeText(dependency));
        return text.ToString();
    }
    /// <summary>
    /// A corner radius of 999 is far larger than half the badge's height, so WPF clamps it and both
    /// ends come out fully round.
    /// </summary>
    private static Border SocialBadge(string label) => new()
    {
        Background = Theme.Brush("Subtle"), BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(.5),
        CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 6, 10, 6), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        Child = Text(label, 10, "Ink3", System.Windows.FontWeights.Medium)
    };
    /// <summary>
    /// Builds a label, value and caption card. The value TextBlock is also returned through number
    /// so the caller can change it without rebuilding the card.
    /// </summary>
    private static Border SocialMetric(string value, string label, string caption, out TextBlock number)
    {
        var panel = new StackPanel();
        panel.Children.Add(Text(label, 10, "Ink5", System.Windows.FontWeights.Medium));
        number = Text(value, 22, "Ink", System.Windows.FontWeights.Medium);
        number.Margin = new Thickness(0, 8, 0, 4);
        panel.Children.Add(number);
        panel.Children.Add(Text(caption, 12, "Ink3"));
        return Card(panel, 18);
    }
    /// <summary>
    /// Builds a two-pane grid with an 18-DIP gutter. The stacked cache skips re-applying when the
    /// side of the 860 breakpoint has not changed. Apply(0) starts it stacked until the first
    /// SizeChanged. At width 1000 with leftWeight 1.5, the remaining 982 DIP split into 589.2 and
    /// 392.8.
    /// </summary>
    private static Grid SocialColumns(UIElement left, UIElement right, double leftWeight = 1)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(left);
        grid.Children.Add(right);
        bool? stacked = null;
        void Apply(double width)
        {
            bool narrow = width < 860;
            if (stacked == narrow) return;
            stacked = narrow;
            grid.ColumnDefinitions[0].Width = new GridLength(narrow ? 1 : leftWeight, GridUnitType.Star);
            grid.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 18);
            grid.ColumnDefinitions[2].Width = new GridLength(narrow ? 0 : 1, GridUnitType.Star);
            // When narrow, the right pane moves below the left and spans all three columns, whose
            // gutter and right widths are now zero.
            Grid.SetRow(right, narrow ? 1 : 0);
            Grid.SetColumn(right, narrow ? 0 : 2);
            Grid.SetColumnSpan(right, narrow ? 3 : 1);
        }
        Apply(0);
        grid.SizeChanged += (_, args) => Apply(args.NewSize.Width);
        return grid;
    }
    /// <summary>
    /// Uses the same switching pattern for content and actions. When wide, the actions sit in an
    /// Auto-width third column with a 12-DIP left gap. Below the breakpoint (660 by default) they
    /// move to a second row with a 12-DIP top gap. Column 1 is always zero width.
    /// </summary>
    private static Grid SocialActionRow(UIElement content, FrameworkElement actions, double breakpoint = 660)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(content);
        grid.Children.Add(actions);
        bool? stacked = null;
        void Apply(double width)
        {
            bool narrow = width < breakpoint;
            if (stacked == narrow) return;
            stacked = narrow;
            grid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            grid.ColumnDefinitions[1].Width = new GridLength(0);
            grid.ColumnDefinitions[2].Width = narrow ? new GridLength(0) : GridLength.Auto;
            Grid.SetRow(actions, narrow ? 1 : 0);
            Grid.SetColumn(actions, narrow ? 0 : 2);
            Grid.SetColumnSpan(actions, narrow ? 3 : 1);
            actions.Margin = narrow ? new Thickness(0, 12, 0, 0) : new Thickness(12, 0, 0, 0);
        }
        Apply(0);
        grid.SizeChanged += (_, args) => Apply(args.NewSize.Width);
        return grid;
    }
    /// <summary>
    /// Raises each element's bottom margin to at least 8 and keeps its other sides, so wrapped rows
    /// keep a gap. A bottom margin of 4 becomes 8, while 12 stays 12.
    /// </summary>
    private static WrapPanel SocialActions(params UIElement[] children)
    {
        var panel = new WrapPanel();
        foreach (var child in children)
        {
            if (child is FrameworkElement element) element.Margin = new Thickness(element.Margin.Left, element.Margin.Top, element.Margin.Right, Math.Max(8, element.Margin.Bottom));
            panel.Children.Add(child);
        }
        return panel;
    }
    private void CopyPlayerTag(string tag)
    {
        // A failed clipboard write is caught and shown as an error status instead of escaping the
        // click handler.
        try { Clipboard.SetText(tag); SetStatus("Identyfikator skopiowany. Wyślij go znajomym.", false); }
        catch (Exception ex) { SetStatus(Friendly(ex), true); }
    }
    /// <summary>
    /// Appends the signed-out placeholder to PageBody: an intro card whose buttons open the login
    /// or register dialog, then a three-column row of feature cards. The button callbacks return
    /// completed tasks because Button takes a Task-returning action.
    /// </summary>
    private void RequireAccount(string caption)
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        var badge = SocialBadge("Jedno konto · Twoje gry");
        badge.Margin = new Thickness(0, 0, 0, 18);
        panel.Children.Add(badge);
        panel.Children.Add(Text("Twoja ekipa zaczyna się tutaj", 22, "Ink", System.Windows.FontWeights.Medium));
        var copy = Text(caption, 13, "Ink3");
        copy.Margin = new Thickness(0, 12, 0, 20);
        panel.Children.Add(copy);
        panel.Children.Add(SocialActions(Button("Zaloguj się", () => { OpenAuth("login"); return Task.CompletedTask; }, true),
            Button("Utwórz konto", () => { OpenAuth("register"); return Task.CompletedTask; })));
        PageBody.Children.Add(Card(panel, 26));
        var highlights = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        foreach (var (icon, title, body) in new[]
                 {
                     ("users", "Twoi znajomi", "Statusy i zaproszenia w jednym miejscu."),
                     ("trending-up", "Wspólny postęp", "Poziom i kolekcja przypisane do konta."),
                     ("user-round", "Twój profil", "Własna nazwa, zdjęcie i identyfikator.")
                 })
        {
            var item = new StackPanel();
            var symbol = Theme.Icon(icon, 18);
            symbol.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            item.Children.Add(symbol);
            var h = Text(title, 17, "Ink", System.Windows.FontWeights.Medium);
            h.Margin = new Thickness(0, 12, 0, 7); item.Children.Add(h);
            item.Children.Add(Text(body, 12, "Ink3"));
            var card = Card(item, 20);
            // Children.Count is read before the card is added, so the first two cards get a 14-DIP
            // right gap and the third gets none, keeping it flush with the row's edge.
            card.Margin = new Thickness(0, 0, highlights.Children.Count == 2 ? 0 : 14, 18);
            highlights.Children.Add(card);
        }
        PageBody.Children.Add(highlights);
    }
}
