/*
 * Gives the WPF controls one look: shared brushes, wrapped labels and white or gradient buttons.
 * Apply styles a container with font, colors and right-to-left flow, and adds an implicit Button
 * style to its resources. Buttons placed inside that container then get the rounded template,
 * which reads their Padding, Background and BorderBrush.
 */
namespace ZalmeZa;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.IO;

internal static class Theme
{
    /// <summary>
    /// Throws if the string is not a valid color; each call returns a new, unfrozen brush.
    /// </summary>
    public static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// Builds a new horizontal gradient on every access, because the angle 0 runs the colors left
    /// to right.
    /// </summary>
    public static Brush Gradient => new LinearGradientBrush(Brush("#5548F5").Color, Brush("#7B50FF").Color, 0);
    public static TextBlock Label(string text, double size = 14) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Brush("#20265C"),
        Margin = new Thickness(4),
        TextWrapping = TextWrapping.Wrap
    };

    public static Button Button(string title, bool primary = false)
    {
        var button = new Button
        {
            Content = title,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(3),
            Foreground = primary ? Brushes.White : Brush("#20265C"),
            Background = primary ? Gradient : Brushes.White,
            BorderBrush = Brush("#E3E2F1")
        };
        return button;
    }

    /// <summary>
    /// The stretched TextBlock fills the button's width, so its centered alignment centers wrapped
    /// or long titles within the whole button.
    /// </summary>
    public static Button CenteredButton(string title)
    {
        var button = Button(title);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Content = new TextBlock { Text = title, TextAlignment = TextAlignment.Center };
        return button;
    }

    public static void Apply(Control control)
    {
        string fontPath = Path.Combine(
            Path.GetDirectoryName(typeof(Theme).Assembly.Location),
            "Fonts");
        // The trailing separator makes the Uri a folder base. "./#IRANSans, Segoe UI" asks for
        // IRANSans from that folder, and Segoe UI is used if that font is not found there.
        control.FontFamily = Directory.Exists(fontPath)
            ? new FontFamily(new Uri(fontPath + Path.DirectorySeparatorChar), "./#IRANSans, Segoe UI")
            : new FontFamily("Segoe UI");
        control.FontSize = 14;
        control.FlowDirection = FlowDirection.RightToLeft;
        control.Background = Brush("#F6F7FB");
        control.Foreground = Brush("#20265C");
        // Keyed by type, this style applies to every Button under the control with no explicit
        // Style. It draws a rounded border that highlights on hover, thickens on keyboard focus
        // and fades when disabled.
        control.Resources[typeof(Button)] = XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border Name='box' Padding='{TemplateBinding Padding}' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='10'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='#6052FF'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='#6052FF'/><Setter TargetName='box' Property='BorderThickness' Value='2'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.55'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
    }
}
