/*
 * Drives the main window's motion and the launcher update card. Hover, focus and press events go
 * to UpdateInteractionMotion and SetPressed, which read each element's Tag as a role and tween its
 * lift, scale, background and shadow. Page changes use MoveNavigationIndicator and AnimatePage.
 * Counters and skeletons share per-TextBlock state in counterMotions, and opening and closing
 * modals share modalEpoch, so a stale close cannot hide a newly opened dialog.
 * InitializeLauncherUpdates must run before BeginLauncherUpdateChecks, since it creates the
 * updater and the timer handler. RenderLauncherUpdateCard assigns the control fields that
 * RefreshLauncherUpdateView fills.
 */
using WiLauncher.Core;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;

namespace WiLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Handles hover and focus changes for elements of this window only. The role comes from Tag
    /// and defaults to "button". An element counts as active when it is enabled and either hovered
    /// or, for a Button, keyboard-focused.
    /// </summary>
    private void UpdateInteractionMotion(object sender)
    {
        if (sender is not FrameworkElement element || Window.GetWindow(element) != this) return;
        var role = element.Tag as string ?? "button";
        // Window controls get no motion at all. That check runs before the state is computed.
        if (role == "window-control") return; var enabled = element.IsEnabled && (element.IsMouseOver || (element is Button && element.IsKeyboardFocused));
        // Among Borders, only cards, tiles and sidebar cards animate.
        if (element is Border && role is not ("card" or "tile" or "sidebar-card")) return;
        if (role == "nav")
        {
            // The navigation button of the current page never gets the hover tint, even while
            // hovered.
            var active = nav.TryGetValue(page, out var current) && ReferenceEquals(current, element);
            if (element is Button navigationButton)
            {
                // A fresh brush is built from the current color, so the tween runs on a brush
                // owned by this button rather than on one that may be shared from resources.
                var navigationBrush = new SolidColorBrush((navigationButton.Background as SolidColorBrush)?.Color ?? Theme.Color("Transparent"));
                navigationButton.Background = navigationBrush;
                navigationBrush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(Theme.Color(enabled && !active ? "Hover" : "Transparent"), TimeSpan.FromMilliseconds(MotionMs(MotionEnabled ? "DurFast" : "DurReduced"))));
            }
            return;
        }
        // Roles with their own styling keep their background; every other button gets the
        // secondary background tween.
        if (element is Button navigation && role is not ("cta" or "avatar" or "tile" or "sidebar-card")) AnimateSecondaryBackground(navigation, enabled);
        var (scale, transform) = MotionTransform(element);
        // Cards and tiles lift 3 px and other roles 2 px. Avatars never lift and scale to 1.03
        // instead. With motion off, everything returns to 0 and 1.
        Tween(transform, TranslateTransform.YProperty, role == "avatar" || !MotionEnabled || !enabled ? 0 : role is "card" or "tile" ? -3 : -2);
        Tween(scale, ScaleTransform.ScaleXProperty, MotionEnabled && enabled && role == "avatar" ? 1.03 : 1);
        Tween(scale, ScaleTransform.ScaleYProperty, MotionEnabled && enabled && role == "avatar" ? 1.03 : 1);
        if (role is "card" or "tile" or "cta" or "sidebar-card")
        {
            // Each role steps up one shadow token when active. For example, a tile goes from "Md"
            // to "Lg" and a card from "Lg" to "Xl".
            var token = role == "cta" ? enabled ? "CtaHover" : "Cta" : role == "sidebar-card" ? enabled ? "Md" : "Sm" : role == "tile" ? enabled ? "Lg" : "Md" : enabled ? "Xl" : "Lg";
            var target = Theme.Shadow(token);
            // An existing shadow is cloned at its current animated values, so a reversed hover
            // continues from where the previous tween left off.
            element.Effect = element.Effect is DropShadowEffect current ? current.CloneCurrentValue() : Theme.Shadow(token);
            Tween(element.Effect, DropShadowEffect.BlurRadiusProperty, target.BlurRadius);
            Tween(element.Effect, DropShadowEffect.ShadowDepthProperty, target.ShadowDepth);
            Tween(element.Effect, DropShadowEffect.OpacityProperty, target.Opacity);
        }
    }

    /// <summary>
    /// Tweens a secondary button between the Subtle and Hover colors.
    /// </summary>
    private void AnimateSecondaryBackground(Button button, bool over)
    {
        // Skips non-solid or fully transparent backgrounds. A button that is not yet tracked is
        // only taken on when its color is exactly Subtle; once it is in backgroundMotions, it
        // always animates.
        if (button.Background is not SolidColorBrush current || current.Color.A == 0 || !backgroundMotions.TryGetValue(button, out var state) && current.Color != Theme.Color("Subtle")) return;
        state ??= backgroundMotions.GetOrCreateValue(button);
        // The epoch lets only the most recent tween's completion act, so a quick hover in and out
        // does not restore the wrong color.
        var epoch = ++state.Epoch;
        var target = over ? "Hover" : "Subtle";
        var brush = new SolidColorBrush(current.Color);
        button.Background = brush;
        var animation = new ColorAnimation(Theme.Color(target), TimeSpan.FromMilliseconds(MotionMs(MotionEnabled ? "DurFast" : "DurReduced")));
        animation.Completed += (_, _) =>
        {
            // After the tween ends, the background is bound back to the theme resource so later
            // theme changes reach it. Special roles stay on the animated brush.
            if (state.Epoch == epoch && button.Tag as string is not ("cta" or "avatar" or "nav" or "tile" or "sidebar-card"))
                button.SetResourceReference(Control.BackgroundProperty, target);
        };
        brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
    }

    /// <summary>
    /// Receives both mouse down and mouse up. A pressed state shrinks the button and a release
    /// restores it. Navigation and window controls are excluded.
    /// </summary>
    private void PressMotion(object sender, MouseButtonEventArgs e)
    {
        if (sender is Button button && Window.GetWindow(button) == this && button.IsEnabled && button.Tag as string is not ("nav" or "window-control"))
            SetPressed(button, e.ButtonState == MouseButtonState.Pressed);
    }

    /// <summary>
    /// Enter and Space shrink on key down and restore on key up, because e.IsDown is false on
    /// release.
    /// </summary>
    private void KeyPressMotion(object sender, KeyEventArgs e)
    {
        if (sender is Button button && Window.GetWindow(button) == this && button.Tag as string != "window-control" && e.Key is Key.Enter or Key.Space)
            SetPressed(button, e.IsDown);
    }

    private void SetPressed(FrameworkElement element, bool pressed)
    {
        var scale = MotionTransform(element).scale;
        // A press scales to 0.985. With motion off, the target stays 1, so a press causes no
        // visible change.
        var value = MotionEnabled && pressed ? 0.985 : 1;
        Tween(scale, ScaleTransform.ScaleXProperty, value, MotionMs("DurFast"));
        Tween(scale, ScaleTransform.ScaleYProperty, value, MotionMs("DurFast"));
    }

    /// <summary>
    /// Deferred to Loaded priority so layout has measured the active navigation button. A height of
    /// zero means it has not been laid out yet, and the move is skipped.
    /// </summary>
    private void MoveNavigationIndicator(bool immediate = false)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (!nav.TryGetValue(page, out var button) || button.ActualHeight <= 0) return;
            NavigationIndicator.Height = button.ActualHeight;
            if (NavigationIndicator.RenderTransform is not TranslateTransform transform)
                NavigationIndicator.RenderTransform = transform = new TranslateTransform();
            // The position is taken relative to the Navigation container, which is the space the
            // indicator moves in.
            var y = button.TranslatePoint(new System.Windows.Point(0, 0), Navigation).Y;
            if (immediate || !MotionEnabled)
            {
                // The running animation is cleared first; otherwise it would keep overriding the
                // local Y value.
                transform.BeginAnimation(TranslateTransform.YProperty, null);
                transform.Y = y;
                return;
            }
            Tween(transform, TranslateTransform.YProperty, y, MotionMs("DurBase"), EaseInOut);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Prefers card and tile descendants and falls back to the direct children of PageBody. The
    /// stagger stops at five steps: with eight cards, cards six to eight all start after 5 ×
    /// DurStagger.
    /// </summary>
    private void AnimatePage()
    {
        var cards = VisualElements(PageBody).Where(e => e.Tag as string is "card" or "tile").ToArray();
        if (cards.Length == 0) cards = PageBody.Children.OfType<FrameworkElement>().ToArray();
        var index = 0;
        foreach (var element in cards) AnimateEntrance(element, Math.Min(index++, 5) * MotionMs("DurStagger"));
    }

    private void AnimateEntrance(FrameworkElement element, int delay)
    {
        // Earlier animations are removed and the element reset to its rest state, so a repeated
        // entrance never starts mid-fade.
        element.BeginAnimation(OpacityProperty, null);
        element.Opacity = 1;
        var transform = MotionTransform(element).transform;
        transform.BeginAnimation(TranslateTransform.YProperty, null);
        transform.Y = 0;
        // With reduced motion, the element stays fully visible and in place.
        if (!MotionEnabled)
        {
            element.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(MotionMs("DurReduced"))));
            return;
        }
        // The element starts transparent and 8 px low. Until the delay ends, these base values
        // show.
        element.Opacity = 0;
        transform.Y = 8;
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(MotionMs("DurSlow"))) { BeginTime = TimeSpan.FromMilliseconds(delay) });
        // The keyframe animation has no From value, so it slides from the base value of 8 to 0
        // over DurSlow with the EaseOut spline.
        var motion = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(delay), Duration = TimeSpan.FromMilliseconds(MotionMs("DurSlow")) };
        motion.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(MotionMs("DurSlow"))), EaseOut));
        transform.BeginAnimation(TranslateTransform.YProperty, motion);
    }

    /// <summary>
    /// Fades the old text out over half of DurFast, swaps in the new text, then fades back in.
    /// Nothing happens when the value is already requested; a value already shown only stops a
    /// pending swap.
    /// </summary>
    private async void SetCounter(TextBlock block, string value)
    {
        var state = counterMotions.GetOrCreateValue(block);
        if (state.Requested == value) return;
        // A value already shown still takes a new epoch, so a fade-out pending for another value
        // ends without writing it, and the text fades back in.
        if (block.Text == value) { state.Requested = value; state.Epoch++; block.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(MotionMs("DurFast") / 2))); return; }
        state.Requested = value; var epoch = ++state.Epoch;
        // MinHeight is 1.4 times the font size, so a 20 px font gives 28, which keeps the row from
        // collapsing during the swap.
        block.MinHeight = Math.Ceiling(block.FontSize * 1.4);
        // The text is set directly when motion is off, when the block is not loaded, or when it
        // has no text yet.
        if (!MotionEnabled || !block.IsLoaded || string.IsNullOrEmpty(block.Text)) { block.Text = value; return; }
        block.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(MotionMs("DurFast") / 2)));
        await Task.Delay(MotionMs("DurFast") / 2);
        // A newer call during the fade-out has bumped the epoch, so this older call exits without
        // writing its value.
        if (epoch != state.Epoch) return;
        block.Text = value;
        block.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(MotionMs("DurFast") / 2)));
    }

    /// <summary>
    /// Shares its state with counters and does nothing if the loading state is unchanged. While
    /// loading, the text is hidden on a Hover background and the opacity pulses between 0.6 and 1,
    /// each half of DurSkeletonCycle.
    /// </summary>
    private void SetSkeleton(TextBlock block, bool loading)
    {
        var state = counterMotions.GetOrCreateValue(block);
        if (state.Skeleton == loading) return;
        state.Skeleton = loading;
        // The pulse is stopped before the normal look is restored, so opacity does not freeze
        // partway through.
        block.BeginAnimation(OpacityProperty, null);
        block.Opacity = 1;
        block.Background = Theme.Brush(loading ? "Hover" : "Transparent");
        block.Foreground = Theme.Brush(loading ? "Transparent" : "Ink");
        block.Tag = loading ? "skeleton" : null;
        if (loading && MotionEnabled) block.BeginAnimation(OpacityProperty, new DoubleAnimation(.6, 1, TimeSpan.FromMilliseconds(MotionMs("DurSkeletonCycle") / 2)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>
    /// Bumping modalEpoch cancels any close still waiting to finish.
    /// </summary>
    private void ShowModal(bool dismissible = true, Action? onClosed = null)
    {
        modalEpoch++; modalDismissible = dismissible;
        // The return focus target is captured only when no modal is showing, so replacing the
        // content of an open modal keeps the original target.
        if (!ModalShade.IsVisible) modalReturnFocus = Keyboard.FocusedElement;
        modalClosed = onClosed; ModalShade.Visibility = Visibility.Visible; AnimateModalEntrance();
        // Focus moves into the card at Input priority, after the shade has become visible.
        Dispatcher.BeginInvoke(() => ModalCard.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void AnimateModalEntrance()
    {
        ModalShade.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(MotionMs(MotionEnabled ? "DurFast" : "DurReduced"))));
        // With motion off, the card already starts at scale 1, so the scale tweens change nothing.
        var scale = MotionTransform(ModalCard).scale; scale.ScaleX = scale.ScaleY = MotionEnabled ? .96 : 1;
        Tween(scale, ScaleTransform.ScaleXProperty, 1, MotionMs("DurSlow"));
        Tween(scale, ScaleTransform.ScaleYProperty, 1, MotionMs("DurSlow"));
        ModalCard.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(MotionMs(MotionEnabled ? "DurSlow" : "DurReduced"))));
    }

    /// <summary>
    /// Fades the shade and shrinks the card, then collapses the shade after the animation. With
    /// immediate, there is no wait, and the shade collapses while its short fade starts.
    /// </summary>
    private async void CloseModal(bool immediate = false)
    {
        var epoch = ++modalEpoch; var duration = MotionMs(immediate || !MotionEnabled ? "DurReduced" : "DurBase");
        ModalShade.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(duration)));
        var scale = MotionTransform(ModalCard).scale;
        Tween(scale, ScaleTransform.ScaleXProperty, MotionEnabled && !immediate ? .96 : 1, duration);
        Tween(scale, ScaleTransform.ScaleYProperty, MotionEnabled && !immediate ? .96 : 1, duration);
        if (!immediate) await Task.Delay(duration);
        // If ShowModal or another close ran during the wait, this close stops here.
        if (epoch != modalEpoch) return;
        ModalShade.Visibility = Visibility.Collapsed;
        authError = null;
        // The callback is cleared before it is invoked, so a callback that opens another modal
        // keeps its own onClosed.
        var onClosed = modalClosed;
        modalClosed = null;
        onClosed?.Invoke();
        // Focus returns to the captured element if it is still visible and enabled. Otherwise it
        // goes to the current page's navigation button.
        if (modalReturnFocus is UIElement element && element.IsVisible && element.IsEnabled) Keyboard.Focus(modalReturnFocus);
        else if (nav.TryGetValue(page, out var fallback)) fallback.Focus();
    }

    /// <summary>
    /// Makes screen readers read a message by using the element's name as a polite live region. An
    /// automation peer is created if the element has none.
    /// </summary>
    private static void Announce(FrameworkElement element, string message)
    {
        AutomationProperties.SetLiveSetting(element, AutomationLiveSetting.Polite);
        AutomationProperties.SetName(element, message);
        var peer = UIElementAutomationPeer.FromElement(element) ?? UIElementAutomationPeer.CreatePeerForElement(element);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// Shows the assembly version as three components, and falls back to the literal when the
    /// assembly has no version.
    /// </summary>
    private static string CurrentLauncherVersion =>
        typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.1.3";

    private void InitializeLauncherUpdates()
    {
        // The updater receives whether the endpoint address is a loopback address.
        launcherUpdater = new SelfUpdateClient(new Uri(endpoint).IsLoopback);
        LauncherVersionLabel.Text = $"WiLauncher {CurrentLauncherVersion} · Windows";
        // The preference is read on every tick, so clearing the checkbox stops automatic checks
        // while the timer keeps running. Automatic paths pass true, and the card's buttons pass
        // false.
        launcherUpdateTimer.Tick += async (_, _) => { if (preferences.CheckLauncherUpdates) await CheckLauncherUpdate(true); };
    }

    private void BeginLauncherUpdateChecks()
    {
        // The result of an earlier update is read before the first check, and a check runs right
        // away instead of waiting for the first tick.
        ReadLauncherUpdateResult(); launcherUpdateTimer.Start();
        if (preferences.CheckLauncherUpdates) _ = CheckLauncherUpdate(true);
    }

    /// <summary>
    /// Stops the timer, cancels the shared update lifetime token and signals any download in
    /// progress.
    /// </summary>
    private void StopLauncherUpdateChecks() { launcherUpdateTimer.Stop(); launcherUpdateLifetime.Cancel(); launcherDownloadCancel?.Cancel(); }

    /// <summary>
    /// Clears the control fields that RenderLauncherUpdateCard assigns.
    /// </summary>
    private void ResetLauncherUpdateView()
    {
        launcherUpdateTitle = launcherUpdateDescription = launcherUpdateDetails = null;
        launcherUpdateAction = launcherUpdateCheck = launcherUpdateCancel = null; launcherUpdateProgress = null;
    }

    /// <summary>
    /// Builds the controls with empty text. RefreshLauncherUpdateView fills them at the end, once
    /// every field is assigned.
    /// </summary>
    private System.Windows.Controls.Border RenderLauncherUpdateCard()
    {
        var stack = new StackPanel();
        var badge = SocialBadge("Aktualizacje launchera");
        badge.Margin = new Thickness(0, 0, 0, 14);
        stack.Children.Add(badge);
        launcherUpdateTitle = Text("", 19, "Ink", FontWeights.SemiBold);
        stack.Children.Add(launcherUpdateTitle);
        launcherUpdateDescription = Text("", 14, "Ink2");
        launcherUpdateDescription.Margin = new Thickness(0, 8, 0, 0);
        AutomationProperties.SetLiveSetting(launcherUpdateDescription, AutomationLiveSetting.Polite);
        stack.Children.Add(launcherUpdateDescription);
        launcherUpdateDetails = Text("", 13, "Ink3");
        launcherUpdateDetails.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(launcherUpdateDetails);
        launcherUpdateProgress = new ProgressBar
        {
            Maximum = 100, Height = 7, Margin = new Thickness(0, 16, 0, 0),
            Foreground = Theme.Brush("Accent")
        };
        AutomationProperties.SetName(launcherUpdateProgress, "Postęp aktualizacji launchera");
        stack.Children.Add(launcherUpdateProgress);
        // The primary button runs the next step the state allows: restart if an update is staged,
        // download if a release is known, otherwise check.
        launcherUpdateAction = LauncherUpdateButton("", async () =>
        {
            if (stagedLauncher is not null) await RestartForLauncherUpdate();
            else if (launcherRelease is not null) await DownloadLauncherUpdate();
            else await CheckLauncherUpdate(false);
        }, true);
        launcherUpdateCheck = LauncherUpdateButton("Sprawdź ponownie",
            () => CheckLauncherUpdate(false));
        // Cancel only signals the download token. The download itself is expected to react to it.
        launcherUpdateCancel = LauncherUpdateButton("Anuluj pobieranie", () =>
        { launcherDownloadCancel?.Cancel(); return Task.CompletedTask; });
        var actions = new WrapPanel { Margin = new Thickness(0, 17, 0, 10) };
        actions.Children.Add(launcherUpdateAction);
        actions.Children.Add(launcherUpdateCheck);
        actions.Children.Add(launcherUpdateCancel);
        stack.Children.Add(actions);
        var automatic = new CheckBox
        {
            Content = Text("Sprawdzaj aktualizacje launchera automatycznie", 14, "Ink"),
            IsChecked = preferences.CheckLauncherUpdates
        };
        // The preference is saved, and turning it on runs a check at once. Failures go to the
        // window status, unlike button failures, which are shown on the card.
        automatic.Click += async (_, _) =>
        {
            preferences.CheckLauncherUpdates = automatic.IsChecked == true;
            try
            {
                SaveSettings();
                if (preferences.CheckLauncherUpdates) await CheckLauncherUpdate(true);
            }
            catch (Exception error) { SetStatus(Friendly(error), true); }
        };
        stack.Children.Add(automatic);
        var note = Text("Sprawdzamy po uruchomieniu i co 30 minut. Ty wybierasz moment pobrania i ponownego uruchomienia. Konto, gry i zapisy pozostają zachowane.", 13, "Ink3");
        note.Margin = new Thickness(0, 5, 0, 0);
        stack.Children.Add(note);
        var card = Card(stack, 22);
        card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "AccentSoft");
        RefreshLauncherUpdateView();
        return card;
    }

    /// <summary>
    /// Any failure of the action marks the phase as Failed, stores a readable message and redraws
    /// the card.
    /// </summary>
    private System.Windows.Controls.Button LauncherUpdateButton(string caption, Func<Task> action, bool primary = false)
    {
        var button = new Button { Content = caption, Style = (Style)FindResource(primary ? "PrimaryButton" : "SecondaryButton"), Margin = new Thickness(0, 0, 10, 7) };
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception error) { launcherUpdateMessage = Friendly(error); launcherUpdatePhase = LauncherUpdatePhase.Failed; RefreshLauncherUpdateView(); }
        };
        return button;
    }

    /// <summary>
    /// Returns an empty string when a restart may proceed, or otherwise the reason it may not. The
    /// checks run in priority order: restart already in progress, game install, other open
    /// operations, then the running game. If the running-game check throws, the restart counts as
    /// blocked.
    /// </summary>
    private string LauncherRestartBlocker()
    {
        if (shutdownRequested || launcherApplying) return "Przygotowujemy ponowne uruchomienie…";
        if (installing) return "Poczekaj na zakończenie pobierania gry.";
        if (busy || avatarUploading || avatarSelecting || ModalShade.IsVisible)
            return "Dokończ otwartą operację, aby uruchomić launcher ponownie.";
        try { if (engine.IsRunning(GameId)) return "Zamknij WigoPoly, aby zaktualizować launcher."; }
        catch (Exception) { return "Sprawdź, czy gra jest zamknięta, i spróbuj ponownie."; }
        return "";
    }
}
