/*
 * Builds the window's round profile pictures and drives their loading, their upload entry points
 * and the checks used by automated tests. CreateAvatarVisual makes a clipped picture with initials
 * under a photo, registers it weakly in avatarVisuals and calls RefreshAvatar when it loads.
 * AvatarUpload wraps that picture in a button with a hover overlay, drag-and-drop, a delete
 * confirmation and a context menu. RefreshAvatar shares downloads per URL, caches bitmaps, and
 * uses a per-visual Epoch counter so only the newest load reaches CrossfadeAvatar.
 * RefreshSidebarAvatar rebuilds the sidebar control when the account changes and refreshes every
 * live visual.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Input;
using PribeTec.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Image = System.Windows.Controls.Image;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;

namespace WiLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Passes only when the action throws InvalidDataException whose message contains the fragment,
    /// ignoring case. Any other exception type propagates unchanged. If nothing is thrown, the
    /// action counts as wrongly accepted and an InvalidOperationException is raised.
    /// </summary>
    static void AvatarSmokeReject(Action action, string errorFragment, string label)
    {
        try { action(); }
        catch (InvalidDataException error)
        {
            AvatarSmokeCheck(error.Message.Contains(errorFragment, StringComparison.OrdinalIgnoreCase), $"{label} did not return the expected validation message");
            return;
        }
        throw new InvalidOperationException($"QA avatar: {label} was not rejected.");
    }

    /// <summary>
    /// Checks exported bytes four ways: the format is detected as WebP, the size is exactly 512 by
    /// 512, the centre pixel at (256, 256) is opaque and each channel is within 10 of the expected
    /// gray, and no EXIF or XMP profile remains.
    /// </summary>
    static void AvatarSmokeExport(byte[] bytes, byte expectedGray, string label)
    {
        AvatarSmokeCheck(SixLabors.ImageSharp.Image.DetectFormat(bytes)?.DefaultMimeType == "image/webp", $"{label} did not export WebP");
        using var exported = SixLabors.ImageSharp.Image.Load<Rgba32>(bytes);
        AvatarSmokeCheck(exported.Width == 512 && exported.Height == 512, $"{label} did not export 512 by 512 pixels");
        var center = exported[256, 256];
        AvatarSmokeCheck(Math.Abs(center.R - expectedGray) <= 10 && Math.Abs(center.G - expectedGray) <= 10
            && Math.Abs(center.B - expectedGray) <= 10 && center.A == 255, $"{label} did not preserve the selected image content");
        AvatarSmokeCheck(exported.Metadata.ExifProfile == null && exported.Metadata.XmpProfile == null,
            $"{label} retained private image metadata");
    }

    /// <summary>
    /// Raises a synthetic key event straight on the element instead of going through real input.
    /// The element must be in a presentation source, so it must already be shown. When preview is
    /// true the tunnelling PreviewKeyDown event is used.
    /// </summary>
    static void AvatarSmokeKey(UIElement element, Key key, bool preview = false)
    {
        var source = PresentationSource.FromVisual(element)
            ?? throw new InvalidOperationException("QA avatar: keyboard target is not attached.");
        element.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, key)
        { RoutedEvent = preview ? Keyboard.PreviewKeyDownEvent : Keyboard.KeyDownEvent });
    }

    /// <summary>
    /// Polls the condition up to 100 times with 50 ms between tries, about five seconds in all. It
    /// then evaluates once more, so the failure message is reported only if the condition is still
    /// false.
    /// </summary>
    static async Task AvatarSmokeEventually(Func<bool> condition, string message)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (condition()) return;
            await Task.Delay(50);
        }
        AvatarSmokeCheck(condition(), message);
    }

    /// <summary>
    /// Takes the first text element of up to two space-separated words, so "anna maria nowak" gives
    /// "AM", and a combining or surrogate-pair letter stays whole. A blank or whitespace-only name
    /// gives "?".
    /// </summary>
    static string AvatarInitials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? "?" : string.Concat(parts.Take(2).Select(p => StringInfo.GetNextTextElement(p))).ToUpperInvariant();
    }

    /// <summary>Builds a circular avatar image with initials fallback.</summary>
    AvatarVisual CreateAvatarVisual(PublicProfile profile, double size)
    {
        // Font size 14 is used for sizes up to 44, such as the sidebar's 44; larger avatars get
        // 28.
        var initials = Text(AvatarInitials(profile.name), size <= 44 ? 14 : 28, "Ink3", FontWeights.Medium);
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        var photo = new Image { Stretch = Stretch.UniformToFill, Width = size, Height = size };
        // Initials come before the photo in the children, so a photo with a source covers them and
        // an empty photo leaves them visible. The ellipse clip makes both round.
        var picture = new Grid { Width = size, Height = size, Background = Theme.Brush("Subtle"), Clip = new EllipseGeometry(new Point(size / 2, size / 2), size / 2, size / 2),
            Children = { initials, photo } };
        var frame = new Border {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            BorderBrush = Theme.Brush("Line"), BorderThickness = new Thickness(.5),
            Effect = Theme.Shadow("Sm"), Child = picture
        };
        var error = Text("", 11, "Danger"); error.Visibility = Visibility.Collapsed; error.MaxWidth = 260; error.Margin = new Thickness(0, 7, 0, 0);
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Polite);
        var visual = new AvatarVisual { Profile = profile, Picture = picture, Photo = photo, Initials = initials, Frame = frame, Error = error, Size = size };
        // Reuses the bitmap last shown for this profile tag, so a rebuilt visual shows the photo
        // at once instead of flashing the initials.
        if (lastAvatarByTag.TryGetValue(profile.tag, out var retained)) photo.Source = retained;
        // Stored as a weak reference so discarded visuals can be collected; RefreshSidebarAvatar
        // prunes the dead entries.
        avatarVisuals.Add(new(visual));
        frame.Tag = visual;
        // Loaded can fire again after re-parenting. RefreshAvatar returns early when the URL is
        // unchanged, so this does not re-download.
        frame.Loaded += (_, _) => _ = RefreshAvatar(visual, profile);
        return visual;
    }

    Border Avatar(PublicProfile profile, double size = 42)
    {
        var visual = CreateAvatarVisual(profile, size);
        visual.Frame.Margin = new Thickness(0, 0, 13, 0);
        return visual.Frame;
    }

    FrameworkElement AvatarUpload(PublicProfile profile, double size)
    {
        var compact = size <= 44;
        var visual = CreateAvatarVisual(profile, size);
        // Compact controls report errors through the sidebar's shared text instead of their own.
        if (compact) visual.Error = SidebarAvatarError;
        // The overlay takes no hit tests, so clicks and drops pass through to the trigger button.
        var overlay = new Border { Background = Theme.Brush("AvatarOverlay"), Opacity = 0, Child = Theme.Icon("camera", 16, Theme.Brush("Surface")), IsHitTestVisible = false };
        visual.Overlay = overlay;
        visual.Picture.Children.Add(overlay);
        var trigger = new Button { Content = visual.Frame, Width = size, Height = size, Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = Theme.Brush("Transparent"), Tag = "avatar", ToolTip = "Zmień avatar", HorizontalAlignment = HorizontalAlignment.Left, AllowDrop = true };
        AutomationProperties.SetName(trigger, "Zmień avatar"); visual.Trigger = trigger;
        var ring = new Path { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Stroke = Theme.Brush("Ink"), StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        visual.Ring = ring;
        var frame = new Grid { HorizontalAlignment = HorizontalAlignment.Left, Children = { trigger, ring } };
        var uploadStatus = compact ? SidebarAvatarUploadStatus : Text("", 10, "Ink3");
        uploadStatus.Visibility = Visibility.Collapsed;
        uploadStatus.Margin = new Thickness(0, 7, 0, 0);
        AutomationProperties.SetLiveSetting(uploadStatus, AutomationLiveSetting.Polite);
        visual.UploadStatus = uploadStatus;
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, Children = { frame } };
        if (!compact) stack.Children.Add(uploadStatus);
        if (!compact) stack.Children.Add(visual.Error);
        // Compact controls use the sidebar's shared retry link, which is handled by
        // SidebarAvatarRetryClick. Others get a link that forces RefreshAvatar past its
        // unchanged-URL check.
        var retry = compact ? SidebarAvatarRetry : LinkButton("Spróbuj ponownie", () => _ = RefreshAvatar(visual, visual.Profile, true));
        retry.FontSize = 14;
        retry.Visibility = Visibility.Collapsed;
        visual.Retry = retry;
        if (!compact) stack.Children.Add(retry);
        // The hover overlay fades in only when no upload is running; leaving always fades it out,
        // so it never sticks visible.
        trigger.MouseEnter += (_, _) => { if (!avatarUploading) overlay.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimationUsingKeyFrames { KeyFrames = { new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(MotionMs(MotionEnabled ? "DurFast" : "DurReduced"))), EaseOut) } }); };
        trigger.MouseLeave += (_, _) => overlay.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimationUsingKeyFrames { KeyFrames = { new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(MotionMs(MotionEnabled ? "DurFast" : "DurReduced"))), EaseOut) } });
        trigger.Click += (_, _) => { if (!avatarUploading) _ = PickAndUploadAvatar(); };
        var dropOutline = new Ellipse { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Stroke = Theme.Brush("LineStrong"), StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 3, 2 }, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        frame.Children.Add(dropOutline);
        trigger.DragEnter += (_, e) => DropAvatar(e, dropOutline);
        trigger.DragOver += (_, e) => DropAvatar(e, dropOutline);
        trigger.DragLeave += (_, _) => ClearAvatarDrop(dropOutline);
        // The outline is cleared before the files are inspected. An upload starts only when
        // DroppedAvatarFile returns a value and no upload is already running.
        trigger.Drop += async (_, e) => { ClearAvatarDrop(dropOutline); var files = DroppedAvatarFile(e); if (!avatarUploading && files is not null) await PickAndUploadAvatar(files); };
        var confirm = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0), MaxWidth = 220 };
        confirm.Children.Add(Text("Usunąć zdjęcie profilowe?", 11, "Ink2"));
        var deleteConfirm = new Button { Content = "Usuń zdjęcie", FontSize = 14, Padding = new Thickness(9, 7, 9, 7), Margin = new Thickness(0, 6, 5, 0) };
        var deleteCancel = new Button { Content = "Anuluj", FontSize = 14, Padding = new Thickness(9, 7, 9, 7), Margin = new Thickness(0, 6, 0, 0) };
        deleteCancel.Click += (_, _) => confirm.Visibility = Visibility.Collapsed;
        deleteConfirm.Click += async (_, _) => await DeleteAvatar();
        confirm.Children.Add(Row(deleteConfirm, deleteCancel));
        if (!compact)
            stack.Children.Add(confirm);
        else
            SidebarAvatarActions.Content = confirm;
        var menu = new ContextMenu { Background = Theme.Brush("Surface"), Foreground = Theme.Brush("Ink"), BorderBrush = Theme.Brush("Line"),
            BorderThickness = new Thickness(.5), Effect = Theme.Shadow("Modal") };
        var changeItem = new MenuItem { Header = "Zmień zdjęcie", Icon = Theme.Icon("camera", 16) };
        changeItem.Click += async (_, _) => await PickAndUploadAvatar();
        menu.Items.Add(changeItem);
        var deleteItem = new MenuItem { Header = "Usuń zdjęcie", Icon = Theme.Icon("trash", 16) };
        deleteItem.Click += async (_, _) => await DeleteAvatar();
        menu.Items.Add(deleteItem);
        // Evaluated each time the menu opens, so Delete is enabled only while the current profile
        // has an avatar URL.
        menu.Opened += (_, _) => deleteItem.IsEnabled = visual.Profile.avatarUrl is not null;
        trigger.ContextMenu = menu;
        if (!compact)
        {
            // The left margin of size + 10 places this button just right of the avatar inside the
            // same grid.
            var more = new Button { Content = Theme.Icon("more", 16), ToolTip = "Opcje zdjęcia", Padding = new Thickness(8, 5, 8, 5), Margin = new Thickness(size + 10, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            AutomationProperties.SetName(more, "Opcje zdjęcia profilowego");
            more.Click += (_, _) => { menu.PlacementTarget = more; menu.IsOpen = true; };
            frame.Children.Add(more);
            var help = Text("PNG, JPEG lub WebP · do 5 MB", 10, "Ink3");
            help.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(help);
        }
        return stack;

        // Without a path, the system picker asks for a PNG, JPEG or WebP file, and cancelling it
        // does nothing. The file's content is checked later by SelectAvatar.
        async Task PickAndUploadAvatar(string? file = null)
        {
            if (file is null)
            {
                var picker = new Microsoft.Win32.OpenFileDialog { Title = "Wybierz zdjęcie profilowe", Filter = "Zdjęcia PNG, JPEG lub WebP|*.png;*.jpg;*.jpeg;*.webp" };
                if (picker.ShowDialog(this) != true) return;
                file = picker.FileName;
            }
            await SelectAvatar(visual, file);
        }

        // The menu item only reveals the confirmation; its "Usuń zdjęcie" button, shown with it,
        // removes the photo.
        async Task DeleteAvatar()
        {
            if (confirm.Visibility != Visibility.Visible) { confirm.Visibility = Visibility.Visible; return; }
            confirm.Visibility = Visibility.Collapsed;
            await RemoveAvatarPhoto(visual);
        }

        // A drag shows the dashed outline and a copy effect only for one acceptable image while
        // no upload is running.
        void DropAvatar(DragEventArgs e, Ellipse outline)
        {
            var accepted = !avatarUploading && DroppedAvatarFile(e) is not null;
            e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
            outline.Visibility = accepted ? Visibility.Visible : Visibility.Collapsed;
            e.Handled = true;
        }

        static void ClearAvatarDrop(Ellipse outline) => outline.Visibility = Visibility.Collapsed;

        // Exactly one dropped file with a PNG, JPEG or WebP extension, else null.
        static string? DroppedAvatarFile(DragEventArgs e) =>
            e.Data.GetData(DataFormats.FileDrop) is string[] { Length: 1 } files
            && System.IO.Path.GetExtension(files[0]).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp" ? files[0] : null;
    }

    /// <summary>
    /// Retries only loaded 44-pixel upload controls that belong to the signed-in profile. Plain
    /// avatars have no Trigger and are skipped.
    /// </summary>
    void SidebarAvatarRetryClick(object sender, RoutedEventArgs e) { var profile = client.Account?.profile; if (profile is null) return; foreach (var weak in avatarVisuals) if (weak.TryGetTarget(out var visual) && visual.Size == 44 && visual.Profile.tag == profile.tag && visual.Trigger?.IsLoaded == true) _ = RefreshAvatar(visual, profile, true); }

    /// <summary>
    /// Decoding and conversion run on the thread pool. AvatarBitmap freezes its result, so the
    /// bitmap can be used on the UI thread.
    /// </summary>
    async Task<BitmapSource> DownloadAvatar(string url)
    {
        var bytes = await client.GetAvatar(url, default);
        return await Task.Run(() =>
        {
            using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(bytes);
            return AvatarBitmap(image);
        });
    }

    async Task RefreshAvatar(AvatarVisual visual, PublicProfile profile, bool retry = false)
    {
        visual.Profile = profile;
        visual.Initials.Text = AvatarInitials(profile.name);
        var url = profile.avatarUrl ?? "";
        // Url is kept even after a failed load, so later ordinary refreshes for the same URL stop
        // here; only a retry goes on.
        if (visual.Url == url && !retry) return;
        visual.Url = url;
        // Each new load takes a fresh epoch. Anything that finishes under an older epoch is
        // discarded.
        var epoch = ++visual.Epoch;
        if (url.Length == 0)
        {
            // With no URL, the retained bitmap is forgotten and the photo fades out to reveal the
            // initials.
            lastAvatarByTag.Remove(profile.tag);
            CrossfadeAvatar(visual, null);
            return;
        }
        try
        {
            if (!avatarCache.TryGetValue(url, out var bitmap))
            {
                // Visuals that ask for the same URL at once await a single shared download task.
                if (!avatarRequests.TryGetValue(url, out var request))
                {
                    request = DownloadAvatar(url);
                    avatarRequests[url] = request;
                }
                try
                {
                    bitmap = await request;
                    avatarCache[url] = bitmap;
                    // Once the cache holds more than 100 entries, the first key in enumeration
                    // order is removed, which keeps the count at 100.
                    if (avatarCache.Count > 100) avatarCache.Remove(avatarCache.Keys.First());
                }
                finally
                {
                    // The pending request is dropped on both success and failure, so a later retry
                    // starts a new download rather than awaiting a failed task.
                    avatarRequests.Remove(url);
                }
            }
            // A newer refresh or an account switch has bumped the epoch, so this result is stale
            // and must not overwrite the newer picture.
            if (epoch != visual.Epoch) return;
            lastAvatarByTag[profile.tag] = bitmap;
            CrossfadeAvatar(visual, bitmap);
            SetAvatarError(visual, ""); if (visual.Retry is not null) visual.Retry.Visibility = Visibility.Collapsed;
        }
        catch (Exception)
        {
            if (epoch != visual.Epoch) return;
            // Only upload controls show the error and the retry link. Plain avatars fail silently
            // and keep their initials.
            if (visual.Trigger is not null) { SetAvatarError(visual, "Nie udało się wczytać zdjęcia."); if (visual.Retry is not null) visual.Retry.Visibility = Visibility.Visible; }
        }
    }

    async void CrossfadeAvatar(AvatarVisual visual, BitmapSource? bitmap)
    {
        // Returning here avoids a needless fade when the same bitmap is already shown.
        if (visual.Photo.Source == bitmap) return;
        var epoch = visual.Epoch;
        var next = new Image { Source = bitmap, Stretch = Stretch.UniformToFill, Width = visual.Size, Height = visual.Size, Opacity = 0, IsHitTestVisible = false };
        // For null, the current photo fades out. Otherwise a temporary image is inserted directly
        // above the photo, below the overlay, and fades in over it.
        if (bitmap is null) visual.Photo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(MotionMs(MotionEnabled ? "DurBase" : "DurReduced"))));
        else { visual.Picture.Children.Insert(visual.Picture.Children.IndexOf(visual.Photo) + 1, next); next.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(MotionMs(MotionEnabled ? "DurBase" : "DurReduced")))); }
        await Task.Delay(MotionMs(MotionEnabled ? "DurBase" : "DurReduced"));
        // The photo is committed only if no newer load began during the fade. Clearing the
        // animation is needed so that the local Opacity of 1 takes effect again.
        if (epoch == visual.Epoch) { visual.Photo.Source = bitmap; visual.Photo.BeginAnimation(UIElement.OpacityProperty, null); visual.Photo.Opacity = 1; }
        // This runs in both cases, so the temporary image never stays. When the bitmap is null it
        // was never inserted and the removal does nothing.
        visual.Picture.Children.Remove(next);
    }

    void RefreshSidebarAvatar()
    {
        // When signed out, a placeholder profile named "?" is used, which shows "?" as initials.
        var profile = client.Account?.profile ?? new PublicProfile { name = "?" };
        if (SidebarAvatarHost.Content is null || sidebarAvatarTag != profile.tag)
        {
            // Bumping every epoch stops loads already in flight from painting the previous
            // account's photos; forgetting each URL lets the refresh below load it again.
            foreach (var weak in avatarVisuals) if (weak.TryGetTarget(out var visual)) { visual.Epoch++; visual.Url = "\0"; }
            // An open crop dialog for a different profile is closed, but not during an upload.
            if (avatarCrop is not null && avatarCrop.Owner.Profile.tag != profile.tag && !avatarUploading) CloseModal(true);
            sidebarAvatarTag = profile.tag;
            SidebarAvatarError.Text = "";
            SidebarAvatarError.Visibility = Visibility.Collapsed;
            SidebarAvatarHost.Content = AvatarUpload(profile, 44);
        }
        // The list is copied with ToArray because dead entries are removed during the loop. Live
        // visuals are refreshed with current data from the account or the friends list; those not
        // found there are left as they are.
        foreach (var weak in avatarVisuals.ToArray())
            if (!weak.TryGetTarget(out var visual)) avatarVisuals.Remove(weak);
            else { var current = visual.Profile.tag == profile.tag ? profile : client.Account?.friends.FirstOrDefault(f => f.profile.tag == visual.Profile.tag)?.profile;
                if (current is not null) _ = RefreshAvatar(visual, current); }
    }

    static BitmapSource AvatarBitmap(Image<Rgba32> source)
    {
        using var memory = new MemoryStream();
        source.SaveAsPng(memory);
        memory.Position = 0;
        var bitmap = new BitmapImage();
        // OnLoad decodes the whole stream during EndInit, so the memory stream can be disposed
        // when the method returns.
        bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = memory; bitmap.EndInit();
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        bitmap.Freeze();
        return bitmap;
    }

    static Image<Rgba32> ReadAvatar(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before any bytes are read, so an oversized file is rejected
        // without being loaded. An empty file is rejected separately.
        if (input.Length > AvatarLimit) throw new InvalidDataException("Plik jest za duży. Maksymalnie 5 MB.");
        if (input.Length == 0) throw new InvalidDataException("Nie można odczytać tego zdjęcia.");
        using var memory = new MemoryStream();
        input.CopyTo(memory);
        return DecodeAvatar(memory.ToArray());
    }
}
