/*
 * Builds a progress panel layered over the game artwork, keeps the state of one download session
 * in fields, and redraws the panel from that state. BeginDownload resets the session and starts a
 * 150 ms refresh timer. AcceptDownloadProgress records reports for the current operation only, and
 * FinishDownload freezes the final phase. RefreshDownloadPanel derives every text, step dot, bar
 * scale, speed and time estimate from the shared fields. SetDownloadSurface crossfades between
 * artwork and panel, and a transition counter makes a stale fade give up. The smoke helpers poll,
 * measure the layout and throw InvalidOperationException when the panel's progress or bounds are
 * wrong.
 */
#pragma warning disable WPF0001
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using WiLauncher.Core;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;

namespace WiLauncher;

public partial class MainWindow
{
    // Startup remains uncluttered; once installation begins, one surface explains the process.
    private FrameworkElement DownloadSurface(FrameworkElement artwork)
    {
        // The artwork is kept so SetDownloadSurface can fade it out later; artwork and panel share
        // the Grid's single cell, and the panel is added last so it draws on top.
        downloadHero = artwork;
        var surface = new Grid { Height = 348 };
        surface.Children.Add(artwork);
        var panel = new StackPanel();
        var header = new DockPanel { };

        var progress = new StackPanel
        {
            MinWidth = 85,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        // Tabular numerals give every digit the same width, so the right-aligned percent does not
        // jitter as it changes several times a second.
        downloadPercent = Text("0%", 28, "Ink", FontWeights.SemiBold);
        downloadPercent.TextAlignment = TextAlignment.Right;
        System.Windows.Documents.Typography.SetNumeralAlignment(downloadPercent,
            System.Windows.FontNumeralAlignment.Tabular);
        downloadPercentLabel = Text("pobierania", 10, "Ink3");
        downloadPercentLabel.TextAlignment = TextAlignment.Right;
        progress.Children.Add(downloadPercent);
        progress.Children.Add(downloadPercentLabel);
        // Progress is docked right and the mark takes the default left dock; the title, added
        // last, fills the rest because a DockPanel stretches its last child.
        DockPanel.SetDock(progress, Dock.Right);
        header.Children.Add(progress);

        var mark = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(12),
            Background = Theme.Brush("Accent"),
            Margin = new Thickness(0, 0, 12, 0),
            Child = Text("w", 26, "Surface", FontWeights.Medium)
        };
        // The cast relies on Child being the TextBlock that Text just created a few lines above.
        var markText = (TextBlock)mark.Child;
        markText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        markText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        header.Children.Add(mark);

        var title = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        downloadHeading = Text("WigoPoly", 20, "Ink", FontWeights.SemiBold);
        downloadSubtitle = Text("", 12, "Ink2");
        downloadSubtitle!.Margin = new Thickness(0, 5, 10, 0);
        title.Children.Add(downloadHeading);
        title.Children.Add(downloadSubtitle);
        header.Children.Add(title);
        panel.Children.Add(header);

        var steps = new UniformGrid
        {
            Columns = 3,
            Margin = new Thickness(0, 18, 0, 0)
        };
        // Both arrays are indexed 0 to 2 by the step loop in RefreshDownloadPanel, so their size
        // must match the three labels and that loop's bound.
        downloadSteps = new Border[3];
        downloadStepLabels = new TextBlock[3];
        string[] labels = { "Pobieranie", "Sprawdzanie", "Gotowe" };
        for (int i = 0; i < 3; i++)
        {
            var cell = new StackPanel { Orientation = Orientation.Horizontal };
            var dot = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(.5),
                Margin = new Thickness(0, 0, 7, 0)
            };
            var label = Text(labels[i], 12, "Ink2", FontWeights.SemiBold);
            label.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            downloadSteps[i] = dot;
            downloadStepLabels[i] = label;
            cell.Children.Add(dot);
            cell.Children.Add(label);
            steps.Children.Add(cell);
        }
        panel.Children.Add(steps);

        downloadStageTitle = Text("Łączenie z serwerem…", 14, "Ink", FontWeights.SemiBold);
        downloadStageTitle.Margin = new Thickness(0, 14, 0, 8);
        // A polite live setting lets screen readers speak stage changes without interrupting
        // current speech; Announce later pushes each new title.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(
            downloadStageTitle,
            System.Windows.Automation.AutomationLiveSetting.Polite);
        panel.Children.Add(downloadStageTitle);

        // The fill stretches across the whole track and is scaled horizontally from its left edge,
        // so ScaleX equals the fraction done; for example, 0.4 paints the left 40% of the track.
        downloadFill = new ScaleTransform(0, 1);
        var track = downloadMeter = new Border
        {
            Height = 9,
            Background = Theme.Brush("Hover"),
            CornerRadius = new CornerRadius(4.5),
            ClipToBounds = true
        };
        var fill = new Border
        {
            Background = Theme.Brush("Accent"),
            CornerRadius = new CornerRadius(4.5),
            RenderTransform = downloadFill,
            RenderTransformOrigin = new System.Windows.Point(0, .5)
        };
        track.Child = fill;
        // The clip follows the track's rounded outline on every resize, because scaling the fill
        // also squeezes its own rounded corners.
        track.SizeChanged += delegate
        {
            track.Clip = new RectangleGeometry(
                new Rect(0, 0, track.ActualWidth, track.ActualHeight), 4.5, 4.5);
        };
        // This static name only holds until the first refresh, which replaces it with the current
        // label and percent.
        System.Windows.Automation.AutomationProperties.SetName(track, "Postęp pobierania");
        panel.Children.Add(track);

        var metrics = new UniformGrid { Columns = 3, Margin = new Thickness(0, 14, 0, 0) };
        // Each call returns a cell and hands back, through out parameters, the label and value
        // blocks that RefreshDownloadPanel rewrites on every pass.
        metrics.Children.Add(StatCell(out downloadSizeLabel, out downloadSizeValue, "Pobrano"));
        metrics.Children.Add(StatCell(out downloadSpeedLabel, out downloadSpeedValue, "Szybkość"));
        metrics.Children.Add(StatCell(out downloadEtaLabel, out downloadEtaValue, "Pozostało"));
        panel.Children.Add(metrics);

        // The panel starts collapsed and appears only through SetDownloadSurface, once the phase
        // leaves None.
        downloadPanel = new Border
        {
            Background = Theme.Brush("Surface"),
            CornerRadius = new CornerRadius(18, 18, 0, 0),
            Padding = new Thickness(20),
            Child = panel,
            Visibility = Visibility.Collapsed
        };
        surface.Children.Add(downloadPanel);
        return surface;
    }

    private void BeginDownload(GameRelease target)
    {
        // Bumping the operation number makes progress reports from an earlier session fail the
        // check in AcceptDownloadProgress.
        downloadOperation++;
        downloadPhase = DownloadPhase.Downloading;
        downloadVersion = target.Version;
        downloadTotal = target.Size;
        downloadedBytes = 0;
        downloadFailure = "";
        lastProgress = null;
        // One stopwatch covers the whole session; it feeds the speed samples and the install time
        // shown once the game is ready.
        downloadWatch.Restart();
        downloadSamples.Clear();
        // A zero sample at time zero gives the speed window a baseline before any bytes arrive.
        downloadSamples.Enqueue((0, 0L));
        // Clearing the announced stage makes the first stage title of this session get announced
        // again.
        downloadAnnouncedStage = "";
        // The timer is created only once; the Closed handler stops it so no ticks run after the
        // window closes.
        if (downloadRefreshTimer == null)
        {
            downloadRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            downloadRefreshTimer.Tick += delegate { RefreshDownloadPanel(); };
            Closed += delegate { downloadRefreshTimer.Stop(); };
        }
        // Single tasks publish frequently clustered events; publish latest state 6-7
        // times per second while the session is live.
        downloadRefreshTimer.Start();
    }

    private void AcceptDownloadProgress(InstallProgress progress, int operation)
    {
        // Reports are dropped when no install is running or when they belong to an earlier
        // operation.
        if (!installing || operation != downloadOperation) return;
        // The stage is compared before lastProgress is overwritten; the first report always counts
        // as a change because lastProgress starts null.
        bool stageChanged = lastProgress?.Stage != progress.Stage;
        lastProgress = progress;
        // Any displayed stage other than "Pobieranie" counts as checking, and the downloaded count
        // is pinned to the full size.
        if (Stage(progress.Stage) == "Pobieranie")
        {
            downloadPhase = DownloadPhase.Downloading;
            downloadedBytes = progress.BytesReceived;
        }
        else
        {
            downloadPhase = DownloadPhase.Checking;
            downloadedBytes = downloadTotal;
        }
        // Only stage changes redraw at once; byte updates wait for the next timer tick, which caps
        // redraws at the timer rate.
        if (stageChanged) RefreshDownloadPanel();
    }

    /// <summary>
    /// Stopping the stopwatch freezes the elapsed time shown as the install time; one last refresh
    /// then shows the final phase.
    /// </summary>
    private void FinishDownload(DownloadPhase phase, string failure = "")
    {
        downloadPhase = phase;
        downloadFailure = failure;
        downloadRefreshTimer?.Stop();
        downloadWatch.Stop();
        RefreshDownloadPanel();
    }

    private void CancelDownload()
    {
        // A second cancel is ignored; this only requests cancellation, and the phase stays as it
        // is until FinishDownload sets it.
        if (!installing || downloadCancel == null || downloadCancel.IsCancellationRequested) return;
        downloadCancel.Cancel();
        RefreshDownloadPanel();
    }

    private void DismissDownload()
    {
        // Dismissing is refused while installing; the None phase is what RefreshDownloadPanel
        // reads as "panel hidden".
        if (installing) return;
        downloadPhase = DownloadPhase.None;
        RefreshLibraryStatus();
    }

    /// <summary>
    /// The text for installText: a pending cancellation overrides the two active phases, and Failed
    /// shows the stored failure message as it is.
    /// </summary>
    private string DownloadDescription => downloadPhase switch
    {
        DownloadPhase.Downloading => downloadCancel?.IsCancellationRequested == true
            ? "Zatrzymujemy pobieranie i porządkujemy pliki…"
            : "Możesz korzystać z pozostałych widoków launchera podczas pobierania.",
        DownloadPhase.Checking => downloadCancel?.IsCancellationRequested == true
            ? "Zatrzymujemy instalację i porządkujemy pliki…"
            : "Sprawdzamy paczkę i przygotowujemy pliki gry. Twoje zapisy pozostają w osobnym folderze.",
        DownloadPhase.Ready => "Wszystkie pliki są przygotowane. Możesz rozpocząć kolejną partię.",
        DownloadPhase.Cancelled => "Dotychczasowa wersja i zapisy pozostały na komputerze. Możesz pobrać grę ponownie.",
        DownloadPhase.Failed => downloadFailure,
        _ => ""
    };

    private void RefreshDownloadPanel()
    {
        // The sidebar status is set before the null check, so it updates even if the panel was
        // never built; for example, 30 MB of 120 MB gives "Pobieranie · 25%", and a zero total
        // gives 0%.
        if (installing)
        {
            SidebarGameStatus.Text = downloadCancel?.IsCancellationRequested == true
                ? "Anulowanie…"
                : downloadPhase == DownloadPhase.Checking
                    ? "Sprawdzanie plików"
                    : $"Pobieranie · {(downloadTotal > 0 ? 100.0 * downloadedBytes / downloadTotal : 0):0}%";
        }
        if (downloadPanel == null || downloadPercent == null ||
            downloadStageTitle == null || downloadFill == null) return;

        bool visible = downloadPhase != DownloadPhase.None;
        // downloadPanelShown starts null, so the first refresh always switches the surface, and
        // that first switch runs without animation because firstPresentation is passed as
        // immediate.
        if (downloadPanelShown != visible)
        {
            bool firstPresentation = !downloadPanelShown.HasValue;
            downloadPanelShown = visible;
            SetDownloadSurface(visible, firstPresentation);
        }
        if (downloadDismiss != null) downloadDismiss.Visibility =
            visible && !installing ? Visibility.Visible : Visibility.Collapsed;
        if (cancelButton != null)
        {
            cancelButton.IsEnabled = downloadCancel?.IsCancellationRequested != true;
            cancelButton.Content = downloadCancel?.IsCancellationRequested == true
                ? "Anulowanie…" : "Anuluj pobieranie";
        }
        // The play button fades in only on the pass where the reveal condition first turns true;
        // downloadReadyActionShown holds the previous pass's value.
        bool readyActionReveal = downloadPhase == DownloadPhase.Ready && !installing &&
                                 playButton?.Visibility == Visibility.Visible;
        if (readyActionReveal && !downloadReadyActionShown)
        {
            playButton!.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(
                0, 1, TimeSpan.FromMilliseconds(MotionMs(MotionEnabled ? "DurBase" : "DurReduced"))));
        }
        downloadReadyActionShown = readyActionReveal;

        // While hidden, the tray is reset to zero and nothing else is computed.
        if (!visible)
        {
            RefreshDownloadTray(0);
            return;
        }
        bool checking = downloadPhase == DownloadPhase.Checking;
        bool ready = downloadPhase == DownloadPhase.Ready;
        bool failed = downloadPhase == DownloadPhase.Failed;
        // A pending cancellation already counts as cancelled, so the panel shows the stopped state
        // before FinishDownload changes the phase.
        bool cancelled = downloadPhase == DownloadPhase.Cancelled ||
                         downloadCancel?.IsCancellationRequested == true;
        string stage = lastProgress == null ? "" : Stage(lastProgress.Stage);
        bool determinateInstall = checking && stage == "Instalowanie";
        // Ready is full. Checking uses the reported install percent when the stage is
        // "Instalowanie" with a known total, and is otherwise full. Downloading uses the byte
        // ratio; for example, 45 MB of 180 MB gives 0.25.
        double progress = ready ? 1
            : checking ? determinateInstall && lastProgress.TotalBytes > 0
                ? lastProgress.Percent / 100
                : 1
            : downloadTotal > 0
                ? (double)downloadedBytes / downloadTotal
                : 0;
        // Clamping keeps the bar and the percent in range if more bytes are reported than the
        // expected size.
        progress = Math.Clamp(progress, 0, 1);
        downloadHeading.Text = ready ? "WigoPoly jest gotowe" : "WigoPoly";
        downloadSubtitle.Text = $"Wersja {downloadVersion} · {Bytes(downloadTotal)}";
        // A dash replaces the number for failed or cancelled sessions, and an ellipsis marks
        // checking with no measurable progress.
        downloadPercent.Text = failed || cancelled ? "—"
            : checking && !determinateInstall ? "…"
            : $"{progress * 100:0}%";
        downloadPercentLabel.Text = ready ? "ukończono"
            : failed ? "błąd"
            : cancelled ? "zatrzymano"
            : determinateInstall ? "instalacji"
            : checking ? "weryfikacja"
            : "pobierania";
        string next = cancelled
            ? installing ? "Anulowanie…" : "Pobieranie anulowane"
            : failed ? "Nie udało się ukończyć instalacji"
            : ready ? "Gotowe do kolejnej partii"
            : determinateInstall ? "Rozpakowywanie plików gry…"
            : checking ? "Sprawdzanie pobranej paczki…"
            : downloadedBytes == 0 ? "Łączenie z serwerem…" : "Pobieramy Twoją grę";
        // The title is reassigned and faded only when it changes, so the 150 ms ticks do not
        // restart the fade.
        if (downloadStageTitle.Text != next)
        {
            downloadStageTitle.Text = next;
            downloadStageTitle.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(
                    MotionMs(MotionEnabled ? "DurFast" : "DurReduced"))));
        }
        // A resource reference keeps the colour tied to the theme key rather than to a fixed
        // brush.
        downloadStageTitle.SetResourceReference(TextBlock.ForegroundProperty,
            failed ? "Danger" : ready ? "Ok" : "Ink");
        // Tracked separately from the text, so each distinct stage is announced once per session.
        if (downloadAnnouncedStage != next)
        {
            downloadAnnouncedStage = next;
            Announce(downloadStageTitle, next);
        }
        // The fill is animated to the new fraction rather than jumping straight to it.
        Tween(downloadFill, ScaleTransform.ScaleXProperty, progress, MotionMs("DurFast"));
        // The meter's accessible name repeats what is on screen, for example "pobierania: 25%".
        System.Windows.Automation.AutomationProperties.SetName(
            downloadMeter, $"{downloadPercentLabel.Text}: {downloadPercent.Text}");

        // The active step is 0 while downloading, 1 while checking or installing, and 3 when
        // ready; 3 marks all three dots done, and 2 is never produced.
        int activeStep = ready ? 3 : checking || stage == "Sprawdzanie plików" ||
            stage == "Instalowanie" || stage == "Gotowe" ? 1 : 0;
        for (int i = 0; i < 3; i++)
        {
            bool done = i < activeStep;
            Border dot = downloadSteps![i];
            // Failed or cancelled sessions turn every dot grey, including those up to the active
            // step.
            dot.Background = Theme.Brush(i <= activeStep && !failed && !cancelled ? "Accent" : "Subtle");
            dot.BorderBrush = Theme.Brush("Line");
            if (done)
            {
                // Finished steps show a check mark, which is greyed out after a failure or
                // cancellation.
                dot.Child = Theme.Icon("check", 12, Theme.Brush(failed || cancelled ? "Ink3" : "Surface"));
            }
            else
            {
                // The number block is rebuilt on every refresh and replaces whatever child the dot
                // held.
                var number = Text((i + 1).ToString(), 10,
                    i == activeStep && !failed && !cancelled ? "Surface" : "Ink3", FontWeights.Medium);
                number.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                number.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                dot.Child = number;
            }
            // Only a failed session colours its current step's label red; earlier labels go grey.
            downloadStepLabels![i].SetResourceReference(TextBlock.ForegroundProperty,
                failed && i == activeStep ? "Danger" : i <= activeStep && !failed && !cancelled ? "Ink2" : "Ink3");
        }

        downloadSizeLabel.Text = ready ? "Paczka" : "Pobrano";
        downloadSizeValue.Text = ready ? Bytes(downloadTotal) : $"{Bytes(downloadedBytes)} / {Bytes(downloadTotal)}";
        downloadSpeedLabel.Text = ready ? "Czas instalacji" : checking ? "Pliki" : "Szybkość";
        downloadEtaLabel.Text = ready ? "Pliki" : checking ? "Stan" : "Pozostało";
        // Ready shows the frozen elapsed time: 42.3 s becomes "43 s", and 125 s becomes "2 min 5
        // s".
        if (checking || ready)
        {
            downloadSpeedValue.Text = ready
                ? downloadWatch.Elapsed.TotalMinutes < 1
                    ? $"{Math.Ceiling(downloadWatch.Elapsed.TotalSeconds):0} s"
                    : $"{(int)downloadWatch.Elapsed.TotalMinutes} min {downloadWatch.Elapsed.Seconds} s"
                : determinateInstall ? "Rozpakowywanie" : "Weryfikacja";
            downloadEtaValue.Text = ready ? "Sprawdzone" : "Przygotowujemy grę";
        }
        else if (installing && !cancelled)
        {
            // Samples form a four-second sliding window, and speed stays zero until the window
            // spans at least 0.75 s.
            double now = downloadWatch.Elapsed.TotalSeconds;
            downloadSamples.Enqueue((now, downloadedBytes));
            // At least one sample is always kept, so Peek below cannot fail.
            while (downloadSamples.Count > 1 && downloadSamples.Peek().elapsed < now - 4)
                downloadSamples.Dequeue();
            var oldest = downloadSamples.Peek();
            double seconds = now - oldest.elapsed;
            // For example, with now at 10 s, the oldest sample at 6 s holding 20 MB and 60 MB
            // received now, the speed is 40 MB / 4 s = 10 MB/s.
            double speed = seconds < .75 ? 0 : (downloadedBytes - oldest.bytes) / seconds;
            downloadSpeedValue.Text = speed < 1 ? downloadedBytes == 0 ? "Łączenie…" : "Obliczamy…"
                : Bytes((long)speed) + "/s";
            // For example, 90 MB left at 10 MB/s gives "Około 9 s", while 1500 MB left gives 150
            // s, shown as "Około 3 min"; no speed gives a dash.
            double eta = speed > 0 ? Math.Max(0, downloadTotal - downloadedBytes) / speed : -1;
            downloadEtaValue.Text = eta < 0 ? "—"
                : eta < 60 ? $"Około {Math.Max(1, Math.Ceiling(eta)):0} s"
                : $"Około {Math.Ceiling(eta / 60):0} min";
        }
        else
        {
            // A cancelled session, or an idle one after a download ended, shows dashes instead of
            // stale figures.
            downloadSpeedValue.Text = "—";
            downloadEtaValue.Text = "—";
        }

        if (installText != null)
        {
            installText.Text = DownloadDescription;
            installText.SetResourceReference(TextBlock.ForegroundProperty,
                failed ? "Danger" : "Ink2");
        }
        // The tray receives the same clamped fraction as the bar.
        RefreshDownloadTray(progress);
    }

    private void RefreshDownloadMotionPreference()
    {
        // Acts only when motion is turned off: it redraws the panel, snaps the surface into place
        // and removes any running fades so nothing is left half transparent.
        if (MotionEnabled || downloadPanel == null) return;
        RefreshDownloadPanel(); // keeps preserved progress, including determinate phases
        SetDownloadSurface(downloadPhase != DownloadPhase.None, immediate: true);
        if (downloadStageTitle != null)
        {
            // Passing null removes the running animation, so the local Opacity of 1 takes effect.
            downloadStageTitle.BeginAnimation(UIElement.OpacityProperty, null);
            downloadStageTitle.Opacity = 1;
        }
        if (downloadReadyActionShown && playButton != null)
        {
            playButton.BeginAnimation(UIElement.OpacityProperty, null);
            playButton.Opacity = 1;
        }
    }

    private async void SetDownloadSurface(bool show, bool immediate = false)
    {
        if (downloadPanel == null || downloadHero == null) return;
        // Each call takes a new transition number; after the delay, a newer call makes this one
        // return without hiding anything.
        int epoch = ++downloadTransition;
        FrameworkElement panel = downloadPanel;
        FrameworkElement artwork = downloadHero;
        int duration = MotionMs(MotionEnabled ? "DurBase" : "DurReduced");
        FrameworkElement incoming = show ? panel : artwork;
        FrameworkElement outgoing = show ? artwork : panel;
        // The incoming layer becomes visible and clickable at once, while the outgoing one stops
        // taking clicks as soon as it starts to fade.
        incoming.Visibility = Visibility.Visible;
        incoming.IsHitTestVisible = true;
        outgoing.IsHitTestVisible = false;
        if (show && heroScene != null) RestHero(heroScene, true);
        if (immediate)
        {
            incoming.BeginAnimation(UIElement.OpacityProperty, null);
            incoming.Opacity = 1;
            outgoing.BeginAnimation(UIElement.OpacityProperty, null);
            outgoing.Opacity = 0;
            // Hidden, not Collapsed, keeps the element's layout in place inside the shared cell.
            outgoing.Visibility = Visibility.Hidden;
            return;
        }
        // Removing the old animation and setting 0 makes the fade start from transparent even if
        // an earlier fade was still running.
        incoming.BeginAnimation(UIElement.OpacityProperty, null);
        incoming.Opacity = 0;
        // Progress presentation is a whole-surface handoff, not a local child crossfade.
        incoming.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(duration)));
        outgoing.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(duration)));
        // The outgoing layer is hidden only after its fade has had time to finish, and only if no
        // newer transition has started.
        await Task.Delay(duration);
        if (epoch != downloadTransition) return;
        outgoing.Visibility = Visibility.Hidden;
        if (!show && heroScene != null) EnterHero(heroScene);
    }

    /// <summary>
    /// Polls every 25 ms and throws if the operation completes before the condition holds or if 35
    /// seconds pass.
    /// </summary>
    private async Task DownloadSmokeWait(Func<bool> predicate, string purpose, Task operation)
    {
        var watch = Stopwatch.StartNew();
        while (!predicate())
        {
            DownloadSmokeCheck(!operation.IsCompleted, purpose + " ended early: " + downloadPhase +
                " / " + downloadFailure);
            DownloadSmokeCheck(watch.Elapsed < TimeSpan.FromSeconds(35), purpose + " timed out");
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// Checks mid-download: bytes strictly between zero and the total, no installed game and no
    /// play button, a real percent on screen, and the fill strictly between empty and full.
    /// </summary>
    private void DownloadSmokeActive()
    {
        DownloadSmokeCheck(installing && downloadPhase == DownloadPhase.Downloading &&
            downloadedBytes > 0 && downloadedBytes < downloadTotal,
            "expected an incomplete real download");
        DownloadSmokeCheck(engine.GetInstalled(GameId) == null && playButton?.IsVisible != true,
            "download enabled play before installation");
        string? percent = downloadPercent?.Text;
        bool shown = downloadPanel?.IsVisible == true &&
                     percent is not (null or "0%" or "100%" or "—");
        DownloadSmokeCheck(shown && downloadFill is { ScaleX: > 0 and < 1 },
            "incomplete download has no truthful visible progress");
    }

    private void DownloadSmokePanelBounds()
    {
        // A forced layout pass makes the ActualWidth and ActualHeight values read below current.
        UpdateLayout();
        var panel = downloadPanel
            ?? throw new InvalidOperationException("QA download: panel is detached.");
        DownloadSmokeCheck(panel.ActualWidth > 250 && panel.ActualHeight >= 250,
            "download panel did not receive layout space");
        // The step labels are added to the checked set, so every text the panel shows is measured.
        var presented = new FrameworkElement?[]
        {
            downloadHeading, downloadPercent, downloadStageTitle, downloadMeter,
            downloadSizeValue, downloadSpeedValue, downloadEtaValue
        }.Concat(downloadStepLabels!);
        foreach (var element in presented)
        {
            DownloadSmokeCheck(element?.IsVisible == true &&
                element.ActualWidth > 0 && element.ActualHeight > 0,
                "a download information element is not visible");
            // Bounds are mapped into panel coordinates, and the half-pixel margin tolerates layout
            // rounding at the edges.
            var bounds = element!.TransformToAncestor(panel)
                .TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            DownloadSmokeCheck(bounds.Left >= -.5 && bounds.Top >= -.5 &&
                bounds.Right <= panel.ActualWidth + .5 &&
                bounds.Bottom <= panel.ActualHeight + .5,
                "download information overflows the panel: " +
                (element is TextBlock text ? text.Text : element.GetType().Name));
        }
    }

    /// <summary>
    /// Every failure throws with the same prefix, so smoke failures can be told apart from other
    /// errors.
    /// </summary>
    private static void DownloadSmokeCheck(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException("QA download: " + message + ".");
    }

    /// <summary>
    /// Drops the references to the tray elements.
    /// </summary>
    private void ResetDownloadTray()
    {
        libraryDownloadTray = null;
        trayPercent = null;
        trayTitle = trayDetail = null;
        trayFill = null;
        trayClose = null;
    }
}
