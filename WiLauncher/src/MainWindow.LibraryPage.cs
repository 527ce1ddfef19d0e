/*
 * Builds the launcher's library page and keeps its status widgets in step with install, run and
 * catalogue state. RenderLibrary lays out three areas: the hero card with the download, play and
 * cancel controls, a side column of crew, version and activity cards, and the shortcut tiles.
 * Widgets that change later are stored in fields of the partial class. Size handlers reflow the
 * layout, and the method ends by refreshing activity and status. RefreshDashboard rewrites labels,
 * styles and enabled flags from its arguments and the shared fields installing, busy, release,
 * catalogLoading, catalogReachable and lastCatalogCheck; its null checks let it run before the
 * page has been built.
 */
using Microsoft.Win32;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using WiLauncher.Core;

namespace WiLauncher;

public partial class MainWindow
{
  /// <summary>
  /// A corner radius of 999 is larger than any height this caption gives, so both ends come out
  /// fully round; colour arguments are theme resource keys, not colour values.
  /// </summary>
  static Border Pill(string caption, string color = "Ink2", string background = "Subtle")
    => new Border
    {
      Child = Text(caption, 10, color, FontWeights.Medium),
      CornerRadius = new CornerRadius(999),
      Padding = new Thickness(10, 5, 10, 5),
      HorizontalAlignment = HorizontalAlignment.Left,
      BorderThickness = new Thickness(.5)
    }.Brush(Border.BackgroundProperty, background).Brush(Border.BorderBrushProperty, "Line");
  /// <summary>
  /// Makes a fixed 36×36 rounded square holding an 18px icon; color and background are theme keys
  /// resolved through Brush.
  /// </summary>
  static Border IconTile(string name, string color = "Ink2", string background = "Subtle")
    => new Border
    {
      Width = 36,
      Height = 36,
      CornerRadius = new CornerRadius(10),
      Child = Theme.Icon(name, 18, Theme.Brush(color)),
      BorderThickness = new Thickness(.5)
    }.Brush(Border.BackgroundProperty, background).Brush(Border.BorderBrushProperty, "Line");
  void RenderLibrary()
  {
    Heading("Wracamy do gry", "Czas na kolejną partię.");
    // Columns share the width 1.6 : 1 around an 18px gutter; at 1000px the star columns split
    // 982px into about 604 and 378.
    libraryDashboard = new Grid { Margin = new Thickness(0, 0, 0, 18) };
    libraryDashboard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
    libraryDashboard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
    libraryDashboard.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    libraryDashboard.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    libraryDashboard.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

    var hero = new StackPanel();
    var heroBanner = new Grid { Height = 348, ClipToBounds = true, Background = Theme.Brush("Surface") };
    // Both images are reapplied on every resize so they refit the banner's new size, with the
    // banner itself as the target.
    heroBanner.SizeChanged += (_, _) => { Game.ApplyGameArtwork(GameSetup.ArtworkPath, "game-artwork", heroBanner, .28); Game.ApplyGameArtwork(GameSetup.LogoPath, "game-logo", heroBanner, .96); };
    heroBanner.Children.Add(CityArtwork(heroBanner));
    // Hit testing is off so clicks pass through the title text to the elements beneath it in the
    // banner.
    var heading = new StackPanel { Margin = new Thickness(24, 20, 24, 0), VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
    var game = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
    game.Children.Add(GameHeroLogo());
    // Shows a dash until RefreshDashboard fills in the installed or catalogue version.
    heroVersion = Text("—", 12, "Ink", FontWeights.SemiBold).Brush(TextBlock.ForegroundProperty, "AccentStrong");
    var versionPill = new Border { Background = Theme.Brush("AccentSoft"), CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(12, 8, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = heroVersion };
    game.Children.Add(versionPill);
    heading.Children.Add(game);
    heading.Children.Add(Text("Małe miasto. Wielkie plany.", 16, "Ink2").Margin(0,3,0,0));
    heroBanner.Children.Add(heading);
    // The element returned by DownloadSurface, not the bare banner, goes into the card.
    var heroSurface = DownloadSurface(heroBanner);
    hero.Children.Add(heroSurface);

    var controls = new StackPanel { Margin = new Thickness(22, 16, 22, 17) };
    var status = new DockPanel { LastChildFill = true };
    // The badge is docked right and added before the actions because LastChildFill lets only the
    // last child take the remaining width; MaxWidth keeps long states from squeezing the buttons.
    gameBadge = Text("Sprawdzanie biblioteki", 12, "Ink2").Margin(12,0,0,0);
    gameBadge.MaxWidth = 158; gameBadge.VerticalAlignment = VerticalAlignment.Center;
    DockPanel.SetDock(gameBadge, Dock.Right);
    status.Children.Add(gameBadge);
    var actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
    installButton = Button("Pobierz grę", StartInstall);
    playButton = Button("Graj", () => Launch(false));
    foreach (var button in new[] { installButton, playButton })
    {
      button.MinWidth = 124;
      button.MinHeight = 44;
      button.Padding = new Thickness(20, 11, 20, 11);
      button.Margin = new Thickness(0, 0, 10, 4);
      actions.Children.Add(button);
    }
    cancelButton = new Button { Content = "Anuluj pobieranie", MinHeight = 44, Margin = new Thickness(0, 0, 10, 4) };
    // Cancel only signals the current token source; when no download is running the field is null
    // and the click does nothing.
    cancelButton.Click += (_, _) => { CancelDownload();  };
    actions.Children.Add(cancelButton);
    var viewDetails = LinkButton("O grze", ShowGameDetails);
    viewDetails.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
    viewDetails.Padding = new Thickness(14, 11, 14, 11);
    viewDetails.Margin = new Thickness(0, 0, 0, 4);
    var detailsIcon = Theme.Icon("info", 18);
    detailsIcon.Margin = new Thickness(0, 0, 8, 0);
    // Replaces the plain caption given to LinkButton with an icon-and-text row.
    viewDetails.Content = Row(detailsIcon, Text("O grze", 14, "Ink"));
    actions.Children.Add(viewDetails);
    status.Children.Add(actions);
    controls.Children.Add(status);
    installText = Text("Sprawdzanie wersji…", 14, "Ink2");
    installText.Margin = new Thickness(0, 10, 0, 0);
    controls.Children.Add(installText);
    downloadDismiss = LinkButton("Pokaż kartę gry", DismissDownload);
    downloadDismiss.Margin = new Thickness(0, 7, 0, 0);
    controls.Children.Add(downloadDismiss);
    hero.Children.Add(controls);
    libraryHeroCard = Card(hero, 0);
    libraryHeroCard.VerticalAlignment = VerticalAlignment.Top;
    libraryDashboard.Children.Add(libraryHeroCard);

    var side = new Grid();
    side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    Grid.SetColumn(side, 2);
    var crew = new StackPanel();
    var crewHeader = new DockPanel();
    onlineCount = Text("", 12,"Ink2");
    onlineCount.VerticalAlignment = VerticalAlignment.Center;
    DockPanel.SetDock(onlineCount, Dock.Right);
    crewHeader.Children.Add(onlineCount);
    crewHeader.Children.Add(Text("Twoja ekipa", 16,"Ink", FontWeights.SemiBold));
    crew.Children.Add(crewHeader);
    // Three equal columns; Uniform is rerun from the side column's size handler.
    libraryCrew = new UniformGrid{Columns=3,Margin=new Thickness(0,18,0,12)}; crew.Children.Add(libraryCrew);
    crewDetail = Text("", 14,"Ink2").Margin(0,0,0,12);
    crew.Children.Add(crewDetail);
    libraryFriendText = Text("", 14,"Ink2").Margin(0,0,0,12);
    crew.Children.Add(libraryFriendText);
    libraryCrewButton = LinkButton("Otwórz znajomych", () => ShowAccountPage(true));
    libraryCrewButton.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
    libraryCrewButton.HorizontalAlignment = HorizontalAlignment.Stretch;
    libraryCrewButton.HorizontalContentAlignment = HorizontalAlignment.Center;
    libraryCrewButton.Padding = new Thickness(12);
    crew.Children.Add(libraryCrewButton);
    libraryCrewCard = Card(crew, 20);
    libraryCrewCard.Brush(Border.BackgroundProperty,"LavenderSoft");
    libraryCrewCard.MinHeight = 222;
    side.Children.Add(libraryCrewCard);
    var statusGrid = new Grid();
    statusGrid.ColumnDefinitions.Add(new ColumnDefinition());
    statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
    statusGrid.ColumnDefinitions.Add(new ColumnDefinition());
    var version = new StackPanel();
    catalogLabel = Text("Twoja wersja", 16, "Ink", FontWeights.SemiBold);
    version.Children.Add(catalogLabel);
    var versionContent = new DockPanel { Margin = new Thickness(0, 14, 0, 8) };
    var versionIcon = IconTile("download", "Mint", "Surface"); versionIcon.Margin = new Thickness(0, 0, 10, 0);
    versionContent.Children.Add(versionIcon);
    catalogVersion = Text("—", 24, "Ink", FontWeights.SemiBold);
    catalogVersion.VerticalAlignment = VerticalAlignment.Center;
    versionContent.Children.Add(catalogVersion);
    version.Children.Add(versionContent);
    catalogTitle = Text("Sprawdzamy aktualizacje", 14, "Ink2");
    version.Children.Add(catalogTitle);
    catalogDetail = Text("", 12, "Ink3").Margin(0,6,0,11);
    version.Children.Add(catalogDetail);
    // The content is swapped for 12px text so the label is smaller than the default button
    // caption.
    catalogCheck = Button("Sprawdź aktualizacje", () => LoadCatalog(false), false);
    catalogCheck.Content = Text("Sprawdź aktualizacje", 12, "Ink");
    catalogCheck.Margin = new Thickness(0);
    catalogCheck.Padding = new Thickness(8, 9, 8, 9);
    catalogCheck.HorizontalContentAlignment = HorizontalAlignment.Center;
    version.Children.Add(catalogCheck);
    libraryVersionCard = Card(version, 18);
    libraryVersionCard.Brush(Border.BackgroundProperty, "MintSoft");
    libraryVersionCard.Margin = new Thickness(0);
    statusGrid.Children.Add(libraryVersionCard);
    var activity = new StackPanel();
    activity.Children.Add(Text("Ostatnia aktywność", 16, "Ink", FontWeights.SemiBold));
    activity.Children.Add(IconTile("history", "Warm", "Surface").Margin(0,14,0,8).Configure(b=>b.HorizontalAlignment=HorizontalAlignment.Left));
    libraryRecentText = Text("", 14,"Ink2");
    // Long activity text is capped at 80px tall and cut with an ellipsis.
    libraryRecentText.MaxHeight = 80; libraryRecentText.TextTrimming = TextTrimming.CharacterEllipsis;
    activity.Children.Add(libraryRecentText);
    libraryRecentTime = Text("",12,"Ink3").Margin(0,5,0,5);
    activity.Children.Add(libraryRecentTime);
    // The returned task is discarded, so the click does not wait for the history page.
    activity.Children.Add(LinkButton("Zobacz historię", () => _ = ShowHistoryPage()));
    libraryActivityCard = Card(activity, 18);
    libraryActivityCard.Brush(Border.BackgroundProperty,"WarmSoft");
    libraryActivityCard.Margin=new Thickness(0);
    Grid.SetColumn(libraryActivityCard, 2);
    statusGrid.Children.Add(libraryActivityCard);
    Grid.SetRow(statusGrid, 1);
    side.Children.Add(statusGrid);
    libraryDashboard.Children.Add(side);
    side.SizeChanged += (_, _) => Uniform(libraryCrew);
    // The version label gets the width left beside the play button, never under 180: with 600px of
    // controls and a 124px button it gets 446px; with 300px it stays at 180.
    controls.SizeChanged += (_, _) => heroVersion.MaxWidth = Math.Max(180, controls.ActualWidth - (playButton.ActualWidth + 30));
    // The hero and side column go side by side only when the dashboard is at least 900px wide.
    libraryDashboard.SizeChanged += (_, _) => SideBySide(libraryHeroCard, side, libraryDashboard.ActualWidth >= 900);
    PageBody.Children.Add(libraryDashboard);
    libraryShortcuts = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 0) };
    offlineButton = QuickTile("bot","Partia z botami","Graj z komputerem, bez logowania.",() => OpenOfflineGame(null));
    libraryShortcuts.Children.Add(offlineButton);
    filesButton = QuickTile("folder","Twoje pliki","Gra i zapisy pod ręką.",() => { ShowGameFiles(); return Task.CompletedTask; });
    libraryShortcuts.Children.Add(filesButton);
    var settings = QuickTile("settings","Ustawienia gry","Aktualizacje i pliki WigoPoly.",() => { ShowGameOptions(); return Task.CompletedTask; });
    // Overrides QuickTile's margin so the last tile in the row has no 14px right gap.
    settings.Margin = new Thickness(0,0,0,18);
    libraryShortcuts.Children.Add(settings);
    PageBody.Children.Add(libraryShortcuts);
    PageBody.Children.Add(DownloadTray());
    // Starts empty and is placed after the download tray.
    inviteRows = new StackPanel();
    PageBody.Children.Add(inviteRows);
    // Both refreshes run last, after every widget field they may touch has been assigned.
    RefreshLibraryActivity(); RefreshLibraryStatus();
  }
  Button QuickTile(string iconName, string title, string caption, Func<Task> action)
  {
    // The title passed to Button is replaced below by the grid content: a 50px icon column, a star
    // text column and an 18px chevron column.
    Button button = Button(title, action, false);
    Grid grid=new Grid();
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
    // bot maps to Lavender, folder to Mint, anything else to Warm; adding "Soft" gives the
    // background key, such as "MintSoft".
    string color = iconName == "bot" ? "Lavender" : iconName == "folder" ? "Mint" : "Warm";
    var icon=new Border { Width = 42, Height = 48, CornerRadius = new CornerRadius(12), Background = Theme.Brush(color + "Soft") };
    icon.VerticalAlignment = VerticalAlignment.Center;
    icon.Child = Theme.Icon(iconName, 25, Theme.Brush(color));
    grid.Children.Add(icon);
    var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4,0,8,0) };
    labels.Children.Add(Text(title, 16, "Ink", FontWeights.SemiBold));
    var detail = Text(caption, 14, "Ink2"); detail.Margin = new Thickness(0,5,0,0); labels.Children.Add(detail);
    Grid.SetColumn(labels, 1); grid.Children.Add(labels);
    var chevron=Theme.Icon("chevron-right", 16, Theme.Brush("Ink2")); Grid.SetColumn(chevron, 2); grid.Children.Add(chevron);
    button.Content = grid; button.HorizontalContentAlignment=HorizontalAlignment.Stretch; button.Padding=new Thickness(16); button.Margin=new Thickness(0,0,14,18);
    button.SetResourceReference(FrameworkElement.StyleProperty, "TileButton");
    button.Tag="tile";
    return button;
  }
  void RefreshDashboard(InstalledGame? installed, bool running, bool update)
  {
    // Prefers the installed version, then the catalogue release, then a dash.
    if (heroVersion is not null) heroVersion.Text = installed?.Version ?? release?.Version ?? "—";
    // Installing takes priority over running, and running over installed state; this label has no
    // null check, unlike the ones below.
    SidebarGameStatus.Text = installing ? "Pobieranie w toku" : running ? "Teraz w grze" : installed is not null ? "Zainstalowana · " + installed.Version : "Nie zainstalowano";
    if (gameBadge is not null)
    {
      // Same order as the sidebar: installing, then running, then not installed, then update, then
      // up to date.
      gameBadge.Text = installing ? "Przygotowujemy grę" : running ? "Gra jest uruchomiona" : installed is null ? "Dostępna do pobrania" : update ? "Dostępna aktualizacja" : "Gra jest aktualna";
      // Green only when the game is installed, up to date and not installing; running does not
      // affect the colour.
      gameBadge.Brush(TextBlock.ForegroundProperty, installed is not null && !update && !installing ? "Ok" : "Ink2");
    }
    if (playButton is not null)
      playButton.SetResourceReference(FrameworkElement.StyleProperty, update ? "SecondaryButton" : "PrimaryButton");
    if (catalogVersion is not null)
    {
      SetCounter(catalogVersion, installed?.Version ?? release?.Version ?? "—");
      // The skeleton shows only while the catalogue is loading and no version is known from either
      // source.
      SetSkeleton(catalogVersion, catalogLoading && installed is null && release is null);
    }
    if (catalogLabel is not null) catalogLabel.Text = installed is null ? "Wersja w katalogu" : "Twoja wersja";
    // catalogReachable is tri-state: false means no connection and null means still waiting; only
    // true moves on to update, installed and release checks, with waiting as the last fallback.
    if (catalogTitle is not null) catalogTitle.Text = catalogLoading ? "Sprawdzamy aktualizacje…" : catalogReachable == false ? "Brak połączenia" : catalogReachable != true ? "Oczekiwanie na katalog" : update ? "Czeka nowa aktualizacja" : installed is not null ? "Gra jest aktualna" : release is not null ? "Dostępna do pobrania" : "Oczekiwanie na katalog";
    if (catalogTitle is not null) catalogTitle.Brush(TextBlock.ForegroundProperty, !catalogLoading && catalogReachable == true && installed is not null && !update ? "Ok" : "Ink2");
    // Unreachable shows the last check time or a prompt to connect. Otherwise it shows the package
    // size, adds the version when an update exists, and appends the check time. For example, with
    // an update and a check at 14:05 the text reads "Paczka …· wersja X" then "Sprawdzono o
    // 14:05".
    if (catalogDetail is not null) catalogDetail.Text = catalogReachable == false ? (lastCatalogCheck is { } check ? $"Ostatnie sprawdzenie: {check:HH:mm}.\nSpróbuj połączyć się ponownie." : "Połącz się, aby sprawdzić nowe wersje.") : (release is null ? "Rozmiar będzie dostępny po połączeniu." : "Paczka " + Bytes(release.Size) + (update ? " · wersja " + release.Version : "")) + (lastCatalogCheck is { } time ? $"\nSprawdzono o {time:HH:mm}" : "");
    // A new check is blocked while any operation, catalogue load or install is in progress.
    if (catalogCheck is not null) catalogCheck.IsEnabled = !busy && !catalogLoading && !installing;
    if (offlineButton is not null)
    {
      // Offline play needs an installed game that is not already running and no busy or installing
      // work.
      offlineButton.IsEnabled = installed is not null && !running && !busy && !installing;
      offlineButton.ToolTip = installed is null ? "Najpierw pobierz WigoPoly." : running ? "Gra jest już uruchomiona." : "Uruchom grę z botami bez logowania.";
    }
    if (filesButton is not null)
    {
      // Files only need an installed game and no busy work, so they stay open while the game runs.
      filesButton.IsEnabled = installed is not null && !busy;
      filesButton.ToolTip = installed is null ? "Foldery będą dostępne po instalacji gry." : "Otwórz folder gry lub osobny folder zapisów.";
    }
  }
}
