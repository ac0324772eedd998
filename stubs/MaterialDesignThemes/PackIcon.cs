// Stand-in for MaterialDesignThemes (not served here): an icon slot. The icon art is missing, so
// it draws nothing; Kind names the icon and Foreground its colour.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(PackIcon), new PropertyMetadata(null));

    public string? Kind
    {
        get => (string?)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }
}
