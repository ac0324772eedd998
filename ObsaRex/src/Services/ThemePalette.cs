/*
 * Holds one theme's colors as hex strings, with defaults that form the "RoyalBrown" palette.
 */
using System.Windows;
using System.Windows.Media.Effects;
using MaterialDesignThemes.Wpf;

namespace ObsaRex.Services;

/// <summary>Immutable color set for one UI theme.</summary>
public class ThemePalette
{
    /// <summary>Legacy Maktaba Classic look (Office-style ribbon, bright blue accent).</summary>
    public bool IsClassic => false;

    /// <summary>
    /// Every property is init-only, so a different palette is built with an object initializer, and
    /// any property left unset keeps the value shown here; colors use the "#RRGGBB" form.
    /// </summary>
    public string Id { get; init; } = "RoyalBrown";
    public string WindowBg { get; init; } = "#F7F1E5";
    public string CardBg { get; init; } = "#FFFDF9";
    public string CardBorder { get; init; } = "#DECBA8";
    public string HeaderStart { get; init; } = "#3B2114";
    public string HeaderEnd { get; init; } = "#2A160C";
    public string HeaderBorder { get; init; } = "#D4AF37";
    public string HeaderIconBg { get; init; } = "#5C341E";
    public string HeaderText { get; init; } = "#FEF3C7";
    public string HeaderSubText { get; init; } = "#E6D2B5";
    public string AccentPrimary { get; init; } = "#6D3B1E";
    public string AccentSecondary { get; init; } = "#B45309";
    public string TextPrimary { get; init; } = "#2C1810";
    public string TextSecondary { get; init; } = "#5C4033";
    public string ReaderToolbarBg { get; init; } = "#EFE6D5";
    public string ReaderPageBg { get; init; } = "#FFFDF9";
}
