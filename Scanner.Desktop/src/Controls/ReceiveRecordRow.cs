using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Controls;

/// <summary>
/// One received record in a list, bound to the ReceivedRecord it is given as data context: the
/// text and time on the first line, source, channel and origin (sample, MQTT retained) below.
/// </summary>
public sealed class ReceiveRecordRow : Grid
{
    public ReceiveRecordRow()
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        RowDefinitions = new RowDefinitions("Auto,Auto");
        ColumnSpacing = 8;
        RowSpacing = 2;
        Add(new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis }, 0, 0, new Binding("Text"));
        Add(new TextBlock { FontFamily = new FontFamily("monospace"), FontSize = 12 }, 0, 1, new Binding("TimeLabel"));
        var details = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        SetRow(details, 1);
        SetColumnSpan(details, 2);
        Children.Add(details);
        foreach (var path in new[] { "Source", "Channel", "OriginLabel" })
        {
            var text = new TextBlock { FontSize = 12 };
            text.Classes.Add("secondary");
            text.Bind(TextBlock.TextProperty, new ValueExtension(new Binding(path)).ProvideValue());
            details.Children.Add(text);
        }
    }

    private void Add(TextBlock text, int row, int column, BindingBase binding)
    {
        SetRow(text, row);
        SetColumn(text, column);
        text.Bind(TextBlock.TextProperty, binding);
        Children.Add(text);
    }
}
