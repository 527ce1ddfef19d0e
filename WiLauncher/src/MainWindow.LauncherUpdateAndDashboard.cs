/*
 * Drives the launcher's self-update in the main window and rebuilds parts of the library
 * dashboard. The update flow runs in three stages. A check fills launcherRelease, a download
 * stages that release into stagedLauncher, and a restart starts a helper process, waits for it to
 * confirm through a readiness file, then closes the window. Every entry point first tests the
 * shared flags launcherChecking, launcherPreparing, launcherApplying and shutdownRequested, so
 * only one stage runs at a time, and each state change ends in a view refresh. The dashboard
 * methods draw the friends strip, the latest activity line and the game options modal, and clear
 * element references so the refresh methods skip until the elements are rebuilt.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Interop;
using WiLauncher.Core;
using PribeTec.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace WiLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Draws the update state in two places. The banner is always drawn once an updater exists. The
    /// settings-page controls are drawn only while launcherUpdateTitle is set.
    /// </summary>
    private void RefreshLauncherUpdateView()
    {
        if (launcherUpdater is null) return;

        var preparing = launcherPreparing;
        // The restart blocker is computed only when a version is staged. An empty string means
        // nothing blocks the restart.
        var blocker = stagedLauncher is null ? "" : LauncherRestartBlocker();
        // While downloading, the title changes as soon as the transfer reports the verify or
        // extract stage. Before the first progress report, launcherTransfer is null and the
        // download title is used.
        var title = launcherUpdatePhase switch
        {
            LauncherUpdatePhase.Checking => "Sprawdzamy aktualizacje…",
            LauncherUpdatePhase.Current => "Masz aktualny WiLauncher",
            LauncherUpdatePhase.Available => "WiLauncher " + launcherRelease?.Version + " jest dostępny",
            LauncherUpdatePhase.Downloading => launcherTransfer?.Stage is "verify" or "extract"
                ? "Przygotowujemy nową wersję…" : "Pobieramy aktualizację launchera…",
            LauncherUpdatePhase.Ready => "WiLauncher " + stagedLauncher?.Release.Version + " jest gotowy",
            LauncherUpdatePhase.Applying => "Za chwilę wracamy do gry",
            LauncherUpdatePhase.Failed => "Aktualizacja wymaga ponowienia",
            _ => "Aktualizacje WiLauncher"
        };
        // In the Ready phase, a non-empty blocker replaces the message so the user sees why
        // restarting is not offered.
        var detail = launcherUpdatePhase == LauncherUpdatePhase.Ready && blocker.Length > 0
            ? blocker : launcherUpdateMessage;

        // Checking and Current keep the banner hidden, so the result of a check is visible only on
        // the settings page.
        var visible = launcherUpdatePhase is LauncherUpdatePhase.Available or LauncherUpdatePhase.Downloading
            or LauncherUpdatePhase.Ready or LauncherUpdatePhase.Applying or LauncherUpdatePhase.Failed;
        LauncherUpdateBanner.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        LauncherUpdateBannerTitle.Text = title;
        LauncherUpdateBannerDetail.Text = detail;
        LauncherUpdateBannerButton.Content = stagedLauncher is not null && !launcherApplying
            ? "Zobacz i uruchom ponownie" : "Zobacz aktualizację";
        LauncherUpdateBannerButton.IsEnabled = !launcherApplying && !shutdownRequested;
        LauncherUpdateBannerProgress.Visibility = preparing ? Visibility.Visible : Visibility.Collapsed;
        // The bar shows a real percentage only during the download stage. Before the first report,
        // and during verify or extract, it is indeterminate.
        LauncherUpdateBannerProgress.IsIndeterminate = preparing &&
            (launcherTransfer is null || launcherTransfer.Stage != "download");
        LauncherUpdateBannerProgress.Value = launcherTransfer?.Percent ?? 0;

        if (launcherUpdateTitle is null) return;

        launcherUpdateTitle.Text = title;
        launcherUpdateDescription.Text = detail;
        // With a check time this appends, for example, " · sprawdzono o 14:05". With no check it
        // appends nothing.
        var checked_ = launcherCheckedAt is null ? "" : $" · sprawdzono o {launcherCheckedAt.Value:HH:mm}";
        var notes = launcherRelease?.Notes is { Length: > 0 } releaseNotes ? "\n" + releaseNotes : "";
        launcherUpdateDetails.Text = "Twoja wersja: " + CurrentLauncherVersion + checked_ +
            (launcherRelease is null ? "" : " · do pobrania: " + Bytes(launcherRelease.Bytes)) + notes;
        launcherUpdateProgress.Visibility = preparing ? Visibility.Visible : Visibility.Collapsed;
        // Copies the banner's indeterminate rule so both bars behave the same.
        launcherUpdateProgress.IsIndeterminate = LauncherUpdateBannerProgress.IsIndeterminate;
        launcherUpdateProgress.Value = launcherTransfer?.Percent ?? 0;
        // The label is chosen by priority: applying first, then preparing, then a staged version,
        // then a known release, and otherwise a plain check.
        launcherUpdateAction.Content = launcherApplying ? "Ponowne uruchamianie…"
            : preparing ? "Pobieranie…"
            : stagedLauncher is not null ? "Uruchom ponownie i zaktualizuj"
            : launcherRelease is not null ? "Pobierz aktualizację"
            : "Sprawdź aktualizacje launchera";
        // Disabled while any other update stage, a game install or other busy work runs. Also
        // disabled when a staged version is blocked from restarting.
        launcherUpdateAction.IsEnabled = !launcherChecking && !preparing && !launcherApplying && !shutdownRequested &&
            !installing && !busy && (stagedLauncher is null || blocker.Length == 0);
        // The separate recheck button appears only while a release is known but not yet
        // downloaded.
        launcherUpdateCheck.Visibility = launcherRelease is not null && stagedLauncher is null && !preparing
            ? Visibility.Visible : Visibility.Collapsed;
        launcherUpdateCheck.IsEnabled = !launcherChecking && !launcherApplying && !shutdownRequested;
        launcherUpdateCancel.Visibility = preparing ? Visibility.Visible : Visibility.Collapsed;
        // With no token source the comparison is null == false, which is false, so the button
        // stays disabled. It is also disabled once cancellation was requested.
        launcherUpdateCancel.IsEnabled = launcherDownloadCancel?.IsCancellationRequested == false;
    }

    /// <summary>
    /// Automatic checks are silent: they never show the Checking phase, and their errors leave the
    /// previous phase and message untouched. Manual checks show both progress and failure.
    /// </summary>
    private async Task CheckLauncherUpdate(bool automatic = false)
    {
        // Refuses to run while another stage is active or a version is staged, so launcherRelease
        // cannot change under a download or restart.
        if (shutdownRequested || launcherChecking || launcherPreparing || launcherApplying || stagedLauncher is not null) return;

        launcherChecking = true;
        if (!automatic)
        {
            launcherUpdatePhase = LauncherUpdatePhase.Checking;
            launcherUpdateMessage = "Łączymy się z serwerem wydań WiLauncher.";
        }
        RefreshLauncherUpdateView();

        try
        {
            // The lifetime token lets shutdown cancel the check. A null result means nothing newer
            // than CurrentLauncherVersion and leads to the Current phase.
            var release = await launcherUpdater!.CheckAsync(
                new Uri(endpoint), CurrentLauncherVersion, launcherUpdateLifetime.Token);
            // A result that arrives after shutdown began is dropped without touching state.
            if (shutdownRequested) return;
            launcherRelease = release;
            launcherCheckedAt = DateTimeOffset.Now;
            launcherUpdatePhase = release is null ? LauncherUpdatePhase.Current : LauncherUpdatePhase.Available;
            launcherUpdateMessage = release is null
                ? "Korzystasz z najnowszej dostępnej wersji programu."
                : "Pobierz nową wersję. Ponowne uruchomienie wybierzesz po pobraniu.";
        }
        catch (OperationCanceledException) when (shutdownRequested) { }
        catch (Exception error)
        {
            // Cancellation during shutdown is already absorbed by the filter above. Other errors
            // reach the Failed phase only on a manual check.
            if (!automatic && !shutdownRequested)
            {
                launcherUpdatePhase = LauncherUpdatePhase.Failed;
                launcherUpdateMessage = "Nie udało się sprawdzić aktualizacji. " + Friendly(error);
            }
        }
        finally
        {
            // Cleared in finally so a failed or cancelled check does not block later checks.
            launcherChecking = false;
            if (!shutdownRequested) RefreshLauncherUpdateView();
        }
    }

    private async Task DownloadLauncherUpdate()
    {
        // Needs a known release and no game install or other busy work. The check and restart
        // paths are excluded by the same flags.
        if (shutdownRequested || launcherChecking || launcherPreparing || launcherApplying || installing || busy ||
            launcherRelease is null) return;

        var release = launcherRelease;
        launcherPreparing = true;
        launcherTransfer = null;
        launcherUpdatePhase = LauncherUpdatePhase.Downloading;
        launcherUpdateMessage = "Przygotowujemy pobieranie. Możesz nadal przeglądać bibliotekę.";
        // The linked source lets either the cancel button or window shutdown stop the download. It
        // is disposed and nulled in finally.
        launcherDownloadCancel = CancellationTokenSource.CreateLinkedTokenSource(launcherUpdateLifetime.Token);
        RefreshLibraryStatus();
        // A Progress created here posts its callbacks back to the UI thread, so the handler can
        // update controls. Reports that arrive after the download ended or during shutdown are
        // ignored through the flag check.
        var progress = new Progress<SelfUpdateProgress>(p =>
        {
            if (!launcherPreparing || shutdownRequested) return;
            launcherTransfer = p;
            launcherUpdateMessage = p.Stage switch
            {
                "download" => $"{Bytes(p.BytesReceived)} z {Bytes(p.TotalBytes)} · {p.Percent:0}%",
                "verify" => "Sprawdzamy integralność pobranych plików…",
                "extract" => "Rozpakowujemy aktualizację do osobnego folderu…",
                _ => "Przygotowujemy pliki nowej wersji…"
            };
            RefreshLauncherUpdateView();
        });
        try
        {
            // Stages into a LauncherUpdates folder under stateRoot. The running task is kept in
            // launcherDownloadTask until the finally block clears it.
            var pending = launcherUpdater!.DownloadAndStageAsync(
                release, System.IO.Path.Combine(stateRoot, "LauncherUpdates"), progress, launcherDownloadCancel.Token);
            launcherDownloadTask = pending;
            stagedLauncher = await pending;
            launcherUpdatePhase = LauncherUpdatePhase.Ready;
            launcherUpdateMessage = "Wszystko pobrane i sprawdzone. Uruchom launcher ponownie, gdy będziesz gotowy.";
        }
        catch (OperationCanceledException) when (launcherDownloadCancel.IsCancellationRequested)
        {
            // Only cancellation from this download's own token returns to Available, keeping
            // launcherRelease so the user can retry. Any other failure goes to Failed.
            launcherUpdatePhase = LauncherUpdatePhase.Available;
            launcherUpdateMessage = "Pobieranie anulowane. Możesz wrócić do aktualizacji w dowolnej chwili.";
        }
        catch (Exception error)
        {
            launcherUpdatePhase = LauncherUpdatePhase.Failed;
            launcherUpdateMessage = "Nie udało się pobrać aktualizacji. " + Friendly(error);
        }
        finally
        {
            // Clearing launcherDownloadCancel after Dispose makes the cancel button's null check
            // disable it on the next refresh.
            launcherPreparing = false;
            launcherDownloadTask = null;
            launcherDownloadCancel.Dispose();
            launcherDownloadCancel = null;
            if (!shutdownRequested) RefreshLibraryStatus();
        }
    }

    private async Task RestartForLauncherUpdate()
    {
        if (stagedLauncher is null || launcherApplying || launcherPreparing || shutdownRequested) return;
        // The blocker is re-evaluated at click time. When something blocks, the view is refreshed
        // so the reason shows, and nothing starts.
        if (LauncherRestartBlocker().Length > 0)
        {
            RefreshLauncherUpdateView();
            return;
        }

        launcherApplying = true;
        launcherUpdatePhase = LauncherUpdatePhase.Applying;
        launcherUpdateMessage = "Przygotowujemy przełączenie. Launcher zamknie się i wróci w nowej wersji.";
        RefreshLibraryStatus();
        Process? helper = null;
        string? job = null;
        // Disabling the whole layout stops any other interaction while the handoff is in progress.
        WindowLayoutRoot.IsEnabled = false;
        try
        {
            var startInfo = LauncherUpdateWorker.CreateApplyProcess(
                stagedLauncher, AppContext.BaseDirectory, Environment.ProcessId, stateRoot, new Uri(endpoint));
            // The job id is read from the second argument of the helper's start info. It names
            // both the readiness file and the cancellation file.
            job = startInfo.ArgumentList[1];
            // Recorded before the helper starts and marked unconfirmed. If the window closes
            // first, CancelUnconfirmedLauncherHandoff can then cancel the job.
            activeLauncherUpdateJob = job;
            launcherHandoffReady = false;
            helper = Process.Start(startInfo) ?? throw new IOException("Nie udało się uruchomić aktualizatora.");
            var ready = LauncherUpdateWorker.ReadinessPath(job);
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms for the helper's readiness file. It fails if the helper exits
            // first or if 45 seconds pass without the file appearing.
            while (!File.Exists(ready))
            {
                if (helper.HasExited) throw new IOException(
                    "Aktualizator nie rozpoczął pracy. Spróbuj ponownie lub pobierz ZIP ze strony.");
                if (watch.Elapsed > TimeSpan.FromSeconds(45))
                    throw new TimeoutException("Aktualizator nie potwierdził gotowości. Spróbuj ponownie.");
                await Task.Delay(100);
            }
            // From here, closing the window no longer writes a cancellation file, because the
            // handoff counts as confirmed.
            launcherHandoffReady = true;

            // Timers are stopped before Close so no refresh runs during the handoff.
            presenceTimer.Stop();
            catalogTimer.Stop();
            launcherUpdateTimer.Stop();
            Close();
        }
        catch (Exception error)
        {
            // When a helper was started, a cancellation file tells it to stop. Errors while
            // writing that file are ignored so the original failure is still reported.
            if (job is not null)
            {
                try { File.WriteAllText(LauncherUpdateWorker.CancellationPath(job), "cancelled"); }
                catch (Exception cancelError) when (cancelError is IOException or UnauthorizedAccessException) { }
            }
            activeLauncherUpdateJob = null;
            launcherHandoffReady = false;
            launcherApplying = false;
            // The staged version is dropped, which matches the message asking for a fresh
            // download.
            stagedLauncher = null;
            launcherUpdatePhase = LauncherUpdatePhase.Failed;
            WindowLayoutRoot.IsEnabled = true;
            launcherUpdateMessage = "Nie udało się rozpocząć aktualizacji. Pobierz ją ponownie. " + Friendly(error);
            RefreshLibraryStatus();
        }
        finally { helper?.Dispose(); }
    }

    /// <summary>
    /// The result tells the caller whether the window may close. It returns true when there is no
    /// handoff, when the handoff is confirmed, or when the cancellation file was written. It
    /// returns false, and shows why, when the file could not be written.
    /// </summary>
    private bool CancelUnconfirmedLauncherHandoff()
    {
        if (activeLauncherUpdateJob is null || launcherHandoffReady) return true;
        try
        {
            File.WriteAllText(LauncherUpdateWorker.CancellationPath(activeLauncherUpdateJob), "cancelled by window close");
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            launcherUpdateMessage = "Poczekaj na potwierdzenie aktualizatora przed zamknięciem okna. " + Friendly(error);
            RefreshLauncherUpdateView();
            return false;
        }
    }

    /// <summary>
    /// Opens the settings page and moves focus to the update action. The null-conditional covers a
    /// page that did not create that button.
    /// </summary>
    private void LauncherUpdateBannerClick(object sender, RoutedEventArgs e)
    {
        if (launcherApplying || shutdownRequested) return;
        page = "settings";
        RenderPage();
        launcherUpdateAction?.Focus();
    }

    /// <summary>
    /// Reports the outcome recorded in stateRoot after a restart. Files over 64 KiB are ignored. A
    /// missing property throws KeyNotFoundException and a wrong value kind throws
    /// InvalidOperationException; both are swallowed, which leaves the file in place. The success
    /// message names CurrentLauncherVersion, the version now running. Renaming the file to .seen,
    /// overwriting any earlier one, shows each result only once.
    /// </summary>
    private void ReadLauncherUpdateResult()
    {
        var file = System.IO.Path.Combine(stateRoot, "launcher-update-result.json");
        try
        {
            if (!File.Exists(file) || new FileInfo(file).Length > 64 * 1024) return;
            using var json = JsonDocument.Parse(File.ReadAllText(file));
            var succeeded = json.RootElement.GetProperty("succeeded").GetBoolean();
            var message = json.RootElement.GetProperty("message").GetString() ?? "";
            SetStatus(succeeded
                ? "WiLauncher został zaktualizowany do wersji " + CurrentLauncherVersion + ". Miłej gry!"
                : "Aktualizacja launchera nie została ukończona. " + message, !succeeded);
            File.Move(file, file + ".seen", true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException) { }
    }

    /// <summary>
    /// Nulls dashboard element references so the refresh methods' null guards skip them until the
    /// page is rebuilt. Clearing libraryCrewKey forces the next crew refresh to redraw.
    /// </summary>
    private void ResetLibraryView()
    {
        libraryHeroCard = libraryCrewCard = libraryVersionCard = libraryActivityCard = null;
        libraryCrew = libraryShortcuts = null;
        libraryCrewButton = null; libraryDashboard = null;
        heroVersion = libraryRecentText = libraryRecentTime = null;
        libraryCrewKey = "";
    }

    /// <summary>
    /// Only entries with relation "friends" count. Friends with status online, lobby or game sort
    /// first, then by name, ignoring case.
    /// </summary>
    private void RefreshLibraryCrew()
    {
        if (libraryCrew is null || onlineCount is null || crewDetail is null || libraryFriendText is null) return;
        var account = client.Account;
        var crew = account?.friends.Where(f => f.relation == "friends")
            .OrderBy(f => f.profile.status is "online" or "lobby" or "game" ? 0 : 1)
            .ThenBy(f => f.profile.name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        var empty = crew is null || crew.Length == 0;

        // With an account present, crew is non-null, so the count runs. Stale presence replaces
        // the count with a status-unavailable label.
        onlineCount.Text = account is null ? "" : PresenceStale ? "Status niedostępny" : $"{crew!.Count(f => f.profile.status is "online" or "lobby" or "game")} online";
        crewDetail.Text = account is null ? "Zaloguj się i zobacz, kto ma czas na partię."
            : !empty ? (PresenceStale ? "Odświeżymy obecność po odzyskaniu połączenia."
                                        : $"{crew!.Length} w ekipie · {account.friends.Count(f => f.relation == "received")} nowych próśb")
            : "Zaproś pierwszą osobę do wspólnej gry.";
        libraryFriendText.Visibility = Visibility.Collapsed;

        // The key covers the account tag, presence staleness and the shown fields of the first
        // three friends. When signed out it is "guest/False/". An unchanged key skips rebuilding
        // the avatars.
        var key = (account?.profile.tag ?? "guest") + "/" + PresenceStale + "/" + string.Join("|",
            crew?.Take(3).Select(f =>
                $"{f.profile.tag}:{f.profile.name}:{f.profile.status}:{f.profile.avatarUrl}") ?? Array.Empty<string>());
        if (key == libraryCrewKey) return;
        libraryCrewKey = key;
        libraryCrew.Children.Clear();
        // One column centres the placeholder. Three columns hold up to three friends.
        libraryCrew.Columns = empty ? 1 : 3;
        if (empty)
        {
            var emptyCard = new Border { Width = 68, Height = 68, CornerRadius = new CornerRadius(34), Background = Theme.Brush("Surface"), Child = Theme.Icon("users", 30, Theme.Brush("Lavender")), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            AutomationProperties.SetName(emptyCard, account is null ? "Znajomi po zalogowaniu" : "Brak dodanych znajomych");
            libraryCrew.Children.Add(emptyCard);
            return;
        }
        foreach (var friend in crew!.Take(3))
        {
            var person = friend.profile;
            var stack = new StackPanel { Margin = new Thickness(4, 0, 4, 0), ToolTip = person.name + " · " + (PresenceStale ? "Status niedostępny" : Status(person.status)) };
            var avatarGrid = new Grid { Width = 62, Height = 62, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            var avatar = Avatar(person, 60);
            avatar.Margin = new Thickness(0);
            avatarGrid.Children.Add(avatar);
            // The is-pattern binds before &&, so the dot is green only when presence is fresh and
            // the status is one of the three online values.
            var online = !PresenceStale && person.status is "online" or "lobby" or "game";
            avatarGrid.Children.Add(new Ellipse { Width = 12, Height = 12, Stroke = Theme.Brush("Surface"), StrokeThickness = 2, Fill = Theme.Brush(online ? "Ok" : "Ink4"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom });
            stack.Children.Add(avatarGrid);
            var name = Text(person.name, 14, "Ink", FontWeights.SemiBold); name.TextAlignment = TextAlignment.Center; name.TextWrapping = TextWrapping.NoWrap; name.TextTrimming = TextTrimming.CharacterEllipsis; name.Margin = new Thickness(0, 9, 0, 3); stack.Children.Add(name);
            var status = Text(PresenceStale ? "Brak statusu" : (person.status == "game" ? "W grze" : person.status == "lobby" ? "W lobby" : Status(person.status)), 12, "Ink2"); status.TextAlignment = TextAlignment.Center; stack.Children.Add(status);
            libraryCrew.Children.Add(stack);
        }
    }

    /// <summary>
    /// Shows the first entry of activity as the latest one. Its time reads "Dzisiaj, HH:mm" for
    /// today and "dd.MM, HH:mm" otherwise. With no entries, placeholder text is shown instead.
    /// </summary>
    private void RefreshLibraryActivity()
    {
        if (libraryRecentText is null || libraryRecentTime is null) return;
        var last = activity.FirstOrDefault();
        libraryRecentText.Text = last?.Message ?? "Tutaj pojawią się Twoje ostatnie działania.";
        libraryRecentText.ToolTip = last?.Message;
        libraryRecentText.SetResourceReference(TextBlock.ForegroundProperty, last?.Error == true ? "Danger" : "Ink2");
        libraryRecentTime.Text = last is null ? "Historia z tego uruchomienia" : (last.Time.Date == DateTime.Today ? "Dzisiaj, " : last.Time.ToString("dd.MM, ")) + last.Time.ToString("HH:mm");
    }

    /// <summary>
    /// Builds the game options modal. Ticking the checkbox stores the preference, saves the
    /// settings and runs AutoUpdate straight away, and any failure goes to the status line. The
    /// files link is enabled only while the game is installed.
    /// </summary>
    private void ShowGameOptions()
    {
        authError = null;
        ModalBody.Children.Clear();
        ModalBody.Children.Add(Text("Ustawienia WigoPoly", 24, "Ink", FontWeights.SemiBold));
        var description = Text("Dopasuj aktualizacje gry i zarządzaj plikami na tym komputerze.", 14, "Ink2"); description.Margin = new Thickness(0, 10, 0, 20); ModalBody.Children.Add(description);
        var automatic = new CheckBox { Content = Text("Pobieraj aktualizacje gry automatycznie", 14, "Ink"), IsChecked = preferences.AutoUpdate };
        automatic.Click += async (_, _) =>
        {
            preferences.AutoUpdate = automatic.IsChecked == true;
            try { SaveSettings(); SetStatus("Ustawienia aktualizacji WigoPoly zapisane.", false); await AutoUpdate(); }
            catch (Exception error) { SetStatus(Friendly(error), true); }
        };
        ModalBody.Children.Add(automatic);
        var note = Text("Aktualizacja poczeka na zakończenie gry. Zapisy pozostają w osobnym folderze.", 14, "Ink2"); note.Margin = new Thickness(0, 6, 0, 20); ModalBody.Children.Add(note);
        var files = LinkButton("Otwórz pliki i zapisy gry", ShowGameFiles); files.IsEnabled = engine.GetInstalled(GameId) is not null; ModalBody.Children.Add(files);
        ModalBody.Children.Add(LinkButton("Wszystkie ustawienia launchera", () => { CloseModal(false); page = "settings"; RenderPage(); }));
        ModalBody.Children.Add(LinkButton("Wróć do biblioteki", () => CloseModal(false)));
        ShowModal(true, null);
    }

    /// <summary>
    /// Clears the library references and every other dashboard element field, so refresh methods
    /// skip until the dashboard is rendered again.
    /// </summary>
    private void ResetDashboardReferences()
    {
        ResetLibraryView();
        crewDetail = catalogLabel = catalogTitle = catalogDetail = catalogVersion = gameBadge = onlineCount = null;
        filesButton = catalogCheck = offlineButton = null;
        activityRows = null;
    }
}
