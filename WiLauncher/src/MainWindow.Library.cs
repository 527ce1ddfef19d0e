/*
 * The library page's actions: reading the game catalogue, installing and updating WigoPoly, and
 * starting it online or with bots. Every action goes through the window's LauncherEngine and
 * AccountClient and ends in RefreshLibraryStatus, which derives the installed, running and update
 * state once and hands it to the dashboard, the download panel, the buttons and the update views.
 * StartInstall owns one download session: it creates downloadCancel, feeds engine progress to
 * AcceptDownloadProgress and settles the session with FinishDownload; it never throws, so its
 * callers can await it directly. The game details and files dialogs reuse the shared modal. Game
 * and GameSetup lay pictures shipped with the installed game over the hero banner.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WiLauncher.Core;

namespace WiLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Reads the catalogue from the endpoint and keeps the WigoPoly entry in release. Automatic
    /// checks are silent; a manual check reports its result and failure in the status line. A
    /// failed read keeps the previous release and time of the last successful check.
    /// </summary>
    private async Task LoadCatalog(bool automatic)
    {
        if (catalogLoading) return;
        catalogLoading = true;
        RefreshLibraryStatus();
        try
        {
            var catalog = await engine.GetCatalogAsync(new Uri(endpoint));
            release = catalog.Games.FirstOrDefault(game => game.Id == GameId);
            catalogReachable = true;
            lastCatalogCheck = DateTimeOffset.Now;
            if (!automatic) SetStatus(release is null ? "Katalog nie zawiera jeszcze WigoPoly." : "Katalog gier sprawdzony · WigoPoly " + release.Version + ".");
        }
        catch (Exception error)
        {
            catalogReachable = false;
            if (!automatic) SetStatus("Nie udało się sprawdzić aktualizacji. " + Friendly(error), true);
        }
        finally
        {
            catalogLoading = false;
            RefreshLibraryStatus();
        }
        // Not awaited: a check ends when the catalogue is read, not when an update has installed.
        _ = AutoUpdate();
    }

    /// <summary>
    /// Installs the catalogue release over an installed game whose version differs, when automatic
    /// updates are on. A running game is left alone; the update follows when it exits.
    /// </summary>
    private async Task AutoUpdate()
    {
        if (!preferences.AutoUpdate || release is null || installing || engine.IsRunning(GameId)) return;
        var installed = engine.GetInstalled(GameId);
        if (installed is null || installed.Version == release.Version) return;
        await StartInstall();
    }

    /// <summary>
    /// Cancelled and failed sessions offer a retry on the install button; a ready game offers only
    /// play. The install button stays hidden while a game is installed and current.
    /// </summary>
    private void RefreshLibraryStatus()
    {
        var installed = engine.GetInstalled(GameId);
        var running = engine.IsRunning(GameId);
        var update = installed is not null && release is not null && installed.Version != release.Version;
        GameSetup.ArtworkPath = installed is null ? "" : Path.Combine(installed.ContentDirectory, "Assets", "library-board.png");
        GameSetup.LogoPath = installed is null ? "" : Path.Combine(installed.ContentDirectory, "Assets", "wigopoly-logo.png");
        RefreshDashboard(installed, running, update);
        var retry = downloadPhase is DownloadPhase.Failed or DownloadPhase.Cancelled;
        if (installButton is not null)
        {
            installButton.Visibility = !installing && (installed is null || update || retry) ? Visibility.Visible : Visibility.Collapsed;
            installButton.IsEnabled = release is not null && !busy && !running;
            installButton.Content = downloadPhase == DownloadPhase.Failed ? "Spróbuj ponownie"
                : downloadPhase == DownloadPhase.Cancelled ? "Pobierz ponownie"
                : update ? "Pobierz aktualizację" : "Pobierz grę";
        }
        if (playButton is not null)
        {
            playButton.Visibility = installed is not null && !installing ? Visibility.Visible : Visibility.Collapsed;
            playButton.IsEnabled = !running && !busy;
        }
        if (cancelButton is not null) cancelButton.Visibility = installing ? Visibility.Visible : Visibility.Collapsed;
        // The panel runs after the buttons, because its ready fade reads the play button's visibility.
        RefreshDownloadPanel();
        RefreshLibraryCrew();
        RefreshLauncherUpdateView();
        UpdateWindowCaptionArea();
    }

    /// <summary>
    /// Everything up to the engine call runs before the first await, so downloadCancel and the new
    /// operation exist as soon as the caller gets the task back. Cancellation counts only when it
    /// came from downloadCancel; an engine deadline is a failure.
    /// </summary>
    private async Task StartInstall()
    {
        if (release is null || installing) return;
        var target = release;
        var cancel = downloadCancel = new CancellationTokenSource();
        installing = true;
        BeginDownload(target);
        var operation = downloadOperation;
        SetStatus("Pobieramy WigoPoly " + target.Version + ".");
        RefreshLibraryStatus();
        var phase = DownloadPhase.Ready;
        var failure = "";
        try
        {
            installTask = engine.InstallAsync(target, new Progress<InstallProgress>(p => AcceptDownloadProgress(p, operation)), cancel.Token);
            await installTask;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { phase = DownloadPhase.Cancelled; }
        catch (Exception error)
        {
            phase = DownloadPhase.Failed;
            failure = Friendly(error);
        }
        installing = false;
        downloadCancel = null;
        cancel.Dispose();
        FinishDownload(phase, failure);
        RefreshLibraryStatus();
        SetStatus(phase == DownloadPhase.Ready ? "WigoPoly " + target.Version + " jest gotowe do gry."
            : phase == DownloadPhase.Cancelled ? "Pobieranie WigoPoly anulowane." : failure, phase == DownloadPhase.Failed);
    }

    /// <summary>
    /// Online play asks the account server for a one-time ticket and needs a signed-in account, so
    /// a signed-out click opens the sign-in dialog instead. When the game exits, the library is
    /// refreshed and a waiting automatic update may start. Failures reach the caller, which the
    /// library buttons show through Run.
    /// </summary>
    private async Task Launch(bool offline, IReadOnlyList<string>? gameArguments = null)
    {
        if (!offline && !client.SignedIn)
        {
            OpenAuth("login");
            return;
        }
        SetStatus(offline ? "Uruchamiamy partię z botami…" : "Łączymy z serwerem gry…");
        var process = offline
            ? await engine.LaunchOfflineAsync(GameId, gameArguments ?? [])
            : await engine.LaunchOnlineAsync(GameId, endpoint, await client.Ticket(), gameArguments ?? []);
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => Dispatcher.InvokeAsync(() => { RefreshLibraryStatus(); _ = AutoUpdate(); });
        SetStatus(offline ? "Partia z botami wystartowała. Miłej gry!" : "WigoPoly zostało uruchomione. Miłej gry!");
        RefreshLibraryStatus();
    }

    private Task OpenOfflineGame(IReadOnlyList<string>? gameArguments) => Launch(true, gameArguments);

    private void ShowGameDetails()
    {
        authError = null;
        var installed = engine.GetInstalled(GameId);
        ModalBody.Children.Clear();
        ModalBody.Children.Add(Text("WigoPoly", 24, "Ink", FontWeights.SemiBold));
        var description = Text(release?.Description is { Length: > 0 } text ? text : "Ekonomiczna gra planszowa dla 2–6 graczy. Kupuj, buduj i negocjuj online ze znajomymi albo z botami.", 14, "Ink2");
        description.Margin = new Thickness(0, 10, 0, 16); ModalBody.Children.Add(description);
        ModalBody.Children.Add(Text("Zainstalowana wersja: " + (installed?.Version ?? "brak"), 14, "Ink2"));
        var catalog = Text("Wersja w katalogu: " + (release is null ? "niedostępna" : release.Version + " · " + Bytes(release.Size)), 14, "Ink2");
        catalog.Margin = new Thickness(0, 4, 0, 20); ModalBody.Children.Add(catalog);
        ModalBody.Children.Add(LinkButton("Wróć do biblioteki", () => CloseModal(false)));
        ShowModal(true, null);
    }

    /// <summary>
    /// The saves folder lives apart from the version folders, so updates never touch it; it is
    /// created on demand because the engine makes it only on install and launch.
    /// </summary>
    private void ShowGameFiles()
    {
        authError = null;
        var installed = engine.GetInstalled(GameId);
        ModalBody.Children.Clear();
        ModalBody.Children.Add(Text("Pliki WigoPoly", 24, "Ink", FontWeights.SemiBold));
        var description = Text(installed is null ? "Foldery będą dostępne po instalacji gry." : "Gra i zapisy leżą w osobnych folderach. Aktualizacja nie zmienia Twoich zapisów.", 14, "Ink2");
        description.Margin = new Thickness(0, 10, 0, 20); ModalBody.Children.Add(description);
        if (installed is not null)
        {
            foreach (var (caption, folder) in new[] { ("Otwórz folder gry", installed.ContentDirectory), ("Otwórz folder zapisów", installed.SavesDirectory) })
            {
                var path = Text(folder, 12, "Ink3"); path.Margin = new Thickness(0, 0, 0, 6); ModalBody.Children.Add(path);
                var open = Button(caption, () =>
                {
                    Directory.CreateDirectory(folder);
                    Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { folder }, UseShellExecute = true });
                    return Task.CompletedTask;
                }, false);
                open.HorizontalAlignment = HorizontalAlignment.Left; open.Margin = new Thickness(0, 0, 0, 16); ModalBody.Children.Add(open);
            }
        }
        ModalBody.Children.Add(LinkButton("Wróć do biblioteki", () => CloseModal(false)));
        ShowModal(true, null);
    }
}

/// <summary>
/// Paths of the hero pictures inside the active installed version; empty while no game is
/// installed. RefreshLibraryStatus sets both.
/// </summary>
internal static class GameSetup
{
    public static string ArtworkPath { get; set; } = "";
    public static string LogoPath { get; set; } = "";
}

internal static class Game
{
    /// <summary>
    /// Lays the picture at path over target as a layer tagged name, sized to the target's current
    /// size: the artwork fills it, and the logo keeps a 3:1 box in the lower right corner. A
    /// missing or unreadable file removes the layer, so the launcher's built-in pictures show
    /// alone.
    /// </summary>
    public static void ApplyGameArtwork(string path, string name, FrameworkElement target, double opacity)
    {
        if (target is not Panel panel) return;
        var layer = panel.Children.OfType<Image>().FirstOrDefault(image => image.Tag as string == name);
        BitmapSource? source = layer?.Source is BitmapImage { UriSource: { } loaded } current &&
            path.Length > 0 && loaded.LocalPath == Path.GetFullPath(path) ? current : null;
        if (source is null && path.Length > 0 && File.Exists(path))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                source = image;
            }
            catch (Exception error) when (error is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException or FormatException) { }
        }
        if (source is null)
        {
            if (layer is not null) panel.Children.Remove(layer);
            return;
        }
        if (layer is null)
        {
            layer = new Image { Tag = name, IsHitTestVisible = false };
            RenderOptions.SetBitmapScalingMode(layer, BitmapScalingMode.HighQuality);
            // Above the first child (the built-in artwork) and below the banner's title; the logo
            // also lies above the game artwork.
            var index = Math.Min(1, panel.Children.Count);
            if (name == "game-logo") index += panel.Children.OfType<Image>().Count(image => image.Tag as string == "game-artwork");
            panel.Children.Insert(index, layer);
        }
        layer.Source = source;
        layer.Opacity = opacity;
        if (name == "game-logo")
        {
            layer.Stretch = Stretch.Uniform;
            layer.Width = Math.Min(280, target.ActualWidth / 3);
            layer.Height = layer.Width / 3;
            layer.HorizontalAlignment = HorizontalAlignment.Right;
            layer.VerticalAlignment = VerticalAlignment.Bottom;
            layer.Margin = new Thickness(24);
        }
        else
        {
            layer.Stretch = Stretch.UniformToFill;
            layer.Width = target.ActualWidth;
            layer.Height = target.ActualHeight;
        }
    }
}
