/*
 * Holds the smoke scenarios that Smoke starts from the --smoke-website, --smoke-self-update-apply,
 * --smoke-self-update-close, --smoke-variant-b and --smoke-motion flags, and the self-update
 * fixture helpers they share with SelfUpdateSmoke. The fixture is the loopback server's
 * self-update control: GET /__fixture/self-update returns its info and token, and POST
 * /__fixture/self-update/mode with the token in X-Fixture-Token switches what the release routes
 * answer. Each scenario captures screenshots, adds a PASS line per check to its own result file
 * and throws InvalidOperationException on the first failed check, so the failure reaches Smoke's
 * catch. The two self-update scenarios end by closing the window for the worker's handoff.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WiLauncher.Core;

namespace WiLauncher;

public partial class MainWindow
{
    /// <summary>
    /// The banner button's action, following its caption: "restart" for "Zobacz i uruchom
    /// ponownie" once an update is staged, otherwise "review" for "Zobacz aktualizację".
    /// </summary>
    private string LauncherUpdateBannerAction => stagedLauncher is not null && !launcherApplying ? "restart" : "review";

    /// <summary>
    /// Bounds of element in the coordinates of ancestor, which must contain it.
    /// </summary>
    private static Rect BoundsIn(FrameworkElement element, FrameworkElement ancestor) =>
        element.TransformToAncestor(ancestor).TransformBounds(new Rect(element.RenderSize));

    /// <summary>
    /// Formats a rectangle as [left,top,right,bottom] with invariant digits, like the report's
    /// INFO lines.
    /// </summary>
    private static string RectText(Rect rect) =>
        string.Create(CultureInfo.InvariantCulture, $"[{rect.Left:0.##},{rect.Top:0.##},{rect.Right:0.##},{rect.Bottom:0.##}]");

    /// <summary>
    /// Reads the fixture's info from the loopback endpoint; only a self-update fixture is accepted.
    /// </summary>
    private async Task<SelfUpdateFixtureInfo> SelfUpdateSmokeFixture()
    {
        var address = new Uri(endpoint);
        SelfUpdateSmokeRequire(address.IsLoopback, "the self-update smoke requires a loopback fixture");
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var fixture = await http.GetFromJsonAsync<SelfUpdateFixtureInfo>(new Uri(address, "/__fixture/self-update"), JsonSerializerOptions.Web);
        SelfUpdateSmokeRequire(fixture?.Kind == "self-update" && !string.IsNullOrEmpty(fixture.Token), "the endpoint is not a self-update fixture");
        return fixture!;
    }

    /// <summary>
    /// Switches the fixture's release routes; a refused switch throws HttpRequestException.
    /// </summary>
    private async Task SelfUpdateFixtureMode(SelfUpdateFixtureInfo fixture, string mode)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(endpoint), "/__fixture/self-update/mode"))
        {
            Content = JsonContent.Create(new { mode })
        };
        request.Headers.Add("X-Fixture-Token", fixture.Token);
        using var response = await http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Passes only while a real transfer runs: past its first 2 MiB, with its task and cancel
    /// source in place, and shown on the card as a determinate bar with cancellation.
    /// </summary>
    private void SelfUpdateSmokeDownloading()
    {
        SelfUpdateSmokeRequire(LauncherShowsTransfer() && launcherUpdatePhase == LauncherUpdatePhase.Downloading &&
            launcherDownloadTask is { IsCompleted: false } && launcherDownloadCancel is not null && stagedLauncher is null,
            "download is not active: " + launcherUpdateMessage);
        SelfUpdateSmokeRequire(launcherUpdateProgress?.IsVisible == true && !launcherUpdateProgress.IsIndeterminate &&
            launcherUpdateProgress.Value > 0 && launcherUpdateCancel?.IsVisible == true && launcherUpdateCancel.IsEnabled &&
            launcherUpdateAction?.IsEnabled == false, "download does not show determinate progress with cancellation");
    }

    /// <summary>
    /// Brings the fixture's newer release to Ready through the settings card's own methods.
    /// </summary>
    private async Task<SelfUpdateFixtureInfo> SelfUpdateSmokeStage(string destination, StringBuilder report)
    {
        var fixture = await SelfUpdateSmokeFixture();
        Directory.CreateDirectory(destination);
        // No automatic check may start in the middle; one already running is let finish first.
        preferences.CheckLauncherUpdates = false;
        launcherUpdateTimer.Stop();
        CloseModal(true);
        page = "settings";
        RenderPage();
        await SelfUpdateFixtureMode(fixture, "latest");
        await SelfUpdateSmokeWait(() => !launcherChecking, "startup check");
        await CheckLauncherUpdate();
        SelfUpdateSmokeRequire(launcherRelease?.Version == fixture.PackageVersion, "newer release was not offered: " + launcherUpdateMessage);
        await DownloadLauncherUpdate();
        SelfUpdateSmokeReady(fixture);
        await Capture(destination, "self-update-handoff-ready.png");
        report.AppendLine($"PASS: release {fixture.PackageVersion} was downloaded and verified into a ready stage.");
        return fixture;
    }

    /// <summary>
    /// Restarts into the staged release for real. After the worker confirms, the window closes and
    /// the worker applies the files and starts the new launcher, which reports the outcome.
    /// </summary>
    private async Task SelfUpdateApplySmoke(string destination)
    {
        var report = new StringBuilder();
        await SelfUpdateSmokeStage(destination, report);
        var result = Path.Combine(destination, "self-update-apply-result.txt");
        File.WriteAllText(result, report.ToString());
        await RestartForLauncherUpdate();
        SelfUpdateSmokeRequire(launcherHandoffReady,
            "the worker did not confirm the handoff: " + launcherUpdateMessage);
        report.AppendLine("PASS: the worker confirmed the handoff; the window closed so it can apply the update and restart WiLauncher.");
        File.WriteAllText(result, report.ToString());
    }

    /// <summary>
    /// Closes the window while the worker has not yet confirmed the handoff; the close must leave
    /// the cancellation file, so the worker stops and the current launcher stays in place.
    /// </summary>
    private async Task SelfUpdateCloseSmoke(string destination)
    {
        var report = new StringBuilder();
        await SelfUpdateSmokeStage(destination, report);
        // The restart returns at its first wait for readiness, with the worker already started.
        _ = RestartForLauncherUpdate();
        var job = activeLauncherUpdateJob;
        SelfUpdateSmokeRequire(job is not null && launcherApplying && !launcherHandoffReady,
            "restart did not start an unconfirmed handoff: " + launcherUpdateMessage);
        report.AppendLine("PASS: restart started the worker and waits for its confirmation.");
        Close();
        SelfUpdateSmokeRequire(File.Exists(LauncherUpdateWorker.CancellationPath(job!)),
            "closing during the handoff did not cancel the worker");
        report.AppendLine("PASS: closing the window before confirmation cancelled the worker's job.");
        File.WriteAllText(Path.Combine(destination, "self-update-close-result.txt"), report.ToString());
    }

    /// <summary>
    /// Captures each page at 1360x940 for the website, with motion off so no frame is caught
    /// mid-transition.
    /// </summary>
    private async Task WebsiteCaptureSmoke(string destination)
    {
        var report = new StringBuilder();
        CloseModal(true);
        preferences.Animations = false;
        ApplyMotionPreference();
        Width = 1360;
        Height = 940;
        foreach (var name in new[] { "library", "friends", "profile", "activity", "settings" })
        {
            page = name;
            RenderPage();
            PageScroll.ScrollToTop();
            await Capture(destination, $"website-{name}.png");
            SmokeRequire(PageBody.Children.Count > 0 && new FileInfo(Path.Combine(destination, $"website-{name}.png")).Length > 0,
                "website capture of " + name + " is empty");
            report.AppendLine($"PASS: {name} captured at 1360x940 for the website.");
        }
        File.WriteAllText(Path.Combine(destination, "website-result.txt"), report.ToString());
    }

    /// <summary>
    /// Checks the window layout on every page at the full and the minimum size: caption bar,
    /// navigation, page viewport and status stay inside the window, the viewport overlaps neither
    /// the caption nor the navigation, and no page section is wider than the page.
    /// </summary>
    private async Task VariantBSmoke(string destination)
    {
        var (originalWidth, originalHeight, originalPage) = (Width, Height, page);
        var report = new StringBuilder();
        try
        {
            CloseModal(true);
            foreach (var (width, height) in new[] { (1360d, 940d), (MinWidth, MinHeight) })
                foreach (var name in new[] { "library", "friends", "profile", "activity", "settings" })
                {
                    Width = width;
                    Height = height;
                    page = name;
                    RenderPage();
                    await Capture(destination, $"variant-b-{name}-{width:0}x{height:0}.png");
                    var root = (FrameworkElement)Content;
                    var bar = BoundsIn(WindowCaptionBar, root);
                    var navigation = BoundsIn(Navigation, root);
                    var scroll = BoundsIn(PageScroll, root);
                    var inside = new Rect(-1, -1, root.ActualWidth + 2, root.ActualHeight + 2);
                    SmokeRequire(inside.Contains(bar) && inside.Contains(navigation) && inside.Contains(scroll) &&
                        inside.Contains(BoundsIn(StatusLine, root)), $"{name} at {width:0}x{height:0} leaves the window");
                    SmokeRequire(!Overlaps(scroll, bar) && !Overlaps(scroll, navigation),
                        $"{name} at {width:0}x{height:0}: page {RectText(scroll)} overlaps caption {RectText(bar)} or navigation {RectText(navigation)}");
                    foreach (var section in PageBody.Children.OfType<FrameworkElement>())
                    {
                        var bounds = BoundsIn(section, PageBody);
                        SmokeRequire(bounds.Left >= -1 && bounds.Right <= PageBody.ActualWidth + 1,
                            $"{name} at {width:0}x{height:0}: section {RectText(bounds)} is wider than the page");
                    }
                    report.AppendLine($"PASS: {name} at {width:0}x{height:0}: caption {RectText(bar)}, navigation {RectText(navigation)}, page {RectText(scroll)}.");
                }
            File.WriteAllText(Path.Combine(destination, "variant-b-result.txt"), report.ToString());
        }
        finally
        {
            Width = originalWidth;
            Height = originalHeight;
            page = originalPage;
            RenderPage();
        }
    }

    /// <summary>
    /// Overlaps of one DIP or less count as touching edges.
    /// </summary>
    private static bool Overlaps(Rect first, Rect second)
    {
        var common = Rect.Intersect(first, second);
        return !common.IsEmpty && common.Width > 1 && common.Height > 1;
    }

    /// <summary>
    /// Turns interface motion off while the library entrance is still running and requires every
    /// card, tile, button and the hero artwork to be back at rest at once, then that a page
    /// rendered with motion off starts at rest.
    /// </summary>
    private async Task MotionSmoke(string destination)
    {
        var (originalAnimations, originalPage) = (preferences.Animations, page);
        var report = new StringBuilder();
        // The first element that is faded, lifted or scaled, or null when all are at rest.
        FrameworkElement? Moving() => VisualElements(this).FirstOrDefault(element =>
            element.Tag as string is "card" or "tile" && element.Opacity != 1 ||
            (element.Tag as string is "card" or "tile" or "sidebar-card" || element is Button) &&
            element.RenderTransform is TransformGroup group && group.Children.Any(transform =>
                transform is ScaleTransform scale && (scale.ScaleX != 1 || scale.ScaleY != 1) ||
                transform is TranslateTransform offset && offset.Y != 0));
        bool HeroAtRest() => heroScene is not { } scene || scene.Artwork.Opacity == 1 && scene.Offset.X == 0 &&
            scene.Offset.Y == 0 && scene.Scale.ScaleX == 1 && scene.Scale.ScaleY == 1;
        try
        {
            CloseModal(true);
            preferences.Animations = true;
            ApplyMotionPreference();
            page = "library";
            RenderPage();
            AnimatePage();
            // Without system animations nothing moves in the first place.
            SmokeRequire(!MotionEnabled || Moving() is not null, "the library entrance did not animate");
            preferences.Animations = false;
            ApplyMotionPreference();
            SmokeRequire(Moving() is null && HeroAtRest(), "reduced motion left an element animated: " + Moving()?.Tag);
            await Capture(destination, "motion-reduced-library.png");
            SmokeRequire(Moving() is null && HeroAtRest(), "an element moved again under reduced motion: " + Moving()?.Tag);
            report.AppendLine("PASS: turning motion off returns running entrance animations, transforms and the hero to rest.");
            page = "settings";
            RenderPage();
            UpdateLayout();
            SmokeRequire(Moving() is null, "a page rendered under reduced motion did not start at rest: " + Moving()?.Tag);
            await Capture(destination, "motion-reduced-settings.png");
            report.AppendLine("PASS: a page rendered under reduced motion starts at rest.");
            File.WriteAllText(Path.Combine(destination, "motion-result.txt"), report.ToString());
        }
        finally
        {
            preferences.Animations = originalAnimations;
            ApplyMotionPreference();
            page = originalPage;
            RenderPage();
        }
    }

    private static void SmokeRequire(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("QA: " + message);
    }
}
