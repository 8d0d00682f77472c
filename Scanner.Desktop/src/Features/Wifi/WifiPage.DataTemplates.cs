/*
 * Builds Avalonia templates for the Wi-Fi page's cells; each lambda runs once per shown item,
 * ignores its arguments, and gets data only through bindings on the new control's data context.
 * Text stays on one line, and overflow ends in an ellipsis.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Scanner.Desktop.Controls;
using System;

namespace Scanner.Desktop.Features.Wifi;

public partial class WifiPage : UserControl
{
    internal static IDataTemplate CreateTrimmedTextTemplate(string propertyPath)
    {
        // The captured propertyPath makes every built TextBlock bind to the same path.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            textBlock.Bind(TextBlock.TextProperty, new Binding(propertyPath));
            return textBlock;
        });
    }

    internal static IDataTemplate CreateReceiveRecordTemplate()
    {
        // Every item gets its own new ReceiveRecordRow.
        return new FuncDataTemplate<object>((_, _) => new ReceiveRecordRow());
    }

    internal static IDataTemplate CreateSourceSummaryTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Without a Path, the converter receives the whole data context object.
            textBlock.Bind(TextBlock.TextProperty, new Binding { Converter = SourceSummary });
            return textBlock;
        });
    }

    internal static IDataTemplate CreateSendSummaryTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock();
            textBlock.Classes.Add("secondary");
            // As above, the converter turns the whole item into text.
            textBlock.Bind(TextBlock.TextProperty, new Binding { Converter = SendSummary });
            // Adds 4 units above and below, with none at the sides.
            textBlock.Margin = new Thickness(0, 4, 0, 4);
            return textBlock;
        });
    }
}
