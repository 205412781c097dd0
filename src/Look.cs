using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Draredex.Launcher;

/// <summary>The launcher's palette, type and art: deep space, white type, a violet plasma accent.</summary>
public static class Look
{
    public static readonly Color Void = Color.Parse("#070A14");
    public static readonly Color Text = Color.Parse("#EEF1F8");
    public static readonly Color Muted = Color.Parse("#A3ACC2");
    public static readonly Color Faint = Color.Parse("#687290");
    public static readonly Color Plasma = Color.Parse("#7A4BFF");
    public static readonly Color PlasmaDeep = Color.Parse("#3A2380");
    public static readonly Color PlasmaGlow = Color.Parse("#A88BFF");
    public static readonly Color Edge = Color.Parse("#26FFFFFF");
    public static readonly Color Glass = Color.Parse("#B30C1020");
    public static readonly Color Ok = Color.Parse("#3DDC97");

    public static IBrush B(Color c) => new SolidColorBrush(c);

    /// <summary>Geist and Geist Mono, bundled under Assets/Fonts.</summary>
    public static readonly FontFamily Font = new("avares://Draredex/Assets/Fonts#Geist");
    public static readonly FontFamily Mono = new("avares://Draredex/Assets/Fonts#Geist Mono");

    /// <summary>The sidebar figures as path data on a 24×24 grid, drawn as strokes.</summary>
    public static readonly Dictionary<string, string> Icon = new()
    {
        ["play"] = "M8 5 L19 12 L8 19 Z",
        ["servers"] = "M4 4 H20 V10 H4 Z M4 14 H20 V20 H4 Z M7 7 H8 M7 17 H8",
        ["host"] = "M3 4 H21 V16 H3 Z M8 20 H16 M12 16 V20",
        ["settings"] = "M4 6 H20 M4 12 H20 M4 18 H20 M9 4 V8 M15 10 V14 M7 16 V20",
    };

    public static Bitmap Img(string name) => new(AssetLoader.Open(new Uri("avares://Draredex/Assets/" + name)));
}
