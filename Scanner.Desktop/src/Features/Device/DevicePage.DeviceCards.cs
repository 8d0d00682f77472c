/*
 * Builds the Avalonia controls that show devices and recent entries. Each card is a StackPanel of
 * wrapping TextBlocks whose text comes from a compiled binding run through a converter. Secondary
 * lines take their brush from a resource lookup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Scanner.Desktop.Features.Settings;
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Features.Device;

public partial class DevicePage : UserControl
{
    /// <summary>
    /// Looked up with GetResourceObservable, so secondary text picks up a new brush whenever the
    /// resource changes, such as on a theme switch.
    /// </summary>
    private const string SecondaryTextBrushKey = "TextFillColorSecondaryBrush";

    private static Panel CreateDevicesPanel()
    {
        // Cards flow in a row and wrap onto the next line when the width runs out.
        return new WrapPanel();
    }

    private static Control CreateDeviceCard()
    {
        var panel = new StackPanel
        {
            Spacing = 5,
            Margin = new Thickness(8, 10, 8, 10)
        };

        var name = new TextBlock();
        panel.Children.Add(name);
        // The CompiledBinding has no path, so it binds the whole DataContext and the converter
        // receives the item itself.
        name.Bind(TextBlock.TextProperty,
            new ValueExtension(new CompiledBinding()) { Converter = LocalizedDeviceName }.ProvideValue());
        name.FontWeight = FontWeight.SemiBold;
        name.TextWrapping = TextWrapping.Wrap;

        var subtitle = new TextBlock();
        panel.Children.Add(subtitle);
        subtitle.Bind(TextBlock.TextProperty,
            new ValueExtension(new CompiledBinding()) { Converter = LocalizedSubtitle }.ProvideValue());
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable(SecondaryTextBrushKey));
        subtitle.TextWrapping = TextWrapping.Wrap;

        return panel;
    }

    private static Control CreateRecentCard()
    {
        // Recent cards use an even 8 margin, while device cards use 10 above and below.
        var panel = new StackPanel
        {
            Spacing = 5,
            Margin = new Thickness(8, 8, 8, 8)
        };

        var name = new TextBlock();
        panel.Children.Add(name);
        name.Bind(TextBlock.TextProperty,
            new ValueExtension(new CompiledBinding()) { Converter = LocalizedRecentName }.ProvideValue());
        name.FontWeight = FontWeight.SemiBold;
        name.TextWrapping = TextWrapping.Wrap;

        var detail = new TextBlock();
        panel.Children.Add(detail);
        detail.Bind(TextBlock.TextProperty,
            new ValueExtension(new CompiledBinding()) { Converter = LocalizedRecentDetail }.ProvideValue());
        detail.TextWrapping = TextWrapping.Wrap;
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable(SecondaryTextBrushKey));

        return panel;
    }

    /// <summary>
    /// Shows only the device name, without the card's bold weight or panel.
    /// </summary>
    private static Control CreateDeviceNameText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty,
            new ValueExtension(new CompiledBinding()) { Converter = LocalizedDeviceName }.ProvideValue());
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }
}
