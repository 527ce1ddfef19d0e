/*
 * Builds and drives three parts of the main window: a download tray card, pointer-following hero
 * artwork, and window-wide motion and modal behaviour. The tray is refreshed from download state
 * that lives elsewhere in the class. Hero artwork drifts with the pointer and snaps or eases back
 * to rest whenever it may not move. Every animation checks MotionEnabled, which needs both the
 * user preference and the system ClientAreaAnimation setting. When motion is switched off,
 * ApplyMotionPreference walks the visual tree and returns animated opacity and transforms to rest.
 * DownloadTray must run before RefreshDownloadTray does anything, because the refresh returns
 * early while any tray field is still null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WiLauncher;

public partial class MainWindow {
    /// <summary>
    /// Lays out a fixed 40-unit icon column, a star text column that takes the remaining width, and
    /// a fixed 50-unit column for the close button.
    /// </summary>
    private FrameworkElement DownloadTray() {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
        grid.Children.Add(Theme.Icon("download", 23));
        var text = new StackPanel { Margin = new Thickness(4, 0, 14, 0) };
        var header = new DockPanel();
        // The percent is docked right and added before the title, because DockPanel lets its last
        // child fill the space that is left.
        trayPercent = Text("", 14, "Ink2", FontWeights.SemiBold); DockPanel.SetDock(trayPercent, Dock.Right);
        header.Children.Add(trayPercent);
        trayTitle = Text("", 14, "Ink", FontWeights.SemiBold);
        header.Children.Add(trayTitle);
        text.Children.Add(header);
        // The fill starts at zero width. RefreshDownloadTray tweens ScaleX to the progress
        // fraction, so 0.4 shows a bar 40% full, growing from the left edge set by the origin
        // below.
        trayFill = new ScaleTransform(0, 1);
        var bar = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = Theme.Brush("Hover"), Margin = new Thickness(0, 7, 0, 6), ClipToBounds = true };
        bar.Child = new Border { Background = Theme.Brush("Accent"), CornerRadius = new CornerRadius(3), RenderTransform = trayFill, RenderTransformOrigin = new Point(0, .5) };
        // ClipToBounds alone clips to a square rectangle, so a rounded clip is rebuilt on every
        // resize to keep the scaled fill inside the bar's corners.
        bar.SizeChanged += (_, _) => bar.Clip = new RectangleGeometry(new Rect(0, 0, bar.ActualWidth, bar.ActualHeight), 3, 3);
        text.Children.Add(bar);
        trayDetail = Text("", 12, "Ink2");
        text.Children.Add(trayDetail);
        Grid.SetColumn(text, 1); grid.Children.Add(text);
        trayClose = new Button { Content = Theme.Icon("close", 16), Width = 36, Height = 36, Padding = new Thickness(8), VerticalAlignment = VerticalAlignment.Center };
        // The same button cancels while an install is running and dismisses the summary once it is
        // not.
        trayClose.Click += (_, _) => { if (installing) CancelDownload(); else DismissDownload(); };
        Grid.SetColumn(trayClose, 2); grid.Children.Add(trayClose);
        libraryDownloadTray = Card(grid);
        // Stays collapsed until RefreshDownloadTray sees a phase other than Idle.
        libraryDownloadTray.Visibility = Visibility.Collapsed;
        return libraryDownloadTray;
    }

    private void RefreshDownloadTray(double fraction) {
        // Returns without doing anything until DownloadTray has created every element it writes
        // to.
        if (libraryDownloadTray == null || trayTitle == null || trayDetail == null || trayPercent == null || trayFill == null || trayClose == null) return;
        var visible = downloadPhase != DownloadPhase.Idle;
        libraryDownloadTray.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;
        // Any phase not named here falls through to the default, the cancelled title.
        trayTitle.Text = downloadPhase switch { DownloadPhase.Downloading => "Pobieranie WigoPoly", DownloadPhase.Checking => "Sprawdzanie i instalacja", DownloadPhase.Ready => "WigoPoly jest gotowe", DownloadPhase.Failed => "Instalacja nie została ukończona", _ => "Pobieranie anulowane" };
        // Uses a resource reference rather than a fixed brush, so a theme change also recolours
        // the title. The Failed phase gets the danger colour.
        trayTitle.SetResourceReference(TextBlock.ForegroundProperty, downloadPhase == DownloadPhase.Failed ? "Danger" : "Ink");
        // Mirrors the percent text shown elsewhere. If that block is null, the tray shows an empty
        // string.
        trayPercent.Text = downloadPercent?.Text ?? "";
        // Outside an install, Ready shows the version and any other phase shows a retry hint.
        // While installing, size, speed and ETA are joined, and a null source leaves a gap between
        // the separators.
        trayDetail.Text = !installing
            ? downloadPhase == DownloadPhase.Ready ? "Wersja " + downloadVersion + " · Pliki sprawdzone · Możesz grać" : "Wróć do karty gry, aby pobrać ponownie."
            : $"{downloadSizeValue?.Text} · {downloadSpeedValue?.Text} · {downloadEtaValue?.Text}";
        Tween(trayFill, ScaleTransform.ScaleXProperty, fraction, MotionMs("DurFast"));
        var tip = installing ? "Anuluj pobieranie" : "Zamknij podsumowanie pobierania";
        trayClose.ToolTip = tip; AutomationProperties.SetName(trayClose, tip);
        // Disabled once cancellation has been requested, so a second click cannot fire. With no
        // cancellation source the comparison is null != true, which leaves the button enabled.
        trayClose.IsEnabled = downloadCancel?.IsCancellationRequested != true;
    }

    private static Image GameHeroLogo() {
        // The 280 by 280/3 (about 93.3) box gives the logo a 3:1 frame that Uniform fits inside.
        // It ignores hit testing so the pointer passes through to the surface below.
        var logo = new Image { Name = "HeroGameLogo", Source = heroGameLogoBitmap.Value, Width = 280, Height = 280d / 3, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        AutomationProperties.SetName(logo, "WigoPoly");
        return logo;
    }

    private FrameworkElement CityArtwork(FrameworkElement pointerSurface) {
        // The -12 margin overscans the frame. The largest drift is 8 units sideways and 4 units
        // vertically, so the edges never show inside the clipped view.
        var artwork = new Image { Source = heroCityBitmap.Value, Stretch = Stretch.UniformToFill, Margin = new Thickness(-12), IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, RenderTransformOrigin = new Point(.5, .5) };
        RenderOptions.SetBitmapScalingMode(artwork, BitmapScalingMode.HighQuality);
        var view = new Grid { ClipToBounds = true, IsHitTestVisible = false };
        view.SetResourceReference(Control.BackgroundProperty, "Surface");
        view.Children.Add(artwork);
        // The scene becomes the current heroScene. HeroCanMove compares by reference, so an older
        // scene stops moving as soon as a newer one replaces it.
        var scene = new HeroScene { View = view, Surface = pointerSurface, Artwork = artwork };
        heroScene = scene;
        var motion = new TransformGroup();
        motion.Children.Add(scene.Scale);
        motion.Children.Add(scene.Offset);
        artwork.RenderTransform = motion;
        MouseEventHandler move = (_, e) => {
            var p = e.GetPosition(pointerSurface);
            // Maps the pointer to -1..1 across the surface. On an 800-wide surface, X=600 gives
            // (0.75-0.5)*2 = 0.5, which MoveHero turns into a 4-unit shift. Math.Max(1, …) avoids
            // dividing by zero before layout.
            MoveHero(scene, (p.X / Math.Max(1, pointerSurface.ActualWidth) - .5) * 2,
                (p.Y / Math.Max(1, pointerSurface.ActualHeight) - .5) * 2);
        };
        MouseEventHandler leave = delegate { RestHero(scene, false); };
        // Losing window activation snaps to rest at once, while a pointer leave eases back.
        EventHandler deactivate = (_, _) => RestHero(scene, true);
        DependencyPropertyChangedEventHandler modal = (_, _) => {
            if (ModalShade.Visibility == Visibility.Visible) RestHero(scene, false);
        };
        DependencyPropertyChangedEventHandler visibility = (_, _) => RestHero(scene, false);
        // Loaded can fire again when the view is re-added. HandlersAttached keeps the
        // subscriptions from being doubled.
        view.Loaded += (_, _) => {
            if (scene.HandlersAttached) return;
            // A view added again becomes current again unless a newer scene has taken its place.
            heroScene ??= scene;
            Deactivated += deactivate;
            ModalShade.IsVisibleChanged += modal;
            // The handlers are attached to the window with handledEventsToo, so pointer moves
            // still arrive when a child element has already marked them handled.
            Window.GetWindow(pointerSurface)?.AddHandler(MouseMoveEvent, move, true);
            Window.GetWindow(pointerSurface)?.AddHandler(MouseLeaveEvent, leave, true);
            pointerSurface.IsVisibleChanged += visibility;
            scene.HandlersAttached = true;
            RestHero(scene, true);
        };
        // Detaches everything the Loaded handler added, and clears heroScene only if no newer
        // scene has taken its place.
        view.Unloaded += (_, _) => {
            if (!scene.HandlersAttached) return;
            Deactivated -= deactivate;
            ModalShade.IsVisibleChanged -= modal;
            Window.GetWindow(pointerSurface)?.RemoveHandler(MouseMoveEvent, move);
            Window.GetWindow(pointerSurface)?.RemoveHandler(MouseLeaveEvent, leave);
            pointerSurface.IsVisibleChanged -= visibility;
            scene.HandlersAttached = false;
            if (ReferenceEquals(heroScene, scene)) heroScene = null;
        };
        return view;
    }

    /// <summary>
    /// Every condition must hold for motion: motion enabled, window active, no modal, this scene
    /// current and attached, view and surface loaded and visible, surface hit-testable, and the
    /// library page showing.
    /// </summary>
    private bool HeroCanMove(HeroScene scene) => MotionEnabled && IsActive && !ModalShade.IsVisible
        && ReferenceEquals(heroScene, scene) && scene.HandlersAttached
        && scene.View.IsLoaded && scene.View.IsVisible && scene.Surface.IsVisible
        && scene.Surface.IsHitTestVisible && page == "library";

    /// <summary>
    /// Snaps to rest first. If motion is allowed, the artwork then starts faded to 0.72, 8 units
    /// lower and 2.5% larger, and eases back to normal over the slow duration.
    /// </summary>
    private void EnterHero(HeroScene scene) {
        RestHero(scene, true);
        if (!HeroCanMove(scene)) return;
        scene.Running = true;
        scene.Artwork.Opacity = .72;
        scene.Offset.Y = 8;
        scene.Scale.ScaleX = scene.Scale.ScaleY = 1.025;
        int milliseconds = MotionMs("DurSlow");
        AnimateHeroValue(scene, scene.Artwork, OpacityProperty, 1, milliseconds);
        AnimateHeroValue(scene, scene.Offset, TranslateTransform.YProperty, 0, milliseconds);
        AnimateHeroValue(scene, scene.Scale, ScaleTransform.ScaleXProperty, 1, milliseconds);
        AnimateHeroValue(scene, scene.Scale, ScaleTransform.ScaleYProperty, 1, milliseconds);
    }

    private void MoveHero(HeroScene scene, double x, double y) {
        if (!HeroCanMove(scene)) { RestHero(scene, true); return; }
        // Bumping the epoch stops Completed callbacks from earlier animations reapplying their old
        // targets.
        scene.MotionEpoch++;
        scene.Running = true;
        x = Math.Clamp(x, -1, 1);
        y = Math.Clamp(y, -1, 1);
        int milliseconds = MotionMs("DurBase");
        AnimateHeroValue(scene, scene.Artwork, OpacityProperty, 1, milliseconds);
        AnimateHeroValue(scene, scene.Scale, ScaleTransform.ScaleXProperty, 1, milliseconds);
        AnimateHeroValue(scene, scene.Scale, ScaleTransform.ScaleYProperty, 1, milliseconds);
        // At the pointer's right edge (x=1) the artwork shifts 8 units, and at the bottom edge
        // (y=1) it shifts 4 units.
        AnimateHeroValue(scene, scene.Offset, TranslateTransform.XProperty, x * 8, milliseconds);
        AnimateHeroValue(scene, scene.Offset, TranslateTransform.YProperty, y * 4, milliseconds);
    }

    private void RestHero(HeroScene scene, bool immediate) {
        scene.MotionEpoch++;
        scene.Running = false;
        // For an immediate rest, or with motion off, each animation is cleared and the base values
        // are written directly. Without clearing, a running animation would keep overriding them.
        if (immediate || !MotionEnabled) {
            scene.Artwork.BeginAnimation(OpacityProperty, null);
            scene.Artwork.Opacity = 1;
            scene.Offset.BeginAnimation(TranslateTransform.XProperty, null);
            scene.Offset.BeginAnimation(TranslateTransform.YProperty, null);
            scene.Offset.X = scene.Offset.Y = 0;
            scene.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scene.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scene.Scale.ScaleX = scene.Scale.ScaleY = 1;
            return;
        }
        int milliseconds = MotionMs("DurBase");
        AnimateHeroValue(scene, scene.Artwork, OpacityProperty, 1, milliseconds);
        AnimateHeroValue(scene, scene.Scale, ScaleTransform.ScaleXProperty, 1, milliseconds);
        AnimateHeroValue(scene, scene.Scale, ScaleTransform.ScaleYProperty, 1, milliseconds);
        AnimateHeroValue(scene, scene.Offset, TranslateTransform.XProperty, 0, milliseconds);
        AnimateHeroValue(scene, scene.Offset, TranslateTransform.YProperty, 0, milliseconds);
    }

    private void AnimateHeroValue(HeroScene scene, DependencyObject target,
            DependencyProperty property, double value, int milliseconds) {
        // GetValue returns the effective value, so an interrupted animation continues from where
        // it currently is instead of jumping.
        double start = (double)target.GetValue(property);
        int epoch = scene.MotionEpoch;
        var animation = new DoubleAnimationUsingKeyFrames {
            Duration = TimeSpan.FromMilliseconds(milliseconds),
            FillBehavior = FillBehavior.Stop
        };
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(start, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(value,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(milliseconds)), EaseOut));
        // The base value is set to the target before the animation starts, so the property keeps
        // the target when FillBehavior.Stop removes the animation.
        target.SetValue(property, value);
        void completed(object? sender, EventArgs e) {
            // Writes the target again only if no newer Move or Rest call has changed the epoch in
            // the meantime.
            if (epoch == scene.MotionEpoch) target.SetValue(property, value);
        }
        animation.Completed += completed;
        Start(animation);
        return;

        // UIElement and Animatable each declare their own BeginAnimation. Any other target only
        // gets the base value set above.
        void Start(AnimationTimeline timeline) {
            if (target is UIElement element) element.BeginAnimation(property, timeline);
            else if (target is Animatable animatable) animatable.BeginAnimation(property, timeline);
        }
    }

    private void RefreshHeroMotionPreference() {
        // Only snaps the hero when motion has just become disabled. Turning motion back on does
        // nothing until the next pointer move.
        if (!MotionEnabled && heroScene is { } scene) RestHero(scene, true);
    }

    private bool MotionEnabled => preferences.Animations && SystemParameters.ClientAreaAnimation;
    // The theme is the animation contract: designers can keep motion subtle without touching UI code.
    private static int MotionMs(string key) => (int)((Duration)Application.Current.FindResource(key)).TimeSpan.TotalMilliseconds;
    private static KeySpline EaseOut => (KeySpline)Application.Current.FindResource("MotionEaseOut");
    private static KeySpline EaseInOut => (KeySpline)Application.Current.FindResource("MotionEaseInOut");

    private void InitializeMotion() {
        // Class handlers apply to every Button and Border instance and also receive events that
        // are already handled. Each call adds another registration, so this runs once.
        EventManager.RegisterClassHandler(typeof(Button), Mouse.MouseEnterEvent, new MouseEventHandler(HoverMotion), true);
        EventManager.RegisterClassHandler(typeof(Button), Mouse.MouseLeaveEvent, new MouseEventHandler(HoverMotion), true);
        EventManager.RegisterClassHandler(typeof(Button), Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(FocusMotion), true);
        EventManager.RegisterClassHandler(typeof(Button), Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(FocusMotion), true);
        EventManager.RegisterClassHandler(typeof(Border), Mouse.MouseEnterEvent, new MouseEventHandler(HoverMotion), true);
        EventManager.RegisterClassHandler(typeof(Border), Mouse.MouseLeaveEvent, new MouseEventHandler(HoverMotion), true);
        EventManager.RegisterClassHandler(typeof(Button), PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(PressMotion), true);
        EventManager.RegisterClassHandler(typeof(Button), PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(PressMotion), true);
        EventManager.RegisterClassHandler(typeof(Button), PreviewKeyDownEvent, new KeyEventHandler(KeyPressMotion), true);
        EventManager.RegisterClassHandler(typeof(Button), PreviewKeyUpEvent, new KeyEventHandler(KeyPressMotion), true);
        // Tab and Ctrl+Tab wrap around inside the modal card. Its own focus scope keeps track of
        // the focused element separately from the window.
        KeyboardNavigation.SetTabNavigation(ModalCard, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(ModalCard, KeyboardNavigationMode.Cycle);
        FocusManager.SetIsFocusScope(ModalCard, true);
        ModalShade.IsVisibleChanged += (_, _) => { if (ModalShade.IsVisible) AnimateModalEntrance(); };
        PreviewKeyDown += (_, e) => {
            // Escape closes the modal only when it is dismissible and no avatar upload or busy
            // operation is running. Marking the key handled keeps it from reaching other handlers.
            if (e.Key == Key.Escape && ModalShade.IsVisible && modalDismissible && !avatarUploading && !busy) { CloseModal(false); e.Handled = true; }
        };
        ModalShade.MouseLeftButtonDown += (_, e) => {
            // Comparing OriginalSource means only a click on the shade itself closes the modal,
            // not a click inside the card.
            if (e.OriginalSource == ModalShade && modalDismissible && !avatarUploading && !busy) CloseModal(false);
        };
        PreviewGotKeyboardFocus += (_, e) => {
            // Focus trap: a focus move that would leave the card is cancelled, then focus is sent
            // to the card's first element after pending input is processed. Deferring this avoids
            // moving focus inside the focus-change event itself.
            if (ModalShade.IsVisible && e.NewFocus is DependencyObject focused && !IsInside(focused, ModalCard)) {
                e.Handled = true;
                Dispatcher.BeginInvoke(() => ModalCard.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        };
        Loaded += (_, _) => MoveNavigationIndicator(true);
        SizeChanged += (_, _) => MoveNavigationIndicator(true);
        // The event is static, so it is removed on Closed. Otherwise SystemParameters would keep
        // the window alive.
        SystemParameters.StaticPropertyChanged += MotionSystemChanged;
        Closed += (_, _) => SystemParameters.StaticPropertyChanged -= MotionSystemChanged;
    }

    private static bool IsInside(DependencyObject element, DependencyObject ancestor) {
        // Walks visual parents, and falls back to logical parents for elements that are not
        // visuals. An element counts as inside itself.
        for (DependencyObject? current = element; current != null;
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            if (ReferenceEquals(current, ancestor)) return true;
        return false;
    }

    private void MotionSystemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // Reacts only to the system animation setting and defers the refresh to the window's
        // dispatcher.
        if (e.PropertyName == "ClientAreaAnimation") Dispatcher.BeginInvoke(ApplyMotionPreference);
    }

    private void ApplyMotionPreference() {
        RefreshHeroMotionPreference();
        RefreshDownloadMotionPreference();
        if (MotionEnabled) return;
        // With motion off, the tree walk forces cards, tiles, the modal and counter text blocks to
        // full opacity, and fixes skeleton placeholders at 0.8.
        foreach (var element in VisualElements(this)) {
            if (element.Tag as string is "card" or "tile" ||
                ReferenceEquals(element, ModalCard) || ReferenceEquals(element, ModalShade) ||
                element is TextBlock textBlock && counterMotions.TryGetValue(textBlock, out _)) {
                element.BeginAnimation(OpacityProperty, null);
                element.Opacity = 1;
            }
            if (element.Tag as string == "skeleton") element.Opacity = .8;
            else if (element.RenderTransform is TransformGroup group && !group.IsFrozen && element.Tag as string != "crop"
                && (element is Button || ReferenceEquals(element, ModalCard) ||
                    element.Tag as string is "card" or "tile" or "sidebar-card")) {
                foreach (var transform in group.Children)
                    if (!transform.IsFrozen) {
                        if (transform is ScaleTransform scale) {
                            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                            scale.ScaleX = scale.ScaleY = 1;
                        }
                        if (transform is TranslateTransform translate) {
                            translate.BeginAnimation(TranslateTransform.YProperty, null);
                            translate.Y = 0;
                        }
                    }
            }
        }
        ResetAvatarMotion();
        MoveNavigationIndicator(true);
    }

    /// <summary>
    /// A lazy depth-first walk that descends through every visual but yields only
    /// FrameworkElements, each parent before its children.
    /// </summary>
    private static IEnumerable<FrameworkElement> VisualElements(DependencyObject parent) {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++) {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement element) yield return element;
            foreach (var descendant in VisualElements(child)) yield return descendant;
        }
    }

    private static (ScaleTransform scale, TranslateTransform transform) MotionTransform(FrameworkElement element) {
        // Reuses the existing group only when it is exactly an unfrozen scale followed by an
        // unfrozen translate. Otherwise it replaces the whole RenderTransform and centres the
        // origin.
        if (element.RenderTransform is not TransformGroup { IsFrozen: false } current
            || current.Children.Count != 2 || current.Children[0] is not ScaleTransform { IsFrozen: false }
            || current.Children[1] is not TranslateTransform { IsFrozen: false }) {
            current = new TransformGroup();
            current.Children.Add(new ScaleTransform(1, 1));
            current.Children.Add(new TranslateTransform());
            element.RenderTransform = current;
            element.RenderTransformOrigin = new Point(.5, .5);
        }
        return ((ScaleTransform)current.Children[0], (TranslateTransform)current.Children[1]);
    }

    private void Tween(Animatable target, DependencyProperty property, double value,
            int? milliseconds = null, KeySpline? spline = null) {
        // With motion off, the animation is cleared and the value is written directly, so the
        // change is instant.
        if (!MotionEnabled) {
            target.BeginAnimation(property, null);
            target.SetValue(property, value);
            return;
        }
        int time = milliseconds ?? MotionMs("DurBase");
        var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(time) };
        // A single key frame with no start frame animates from the current value. The default
        // HoldEnd keeps the final value showing while the base value stays unchanged.
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(time)),
            spline ?? EaseOut));
        target.BeginAnimation(property, animation);
    }

    /// <summary>
    /// Hover and focus changes both go to UpdateInteractionMotion, which receives only the sender
    /// and not the event details.
    /// </summary>
    private void HoverMotion(object sender, MouseEventArgs e) => UpdateInteractionMotion(sender);
    private void FocusMotion(object sender, KeyboardFocusChangedEventArgs e) => UpdateInteractionMotion(sender);
}
