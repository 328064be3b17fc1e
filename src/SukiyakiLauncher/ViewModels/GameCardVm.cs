/*
 * Presents one game definition as a launcher card. The constructor derives all accent brushes, the
 * title gradient and the glow from the game's accent colour once. Tone picks the status text and
 * dot colours, and the icon and banner bitmaps are loaded from asset URIs the first time they are
 * read.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using SukiyakiLauncher.Models;
using System;

namespace SukiyakiLauncher.ViewModels;

public partial class GameCardVm : ViewModelBase
{
    /// <summary>
    /// These are static, so every card shares one brush instance per tone colour.
    /// </summary>
    private static readonly IBrush MutedText   = new SolidColorBrush(Color.Parse("#6bf6f7f8")); // rgba(246,247,248,.42)
    private static readonly IBrush UpdateText  = new SolidColorBrush(Color.Parse("#4fb3f6"));
    private static readonly IBrush RunningText = new SolidColorBrush(Color.Parse("#a7f3d0"));   // emerald-200
    private static readonly IBrush UpdateDot   = new SolidColorBrush(Color.Parse("#008fec"));
    private static readonly IBrush RunningDot  = new SolidColorBrush(Color.Parse("#34d399"));

    /// <summary>
    /// Each attribute raises a change notification for a property computed from Tone; without them,
    /// bindings to StatusBrush, DotBrush and ShowDot would keep showing stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusBrush))]
    [NotifyPropertyChangedFor(nameof(DotBrush))]
    [NotifyPropertyChangedFor(nameof(ShowDot))]
    private CardTone _tone;

    [ObservableProperty]
    private bool _isSelected;

    private Bitmap _icon;
    private Bitmap _banner;
    /// <summary>
    /// These flags tell "not tried yet" apart from "tried and got null", so a missing asset is not
    /// reopened on every read.
    /// </summary>
    private bool _iconTried;
    private bool _bannerTried;

    public GameDefinition Game { get; }
    public string DisplayName => Game.DisplayName;
    public string Tagline => Game.Tagline;
    public bool HasTagline => Game.Tagline.Length > 0;
    public string BadgeText => Game.Badge.ToUpperInvariant();
    public bool HasBadge => Game.Badge.Length > 0;

    [ObservableProperty] private string _statusLine = "…";

    public GameCardVm(GameDefinition game)
    {
        Game = game;

        // An unparsable accent string falls back to the same blue as UpdateDot.
        Color accent = Color.TryParse(game.Accent, out Color c) ? c : Color.Parse("#008fec");
        AccentBrush = new SolidColorBrush(accent);
        AccentSoftBrush = new SolidColorBrush(WithAlpha(accent, 26));        // /.10
        AccentLineBrush = new SolidColorBrush(WithAlpha(accent, 82));        // /.32
        AccentTextBrush = new SolidColorBrush(Lighten(accent, 0.35));        // accent pulled toward white

        // Display name: near-white, then the accent on the back half.
        var title = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        // The fill stays near-white up to 35% along the diagonal, then blends into the lightened
        // accent at the far corner.
        title.GradientStops.Add(new GradientStop(Color.Parse("#f6f7f8"), 0.35));
        title.GradientStops.Add(new GradientStop(Lighten(accent, 0.25), 1.0));
        TitleBrush = title;

        TitleGlow = new DropShadowEffect
        {
            Color = accent,
            BlurRadius = 32,
            OffsetX = 0,
            OffsetY = 0,
            Opacity = 0.32
        };
    }

    // Accent brushes used across the cards -------------------------------------
    public IBrush AccentBrush { get; }
    public IBrush AccentSoftBrush { get; }
    public IBrush AccentLineBrush { get; }
    public IBrush AccentTextBrush { get; }
    public IBrush TitleBrush { get; }
    public IEffect TitleGlow { get; }

    public IBrush StatusBrush => Tone switch
    {
        CardTone.Update => UpdateText,
        CardTone.Running => RunningText,
        _ => MutedText
    };

    public IBrush DotBrush => Tone switch
    {
        CardTone.Update => UpdateDot,
        CardTone.Running => RunningDot,
        _ => null
    };

    /// <summary>
    /// For Neutral the dot is hidden, which matches DotBrush returning null in that case.
    /// </summary>
    public bool ShowDot => Tone != CardTone.Neutral;

    // Artwork: loaded once on first access; null when the asset is missing.
    public Bitmap Icon => _iconTried ? _icon : (_iconTried = true, _icon = Load(Game.IconAsset)).Item2;
    public Bitmap Banner => _bannerTried ? _banner : (_bannerTried = true, _banner = Load(Game.BannerAsset)).Item2;

    private static Bitmap Load(string uri)
    {
        if (string.IsNullOrEmpty(uri)) return null;
        // Any exception here, such as a malformed URI, a missing asset or an undecodable image,
        // yields null.
        try { return new Bitmap(AssetLoader.Open(new Uri(uri))); }
        catch { return null; }
    }

    private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    /// <summary>
    /// Moves each channel a fraction t of the way toward 255, and the byte cast truncates. For
    /// example, the fallback (0,143,236) with t=0.35 gives 0+255×0.35=89.25→89,
    /// 143+112×0.35=182.2→182 and 236+19×0.35=242.65→242.
    /// </summary>
    private static Color Lighten(Color c, double t) =>
        Color.FromRgb(
            (byte)(c.R + (255 - c.R) * t),
            (byte)(c.G + (255 - c.G) * t),
            (byte)(c.B + (255 - c.B) * t));
}
