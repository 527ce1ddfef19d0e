/*
 * Holds the window's static hero artwork, a builder for stat cells, and the private state classes
 * that the rest of the window works with. These cover avatar pictures and their crop sessions,
 * hero scene transforms, counter and background motion, activity entries, user settings and
 * self-update fixture info. The launcher update predicates combine the checking and preparing
 * flags with the current update phase to decide which state the updater shows.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using WiLauncher.Core;
using WiLauncher;
using PribeTec.Core;

namespace WiLauncher;

public partial class MainWindow : Window
{
    // One source shared by every window.
    private static readonly Lazy<BitmapSource> heroCityBitmap = new(() =>
    {
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad reads the whole resource during EndInit, so the bitmap holds no open stream
        // afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri("pack://application:,,,/Assets/library-board-0.1.4.png", UriKind.Absolute);
        image.EndInit();
        // A frozen bitmap is immutable and can be used from any thread, which lets one static
        // instance be shared by every window.
        image.Freeze();
        return image;
    });

    // Game-specific poster.
    private static readonly Lazy<BitmapSource> heroGameLogoBitmap = new(() =>
    {
        BitmapImage image = new();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri("pack://application:,,,/Assets/wigopoly-logo.png", UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    });

    // One stat row's body: a small caption over its value.
    internal static StackPanel StatCell(out TextBlock label, out TextBlock value, string caption)
    {
        StackPanel cell = new() { Margin = new Thickness(0, 0, 8, 0) };
        label = Text(caption, 10d, "Ink3");
        // The value starts as a dash until real data is set.
        value = Text("—", 14d, "Ink2", FontWeights.SemiBold);
        value.Margin = new Thickness(0, 3, 0, 0);
        // Tabular numerals give every digit the same width, so a changing number doesn't make the
        // text jitter.
        System.Windows.Documents.Typography.SetNumeralAlignment(value, FontNumeralAlignment.Tabular);
        cell.Children.Add(label);
        cell.Children.Add(value);
        return cell;
    }

    private sealed class AvatarVisual
    {
        public required PublicProfile Profile;
        public required Grid Picture;
        public required Image Photo;
        public required TextBlock Initials;
        public required Border Frame;
        public required TextBlock Error;
        public Button? Trigger;
        public TextBlock? UploadStatus;
        public System.Windows.Shapes.Path? Ring;
        public Button? Retry;
        public Border? Overlay;
        public int Epoch;
        public string Url = "\0";
        public double Size;
    }

    private bool LauncherShowsCurrent() => !launcherChecking && launcherUpdatePhase is LauncherUpdatePhase.Current;
    private bool LauncherShowsAvailable() => !launcherChecking && launcherUpdatePhase is LauncherUpdatePhase.Available;
    private bool LauncherShowsCheckFailed() => !launcherChecking && launcherUpdatePhase is LauncherUpdatePhase.Failed;
    /// <summary>
    /// Unlike the check predicates, this one tests the preparing flag, so a failure counts as a
    /// prepare failure only once no preparation is running.
    /// </summary>
    private bool LauncherShowsPrepareFailed() => !launcherPreparing && launcherUpdatePhase is LauncherUpdatePhase.Failed;
    /// <summary>
    /// The transfer shows only during the download stage and only after 2,097,152 bytes (2 MiB)
    /// have arrived, so a short download never shows it.
    /// </summary>
    private bool LauncherShowsTransfer() => launcherPreparing && launcherTransfer?.Stage == "download"
                                           && launcherTransfer.BytesReceived >= 2_097_152L;
    /// <summary>
    /// Checking and installing are both blocked while a preparation runs.
    /// </summary>
    private bool LauncherCanCheck() => !launcherPreparing;
    private bool LauncherCanInstall() => !launcherPreparing;

    private sealed class AvatarCrop : IDisposable
    {
        public required SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> Source;
        public required AvatarVisual Owner;
        public required Image Preview;
        public required Grid Viewport;
        public required TextBlock Error;
        public required Slider ZoomSlider;
        public required Button Save;
        /// <summary>
        /// A new crop starts unzoomed and centred, on a 280-unit square.
        /// </summary>
        public double Zoom = 1, OffsetX, OffsetY, Side = 280;
        public bool Dragging;
        public double DragX, DragY;
        public byte[]? Encoded;

        /// <summary>
        /// The larger ratio makes the image cover the square on both axes; a 560×280 source with
        /// Side 280 gives max(0.5, 1) = 1, so the height fills 280 and the width overflows to 560.
        /// </summary>
        public double BaseScale => Math.Max(Side / Source.Width, Side / Source.Height);

        public void Dispose()
        {
            // Disposes the ImageSharp pixel buffer, then drops the preview and encoded bytes so
            // neither keeps the crop alive.
            Source.Dispose();
            Preview.Source = null;
            Encoded = null;
        }
    }

    private sealed class HeroScene
    {
        public required FrameworkElement View;
        public required FrameworkElement Surface;
        public required Image Artwork;
        /// <summary>
        /// Each transform is created once per scene and is never replaced, only changed; the scale
        /// starts at identity.
        /// </summary>
        public readonly TranslateTransform Offset = new();
        public readonly ScaleTransform Scale = new(1d, 1d);
        public bool Running;
        public bool HandlersAttached;
        public int MotionEpoch;
    }

    private sealed class CounterMotion
    {
        public int Epoch;
        public bool Skeleton;
        public string Requested = "";
    }

    private sealed class BackgroundMotion
    {
        public int Epoch;
    }

    private sealed record ActivityEntry(DateTimeOffset Time, string Message, bool Error);

    public sealed class Settings
    {
        /// <summary>
        /// A newly constructed instance has all three options enabled.
        /// </summary>
        public bool AutoUpdate { get; set; } = true;
        public bool CheckLauncherUpdates { get; set; } = true;
        public bool Animations { get; set; } = true;
    }

    private sealed record SelfUpdateFixtureInfo(string Kind, string Token, string PackageVersion,
        string CurrentVersion, long Bytes, string Sha256, int Pid);
}
