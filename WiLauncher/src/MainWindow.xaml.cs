/*
 * Runs an end-to-end avatar self-test against a local server, driven from the main window's shared
 * state. It builds image fixtures on disk and checks decoding, size limits and signature
 * detection. It then drives the real profile page through selection, the crop modal, keyboard
 * panning and the focus trap, reduced motion, upload, a rejected upload, cancel and removal. Each
 * stage must pass before the next runs: the first failed check throws, and the remaining stages
 * are skipped. The finally block puts back the motion preference, closes a leftover crop and
 * removes a photo that is still uploaded.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using PribeTec.Core;
using WiLauncher.Core;

namespace WiLauncher;

public partial class MainWindow : Window
{
    private const string GameId = "wigo-biznes";
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes; the oversize fixture below is created exactly one byte
    /// over this value.
    /// </summary>
    private const long AvatarLimit = 5 * 1024 * 1024;
    private readonly string stateRoot;
    private readonly string endpoint;
    private readonly FileStream instanceLock;
    private readonly LauncherEngine engine;
    private readonly AccountClient client;
    private GameRelease? release;
    private bool busy;
    private bool installing;
    private bool closing;
    private bool startupComplete;
    private bool identityWasSignedIn;
    private bool avatarUploading;
    private bool avatarSelecting;
    private AvatarCrop? avatarCrop;
    private CancellationTokenSource? downloadCancel;
    private Task? installTask;
    private Button? playButton;
    private Button? installButton;
    private Button? cancelButton;
    private TextBlock? installText;
    private TextBlock? libraryFriendText;
    private StackPanel? friendRows;
    private StackPanel? inviteRows;
    private TextBlock? authError;
    private bool friendsOnlineOnly;
    private TextBlock? friendTotalCount;
    private TextBlock? friendAvailableCount;
    private TextBlock? friendRequestCount;
    private WindowChrome? windowFrameChrome;
    private bool windowFrameInsetsQueued;
    private DownloadPhase downloadPhase = DownloadPhase.Idle;
    private long downloadedBytes;
    private long downloadTotal;
    private int downloadOperation;
    private int downloadTransition;
    private DispatcherTimer? downloadRefreshTimer;
    private FrameworkElement? downloadHero;
    private FrameworkElement? downloadPanel;
    private TextBlock? downloadPercent;
    private TextBlock? downloadPercentLabel;
    private TextBlock? downloadHeading;
    private TextBlock? downloadSubtitle;
    private TextBlock? downloadStageTitle;
    private TextBlock? downloadSizeValue;
    private TextBlock? downloadSpeedValue;
    private TextBlock? downloadEtaValue;
    private TextBlock? downloadSizeLabel;
    private TextBlock? downloadSpeedLabel;
    private TextBlock? downloadEtaLabel;
    private Border? downloadMeter;
    private ScaleTransform? downloadFill;
    private Button? downloadDismiss;
    private bool? downloadPanelShown;
    private bool downloadReadyActionShown;
    private Border? libraryDownloadTray;
    private TextBlock? trayTitle;
    private TextBlock? trayDetail;
    private TextBlock? trayPercent;
    private ScaleTransform? trayFill;
    private Button? trayClose;
    private HeroScene? heroScene;
    private int modalEpoch;
    private IInputElement? modalReturnFocus;
    private Action? modalClosed;
    private SelfUpdateClient? launcherUpdater;
    private LauncherUpdateRelease? launcherRelease;
    private StagedLauncherUpdate? stagedLauncher;
    private LauncherUpdatePhase launcherUpdatePhase = LauncherUpdatePhase.Checking;
    private SelfUpdateProgress? launcherTransfer;
    private CancellationTokenSource? launcherDownloadCancel;
    private Task? launcherDownloadTask;
    private bool launcherChecking;
    private bool launcherPreparing;
    private bool launcherApplying;
    private bool shutdownRequested;
    private bool closeAwaitingTransfers;
    private string? activeLauncherUpdateJob;
    private bool launcherHandoffReady;
    private DateTimeOffset? launcherCheckedAt;
    private TextBlock? launcherUpdateTitle;
    private TextBlock? launcherUpdateDescription;
    private TextBlock? launcherUpdateDetails;
    private Button? launcherUpdateAction;
    private Button? launcherUpdateCheck;
    private Button? launcherUpdateCancel;
    private ProgressBar? launcherUpdateProgress;
    private Grid? libraryDashboard;
    private Border? libraryHeroCard;
    private Border? libraryCrewCard;
    private Border? libraryVersionCard;
    private Border? libraryActivityCard;
    private UniformGrid? libraryCrew;
    private UniformGrid? libraryShortcuts;
    private Button? libraryCrewButton;
    private TextBlock? heroVersion;
    private TextBlock? libraryRecentText;
    private TextBlock? libraryRecentTime;
    private bool catalogLoading;
    private bool? catalogReachable;
    private DateTimeOffset? lastCatalogCheck;
    private InstallProgress? lastProgress;
    private TextBlock? catalogLabel;
    private TextBlock? catalogTitle;
    private TextBlock? catalogDetail;
    private TextBlock? catalogVersion;
    private TextBlock? gameBadge;
    private TextBlock? onlineCount;
    private TextBlock? crewDetail;
    private Button? catalogCheck;
    private Button? offlineButton;
    private Button? filesButton;
    private StackPanel? activityRows;

    /// <summary>
    /// Writes fixtures, screenshots and, only when every stage passes, a summary file under
    /// destination. Each stage appends one PASS line to checks after its assertions succeed. The
    /// owner and uploaded locals let the finally block undo server-side changes even when a later
    /// check throws.
    /// </summary>
    private async Task AvatarSmoke(string destination)
    {
        // Both preconditions run before any file or account change. The test uploads and removes a
        // real photo, so it refuses any endpoint that is not loopback and any session without a
        // signed-in account.
        AvatarSmokeCheck(new Uri(endpoint).IsLoopback, "avatar smoke requires a local test server");
        AvatarSmokeCheck(client.SignedIn && client.Account is not null, "avatar smoke requires the signed-in smoke account");
        // The tag is captured once so later steps can confirm that the server's answers and the
        // avatar visuals still belong to the same account.
        var accountTag = client.Account!.profile.tag;
        var fixtures = Path.Combine(destination, "avatar-fixtures");
        Directory.CreateDirectory(fixtures);
        var pngPath = Path.Combine(fixtures, "quadrants.png");
        var jpegPath = Path.Combine(fixtures, "quadrants.jpg");
        var webpPath = Path.Combine(fixtures, "quadrants.webp");
        var corruptPath = Path.Combine(fixtures, "corrupt.png");
        var oversizePath = Path.Combine(fixtures, "oversize.png");
        var checks = new List<string>();
        // The saved value is restored at the end of the motion stage and again in finally, so a
        // failure in any stage leaves the user's preference unchanged.
        var previousAnimations = preferences.Animations;
        AvatarVisual? owner = null;
        var uploaded = false;
        try
        {
            using (var quadrants = new Image<Rgba32>(384, 256))
            {
                for (var row = 0; row < quadrants.Height; row++)
                {
                    for (var column = 0; column < quadrants.Width; column++)
                    {
                        // Each quadrant gets its own grey level. Rows below 128 with columns below
                        // 192 give 40 (top-left), and columns from 192 up give 100 (top-right).
                        // Lower rows give 170 (bottom-left) and 230 (bottom-right), so a sampled
                        // shade shows which corner a decode, rotation or crop kept.
                        var shade = (byte)(row < 128 ? column < 192 ? 40 : 100 : column < 192 ? 170 : 230);
                        quadrants[column, row] = new Rgba32(shade, shade, shade, 255);
                    }
                }
                quadrants.Save(pngPath, new PngEncoder());
                quadrants.Save(jpegPath, new JpegEncoder { Quality = 95 });
                quadrants.Save(webpPath, new WebpEncoder { Quality = 90 });
                foreach (var validPath in new[] { pngPath, jpegPath, webpPath })
                {
                    // Pixel (16,16) lies in the top-left quadrant, so it should read 40. The
                    // tolerance of 8 allows for lossy JPEG and WebP encoding changing the shade
                    // slightly.
                    using var decoded = ReadAvatar(validPath);
                    AvatarSmokeCheck(decoded.Width == 384 && decoded.Height == 256, "valid PNG/JPEG/WebP dimensions changed unexpectedly");
                    AvatarSmokeCheck(Math.Abs(decoded[16, 16].R - 40) <= 8, "valid PNG/JPEG/WebP pixels were not decoded");
                }

                // A PNG saved under a .jpg name must still decode at 384 wide, which shows the
                // format is taken from the file content rather than the extension.
                var mislabeledPath = Path.Combine(fixtures, "png-signature.jpg");
                File.Copy(pngPath, mislabeledPath, true);
                using (var mislabeled = ReadAvatar(mislabeledPath))
                    AvatarSmokeCheck(mislabeled.Width == 384, "validation trusted the extension instead of the signature");

                // EXIF orientation 6 means the stored pixels must be turned 90° clockwise for
                // display. The 384×256 image therefore becomes 256×384, and its new top-left pixel
                // comes from the old bottom-left quadrant, shade 170.
                quadrants.Metadata.ExifProfile = new ExifProfile();
                quadrants.Metadata.ExifProfile.SetValue(ExifTag.Orientation, (ushort)6);
                var orientedPath = Path.Combine(fixtures, "orientation-6.jpg");
                quadrants.Save(orientedPath, new JpegEncoder { Quality = 95 });
                using (var rotated = ReadAvatar(orientedPath))
                {
                    AvatarSmokeCheck(rotated.Width == 256 && rotated.Height == 384, "EXIF orientation 6 was not applied before preview");
                    AvatarSmokeCheck(Math.Abs(rotated[16, 16].R - 170) <= 10, "EXIF orientation produced the wrong rotation direction");
                }
            }
            checks.Add("PASS: real PNG, JPEG and WebP decoding; signature-based format detection; EXIF rotation.");

            // The three sizes cover exactly 128×128, which must decode, and each side one pixel
            // short. The short sizes must be rejected with a message that mentions 128.
            foreach (var (width, height) in new[] { (128, 128), (127, 128), (128, 127) })
            {
                using var boundary = new Image<Rgba32>(width, height, new Rgba32(128, 128, 128));
                using var stream = new MemoryStream();
                boundary.Save(stream, new PngEncoder());
                if (width == 128 && height == 128)
                {
                    using var accepted = DecodeAvatar(stream.ToArray());
                    AvatarSmokeCheck(accepted.Width == 128 && accepted.Height == 128, "128 by 128 boundary image was rejected");
                }
                else
                {
                    AvatarSmokeReject(() => { using (DecodeAvatar(stream.ToArray())) { } }, "128", "minimum avatar dimensions");
                }
            }

            // SetLength makes a file of 5,242,881 bytes without real image data. The rejection
            // must mention 5 MB, so the size limit is checked before any decoding is attempted.
            using (var oversize = File.Create(oversizePath))
                oversize.SetLength(AvatarLimit + 1);
            AvatarSmokeReject(() => { using (ReadAvatar(oversizePath)) { } }, "5 MB", "avatar file size limit");
            // Only the first 24 bytes of the valid PNG are kept, giving a file whose start looks
            // like a PNG but whose body is cut off. The profile-page stage uses it to test inline
            // validation.
            File.WriteAllBytes(corruptPath, File.ReadAllBytes(pngPath)[..24]);
            var badSignature = Path.Combine(fixtures, "invalid-signature.webp");
            // Plain text under a .webp name covers a file whose content matches no image
            // signature.
            File.WriteAllText(badSignature, "This file is not an image.");
            AvatarSmokeReject(() => { using (ReadAvatar(badSignature)) { } }, "", "invalid image signature");
            checks.Add("PASS: 128-pixel boundary, both undersized dimensions, maximum file size and invalid signature.");

            // The crop stage needs a clean page, so any open modal is closed first and the profile
            // page is rendered from the top. The delay and UpdateLayout run before the search
            // below so the new avatar visuals are loaded and inside PageBody.
            CloseModal(true);
            page = "profile";
            RenderPage();
            PageScroll.ScrollToTop();
            await Task.Delay(550);
            UpdateLayout();
            Activate();
            // avatarVisuals holds weak references, so dead entries are skipped. A candidate must
            // be this account's 96-pixel, loaded visual inside the page body, and if several
            // match, the last one wins.
            foreach (var reference in avatarVisuals)
            {
                if (reference.TryGetTarget(out var candidate) && candidate.Profile.tag == accountTag && candidate.Size == 96 && candidate.Frame.IsLoaded && IsInside(candidate.Frame, PageBody))
                    owner = candidate;
            }
            AvatarSmokeCheck(owner?.Trigger is not null, "profile AvatarUpload visual was not attached");
            var avatar = owner!;
            var trigger = avatar.Trigger;
            AvatarSmokeCheck(avatar.Overlay is not null && avatar.Ring is not null, "avatar hover overlay or progress ring is missing");
            // The progress ring must sit left-aligned at the avatar's 96×96 size so it overlays
            // the photo exactly.
            AvatarSmokeCheck(avatar.Ring.HorizontalAlignment == HorizontalAlignment.Left && avatar.Ring.Width == 96 && avatar.Ring.Height == 96, "profile progress ring does not align with the avatar");

            // Focusing the trigger first sets the element that focus must return to after save or
            // cancel, as checked later.
            trigger.Focus();
            // The truncated file must fail inline: no crop is stored, no modal shade is shown, and
            // the avatar's error text is visible and not blank.
            await SelectAvatar(avatar, corruptPath);
            AvatarSmokeCheck(avatarCrop is null && !ModalShade.IsVisible && avatar.Error.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(avatar.Error.Text), "corrupt image did not produce inline validation before preview");
            // A valid file opens the crop modal. The short delay and layout pass let the viewport
            // get its size before zoom and offsets are read.
            await SelectAvatar(avatar, pngPath);
            await Task.Delay(300);
            UpdateLayout();
            var crop = avatarCrop ?? throw new InvalidOperationException("QA avatar: valid image did not open the crop modal. " + avatar.Error.Text);
            AvatarSmokeCheck(ModalShade.IsVisible && avatar.Error.Visibility == Visibility.Collapsed, "valid selection did not clear the previous inline error");
            AvatarSmokeCheck(crop.ZoomSlider.Minimum == 1 && crop.ZoomSlider.Maximum == 3 && crop.Zoom == 1, "crop zoom does not start at 1x with a 1x-3x range");
            // Moving the real slider, not setting Zoom directly, proves the slider's change
            // handler updates the crop.
            crop.ZoomSlider.Value = 3;
            AvatarSmokeCheck(Math.Abs(crop.Zoom - 3) < 0.001, "zoom slider did not update the crop");

            crop.Viewport.Focus();
            var startOffsetX = crop.OffsetX;
            AvatarSmokeKey(crop.Viewport, Key.Right, false);
            AvatarSmokeCheck(crop.OffsetX > startOffsetX, "arrow-key input did not pan the image");
            // 300 Right and Down presses are meant to be more than enough to reach the clamp, so
            // the offsets should sit exactly at the positive pan limits.
            for (var step = 0; step < 300; step++)
            {
                AvatarSmokeKey(crop.Viewport, Key.Right, false);
                AvatarSmokeKey(crop.Viewport, Key.Down, false);
            }
            // The limit is half of the scaled image size minus the viewport side. For example,
            // with BaseScale 1, Side 256 and zoom 3, the 384×256 source becomes 1152×768, giving
            // limitX (1152−256)/2 = 448 and limitY (768−256)/2 = 256.
            var limitX = (crop.Source.Width * crop.BaseScale * crop.Zoom - crop.Side) / 2;
            var limitY = (crop.Source.Height * crop.BaseScale * crop.Zoom - crop.Side) / 2;
            AvatarSmokeCheck(Math.Abs(crop.OffsetX - limitX) < 0.001 && Math.Abs(crop.OffsetY - limitY) < 0.001, "keyboard panning did not stop at the image bounds");
            // At the maximum positive offsets the image is pushed right and down, so the viewport
            // shows its top-left corner and the export should read shade 40.
            var topLeft = ExportAvatar(crop);
            AvatarSmokeExport(topLeft, 40, "top-left crop");
            // 600 steps, twice the earlier 300, drive the offsets from the positive limits to the
            // negative ones, exposing the bottom-right quadrant with shade 230.
            for (var step = 0; step < 600; step++)
            {
                AvatarSmokeKey(crop.Viewport, Key.Left, false);
                AvatarSmokeKey(crop.Viewport, Key.Up, false);
            }
            AvatarSmokeExport(ExportAvatar(crop), 230, "bottom-right crop");
            File.WriteAllBytes(Path.Combine(fixtures, "exported-top-left.webp"), topLeft);
            checks.Add("PASS: real crop slider and keyboard input, bounded panning, selected quadrant, 512 by 512 WebP export.");

            // Going back to zoom 1 before 1.5 re-clamps the offsets. Pressing Right and Down while
            // an offset is negative then brings both offsets to zero or above before the focus
            // test.
            crop.ZoomSlider.Value = 1;
            crop.ZoomSlider.Value = 1.5;
            while (crop.OffsetX < 0) AvatarSmokeKey(crop.Viewport, Key.Right, false);
            while (crop.OffsetY < 0) AvatarSmokeKey(crop.Viewport, Key.Down, false);
            AvatarSmokeCheck(crop.Viewport.Focus(), "crop viewport cannot receive keyboard focus");
            var focusTargets = new HashSet<IInputElement>();
            var cycled = false;
            // Sixteen Next moves are made from the current focus. Each focused element must lie
            // inside ModalCard. A repeated element marks a completed cycle, and at least three
            // distinct elements must be visited.
            for (var i = 0; i < 16; i++)
            {
                var focused = Keyboard.FocusedElement;
                AvatarSmokeCheck(focused is DependencyObject focusedNode && IsInside(focusedNode, ModalCard), "keyboard focus escaped the modal");
                if (focused is not null && !focusTargets.Add(focused)) cycled = true;
                if (focused is UIElement focusedElement)
                    focusedElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                else
                    ModalCard.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                await Task.Delay(5);
            }
            AvatarSmokeCheck(cycled && focusTargets.Count >= 3, "Tab navigation did not cycle through the crop controls");
            // Focusing an element behind the modal must be refused or redirected, so after the
            // short wait focus must still be inside ModalCard.
            AccountButton.Focus();
            await Task.Delay(30);
            AvatarSmokeCheck(Keyboard.FocusedElement is DependencyObject trapped && IsInside(trapped, ModalCard), "modal accepted focus on the underlying account button");
            checks.Add("PASS: crop focus cycle and prevention of focus escape to the background.");

            // The preview transform is captured before motion is turned off, so the check below
            // can prove that changing the preference does not reset the user's pan and zoom.
            var cropTransform = crop.Preview.RenderTransform.Value;
            preferences.Animations = false;
            ApplyMotionPreference();
            await Task.Delay(10);
            AvatarSmokeCheck(!MotionEnabled, "reduced-motion preference was ignored");
            AvatarSmokeCheck(!trigger.IsMouseOver && Math.Abs(avatar.Overlay.Opacity) < 0.001, "reduced motion exposed the avatar camera overlay at rest");
            AvatarSmokeCheck(crop.Preview.RenderTransform.Value == cropTransform, "reduced motion reset the user's crop transform");
            // Every card or tile that uses a TransformGroup must end with no vertical translation
            // and a scale of 1, so no entrance-animation offset remains once motion is off.
            foreach (var element in VisualElements(PageBody).Where(element => element.Tag is "card" or "tile"))
            {
                if (element.RenderTransform is not TransformGroup group) continue;
                foreach (var transform in group.Children)
                {
                    if (transform is TranslateTransform translate)
                        AvatarSmokeCheck(Math.Abs(translate.Y) < 0.001, "reduced motion retained card translation");
                    if (transform is ScaleTransform scale)
                        AvatarSmokeCheck(Math.Abs(scale.ScaleX - 1) < 0.001 && Math.Abs(scale.ScaleY - 1) < 0.001, "reduced motion retained card scaling");
                }
            }
            checks.Add("PASS: reduced motion leaves the camera overlay hidden and preserves the crop transform.");
            preferences.Animations = previousAnimations;

            await Capture(destination, "16-avatar-crop.png");
            // This is a real upload of the cropped export. The short wait gives the account data
            // time to refresh before the server's answer is read.
            await SaveAvatarCrop(crop);
            await Task.Delay(250);
            var savedProfile = client.Account?.profile;
            AvatarSmokeCheck(savedProfile is not null && savedProfile.tag == accountTag && !string.IsNullOrWhiteSpace(savedProfile.avatarUrl), "server did not confirm the uploaded avatar");
            // The flag is set only after the server confirms a non-empty URL, so finally tries
            // removal only when a photo really exists on the account.
            uploaded = true;
            // After a successful save, both the decoded preview and the encoded bytes must be
            // released, and the crop modal must be gone.
            AvatarSmokeCheck(!ModalShade.IsVisible && avatarCrop is null && crop.Preview.Source is null && crop.Encoded is null, "successful crop did not close and release its preview/export");
            await AvatarSmokeEventually(() => avatar.Photo.Source is not null, "uploaded avatar never appeared");
            AvatarSmokeCheck(avatar.Photo.Opacity > 0.99 && avatar.Initials.Text.Length > 0, "avatar ended in a blank or transparent state");
            AvatarSmokeCheck(ReferenceEquals(Keyboard.FocusedElement, trigger), "focus did not return to the avatar after save");
            // Every loaded 44-pixel visual of the same account, the sidebar avatar, must also pick
            // up the new photo. Each one is polled because the download arrives asynchronously.
            foreach (var reference in avatarVisuals)
            {
                if (reference.TryGetTarget(out var visual) && visual.Size == 44 && visual.Profile.tag == accountTag && visual.Frame.IsLoaded)
                    await AvatarSmokeEventually(() => visual.Photo.Source is not null, "sidebar did not receive the uploaded avatar");
            }
            await Capture(destination, "17-profile-avatar.png");
            checks.Add("PASS: real account upload, confirmed avatar download/crossfade, sidebar update and focus restoration.");

            // The confirmed photo is kept by reference so the next stages can prove that neither a
            // pending replacement nor a failed upload swaps it out.
            var confirmedPhoto = avatar.Photo.Source;
            trigger.Focus();
            await SelectAvatar(avatar, webpPath);
            await Task.Delay(300);
            var cancelledCrop = avatarCrop ?? throw new InvalidOperationException("QA avatar: replacement did not open a crop.");
            AvatarSmokeCheck(ReferenceEquals(avatar.Photo.Source, confirmedPhoto), "selecting a replacement discarded the confirmed photo");
            var confirmedUrl = client.Account!.profile.avatarUrl;
            // Four bytes that are not an image replace the export, so the server rejects the
            // upload. This exercises the real failure path without changing the stored avatar.
            cancelledCrop.Encoded = [0, 1, 2, 3];
            await SaveAvatarCrop(cancelledCrop);
            // After the rejection the modal must stay open and the upload must no longer be
            // running. The Save button must be enabled again and show the retry caption.
            AvatarSmokeCheck(ModalShade.IsVisible && !avatarUploading && cancelledCrop.Save.IsEnabled && cancelledCrop.Save.Content as string == "Spróbuj ponownie", "failed upload did not retain an enabled retry action");
            AvatarSmokeCheck(ReferenceEquals(avatar.Photo.Source, confirmedPhoto) && client.Account.profile.avatarUrl == confirmedUrl && cancelledCrop.Error.Text.Length > 0, "failed upload replaced the confirmed photo or omitted its inline error");
            AvatarSmokeCheck(avatar.Ring.Visibility == Visibility.Collapsed && avatar.UploadStatus.Visibility == Visibility.Collapsed, "failed upload retained a pending progress state");
            checks.Add("PASS: real API upload rejection keeps the confirmed photo and URL, reports inline error and enables retry.");

            // Escape is sent as a key-down, which should close the modal without saving, release
            // the replacement preview and return focus to the trigger.
            AvatarSmokeKey(cancelledCrop.Viewport, Key.Escape, true);
            await Task.Delay(250);
            AvatarSmokeCheck(!ModalShade.IsVisible && avatarCrop is null && cancelledCrop.Preview.Source is null, "Escape did not close and release the replacement crop");
            AvatarSmokeCheck(ReferenceEquals(avatar.Photo.Source, confirmedPhoto) && ReferenceEquals(Keyboard.FocusedElement, trigger), "cancel replaced the confirmed photo or lost return focus");
            checks.Add("PASS: replacement preview retains the confirmed photo; Escape cancels and disposes the crop.");

            // Removal goes through the same method a user triggers. The server must then report an
            // empty avatar URL for the same account before uploaded is cleared.
            await RemoveAvatarPhoto(avatar);
            await Task.Delay(250);
            var clearedProfile = client.Account?.profile;
            AvatarSmokeCheck(clearedProfile is not null && clearedProfile.tag == accountTag && string.IsNullOrEmpty(clearedProfile.avatarUrl), "server did not confirm avatar removal");
            uploaded = false;
            await AvatarSmokeEventually(() => avatar.Photo.Source is null, "removed photo remained visible");
            AvatarSmokeCheck(avatar.Initials.Text == AvatarInitials(client.Account!.profile.name) && avatar.Initials.IsVisible, "removal did not restore the user's initials");
            // The confirmed-photo cache must lose this account's entry, or a later render could
            // show the removed photo again.
            AvatarSmokeCheck(!lastAvatarByTag.ContainsKey(accountTag), "removal left a stale confirmed-photo cache entry");
            await Capture(destination, "18-profile-avatar-removed.png");
            checks.Add("PASS: real avatar removal, initials restored and confirmed-photo cache cleared.");
            // The summary is written only after every stage has passed, so the file's presence
            // means a full pass.
            File.WriteAllLines(Path.Combine(destination, "avatar-result.txt"), checks);
        }
        finally
        {
            preferences.Animations = previousAnimations;
            ApplyMotionPreference();
            // The modal is not closed while an upload is still running, which leaves an in-flight
            // save to finish on its own.
            if (ModalShade.IsVisible && !avatarUploading)
            {
                CloseModal(false);
                await Task.Delay(250);
            }
            // Cleanup removes the test photo only when it was uploaded and not yet removed, and
            // only while the same account is still signed in.
            if (uploaded && owner is not null && client.Account?.profile.tag == accountTag)
            {
                // Errors from this cleanup are dropped so that the exception from the failed
                // check, not the cleanup error, is what leaves the method.
                try
                {
                    await RemoveAvatarPhoto(owner);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Every assertion in the test ends here. A false condition throws with a shared prefix, which
    /// aborts the current stage and sends control to the finally block.
    /// </summary>
    private static void AvatarSmokeCheck(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("QA avatar: " + message);
    }
}
