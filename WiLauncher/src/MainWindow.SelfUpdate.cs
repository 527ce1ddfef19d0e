/*
 * Runs an end-to-end check of the launcher's self-update flow against a local fixture server,
 * switching its mode between "current", "older", "latest", "offline" and "zip-error". It drives
 * the real settings UI through clicks and direct calls, then checks the shared update fields after
 * each step: phase, offered release, staged update, download task and token, and transfer
 * progress. The steps must run in order, because each one relies on the offer, download or staged
 * update the previous step left behind. Each passed step adds a PASS line to the report, and any
 * exception is recorded as FAIL and rethrown. Window size, page, preferences and fixture mode are
 * always restored at the end.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using WiLauncher.Core;

namespace WiLauncher;

public partial class MainWindow
{
    /// <summary>
    /// destination is created if missing and receives every screenshot and self-update-result.txt.
    /// </summary>
    async Task SelfUpdateSmoke(string destination)
    {
        // The fixture is obtained before anything is changed, so a failure here needs no restore,
        // and the finally block can always reset it.
        var fixture = await SelfUpdateSmokeFixture();
        Directory.CreateDirectory(destination);
        var report = new System.Text.StringBuilder();
        var originalPage = page;
        var oldWidth = Width;
        var oldHeight = Height;
        var originalCheckLauncherUpdates = preferences.CheckLauncherUpdates;
        var originalAutoUpdate = preferences.AutoUpdate;
        var originalAnimations = preferences.Animations;
        // Snapshots of the running binaries' hashes and the installed-game receipt let later steps
        // prove that staging never touched either.
        var originalUpdateHashes = SelfUpdateBinaryHashes();
        var originalInstalled = engine.GetInstalled(GameId);
        try
        {
            // Automatic checks and the timer are turned off so that no background check changes
            // the phase in the middle of a scripted step; the finally block puts the preferences
            // back.
            preferences.CheckLauncherUpdates = false;
            preferences.AutoUpdate = false;
            launcherUpdateTimer.Stop();
            CloseModal(true);
            page = "settings";
            RenderPage();
            // In "current" mode a manual check must settle at Current with no release, no staged
            // update and no banner.
            await SelfUpdateFixtureMode(fixture, "current");
            SelfUpdateSmokeClick(launcherUpdateAction, "initial manual check");
            await SelfUpdateSmokeWait(() => !launcherChecking && launcherUpdatePhase == LauncherUpdatePhase.Current, "current release check");
            SelfUpdateSmokeRequire(launcherRelease is null && stagedLauncher is null && !LauncherUpdateBanner.IsVisible, "current release offered a download or banner");
            // The check is awaited directly here, not clicked, so the assertion runs only after it
            // has finished.
            await SelfUpdateFixtureMode(fixture, "older");
            await CheckLauncherUpdate();
            SelfUpdateSmokeRequire(launcherUpdatePhase == LauncherUpdatePhase.Current && launcherRelease is null, "older release was offered as an update");
            report.AppendLine("PASS: actual current and older manifests do not offer a download.");
            await SelfUpdateFixtureMode(fixture, "latest");
            SelfUpdateSmokeClick(launcherUpdateAction, "manual newer release check");
            await SelfUpdateSmokeWait(() => !launcherChecking && launcherUpdatePhase == LauncherUpdatePhase.Available, "newer release check");
            SelfUpdateSmokeRequire(
                launcherRelease?.Version == fixture.PackageVersion &&
                stagedLauncher is null &&
                !launcherPreparing &&
                LauncherUpdateBanner.IsVisible,
                "newer manifest did not produce an available, unprepared release");
            // These two window sizes are reused by the Ready captures further down; each capture
            // is followed by a bounds check at that size.
            var sizes = new[] { (1360d, 940d), (1060d, 720d) };
            for (var index = 0; index < sizes.Length; index++)
            {
                Width = sizes[index].Item1;
                Height = sizes[index].Item2;
                await Capture(destination!, $"self-update-available-{sizes[index].Item1:0}x{sizes[index].Item2:0}.png");
                SelfUpdateSmokeBounds();
            }
            Width = 1360;
            Height = 940;
            // UpdateLayout forces a measure and arrange pass, so the checks that follow see the
            // settled large layout.
            UpdateLayout();
            report.AppendLine("PASS: newer release, version, notes and accessible controls render within the card and banner at 1360x940 and 1060x720.");

            // UI state is captured before the automatic offline check, so the next assertions can
            // prove that the check left the offer, message, status line, activity list and page
            // untouched.
            var statusText = StatusLine.Text;
            var message = launcherUpdateMessage;
            var activityCount = activity.Count;
            var release = launcherRelease;
            await SelfUpdateFixtureMode(fixture, "offline");
            // The true argument is the call the assertions expect to stay silent; the manual
            // button below must instead report the failure.
            await CheckLauncherUpdate(true);
            SelfUpdateSmokeRequire(launcherUpdatePhase == LauncherUpdatePhase.Available &&
                launcherRelease == release && launcherUpdateMessage == message,
                "automatic offline check destroyed the existing offer or changed its message");
            SelfUpdateSmokeRequire(StatusLine.Text == statusText && activity.Count == activityCount && page == "settings" && !ModalShade.IsVisible,
                "automatic offline check interrupted navigation, status, activity or a modal");
            SelfUpdateSmokeClick(launcherUpdateCheck, "manual offline check");
            // The manual offline check must end in Failed and show the failure text inline in the
            // card description.
            await SelfUpdateSmokeWait(() => !launcherChecking && launcherUpdatePhase == LauncherUpdatePhase.Failed, "manual offline failure");
            SelfUpdateSmokeRequire(
                launcherUpdateDescription.Text.Contains("Nie udało się sprawdzić", StringComparison.Ordinal),
                "manual offline failure has no inline explanation");
            await Capture(destination!, "self-update-check-failed.png");
            report.AppendLine("PASS: actual HTTP 503 is quiet for an automatic check and explained inline for a manual check; the last known offer survives.");

            // In "zip-error" mode the manifest check succeeds but the package request fails, so
            // the download path is exercised on its own.
            await SelfUpdateFixtureMode(fixture, "zip-error");
            await CheckLauncherUpdate();
            SelfUpdateSmokeClick(launcherUpdateAction, "download HTTP failure");
            await SelfUpdateSmokeWait(() => !launcherPreparing && launcherUpdatePhase == LauncherUpdatePhase.Failed, "package HTTP 503");
            // A retry is possible only if the cancel token was released and the action button is
            // enabled again.
            SelfUpdateSmokeRequire(stagedLauncher is null && launcherDownloadCancel is null && launcherUpdateAction?.IsEnabled == true,
                "failed package request became ready or did not allow retry");
            report.AppendLine("PASS: a real package HTTP 503 settles in Failed without a staged update and permits retry.");

            await SelfUpdateFixtureMode(fixture, "latest");
            await CheckLauncherUpdate();
            SelfUpdateSmokeClick(launcherUpdateAction, "first real package download");
            // 2L << 20 is 2,097,152 bytes, so the transfer is truly under way before the
            // duplicate-start and navigation checks run.
            await SelfUpdateSmokeWait(
                () => launcherPreparing && launcherTransfer?.Stage == "download" &&
                    launcherTransfer.BytesReceived >= 2L << 20,
                "first 2 MiB of real download");
            // The task reference is kept so that ReferenceEquals can show a second
            // DownloadLauncherUpdate call left the same operation in place instead of starting
            // another.
            var downloadTask = launcherDownloadTask;
            SelfUpdateSmokeRequire(downloadTask is not null && !downloadTask.IsCompleted, "download task is not active");
            SelfUpdateSmokeDownloading();
            await DownloadLauncherUpdate();
            SelfUpdateSmokeRequire(ReferenceEquals(launcherDownloadTask, downloadTask), "duplicate start created a second operation");
            await Capture(destination!, "self-update-downloading.png");
            // The byte count before navigation lets the wait below require growth while the
            // library page is shown, proving the download keeps running away from settings.
            var beforeNavigation = launcherTransfer!.BytesReceived;
            SelfUpdateSmokeClick(nav["library"], "library navigation during update");
            await SelfUpdateSmokeWait(() =>
                page == "library" && LauncherUpdateBannerAction == "review" &&
                ReferenceEquals(launcherDownloadTask, downloadTask) &&
                LauncherUpdateBannerProgress.IsVisible &&
                launcherTransfer?.BytesReceived > beforeNavigation,
                "continued transfer in library");
            SelfUpdateSmokeRequire(page == "library" && ReferenceEquals(launcherDownloadTask, downloadTask) &&
                LauncherUpdateBannerProgress.IsVisible,
                "navigation lost or restarted the update");
            SelfUpdateSmokeClick(LauncherUpdateBannerButton, "update banner navigation");
            // The fixed delay gives the banner click time to navigate before layout is forced and
            // the page is checked.
            await Task.Delay(100);
            UpdateLayout();
            SelfUpdateSmokeRequire(page == "settings", "update banner did not open settings");
            SelfUpdateSmokeDownloading();
            // Progress is also captured and bounds-checked at the small size while the download is
            // still active.
            Width = 1060; Height = 720;
            await Capture(destination!, "self-update-downloading-small.png");
            SelfUpdateSmokeBounds();
            // Turning animations off must not swap the real progress bar for an indeterminate one;
            // the delay lets the motion change take effect first.
            preferences.Animations = false;
            ApplyMotionPreference();
            await Task.Delay(150);
            SelfUpdateSmokeDownloading();
            SelfUpdateSmokeRequire(!MotionEnabled && launcherUpdateProgress?.IsIndeterminate == false,
                "reduced motion replaced real progress with an indeterminate meter");
            report.AppendLine("PASS: real bytes continue during navigation; the banner opens the same operation in settings; duplicate start is ignored; determinate progress survives small size and reduced motion.");

            SelfUpdateSmokeClick(launcherUpdateCancel, "cancel real update download");
            await SelfUpdateSmokeWait(() => !launcherPreparing, "cancel cleanup");
            // A cancel returns to Available, not Failed, and must clear both the task and the
            // token so that a later retry starts cleanly.
            SelfUpdateSmokeRequire(
                launcherUpdatePhase == LauncherUpdatePhase.Available && stagedLauncher is null &&
                launcherDownloadCancel is null && launcherDownloadTask is null,
                "cancel did not release its task/token or created a ready update");
            SelfUpdateSmokeRequire(launcherUpdateMessage.Contains("anulowane", StringComparison.OrdinalIgnoreCase),
                "cancel is not explained as user cancellation");
            // After a 200 ms pause the byte count must be unchanged, showing that late progress
            // callbacks from the cancelled transfer are ignored.
            var cancelledBytes = launcherTransfer?.BytesReceived ?? 0;
            await Task.Delay(200);
            SelfUpdateSmokeRequire((launcherTransfer?.BytesReceived ?? 0) == cancelledBytes &&
                launcherUpdatePhase == LauncherUpdatePhase.Available,
                "late progress revived the cancelled operation");
            var cancelledTransferStateRoot = Path.Combine(stateRoot, "LauncherUpdates");
            // The check passes if the update root does not exist at all, or if it exists but holds
            // no stage-* directories.
            SelfUpdateSmokeRequire(!Directory.Exists(cancelledTransferStateRoot) ||
                Directory.GetDirectories(cancelledTransferStateRoot, "stage-*").Length == 0,
                "cancelled preparation retained an owned stage");
            await Capture(destination!, "self-update-cancelled.png");
            report.AppendLine("PASS: the cancel button finishes a real transfer, cleans its stage, clears task/token ownership and ignores late progress.");

            Width = 1360; Height = 940;
            SelfUpdateSmokeClick(launcherUpdateAction, "retry real download");
            var observedStages = new HashSet<string>();
            // Ready alone is not enough: the wait also requires the stage receipt stage.json inside
            // the stage directory, which is written only when staging has completed.
            // Each poll also records the transfer stage shown, for the report below.
            await SelfUpdateSmokeWait(() =>
            {
                if (launcherTransfer?.Stage is { } stage) observedStages.Add(stage);
                return launcherUpdatePhase == LauncherUpdatePhase.Ready && stagedLauncher is not null &&
                    File.Exists(Path.Combine(stagedLauncher.StageDirectory, "stage.json"));
            }, "retry and complete verified staging", 150);
            SelfUpdateSmokeReady(fixture);
            SelfUpdateSmokeRequire(!Directory.EnumerateFiles(stagedLauncher!.StageDirectory, "*.ready").Any(),
                "ordinary smoke unexpectedly started an apply worker");

            // An automatic offline check after staging must keep the Ready state; the fixture is
            // then switched back to "latest" for the steps that follow.
            await SelfUpdateFixtureMode(fixture, "offline");
            await CheckLauncherUpdate(true);
            SelfUpdateSmokeReady(fixture);
            await SelfUpdateFixtureMode(fixture, "latest");
            report.AppendLine("PASS: retry prepares the actual verified newer EXE/runtime; Ready follows completed staging and remains available after a later automatic check.");
            report.AppendLine($"Observed real transfer stages: {string.Join(", ", observedStages)}.");

            // Mimic normal work-in-progress. The guard must stop before even
            // creating an apply request, and the same verified update must
            // remain ready for a later deliberate restart.
            var publishedFilesBeforeBlockedRestarts = Directory.GetFiles(stagedLauncher!.StageDirectory)
                .Order(StringComparer.Ordinal)
                .ToArray();
            // Each pass sets exactly one blocker, so every blocker is shown to stop both the
            // button and the restart method on its own.
            string[] restartBlockers = ["game-install", "busy", "avatar-upload", "avatar-select"];
            for (var index = 0; index < restartBlockers.Length; index++)
            {
                var blocker = restartBlockers[index];
                try
                {
                    installing = blocker == "game-install"; busy = blocker == "busy";
                    avatarUploading = blocker == "avatar-upload"; avatarSelecting = blocker == "avatar-select";
                    RefreshLauncherUpdateView();
                    SelfUpdateSmokeRequire(launcherUpdateAction?.IsEnabled == false &&
                        LauncherRestartBlocker().Length > 0, $"restart action did not reflect {blocker}");
                    // The method is called directly to prove that the guard itself, not just the
                    // disabled button, refuses to start an apply.
                    await RestartForLauncherUpdate();
                    SelfUpdateSmokeRequire(!launcherApplying && !shutdownRequested && stagedLauncher is not null,
                        $"restart bypassed {blocker}");
                }
                finally
                {
                    // The finally clears every flag even when a requirement throws, so a failed
                    // pass cannot leave the launcher stuck as busy.
                    avatarSelecting = avatarUploading = busy = installing = false;
                    RefreshLibraryStatus();
                }
            }

            // An open login modal must disable both the restart action and the window's close
            // button.
            OpenAuth("login");
            RefreshLauncherUpdateView();
            SelfUpdateSmokeRequire(!launcherUpdateAction!.IsEnabled && !WindowCloseButton.IsEnabled,
                "open modal did not block restart and caption");
            await RestartForLauncherUpdate();
            // The restart attempt must leave the modal open and must not begin applying.
            SelfUpdateSmokeRequire(!launcherApplying && ModalShade.IsVisible, "restart dismissed the user's modal");
            CloseModal(true);
            RefreshLibraryStatus();
            SelfUpdateSmokeRequire(launcherUpdateAction.IsEnabled && WindowCloseButton.IsEnabled,
                "closing modal did not restore the ready action");
            // The stage listing is sorted ordinally, like the snapshot taken before the blocked
            // restarts, so any new file, such as an apply request, breaks the sequence match.
            SelfUpdateSmokeRequire(publishedFilesBeforeBlockedRestarts.SequenceEqual(
                Directory.GetFiles(stagedLauncher!.StageDirectory).Order(StringComparer.Ordinal)), "a blocked restart created an apply job");
            report.AppendLine("PASS: controlled installing/busy/avatar flags and an actual login modal block the restart method as well as its button; clearing the blocker restores the action without creating an apply job.");

            foreach (var (width, height) in sizes)
            {
                Width = width; Height = height;
                await Capture(destination!, $"self-update-ready-{width:0}x{height:0}.png");
                SelfUpdateSmokeBounds();
                // A scroll root can be much taller than its clipped viewport.
                // WPF must be able to bring the Ready action itself into view,
                // not just the previous panel, at both viewport sizes.
                launcherUpdateAction!.BringIntoView();
                await Task.Delay(100);
                UpdateLayout();
                // The action's own rectangle is mapped into PageScroll coordinates; a 1-pixel
                // margin on each side absorbs layout rounding.
                var actionBounds = launcherUpdateAction.TransformToAncestor(PageScroll)
                    .TransformBounds(new(launcherUpdateAction.RenderSize));
                SelfUpdateSmokeRequire(
                    actionBounds.Top >= -1 && actionBounds.Bottom <= PageScroll.ActualHeight + 1,
                    "ready restart action cannot be reached by scrolling");
            }
            // Matching hashes show that ordinary staging wrote only into the stage and never into
            // the running launcher's files.
            SelfUpdateSmokeRequire(SelfUpdateBinaryHashes().SequenceEqual(originalUpdateHashes),
                "ordinary staging changed the running launcher's EXE/DLL");
            SelfUpdateSmokeRequire(engine.GetInstalled(GameId) == originalInstalled,
                "launcher staging changed the installed game");
            report.AppendLine("PASS: ready action is reachable at both sizes; current launcher EXE/DLL and installed-game receipt remain unchanged. No apply was attempted.");

            // Full paths are compared, so relative segments cannot carry the check outside the
            // update root.
            var stageRoot = Path.GetFullPath(stagedLauncher!.StageDirectory);
            var workerPath = Path.GetFullPath(stagedLauncher.WorkerExecutable);
            // The trailing separator makes this a true directory-prefix test. With stateRoot C:\s
            // the prefix is C:\s\LauncherUpdates\, so a path such as C:\s\LauncherUpdatesX\… does
            // not match.
            var normalizedStateUpdateStage = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(Path.Combine(stateRoot, "LauncherUpdates"))) + Path.DirectorySeparatorChar;
            // The file is overwritten only if three things hold: the stage lies under the update
            // root, the worker lies inside that stage, and the worker is not the running
            // WiLauncher.exe.
            var workerBelongsToReadyStage = stageRoot.StartsWith(normalizedStateUpdateStage,
                    StringComparison.OrdinalIgnoreCase) &&
                workerPath.StartsWith(Path.TrimEndingDirectorySeparator(stageRoot) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase) &&
                !workerPath.Equals(Path.Combine(AppContext.BaseDirectory, "WiLauncher.exe"),
                    StringComparison.OrdinalIgnoreCase);
            SelfUpdateSmokeRequire(workerBelongsToReadyStage,
                "damaged staging regression must target only the freshly prepared QA worker");
            // An apply job present before the corruption would make the later apply-job check
            // meaningless.
            SelfUpdateSmokeRequire(!Directory.EnumerateFiles(stageRoot, "apply-*.json").Any(),
                "unexpected apply job before damaged staging regression");
            // Replacing the worker with plain text turns it into an invalid executable, so
            // restarting must fail before it hands off.
            System.IO.File.WriteAllText(workerPath, "QA intentionally invalid staged PE; running launcher is unchanged.");
            await RestartForLauncherUpdate();
            // After the failure the launcher must drop the staged update and any active job,
            // re-enable the window and stay running.
            SelfUpdateSmokeRequire(
                launcherUpdatePhase == LauncherUpdatePhase.Failed && stagedLauncher is null && !launcherApplying && !shutdownRequested &&
                WindowLayoutRoot.IsEnabled && activeLauncherUpdateJob is null,
                "invalid staged PE did not restore an enabled launcher with a cleared staged update");
            // The action must fall back to the download label, so the user can fetch a fresh
            // package.
            SelfUpdateSmokeRequire(launcherUpdateAction?.IsEnabled == true &&
                launcherUpdateAction.Content?.ToString() == "Pobierz aktualizację",
                "invalid staged PE did not offer a fresh download");
            SelfUpdateSmokeRequire(!Directory.EnumerateFiles(stageRoot, "apply-*.json").Any(),
                "invalid staged PE created an apply job");
            SelfUpdateSmokeRequire(SelfUpdateBinaryHashes().SequenceEqual(originalUpdateHashes),
                "invalid staged PE failure changed the running launcher binaries");
            await Capture(destination!, "self-update-damaged-stage-retry.png");
            report.AppendLine("PASS: a deliberately corrupted QA staging EXE fails before creating an apply job, clears the staged update, restores the enabled window and download action, and leaves current EXE/DLL hashes unchanged.");
            // On success the report is written here; the catch block writes it on failure.
            System.IO.File.WriteAllText(Path.Combine(destination!, "self-update-result.txt"), report.ToString());
        }
        catch (Exception exception)
        {
            report.AppendLine("FAIL: " + exception);
            System.IO.File.WriteAllText(Path.Combine(destination!, "self-update-result.txt"), report.ToString());
            // Rethrowing keeps the failure visible to the caller after the partial report has been
            // saved.
            throw;
        }
        finally
        {
            // A download still running after a failure is cancelled and awaited. Its exceptions
            // are swallowed because cancellation is expected, and then the preparing flag must
            // settle.
            if (launcherPreparing)
            {
                launcherDownloadCancel?.Cancel();
                try { if (launcherDownloadTask is not null) await launcherDownloadTask; }
                catch { }
                await SelfUpdateSmokeWait(() => !launcherPreparing, "final download cleanup");
            }
            // All blocker flags and saved preferences are put back regardless of how far the run
            // got.
            avatarSelecting = avatarUploading = busy = installing = false;
            preferences.CheckLauncherUpdates = originalCheckLauncherUpdates;
            preferences.AutoUpdate = originalAutoUpdate;
            preferences.Animations = originalAnimations;
            Width = oldWidth; Height = oldHeight; CloseModal(true); page = originalPage;
            // The original page is re-rendered and the original motion preference applied again
            // after the restore.
            RenderPage(); ApplyMotionPreference();
            // HttpRequestException is swallowed so that a fixture reset failure during cleanup
            // cannot hide the exception that ended the run.
            try { await SelfUpdateFixtureMode(fixture, "latest"); } catch (HttpRequestException) { }
        }
    }
}
