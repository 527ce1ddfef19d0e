/*
 * Runs a scripted smoke test of the launcher's download screen against a loopback fixture server
 * and writes one PASS line per phase to download-result.txt in the destination folder. Before
 * anything starts, it refuses to run unless the endpoint, the catalog package and the state root
 * are all separate local test fixtures and no game is installed. It then starts a real install and
 * reads shared window state (downloadedBytes, downloadPhase, downloadOperation, installing, busy,
 * downloadCancel and the panel controls) while it switches pages, shrinks the window and turns off
 * motion. After that it cancels, retries to completion, points this.release at failure and timeout
 * packages, and finally dismisses the panel. The phases must run in this order, because the
 * failure and timeout checks compare against the receipt that the completed retry creates.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WiLauncher.Core;
using Path = System.IO.Path;

namespace WiLauncher;

public partial class MainWindow
{
    /// <summary>
    /// destination receives the screenshots and the result file and is created if it does not
    /// exist. Any exception is rethrown after a FAIL line has been written, so callers still see
    /// the failure.
    /// </summary>
    private async Task QaDownloadSmoke(string destination)
    {
        // This local copy hides the endpoint field; it is parsed only to check that the host is
        // loopback and to compare its authority with the package URL.
        var endpoint = new Uri(this.endpoint);
        DownloadSmokeCheck(endpoint.IsLoopback, "download smoke requires a loopback fixture");
        var defaultStateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WiLauncher");
        // The state root must be given explicitly and must differ from the default per-user
        // folder. Both paths are compared as full paths, without a trailing separator and ignoring
        // case, so a path ending in "WiLauncher\" and one ending in "wilauncher" count as the same
        // and are rejected.
        DownloadSmokeCheck(
            Option("--state-root") is not null && !string.Equals(
                Path.GetFullPath(stateRoot).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(defaultStateRoot).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase),
            "download smoke requires a separate explicit QA state root");
        // A fresh state is required because the later failure and timeout checks expect exactly
        // the receipt produced by this run's retry.
        DownloadSmokeCheck(!installing && !busy && engine.GetInstalled(GameId) is null,
            "download smoke requires a fresh state without an installed game");
        // The local release keeps the real catalog entry; this.release is replaced by failure and
        // timeout entries later, and the local copy is what restores it.
        var release = this.release ?? throw new InvalidOperationException("QA download: the fixture catalog was not loaded.");
        var package = new Uri(release.DownloadUrl);
        // The package must share the endpoint's host and port and be larger than 4 MiB. That way
        // the 2 MiB progress threshold below is reached while the transfer is still incomplete,
        // leaving room for navigation, resizing and cancellation.
        DownloadSmokeCheck(package.IsLoopback && package.Authority == endpoint.Authority && release.Size > 4 * 1024 * 1024,
            "catalog must reference the real local package");
        Directory.CreateDirectory(destination);
        var results = new List<string>();
        Task? operation = null;
        // These values are saved before the try block so that the finally block can restore them
        // whichever phase fails.
        var originalWidth = Width;
        var originalHeight = Height;
        var originalAutoUpdate = preferences.AutoUpdate;
        var originalAnimations = preferences.Animations;
        var observedStages = new HashSet<DownloadPhase>();
        try
        {
            // Automatic updates stay off so that only the installs started by this routine run
            // during the test.
            preferences.AutoUpdate = false;
            CloseModal(true);
            await Task.Delay(250);
            page = "library";
            RenderPage();
            PageScroll.ScrollToTop();
            // operation always holds the newest install task; it is reassigned for each phase, and
            // the finally block waits on whichever one is still running.
            operation = Run(StartInstall);
            await DownloadSmokeWait(() => downloadedBytes >= 2 * 1024 * 1024, "first real download progress", operation);
            DownloadSmokeActive();
            await Capture(destination, "20-downloading.png");
            DownloadSmokeActive();
            DownloadSmokePanelBounds();
            // The operation number and byte count are saved now so the code can show that
            // navigation kept the same transfer running instead of starting a new one.
            var firstOperation = downloadOperation;
            var beforeNavigation = downloadedBytes;
            // Raising ClickEvent on the nav button goes through the same handler as a user click.
            // On the settings page, downloadPanel must become null, which proves the library view
            // was torn down while bytes kept arriving.
            nav["settings"].RaiseEvent(new(ButtonBase.ClickEvent));
            DownloadSmokeCheck(page == "settings" && downloadPanel is null, "settings navigation did not detach the library view");
            await DownloadSmokeWait(() => downloadedBytes > beforeNavigation, "background transfer while settings are open", operation);
            nav["library"].RaiseEvent(new(ButtonBase.ClickEvent));
            // The delay and UpdateLayout let the rebuilt library view render before its panel,
            // meter and percent text are read.
            await Task.Delay(300);
            UpdateLayout();
            DownloadSmokeCheck(page == "library" && downloadOperation == firstOperation && downloadedBytes > beforeNavigation,
                "navigation restarted or lost the active download");
            DownloadSmokeActive();
            DownloadSmokeCheck(downloadPanel?.IsVisible == true && downloadFill is { ScaleX: > 0 }
                && downloadPercent?.Text != "0%", "restored library did not show current progress");
            results.Add("PASS: real download exceeds 2 MiB; bytes continue in settings; returning to the library retains the same operation and visible progress.");
            // The smallest allowed window size is applied; the bounds check then confirms that the
            // panel's contents fit, and the original size is restored right after.
            Width = MinWidth;
            Height = MinHeight;
            await Capture(destination, "24-downloading-small.png");
            DownloadSmokeActive();
            DownloadSmokePanelBounds();
            results.Add($"PASS: download heading, percent, meter, steps and metrics stay within the panel at {MinWidth:0} x {MinHeight:0}.");
            Width = originalWidth;
            Height = originalHeight;
            UpdateLayout();
            preferences.Animations = false;
            ApplyMotionPreference();
            await Task.Delay(200);
            DownloadSmokeActive();
            // With motion off, the meter must carry no animation, and its ScaleX must lie strictly
            // between 0 and 1, so it still shows real partial progress rather than an empty or
            // full bar.
            DownloadSmokeCheck(downloadFill is { } reducedMeter && !reducedMeter.HasAnimatedProperties
                && reducedMeter.ScaleX > 0 && reducedMeter.ScaleX < 1, "reduced motion retained an animated or incorrect progress meter");
            // The original motion setting is restored at once, so the remaining phases run with
            // the user's preference.
            preferences.Animations = originalAnimations;
            ApplyMotionPreference();
            results.Add("PASS: disabling interface motion during a real transfer removes meter animation while retaining the actual incomplete progress.");

            DownloadSmokeCheck(cancelButton?.IsVisible == true && cancelButton.IsEnabled, "cancel action is not available during transfer");
            cancelButton.RaiseEvent(new(ButtonBase.ClickEvent));
            await DownloadSmokeWait(() => downloadPhase == DownloadPhase.Cancelled && !installing && !busy && downloadCancel is null,
                "cancellation cleanup", operation);
            // Awaiting operation after the wait makes sure Run's task has finished, so the next
            // check can require installTask to be completed as well.
            await operation;
            DownloadSmokeCheck(downloadPhase == DownloadPhase.Cancelled && !installing && !busy && downloadCancel is null && installTask?.IsCompleted == true,
                "cancel did not finish the active installation");
            DownloadSmokeCheck(engine.GetInstalled(GameId) is null && playButton?.IsVisible != true,
                "cancelled first installation became playable");
            DownloadSmokeCheck(installButton?.IsVisible == true && installButton.IsEnabled && installButton.Content?.ToString() == "Pobierz ponownie",
                "cancelled download did not offer retry");
            // The byte count is read again after 250 ms to catch progress callbacks that arrive
            // after cancellation and would change the settled state.
            var cancelledBytes = downloadedBytes;
            await Task.Delay(250);
            DownloadSmokeCheck(downloadPhase == DownloadPhase.Cancelled && downloadedBytes == cancelledBytes,
                "late progress changed the cancelled state");
            results.Add("PASS: the real cancel action ends installation, clears cancellation ownership, keeps play unavailable and offers download retry.");

            operation = Run(StartInstall);
            // The check runs right after Run returns. It requires the operation number to be
            // exactly one higher than the cancelled one and the byte count to be already below the
            // cancelled total, which means counters were reset for the new operation.
            DownloadSmokeCheck(downloadOperation == firstOperation + 1 && downloadedBytes < cancelledBytes,
                "retry did not create a fresh download operation");
            await DownloadSmokeWait(() => downloadedBytes > 0 && downloadPhase == DownloadPhase.Downloading, "real retry progress", operation);
            DownloadSmokeActive();
            await Capture(destination, "21-resumed.png");
            // The loop polls every 20 ms until the retry finishes and fails after 90 s. Each phase
            // it sees is recorded. During Checking or Preparing, play must stay hidden and the
            // completion label absent; Ready may appear only once installTask has succeeded and
            // the engine reports the release's version.
            var stopwatch = Stopwatch.StartNew();
            while (!operation.IsCompleted)
            {
                DownloadSmokeCheck(stopwatch.Elapsed < TimeSpan.FromSeconds(90), "installation did not finish within 90 seconds");
                observedStages.Add(downloadPhase);
                if (downloadPhase is DownloadPhase.Checking or DownloadPhase.Preparing)
                {
                    DownloadSmokeCheck(installing && playButton?.IsVisible != true, "play became available before installation completed");
                    DownloadSmokeCheck(downloadPercentLabel?.Text != "ukończono", "completion was shown before package preparation finished");
                }
                if (downloadPhase == DownloadPhase.Ready)
                    DownloadSmokeCheck(installTask?.IsCompletedSuccessfully == true
                        && engine.GetInstalled(GameId)?.Version == release.Version, "ready appeared before the installer activated the version");
                await Task.Delay(20);
            }
            // Awaiting the finished task brings out any exception it threw; the pause and
            // UpdateLayout let the final panel state render before it is inspected.
            await operation;
            await Task.Delay(300);
            UpdateLayout();
            var installed = engine.GetInstalled(GameId);
            DownloadSmokeCheck(downloadPhase == DownloadPhase.Ready && !installing && !busy && downloadCancel is null
                && installTask?.IsCompletedSuccessfully == true, "successful install did not settle in Ready");
            // Ready counts only if the receipt matches the release's version and SHA-256 and the
            // executable exists on disk.
            DownloadSmokeCheck(installed is not null && installed.Version == release.Version
                && installed.Sha256 == release.Sha256 && File.Exists(installed.ExecutablePath),
                "ready does not correspond to the actual installed executable and receipt");
            DownloadSmokeCheck(playButton?.IsVisible == true && playButton.IsEnabled && offlineButton?.IsEnabled == true,
                "play actions did not become available after installation");
            // A tolerance of 0.001 on ScaleX accepts a meter that is full apart from
            // floating-point error.
            DownloadSmokeCheck(downloadFill is not null && Math.Abs(downloadFill.ScaleX - 1) < .001
                && downloadPercent?.Text == "100%" && downloadPercentLabel?.Text == "ukończono",
                "ready panel does not show a full meter and 100 percent");
            DownloadSmokeCheck(cancelButton?.IsVisible != true && installButton?.IsVisible != true,
                "ready panel retained active installation actions");
            await Capture(destination, "22-ready.png");
            results.Add("PASS: retry transfers the actual archive; play stays unavailable during observed downloading/checking states; Ready follows successful activation, a real executable and a full progress meter.");
            // OrderBy on an enum sorts by its underlying value, so the stages are listed in
            // declaration order, not in the order they were seen.
            results.Add("Observed real stages during completion: " + string.Join(", ", observedStages.OrderBy(stage => stage)) + ".");

            // This entry copies the real release but changes the version and points the URL at
            // /failure.zip. Because the relative URI starts with a slash, it replaces any path the
            // endpoint has.
            this.release = new GameRelease
            {
                Id = release.Id, Title = release.Title, Description = release.Description, Version = "qa-download-failure",
                Size = release.Size, Sha256 = release.Sha256, EntryPoint = release.EntryPoint,
                DownloadUrl = new Uri(endpoint, "/failure.zip").AbsoluteUri
            };
            // The library status is refreshed so the card picks up the substituted release before
            // the install starts.
            RefreshLibraryStatus();
            operation = Run(StartInstall);
            await DownloadSmokeWait(() => downloadPhase == DownloadPhase.Failed && !installing && !busy && downloadCancel is null,
                "intentional HTTP failure", operation);
            await operation;
            await Task.Delay(250);
            UpdateLayout();
            DownloadSmokeCheck(downloadPhase == DownloadPhase.Failed && !installing && !busy && downloadCancel is null,
                "HTTP 503 did not settle in Failed");
            DownloadSmokeCheck(!string.IsNullOrWhiteSpace(downloadFailure) && installText?.Text == downloadFailure
                && downloadPercentLabel?.Text == "błąd", "failure detail was not rendered in the panel");
            DownloadSmokeCheck(installButton?.IsVisible == true && installButton.IsEnabled && installButton.Content?.ToString() == "Spróbuj ponownie",
                "HTTP failure did not provide an enabled retry action");
            var afterFailure = engine.GetInstalled(GameId);
            // The receipt read after the failure is compared with == against the one read after a
            // successful install. A failed update must leave the engine reporting the same
            // installation, with its executable present and play still enabled.
            DownloadSmokeCheck(afterFailure == installed && File.Exists(afterFailure.ExecutablePath)
                && playButton?.IsEnabled == true && playButton.IsVisible,
                "failed update changed or disabled the previously installed version");
            await Capture(destination, "23-download-failed.png");
            results.Add("PASS: a real HTTP 503 enters Failed with inline error and retry; the installed receipt, version and executable remain intact and playable.");

            this.release = new GameRelease
            {
                Id = release.Id, Title = release.Title, Description = release.Description, Version = "qa-download-timeout",
                Size = release.Size, Sha256 = release.Sha256, EntryPoint = release.EntryPoint,
                DownloadUrl = new Uri(endpoint, "/timeout.zip").AbsoluteUri
            };
            RefreshLibraryStatus();
            // The stopwatch starts before Run so the measured time covers the whole request,
            // header wait included.
            var timeoutStarted = Stopwatch.StartNew();
            operation = Run(StartInstall);
            // The token is taken right after Run returns, while downloadCancel is still set.
            // Checking it later shows whether the failure went through user cancellation. If there
            // is no cancel source, the request never started, and that is treated as an error.
            var timeoutCancellation = (downloadCancel ?? throw new InvalidOperationException("QA download: timeout request did not start.")).Token;
            await DownloadSmokeWait(() => downloadPhase == DownloadPhase.Failed && !installing && !busy && downloadCancel is null,
                "real response-header timeout", operation);
            await operation;
            await Task.Delay(250);
            UpdateLayout();
            // The elapsed time must fall between 29 s and 35 s around the 30-second header
            // deadline. The upper bound matches the 35-second wait in the finally block.
            DownloadSmokeCheck(timeoutStarted.Elapsed >= TimeSpan.FromSeconds(29) && timeoutStarted.Elapsed < TimeSpan.FromSeconds(35),
                "fixture did not exercise the client's real 30-second header deadline");
            DownloadSmokeCheck(downloadPhase == DownloadPhase.Failed && !installing && !busy && downloadCancel is null
                && !timeoutCancellation.IsCancellationRequested, "network timeout was classified as user cancellation");
            // The failure text must contain "zbyt długo", ignoring case, and that same text must
            // be shown in the panel together with the error label.
            DownloadSmokeCheck(downloadFailure.Contains("zbyt długo", StringComparison.OrdinalIgnoreCase)
                && installText?.Text == downloadFailure && downloadPercentLabel?.Text == "błąd",
                "network timeout did not render its error explanation");
            DownloadSmokeCheck(installButton?.IsVisible == true && installButton.IsEnabled && installButton.Content?.ToString() == "Spróbuj ponownie",
                "network timeout did not offer retry");
            var afterTimeout = engine.GetInstalled(GameId);
            DownloadSmokeCheck(afterTimeout == installed && File.Exists(afterTimeout.ExecutablePath)
                && playButton?.IsEnabled == true && playButton.IsVisible,
                "network timeout changed or disabled the previous installation");
            await Capture(destination, "25-download-timeout.png");
            results.Add("PASS: real 30-second response-header timeout enters Failed instead of Cancelled, explains the delay and offers retry while preserving the installed game.");

            // The real release is restored before dismissing, so the card goes back to the
            // installed game and the phase returns to Idle.
            this.release = release;
            DismissDownload();
            RefreshLibraryStatus();
            DownloadSmokeCheck(downloadPhase == DownloadPhase.Idle && playButton?.IsEnabled == true,
                "dismiss did not return to the installed game card");
            // The report is written here only when every check passed. The catch block writes the
            // same file with a FAIL line appended, so the passes recorded before a failure are
            // kept.
            File.WriteAllLines(Path.Combine(destination, "download-result.txt"), results);
        }
        catch (Exception exception)
        {
            // Only the exception message is recorded; the exception itself is rethrown so the
            // caller still sees it.
            results.Add("FAIL: " + exception.Message);
            File.WriteAllLines(Path.Combine(destination, "download-result.txt"), results);
            throw;
        }
        finally
        {
            // A failed smoke condition or exception must not leave a transfer after the launcher closes.
            if (installing) CancelDownload();
            // WaitAsync throws TimeoutException if the task is still running after 35 s, which
            // covers a response-header timeout already underway.
            if (operation is { IsCompleted: false })
                await operation.WaitAsync(TimeSpan.FromSeconds(35));
            // The catalog entry, preferences, motion and window size are restored unconditionally,
            // whether the run passed or failed.
            this.release = release;
            preferences.AutoUpdate = originalAutoUpdate;
            preferences.Animations = originalAnimations;
            ApplyMotionPreference();
            Width = originalWidth;
            Height = originalHeight;
        }
    }
}
