/*
 * Builds four reusable item templates for the data-receive page in code and keeps them as static
 * fields of the page. Each template is a FuncDataTemplate over object that builds a fresh control
 * tree for every item and binds its parts either to named properties of the item or to the item as
 * a whole. Two templates pass the whole item to page-level converters to get localized text. The
 * received-item row uses fixed column widths so that fields line up from row to row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using Scanner.Application.Features.DataReceive;
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Features.DataReceive;

public partial class DataReceivePage : UserControl
{
    /// <summary>
    /// Hint row: a stop icon next to the hint text, both centred on one horizontal line.
    /// </summary>
    internal static readonly IDataTemplate HintItemTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        panel.Children.Add(new FASymbolIcon
        {
            Symbol = FASymbol.Stop,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        });

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        // The path-less Binding targets the item itself rather than one of its properties.
        text.Bind(TextBlock.TextProperty, new Binding());
        panel.Children.Add(text);

        return panel;
    });

    /// <summary>
    /// Device option: the star column gives the name all remaining width, and the Auto column is
    /// sized to the transport label.
    /// </summary>
    internal static readonly IDataTemplate DeviceOptionTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };

        var name = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The whole item goes to LocalizedDeviceOptionName, so the localized name can draw on any
        // of its properties.
        name.Bind(TextBlock.TextProperty, new ValueExtension(new Binding()) { Converter = LocalizedDeviceOptionName }.ProvideValue());
        grid.Children.Add(name);

        var transport = new TextBlock
        {
            FontSize = 12
        };
        Grid.SetColumn(transport, 1);
        transport.Bind(TextBlock.TextProperty, new ValueExtension(new Binding("Device.Transport")).ProvideValue());
        transport.Classes.Add("secondary");
        // The transport label is hidden whenever the item's Transport is null or empty.
        transport.Bind(Visual.IsVisibleProperty, new Binding("Transport") { Converter = StringConverters.IsNotNullOrEmpty });
        grid.Children.Add(transport);

        return grid;
    });

    /// <summary>
    /// Device name: shown on a single line and cut with an ellipsis when it is too long.
    /// </summary>
    internal static readonly IDataTemplate DeviceNameTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        return text;
    });

    internal static readonly IDataTemplate ReceivedItemTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        // Widths are name (the remainder), source 132, channel 96, time 66, then a 16-wide last
        // column.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,132,96,66,16"),
            ColumnSpacing = 8
        };

        var name = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeight.SemiBold
        };
        name.Bind(TextBlock.TextProperty, new Binding("Text"));
        grid.Children.Add(name);

        var source = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(source, 1);
        source.Bind(TextBlock.TextProperty, new ValueExtension(new Binding()) { Converter = LocalizedSource }.ProvideValue());
        // The same converted text also goes into the tooltip, so hovering shows the full source
        // when the 132-wide column trims it.
        source.Bind(ToolTip.TipProperty, new ValueExtension(new Binding()) { Converter = LocalizedSource }.ProvideValue());
        source.Classes.Add("secondary");
        grid.Children.Add(source);

        var kind = new TextBlock();
        Grid.SetColumn(kind, 2);
        kind.Bind(TextBlock.TextProperty, new ValueExtension(new Binding("Channel")).ProvideValue());
        kind.Classes.Add("secondary");
        grid.Children.Add(kind);

        // A monospace font gives every row's time the same character width within its 66-wide
        // column.
        var time = new TextBlock
        {
            FontFamily = new FontFamily("monospace"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(time, 3);
        // TimeLabel comes already formatted from the item and is shown as it is.
        time.Bind(TextBlock.TextProperty, new Binding("TimeLabel"));
        grid.Children.Add(time);

        return grid;
    });
}
