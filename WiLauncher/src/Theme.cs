/*
 * Reads the window's theme. Brushes and colours are the application resources of App.xaml, looked
 * up by key. Shadows are built fresh for each call, because the motion code tweens an element's
 * shadow in place. Icons are single stroked paths drawn on a 24-unit grid and scaled to the asked
 * size. The extension methods let builders set a theme reference, a margin or anything else and
 * keep chaining on the same element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WiLauncher;

internal static class Theme
{
    /// <summary>
    /// Blur radius, shadow depth and opacity for each shadow token, from the smallest lift to the
    /// modal dialog.
    /// </summary>
    private static readonly Dictionary<string, (double Blur, double Depth, double Opacity)> shadows = new()
    {
        ["Sm"] = (4, 1, .06), ["Md"] = (10, 2, .08), ["Lg"] = (18, 4, .08), ["Xl"] = (28, 8, .12),
        ["Modal"] = (40, 12, .18), ["Cta"] = (12, 3, .18), ["CtaHover"] = (18, 5, .24)
    };

    private static readonly Dictionary<string, string> icons = new()
    {
        ["camera"] = "M4 8h3l2-3h6l2 3h3v11H4z M8.5 13a3.5 3.5 0 1 0 7 0a3.5 3.5 0 1 0 -7 0",
        ["trash"] = "M4 7h16 M9 7V4h6v3 M6 7l1 13h10l1-13 M10 11v6 M14 11v6",
        ["more"] = "M12 5h.01 M12 12h.01 M12 19h.01",
        ["ellipsis"] = "M5 12h.01 M12 12h.01 M19 12h.01",
        ["download"] = "M12 4v11 M7 10l5 5 5-5 M5 20h14",
        ["close"] = "M6 6l12 12 M18 6L6 18",
        ["info"] = "M3 12a9 9 0 1 0 18 0a9 9 0 1 0 -18 0 M12 11v5 M12 8h.01",
        ["users"] = "M3 20c0-3 3-5 6-5s6 2 6 5 M5.5 8.5a3.5 3.5 0 1 0 7 0a3.5 3.5 0 1 0 -7 0 M16 5.5a3.5 3.5 0 0 1 0 6.5 M18 15c2 .5 3 2.5 3 5",
        ["history"] = "M3 12a9 9 0 1 0 3-6.7 M3 4v4h4 M12 8v4l3 2",
        ["bot"] = "M5 9h14v10H5z M12 5v4 M9 14h.01 M15 14h.01 M12 4h.01",
        ["folder"] = "M3 6h6l2 2h10v11H3z",
        ["settings"] = "M9 12a3 3 0 1 0 6 0a3 3 0 1 0 -6 0 M12 2v3 M12 19v3 M2 12h3 M19 12h3 M4.9 4.9l2.1 2.1 M17 17l2.1 2.1 M4.9 19.1L7 17 M17 7l2.1-2.1",
        ["chevron-right"] = "M9 6l6 6-6 6",
        ["check"] = "M5 12l5 5L20 7",
        ["circle"] = "M3 12a9 9 0 1 0 18 0a9 9 0 1 0 -18 0",
        ["trending-up"] = "M3 17l6-6 4 4 8-8 M15 7h6v6",
        ["user-round"] = "M8 8a4 4 0 1 0 8 0a4 4 0 1 0 -8 0 M4 21c0-4 4-6 8-6s8 2 8 6"
    };

    public static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    public static Color Color(string key) => ((SolidColorBrush)Brush(key)).Color;

    public static DropShadowEffect Shadow(string token)
    {
        var (blur, depth, opacity) = shadows[token];
        return new DropShadowEffect { Color = Colors.Black, Direction = 270, BlurRadius = blur, ShadowDepth = depth, Opacity = opacity };
    }

    /// <summary>
    /// The viewbox scales the 24-unit drawing and its 2-unit stroke together, so every size keeps
    /// the same proportions. Without a brush the icon takes the Ink colour.
    /// </summary>
    public static FrameworkElement Icon(string name, double size, Brush? brush = null) => new Viewbox
    {
        Width = size, Height = size, IsHitTestVisible = false,
        Child = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(icons[name]), Width = 24, Height = 24, Stroke = brush ?? Brush("Ink"), StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round
        }
    };
}

internal static class ThemeExtensions
{
    /// <summary>Binds the property to a theme resource, so a theme change reaches it too.</summary>
    public static T Brush<T>(this T element, DependencyProperty property, string key) where T : FrameworkElement
    {
        element.SetResourceReference(property, key);
        return element;
    }

    public static T Margin<T>(this T element, double left, double top, double right, double bottom) where T : FrameworkElement
    {
        element.Margin = new Thickness(left, top, right, bottom);
        return element;
    }

    public static T Configure<T>(this T element, Action<T> configure)
    {
        configure(element);
        return element;
    }
}
