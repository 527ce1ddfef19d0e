/*
 * Keeps the maximized window's content inside the monitor work area, and sends the custom
 * caption's minimize, maximize/restore and close buttons to SystemCommands while no modal shade is
 * shown. It also runs a self-test of that frame. WindowFrameSmoke saves the window's size,
 * position, state, page, account tag and animation setting, then presses the buttons through UI
 * Automation Invoke and waits until WPF and native window state agree. It saves screenshots along
 * the way and writes window-frame-result.txt. Every check goes through WindowFrameCheck, which
 * throws; the first failure ends the run, is recorded as a FAIL line and rethrown, and the finally
 * block restores the saved state.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using WiLauncher.Core;

namespace WiLauncher;

public partial class MainWindow
{
    /// <summary>
    /// A maximized client area can extend past the monitor work area, so WindowLayoutRoot is padded
    /// on each side by that overhang, converted from physical pixels to DIP. For example, a client
    /// origin of (-8,-8) and a client size of 1936×1056 against a work area of 0,0–1920,1040 at
    /// 125% scaling give 8 px per side, which becomes a 6.4 DIP margin each way. Both branches
    /// refresh the caption area because the drag height includes the top margin.
    /// </summary>
    private void UpdateWindowFrameInsets()
    {
        // Outside the maximized state no overhang is expected, so the inset is cleared;
        // WindowFrameRestored later requires it to be exactly zero.
        if (WindowState != WindowState.Maximized)
        {
            WindowLayoutRoot.Margin = new Thickness(0);
            UpdateWindowCaptionArea();
            return;
        }
        // Before the window has an HWND source there are no native bounds to measure, so the
        // current margin is kept.
        if (PresentationSource.FromVisual(this) is not System.Windows.Interop.HwndSource source)
            return;

        var monitor = new WindowFrameLayoutNative.MonitorInfo();
        // The size field must be set before GetMonitorInfo, which reads it to know which structure
        // it is filling.
        monitor.Size = Marshal.SizeOf<WindowFrameLayoutNative.MonitorInfo>();
        // Converting the zero point with ClientToScreen gives the client area's top-left corner in
        // screen pixels.
        WindowFrameLayoutNative.NativePoint origin = new();
        // If any native call fails, the method returns without applying a margin built from
        // partial data.
        if (!WindowFrameLayoutNative.GetClientRect(source.Handle, out var client) ||
            !WindowFrameLayoutNative.ClientToScreen(source.Handle, ref origin) ||
            !WindowFrameLayoutNative.GetMonitorInfo(
                WindowFrameLayoutNative.MonitorFromWindow(source.Handle, 2), ref monitor))
            return;

        var dpi = VisualTreeHelper.GetDpi(this);
        // Math.Max keeps each side non-negative, so a side that already lies within the work area
        // gets no padding.
        WindowLayoutRoot.Margin = new Thickness(
            Math.Max(0, monitor.Work.Left - origin.X) / dpi.DpiScaleX,
            Math.Max(0, monitor.Work.Top - origin.Y) / dpi.DpiScaleY,
            Math.Max(0, origin.X + client.Right - monitor.Work.Right) / dpi.DpiScaleX,
            Math.Max(0, origin.Y + client.Bottom - monitor.Work.Bottom) / dpi.DpiScaleY);
        UpdateWindowCaptionArea();
    }

    /// <summary>
    /// Caption actions do nothing while ModalShade is visible, so the window state stays put while
    /// a dialog is shown.
    /// </summary>
    private void WindowMinimizeClick(object sender, RoutedEventArgs e)
    {
        if (ModalShade.Visibility != Visibility.Visible)
            SystemCommands.MinimizeWindow(this);
    }

    private void WindowMaximizeClick(object sender, RoutedEventArgs e)
    {
        if (ModalShade.Visibility == Visibility.Visible)
            return;
        // One button toggles: it restores when maximized and maximizes otherwise, and
        // WindowFrameControls expects its accessible name to follow that state.
        if (WindowState == WindowState.Maximized)
            SystemCommands.RestoreWindow(this);
        else
            SystemCommands.MaximizeWindow(this);
    }

    private void WindowCloseClick(object sender, RoutedEventArgs e)
    {
        if (ModalShade.Visibility != Visibility.Visible)
            SystemCommands.CloseWindow(this);
    }

    private async Task WindowFrameSmoke(string destination)
    {
        var originalWidth = Width;
        var originalHeight = Height;
        var originalLeft = Left;
        var originalTop = Top;
        var originalState = WindowState;
        var originalPage = page;
        // Only the account tag is kept; it is compared after every layout or state change to show
        // that the signed-in identity stayed the same.
        var originalAccount = client.Account?.profile.tag;
        var originalMotion = preferences.Animations;
        var report = new StringBuilder();
        // The folder is created first so that both the success path and the failure path can write
        // the report file.
        Directory.CreateDirectory(destination);
        try
        {
            // The test refuses to run while busy or installing; this throw is caught below,
            // recorded as FAIL, and the finally block still runs.
            WindowFrameCheck(!busy && !installing, "frame smoke requires an idle launcher");
            CloseModal(true);
            // Animations are turned off so size and state changes settle without transitions; the
            // saved value is put back in finally.
            preferences.Animations = false;
            ApplyMotionPreference();
            // Starting from the normal state lets the two fixed sizes take effect and gives
            // minimize and maximize a known starting point.
            SystemCommands.RestoreWindow(this);
            Activate();
            await WindowFrameWait(() => WindowState == WindowState.Normal, "initial normal state");

            // Each of the two sizes, 1360×940 and 1060×720, is rendered on the library page,
            // captured and checked. The file name formats the doubles without decimals, giving for
            // example window-frame-1060x720.png.
            foreach (var size in new[] { (Width: 1360d, Height: 940d), (Width: 1060d, Height: 720d) })
            {
                Width = size.Width;
                Height = size.Height;
                page = "library";
                RenderPage();
                await Capture(destination, $"window-frame-{size.Width:0}x{size.Height:0}.png");
                WindowFrameChrome(report, false);
                WindowFrameControls(report);
                WindowFramePadding();
                WindowFrameCheck(client.Account?.profile.tag == originalAccount,
                    "window layout changed account identity");
            }

            nav["settings"].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // The settings button has just been clicked through its routed Click event; the delay
            // and UpdateLayout let the page render before checking that it opened scrolled to the
            // top.
            await Task.Delay(100);
            UpdateLayout();
            WindowFrameCheck(page == "settings" && PageScroll.VerticalOffset < 1,
                "navigation under custom chrome did not work");

            // These normal bounds are the reference for both later restore checks.
            var normal = new Rect(Left, Top, ActualWidth, ActualHeight);
            var handle = new WindowInteropHelper(this).Handle;
            // The button is driven through its automation Invoke pattern, and success requires
            // WindowState and the native IsIconic query to agree.
            WindowFrameInvoke(WindowMinimizeButton);
            await WindowFrameWait(() => WindowState == WindowState.Minimized &&
                WindowFrameNative.IsIconic(handle), "native minimization");
            report.AppendLine(
                "PASS: accessible minimize action reached the real native minimized state.");

            SystemCommands.RestoreWindow(this);
            Activate();
            await WindowFrameWait(() => WindowState == WindowState.Normal &&
                !WindowFrameNative.IsIconic(handle), "restore after minimization");
            await Task.Delay(100);
            UpdateLayout();
            WindowFrameRestored(normal);

            // Maximization must be confirmed natively by IsZoomed; the checks that follow then run
            // against the inset layout, including the work-area comparison.
            WindowFrameInvoke(WindowMaximizeButton);
            await WindowFrameWait(() => WindowState == WindowState.Maximized &&
                WindowFrameNative.IsZoomed(handle), "native maximization");
            await Capture(destination, "window-frame-maximized.png");
            WindowFrameChrome(report, false);
            WindowFrameControls(report);
            WindowFramePadding();
            WindowFrameWorkArea(handle, report);
            // The maximize button's accessible name must switch to its restore wording while
            // maximized and switch back after restoring.
            WindowFrameCheck(AutomationProperties.GetName(WindowMaximizeButton)
                .Contains("Przywróć", StringComparison.Ordinal),
                "maximized caption does not expose the restore action name");
            WindowFrameCheck(page == "settings" && client.Account?.profile.tag == originalAccount,
                "maximization changed navigation or account state");

            // Invoking the same button again exercises the restore branch of WindowMaximizeClick.
            WindowFrameInvoke(WindowMaximizeButton);
            await WindowFrameWait(() => WindowState == WindowState.Normal &&
                !WindowFrameNative.IsZoomed(handle), "native restore action");
            await Capture(destination, "window-frame-restored.png");
            WindowFrameRestored(normal);
            WindowFrameCheck(AutomationProperties.GetName(WindowMaximizeButton)
                .Contains("Maksymalizuj", StringComparison.Ordinal),
                "restored caption did not return to its maximize action name");
            report.AppendLine(
                "PASS: maximize/restore use native states and preserve the previous position, size, page and account.");

            // ShowGameDetails opens the details dialog; WindowFrameChrome then runs in modal mode,
            // which expects a zero caption drag height.
            ShowGameDetails();
            await Capture(destination, "window-frame-modal.png");
            var details = SmokeText(ModalBody);
            WindowFrameChrome(report, true);
            WindowFrameCheck(ModalShade.IsVisible && WindowChrome.GetIsHitTestVisibleInChrome(ModalShade),
                "the actual modal is not interactive across the custom caption area");
            WindowFrameCheck(ModalCard.IsKeyboardFocusWithin,
                "the modal did not retain keyboard focus");
            // All three caption buttons must be disabled while the modal is shown, in addition to
            // the visibility guard in their click handlers.
            foreach (var caption in new[] { WindowMinimizeButton, WindowMaximizeButton, WindowCloseButton })
                WindowFrameCheck(!caption.IsEnabled,
                    "modal did not disable caption action: " + AutomationProperties.GetName(caption));
            WindowFrameCheck(details.Contains("WigoPoly", StringComparison.Ordinal) &&
                page == "settings" && client.Account?.profile.tag == originalAccount,
                "opening the modal changed the page, account or actual game-details content");
            // After the dialog closes, the caption buttons are checked again to confirm the modal
            // state was undone.
            CloseModal(true);
            await Task.Delay(50);
            UpdateLayout();
            WindowFrameChrome(report, false);
            WindowFrameControls(report);
            report.AppendLine(
                "PASS: actual game-details modal retains content and focus, disables caption actions and dragging, then restores caption controls.");

            // Close is verified by inspecting the handler rather than calling it, since calling it
            // would close the window being tested.
            WindowFrameCloseHandler();
            report.AppendLine(
                "PASS: the close handler retains SystemCommands.CloseWindow; its accessible caption button is present. Closing is intentionally not invoked during this smoke.");
            report.AppendLine("PASS: custom WindowChrome, native min/max/restore, current-monitor work area, both caption sizes, account/navigation preservation and modal behavior.");
            File.WriteAllText(Path.Combine(destination, "window-frame-result.txt"), report.ToString());
        }
        catch (Exception exception)
        {
            // The report keeps the PASS lines already written, adds the failure message, and the
            // exception is rethrown to the caller.
            report.AppendLine("FAIL: " + exception.Message);
            File.WriteAllText(Path.Combine(destination, "window-frame-result.txt"), report.ToString());
            throw;
        }
        finally
        {
            // Restoring first makes the Width, Height, Left and Top assignments set the normal
            // bounds; WindowState is applied last, so a window that began maximized or minimized
            // ends up that way again.
            CloseModal(true);
            SystemCommands.RestoreWindow(this);
            Width = originalWidth;
            Height = originalHeight;
            Left = originalLeft;
            Top = originalTop;
            preferences.Animations = originalMotion;
            ApplyMotionPreference();
            page = originalPage;
            RenderPage();
            WindowState = originalState;
        }
    }

    /// <summary>
    /// Checks that the WindowChrome is opaque and resizable, has no glass or system caption
    /// buttons, and shows a bar WindowTopBarHeight high. The drag height must equal
    /// WindowTopBarHeight plus the top inset, or zero while modal. For example, a 56 DIP bar with a
    /// 6.4 DIP maximized inset expects a CaptionHeight of 62.4, and 56 with no inset.
    /// </summary>
    private void WindowFrameChrome(StringBuilder report, bool modal)
    {
        var chrome = WindowChrome.GetWindowChrome(this) ??
            throw new InvalidOperationException("QA window frame: custom WindowChrome is missing");
        WindowFrameCheck(!AllowsTransparency, "custom WindowChrome lost its opaque native window");
        WindowFrameCheck(ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip,
            "native window resizing is unavailable");
        WindowFrameCheck(Math.Abs(chrome.CaptionHeight - (modal
            ? 0
            : WindowTopBarHeight + WindowLayoutRoot.Margin.Top)) < .01,
            "custom caption height does not match the normal/modal contract");
        WindowFrameCheck(chrome.ResizeBorderThickness.Left > 0 &&
            chrome.ResizeBorderThickness.Top > 0 &&
            chrome.ResizeBorderThickness.Right > 0 &&
            chrome.ResizeBorderThickness.Bottom > 0 &&
            chrome.GlassFrameThickness == new Thickness(0) && !chrome.UseAeroCaptionButtons,
            "custom frame lost resize borders or still enables native caption buttons");
        WindowFrameCheck(Math.Abs(WindowCaptionBar.ActualHeight - WindowTopBarHeight) < 1,
            "visible top bar is not 56 DIP high");
        // The native frame is only measured in the normal state; maximized placement is covered by
        // WindowFrameWorkArea.
        if (WindowState == WindowState.Normal)
        {
            // A zero return from DwmGetWindowAttribute means success, and outer then holds the
            // visible frame in screen pixels.
            WindowFrameCheck(WindowFrameNative.DwmGetWindowAttribute(
                new WindowInteropHelper(this).Handle, 9, out var outer,
                Marshal.SizeOf<WindowFrameNative.NativeRect>()) == 0,
                "could not inspect the native frame above the custom caption");
            // Both values are physical pixels, so the allowed gap is the top resize border scaled
            // by DPI, plus 2 px. A 4 DIP border at 150% allows up to 8 px, and up to 2 px of
            // overlap is tolerated.
            var topInset = WindowCaptionBar.PointToScreen(new Point(0, 0)).Y - outer.Top;
            WindowFrameCheck(topInset >= -2 &&
                topInset <= chrome.ResizeBorderThickness.Top *
                VisualTreeHelper.GetDpi(this).DpiScaleY + 2,
                "an additional native title strip remains above the custom caption: " +
                topInset.ToString());
        }
        report.AppendLine(
            $"PASS: opaque resizable WindowChrome, zero glass/native caption buttons and no extra title strip; visible caption {WindowCaptionBar.ActualHeight:0.##} DIP, drag height {chrome.CaptionHeight:0.##} DIP.");
    }

    /// <summary>
    /// Each caption button must be visible, enabled and focusable, at least 42×34 DIP, and carry
    /// the exact expected automation name. It must also offer an Invoke pattern and hit-test as
    /// client area. The account and invites buttons get the same hit test. The caption controls
    /// must then fit inside the bar, and invites, account and caption actions must sit from left to
    /// right without overlapping, within 1 DIP.
    /// </summary>
    private void WindowFrameControls(StringBuilder report)
    {
        foreach (var item in new[]
        {
            (Button: WindowMinimizeButton, Name: "Minimalizuj okno"),
            (Button: WindowMaximizeButton, Name: WindowState == WindowState.Maximized
                ? "Przywróć rozmiar okna" : "Maksymalizuj okno"),
            (Button: WindowCloseButton, Name: "Zamknij launcher")
        })
        {
            var button = item.Button;
            WindowFrameCheck(button.IsVisible && button.IsEnabled && button.Focusable &&
                button.ActualWidth >= 42 && button.ActualHeight >= 34 &&
                AutomationProperties.GetName(button) == item.Name,
                "caption action has missing accessibility, size or state: " + item.Name);
            WindowFrameCheck(UIElementAutomationPeer.CreatePeerForElement(button)?
                .GetPattern(PatternInterface.Invoke) is IInvokeProvider,
                "caption action lacks an accessible Invoke provider: " + item.Name);
            WindowFrameCaptionHit(button, item.Name);
        }
        WindowFrameCaptionHit(AccountButton, "account");
        WindowFrameCaptionHit(InvitesButton, "friends/invites");
        var actions = BoundsIn(WindowCaptionControls, WindowCaptionBar);
        var account = BoundsIn(AccountButton, WindowCaptionBar);
        var invites = BoundsIn(InvitesButton, WindowCaptionBar);
        WindowFrameCheck(actions.Left >= -1 && actions.Right <= WindowCaptionBar.ActualWidth + 1 &&
            actions.Top >= -1 && actions.Bottom <= WindowTopBarHeight + 1,
            "caption controls overflow the custom top bar");
        WindowFrameCheck(account.Right <= actions.Left + 1 && invites.Right <= account.Left + 1,
            "account, friends and caption actions overlap");
        report.AppendLine("PASS: caption min/max/close have names, focus and Invoke; native hit-testing treats caption, account and friends buttons as interactive client controls.");
    }

    /// <summary>
    /// Sends WM_NCHITTEST to the window for the button's centre, so the answer comes from the real
    /// chrome hit testing; any result other than HTCLIENT means a click there would drag or resize
    /// the window.
    /// </summary>
    private void WindowFrameCaptionHit(Button button, string name)
    {
        WindowFrameCheck(button.IsVisible && button.IsEnabled &&
            WindowChrome.GetIsHitTestVisibleInChrome(button), name + " is not interactive in the custom caption");
        var point = button.PointToScreen(new Point(button.ActualWidth / 2, button.ActualHeight / 2));
        // The screen point is packed with Y in the high 16 bits and X in the low 16 bits, and
        // masking keeps negative coordinates as 16-bit two's-complement values. For example,
        // (100.4, 200.6) rounds to (100, 201), which gives 201×65536+100 = 13172836.
        var lParam = unchecked(((int)Math.Round(point.Y) & 0xffff) << 16 |
            ((int)Math.Round(point.X) & 0xffff));
        var hit = WindowFrameNative.SendMessage(new WindowInteropHelper(this).Handle,
            WindowFrameNative.WM_NCHITTEST, IntPtr.Zero, lParam);
        WindowFrameCheck(hit.ToInt64() == WindowFrameNative.HTCLIENT,
            name + " falls into a native drag/resize area instead of HTCLIENT: " + hit);
    }

    /// <summary>
    /// Measured in the content root's coordinates with 1 DIP tolerance, the page scroller must
    /// start below the caption bar and stay inside the window. PageBody must keep margins of at
    /// least 20 DIP on each side, 12 DIP on top and 16 DIP at the bottom.
    /// </summary>
    private void WindowFramePadding()
    {
        var root = (FrameworkElement)Content;
        var bar = BoundsIn(WindowCaptionBar, root);
        var scroll = BoundsIn(PageScroll, root);
        WindowFrameCheck(bar.Top >= -1 && scroll.Top >= bar.Bottom - 1,
            "page content overlaps the title controls");
        WindowFrameCheck(PageBody.Margin.Left >= 20 && PageBody.Margin.Right >= 20 &&
            PageBody.Margin.Top >= 12 && PageBody.Margin.Bottom >= 16,
            "custom chrome removed the page content padding");
        WindowFrameCheck(scroll.Left >= -1 && scroll.Right <= root.ActualWidth + 1 &&
            scroll.Bottom <= root.ActualHeight + 1,
            "page viewport overflows the window content");
    }

    /// <summary>
    /// A missing peer or Invoke pattern throws, so a failed invoke is reported like any other
    /// check.
    /// </summary>
    private static void WindowFrameInvoke(Button button)
    {
        (UIElementAutomationPeer.CreatePeerForElement(button)?
            .GetPattern(PatternInterface.Invoke) as IInvokeProvider ??
            throw new InvalidOperationException("QA window frame: missing Invoke provider")).Invoke();
    }

    /// <summary>
    /// Polls up to 80 times with 25 ms pauses, about two seconds in total, and awaits between
    /// polls; the label names the state in the timeout message.
    /// </summary>
    private async Task WindowFrameWait(Func<bool> ready, string state)
    {
        for (var attempt = 0; attempt < 80; attempt++)
        {
            if (ready())
                return;
            await Task.Delay(25);
        }
        throw new InvalidOperationException("QA window frame: did not reach " + state);
    }

    /// <summary>
    /// Compares the current bounds with the snapshot within 2 DIP, and requires
    /// UpdateWindowFrameInsets to have cleared the maximized inset completely.
    /// </summary>
    private void WindowFrameRestored(Rect expected)
    {
        WindowFrameCheck(Math.Abs(Left - expected.Left) <= 2 &&
            Math.Abs(Top - expected.Top) <= 2 &&
            Math.Abs(ActualWidth - expected.Width) <= 2 &&
            Math.Abs(ActualHeight - expected.Height) <= 2,
            "native restore did not preserve the normal window bounds");
        WindowFrameCheck(WindowLayoutRoot.Margin == new Thickness(0),
            "native restore retained the maximized content inset");
    }

    /// <summary>
    /// Compares the maximized window with the work area of its own monitor, in physical pixels. It
    /// checks the native clipping region first, then the WPF content root, and then each key
    /// element, each with 2 px tolerance.
    /// </summary>
    private void WindowFrameWorkArea(IntPtr handle, StringBuilder report)
    {
        var monitor = new WindowFrameNative.MonitorInfo { Size = Marshal.SizeOf<WindowFrameNative.MonitorInfo>() };
        WindowFrameCheck(WindowFrameNative.GetMonitorInfo(
                WindowFrameNative.MonitorFromWindow(handle, 2), ref monitor),
            "could not read the actual window monitor work area");
        WindowFrameCheck(WindowFrameNative.DwmGetWindowAttribute(handle, 9, out var frame,
                Marshal.SizeOf<WindowFrameNative.NativeRect>()) == 0,
            "could not read the native visible window frame");
        var work = monitor.Work;
        var expected = new Rect(work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top);
        report.AppendLine($"INFO: outer DWM bounds [{frame.Left},{frame.Top},{frame.Right},{frame.Bottom}]; work area [{work.Left},{work.Top},{work.Right},{work.Bottom}] physical pixels.");
        WindowFrameCheck(WindowFrameNative.GetWindowRect(handle, out var window),
            "could not read the window region's screen origin");
        // The empty region only serves as storage for GetWindowRgn to fill; the finally block
        // deletes it even when a check throws.
        var region = WindowFrameNative.CreateRectRgn(0, 0, 0, 0);
        WindowFrameCheck(region != IntPtr.Zero, "could not allocate native region inspection storage");
        try
        {
            WindowFrameCheck(WindowFrameNative.GetWindowRgn(handle, region) ==
                WindowFrameNative.SimpleRegion, "maximized WindowChrome did not expose its rectangular clipping region");
            WindowFrameCheck(WindowFrameNative.GetRgnBox(region, out var box) ==
                WindowFrameNative.SimpleRegion, "could not read the actual native clipping bounds");
            // The region box is relative to the window's top-left corner, so the GetWindowRect
            // origin is added. For example, an origin of (-8,-8) with a box of 8,8–1928,1048 gives
            // the screen rectangle 0,0–1920,1040.
            var actual = new Rect(window.Left + box.Left, window.Top + box.Top,
                box.Right - box.Left, box.Bottom - box.Top);
            WindowFrameMatchWorkArea(actual, expected, "actual native window region");
            report.AppendLine("PASS: actual native clipping region matches rcWork: " + RectText(actual));
        }
        finally
        {
            WindowFrameNative.DeleteObject(region);
        }

        var content = WindowFrameScreenBounds(WindowLayoutRoot);
        WindowFrameMatchWorkArea(content, expected, "WPF content root");
        // Each listed element must lie inside the work area, and a failure names the element and
        // reports its bounds.
        foreach (var item in new[]
        {
            (Element: (FrameworkElement)WindowCaptionBar, Name: "caption"),
            (Element: (FrameworkElement)WindowCaptionControls, Name: "caption actions"),
            (Element: (FrameworkElement)AccountButton, Name: "account"),
            (Element: (FrameworkElement)InvitesButton, Name: "friends/invites"),
            (Element: (FrameworkElement)PageScroll, Name: "page viewport"),
            (Element: (FrameworkElement)StatusLine, Name: "bottom status"),
            (Element: (FrameworkElement)Navigation, Name: "sidebar navigation"),
            (Element: (FrameworkElement)SidebarName, Name: "sidebar account"),
            (Element: (FrameworkElement)SidebarStatus, Name: "sidebar account status")
        })
        {
            var bounds = WindowFrameScreenBounds(item.Element);
            WindowFrameCheck(bounds.Left >= expected.Left - 2 && bounds.Top >= expected.Top - 2 &&
                bounds.Right <= expected.Right + 2 && bounds.Bottom <= expected.Bottom + 2,
                item.Name + " is clipped outside the work area: " + RectText(bounds));
        }
        report.AppendLine("PASS: WPF content root matches rcWork and caption, navigation, account and bottom status remain inside it: " + RectText(content));
    }

    /// <summary>
    /// Takes the element's top-left and bottom-right corners in screen pixels; Rect orders the
    /// corners, so width and height are never negative.
    /// </summary>
    private static Rect WindowFrameScreenBounds(FrameworkElement element) =>
        new(element.PointToScreen(new Point(0, 0)),
            element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight)));

    /// <summary>
    /// Each edge may differ from the expected edge by at most 2 pixels.
    /// </summary>
    private static void WindowFrameMatchWorkArea(Rect actual, Rect expected, string name)
    {
        WindowFrameCheck(Math.Abs(actual.Left - expected.Left) <= 2 &&
            Math.Abs(actual.Top - expected.Top) <= 2 &&
            Math.Abs(actual.Right - expected.Right) <= 2 &&
            Math.Abs(actual.Bottom - expected.Bottom) <= 2,
            name + " does not match rcWork: " + RectText(actual) + "; expected " + RectText(expected));
    }

    /// <summary>
    /// Confirms that WindowCloseClick still calls SystemCommands.CloseWindow by scanning the bytes
    /// from GetILAsByteArray. After each 0x28 byte, the next four bytes are read as a token and
    /// resolved in the module. A resolved method with the right declaring type and name sets found;
    /// if the method body is missing, found stays false and the check fails.
    /// </summary>
    private void WindowFrameCloseHandler()
    {
        var method = GetType().GetMethod("WindowCloseClick",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        var il = method?.GetMethodBody()?.GetILAsByteArray();
        var found = false;
        if (il is not null)
        {
            // The index + 4 bound guarantees that four bytes remain for BitConverter.ToInt32.
            for (var index = 0; index + 4 < il.Length; index++)
            {
                if (il[index] != 0x28)
                    continue;
                try
                {
                    if (method!.Module.ResolveMethod(BitConverter.ToInt32(il, index + 1)) is
                        { DeclaringType: { } declaring } called &&
                        declaring == typeof(SystemCommands) && called.Name == "CloseWindow")
                    {
                        found = true;
                        break;
                    }
                }
                catch (ArgumentException)
                {
                    // Operand bytes are not a metadata method token.
                }
            }
        }
        WindowFrameCheck(found, "caption close handler no longer calls normal SystemCommands.CloseWindow");
    }

    /// <summary>
    /// Every check fails the same way, by throwing InvalidOperationException with a shared prefix,
    /// which WindowFrameSmoke records and rethrows.
    /// </summary>
    private static void WindowFrameCheck(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException("QA window frame: " + message);
    }

}
