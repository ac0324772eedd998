/*
 * Recolours already-built WPF windows and controls to the palette chosen by CurrentThemeId. The
 * code matches hard-coded brush colours rather than styles or names. ApplyTheme first publishes
 * palette brushes as resources on the root. Unless the palette is classic, it then recolours the
 * window and walks the tree through ApplyRecursive, which hands each node to StyleNode. StyleNode
 * swaps only solid brushes whose "#AARRGGBB" text appears in the known-colour sets, so other
 * colours are left alone. The brush helpers return frozen brushes that GetPalette,
 * UnicodeFlowDocumentBuilder and the walk all reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace ObsaRex.Services
{
    public static class ThemeService
    {
        /// <summary>
        /// Read by GetPalette whenever no theme id is passed, including every ApplyTheme call, so
        /// it must be set before ApplyTheme runs for the new palette to take effect.
        /// </summary>
        public static string CurrentThemeId { get; set; } = "RoyalBrown";

        /// <summary>
        /// Entries carry the alpha prefix because they are compared with Color.ToString(), which
        /// yields eight-digit "#AARRGGBB" text; the comparer ignores case. A solid Border
        /// background found here becomes a header gradient.
        /// </summary>
        private static readonly HashSet<string> KnownHeaderHexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "#FF1E3A8A", "#FF1565C0", "#FF0284C7", "#FF1976D2", "#FF2E7D32", "#FF1B5E20",
            "#FF0F4C5C", "#FF0C2B5E", "#FF4A148C", "#FF6A1B9A", "#FF00695C", "#FF37474F"
        };

        /// <summary>
        /// Solid button backgrounds found here turn into filled accent buttons. Border colours
        /// found here on transparent buttons turn into outlined accent buttons.
        /// </summary>
        private static readonly HashSet<string> KnownActionButtonHexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "#FF1E3A8A", "#FF1565C0", "#FF0284C7", "#FF1976D2", "#FF2E7D32", "#FF388E3C",
            "#FF1B5E20", "#FF0F4C5C", "#FF0C2B5E", "#FF4A148C", "#FF1D4ED8", "#FF0288D1",
            "#FFE91E63", "#FFC2185B", "#FFB91C1C", "#FFD81B60", "#FFFF8F00"
        };

        /// <summary>
        /// Only a window whose solid background is in this set gets the palette's WindowBg, so any
        /// other window colour is kept.
        /// </summary>
        private static readonly HashSet<string> KnownLightWindowHexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "#FFF8FAFC", "#FFF5F5F5", "#FFF8F9FA", "#FFFAFAFA", "#FFFFFFFF", "#FFF0F2F5"
        };

        /// <summary>
        /// A null, empty or whitespace id falls back to CurrentThemeId. Any id other than the two
        /// named cases, including an unknown one, yields the RoyalBrown palette. A new ThemePalette
        /// is built on every call.
        /// </summary>
        public static ThemePalette GetPalette(string themeId = null)
        {
            string id = string.IsNullOrWhiteSpace(themeId) ? CurrentThemeId : themeId;
            return id switch
            {
                "TealOcean" => new ThemePalette
                {
                    Id = "TealOcean",
                    WindowBg = "#EBF2F7", CardBg = "#FFFFFF", CardBorder = "#CBD5E1",
                    HeaderStart = "#0B2C3D", HeaderEnd = "#092331", HeaderBorder = "#D4AF37",
                    HeaderIconBg = "#0F4C5C", HeaderText = "#FFFFFF", HeaderSubText = "#BAE6FD",
                    AccentPrimary = "#0F4C5C", AccentSecondary = "#0284C7",
                    TextPrimary = "#0F172A", TextSecondary = "#334155",
                    ReaderToolbarBg = "#E2EEF5", ReaderPageBg = "#FFFFFF"
                },
                "EmeraldMosque" => new ThemePalette
                {
                    Id = "EmeraldMosque",
                    WindowBg = "#F5F6F0", CardBg = "#FFFFFF", CardBorder = "#E2D9C5",
                    HeaderStart = "#0C2B5E", HeaderEnd = "#0B2249", HeaderBorder = "#D4AF37",
                    HeaderIconBg = "#15437E", HeaderText = "#FFFFFF", HeaderSubText = "#BFDBFE",
                    AccentPrimary = "#15437E", AccentSecondary = "#1B5E20",
                    TextPrimary = "#1E293B", TextSecondary = "#374151",
                    ReaderToolbarBg = "#EBF0F7", ReaderPageBg = "#FFFFFF"
                },
                _ => new ThemePalette
                {
                    Id = "RoyalBrown",
                    WindowBg = "#F7F1E5", CardBg = "#FFFDF9", CardBorder = "#DECBA8",
                    HeaderStart = "#3B2114", HeaderEnd = "#2A160C", HeaderBorder = "#D4AF37",
                    HeaderIconBg = "#5C341E", HeaderText = "#FEF3C7", HeaderSubText = "#E6D2B5",
                    AccentPrimary = "#5C341E", AccentSecondary = "#B45309",
                    TextPrimary = "#2C1810", TextSecondary = "#5C4033",
                    ReaderToolbarBg = "#EFE6D5", ReaderPageBg = "#FFFDF9"
                }
            };
        }

        /// <summary>
        /// ColorConverter accepts "#RRGGBB" as well as "#AARRGGBB" and throws on text it cannot
        /// parse, so palette values must be valid colour strings.
        /// </summary>
        public static Color HexColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        public static SolidColorBrush HexBrush(string hex)
        {
            var brush = new SolidColorBrush(HexColor(hex));
            // Freezing makes the brush read-only, so it can be assigned to many elements and used
            // from other threads.
            brush.Freeze();
            return brush;
        }

        public static LinearGradientBrush HeaderGradient(ThemePalette p)
        {
            // The start and end points are relative to the painted area, so (0,0) to (1,0) runs
            // the gradient horizontally from HeaderStart to HeaderEnd.
            var brush = new LinearGradientBrush(
                HexColor(p.HeaderStart),
                HexColor(p.HeaderEnd),
                new Point(0, 0),
                new Point(1, 0));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A null root is ignored. The resource brushes are set on any FrameworkElement root even
        /// for a classic palette, so XAML that references these keys gets the theme colours either
        /// way.
        /// </summary>
        public static void ApplyTheme(DependencyObject root)
        {
            if (root == null)
            {
                return;
            }

            ThemePalette p = GetPalette();

            if (root is FrameworkElement fw)
            {
                fw.Resources["ThemeActionBg"] = HexBrush(p.AccentPrimary);
                fw.Resources["ThemeActionFg"] = HexBrush(p.HeaderText);
                fw.Resources["ThemeCardBg"] = HexBrush(p.CardBg);
                fw.Resources["ThemeCardBorder"] = HexBrush(p.CardBorder);
                fw.Resources["ThemeTextPrimary"] = HexBrush(p.TextPrimary);
                fw.Resources["ThemeTextSecondary"] = HexBrush(p.TextSecondary);
            }

            // For a classic palette, everything after the resources is skipped: no window
            // recolouring and no tree walk.
            if (p.IsClassic)
            {
                return;
            }

            if (root is Window window)
            {
                if (window.Background is SolidColorBrush wb && KnownLightWindowHexes.Contains(wb.Color.ToString()))
                {
                    window.Background = HexBrush(p.WindowBg);
                }

                // Setting the inherited TextElement.Foreground on the window lets text without its
                // own Foreground pick up TextPrimary.
                window.SetValue(TextElement.ForegroundProperty, HexBrush(p.TextPrimary));
            }

            ApplyRecursive(root, p);
        }

        /// <summary>
        /// StyleNode runs on children only and never on the node passed in, so the root given to
        /// ApplyTheme is not restyled itself.
        /// </summary>
        private static void ApplyRecursive(DependencyObject parent, ThemePalette p)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            // A node with no visual children may not have built its template yet. Its logical
            // children are walked instead, so content inside it is still reached.
            if (count == 0 && parent is FrameworkElement fe)
            {
                foreach (object child in LogicalTreeHelper.GetChildren(fe))
                {
                    if (child is DependencyObject dep)
                    {
                        StyleNode(dep, p);
                        ApplyRecursive(dep, p);
                    }
                }
                return;
            }

            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                StyleNode(child, p);
                ApplyRecursive(child, p);
            }
        }

        private static void StyleNode(DependencyObject obj, ThemePalette p)
        {
            // Shadows are stripped from every Border, whatever its colour. The background swaps
            // below happen only for solid brushes whose colour is listed.
            if (obj is Border border)
            {
                if (border.Effect != null)
                {
                    border.Effect = null;
                }

                if (border.Background is SolidColorBrush bb)
                {
                    string hex = bb.Color.ToString();
                    if (KnownHeaderHexes.Contains(hex))
                    {
                        border.Background = HeaderGradient(p);
                        border.BorderBrush = HexBrush(p.HeaderBorder);
                        // Only a 2-unit bottom edge is drawn in HeaderBorder, to separate the
                        // header from the content below.
                        border.BorderThickness = new Thickness(0, 0, 0, 2);
                    }
                    else if (hex.Equals("#FFFFFFFF", StringComparison.OrdinalIgnoreCase) ||
                             hex.Equals("#FFF8FAFC", StringComparison.OrdinalIgnoreCase))
                    {
                        border.Background = HexBrush(p.CardBg);
                        // The card border is replaced only when it is one of these four colours,
                        // so a deliberately coloured outline on a card is kept.
                        if (border.BorderBrush is SolidColorBrush bs &&
                            (bs.Color.ToString().Equals("#FFE2E8F0", StringComparison.OrdinalIgnoreCase) ||
                             bs.Color.ToString().Equals("#FFCBD5E1", StringComparison.OrdinalIgnoreCase) ||
                             bs.Color.ToString().Equals("#FFE5E7EB", StringComparison.OrdinalIgnoreCase) ||
                             bs.Color.ToString().Equals("#FFE0E0E0", StringComparison.OrdinalIgnoreCase)))
                        {
                            border.BorderBrush = HexBrush(p.CardBorder);
                        }
                    }
                    else if (hex.Equals("#FFF1F5F9", StringComparison.OrdinalIgnoreCase) ||
                             hex.Equals("#FFF0F2F5", StringComparison.OrdinalIgnoreCase))
                    {
                        border.Background = HexBrush(p.ReaderToolbarBg);
                        border.BorderBrush = HexBrush(p.CardBorder);
                    }
                }
            }
            else if (obj is Button button)
            {
                if (button.Effect != null)
                {
                    button.Effect = null;
                }

                // Elevation is forced to Dp0 so buttons get no material shadow, matching the
                // removed Effect.
                ElevationAssist.SetElevation(button, Elevation.Dp0);

                if (button.Background is SolidColorBrush bb)
                {
                    string hex = bb.Color.ToString();
                    if (KnownActionButtonHexes.Contains(hex))
                    {
                        button.Background = HexBrush(p.AccentPrimary);
                        button.BorderBrush = HexBrush(p.HeaderBorder);
                        var fg = HexBrush(p.HeaderText);
                        button.Foreground = fg;
                        // A TextBlock or PackIcon inside the content may hold its own Foreground,
                        // which would override the value inherited from the button, so these are
                        // recoloured directly.
                        SetButtonContentForeground(button.Content, fg);
                    }
                    else if (bb.Color.A == 0 && button.BorderBrush is SolidColorBrush bborder &&
                             KnownActionButtonHexes.Contains(bborder.Color.ToString()))
                    {
                        button.BorderBrush = HexBrush(p.AccentPrimary);
                        button.Foreground = HexBrush(p.AccentPrimary);
                    }
                }
            }
        }

        /// <summary>
        /// Only a TextBlock, or Panels holding TextBlocks, PackIcons or further Panels, are
        /// recoloured. Any other content type is left as it is.
        /// </summary>
        private static void SetButtonContentForeground(object content, Brush fg)
        {
            if (content is TextBlock tb)
            {
                tb.Foreground = fg;
            }
            else if (content is Panel panel)
            {
                foreach (object child in panel.Children)
                {
                    if (child is TextBlock ctb)
                    {
                        ctb.Foreground = fg;
                    }
                    else if (child is PackIcon pi)
                    {
                        pi.Foreground = fg;
                    }
                    else if (child is Panel nested)
                    {
                        SetButtonContentForeground(nested, fg);
                    }
                }
            }
        }
    }
}
