// Stand-in for MaterialDesignThemes (not served here): the attached properties ObsaRex sets. They
// hold their values; without the Material Design templates nothing draws them.
using System.Windows;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf;

public enum Elevation
{
    Dp0
}

public static class HintAssist
{
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null));

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);
    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);
}

public static class TextFieldAssist
{
    public static readonly DependencyProperty HasClearButtonProperty =
        DependencyProperty.RegisterAttached("HasClearButton", typeof(bool), typeof(TextFieldAssist), new PropertyMetadata(false));

    public static void SetHasClearButton(DependencyObject element, bool value) => element.SetValue(HasClearButtonProperty, value);
    public static bool GetHasClearButton(DependencyObject element) => (bool)element.GetValue(HasClearButtonProperty);
}

public static class ElevationAssist
{
    public static readonly DependencyProperty ElevationProperty =
        DependencyProperty.RegisterAttached("Elevation", typeof(Elevation), typeof(ElevationAssist), new PropertyMetadata(Elevation.Dp0));

    public static void SetElevation(DependencyObject element, Elevation value) => element.SetValue(ElevationProperty, value);
    public static Elevation GetElevation(DependencyObject element) => (Elevation)element.GetValue(ElevationProperty);
}

/// <summary>
/// Only its close command: a dialog hosted in a DialogHost asks it to close through this command.
/// </summary>
public static class DialogHost
{
    public static readonly RoutedCommand CloseDialogCommand = new(nameof(CloseDialogCommand), typeof(DialogHost));
}
