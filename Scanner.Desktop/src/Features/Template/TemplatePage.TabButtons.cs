/*
 * Builds template-tab UI in code: an add button whose accessible name, tooltip and text bind to
 * Descriptor, and a label bound to Name. The bindings name no source, so they resolve against the
 * DataContext each element inherits.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using Scanner.Desktop.Controls;
using Scanner.Desktop.Localization;
using Scanner.Desktop.ViewModels;

namespace Scanner.Desktop.Features.Template;

public partial class TemplatePage : UserControl
{
    // 负责工作区末端新增模板标签的按钮，图标与描述并排显示，描述过长时截断。
    private Button BuildAddTemplateTabButton()
    {
        // Stretching the button and its content lets the inner grid span the full width, which the
        // star column needs before trimming can happen.
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        button.Click += OnAddTemplateTabClick;

        // ProvideValue yields a binding that fills {0} with Descriptor, so the accessible name
        // follows the descriptor as it changes.
        var automationName = new TextExtension("打开模板标签：{0}")
        {
            Value = new Binding(nameof(TemplateTabItemView.Descriptor))
        };
        button.Bind(AutomationProperties.NameProperty, automationName.ProvideValue());
        button[!ToolTip.TipProperty] = new Binding(nameof(TemplateTabItemView.Descriptor));

        var descriptor = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(TemplateTabItemView.Descriptor)),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Column 1 is the star column, so the descriptor gets the width left after the icon's Auto
        // column and ends in an ellipsis instead of wrapping.
        Grid.SetColumn(descriptor, 1);

        button.Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 6,
            Children =
            {
                new FASymbolIcon { Symbol = FASymbol.Document, FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
                descriptor
            }
        };
        return button;
    }

    // 负责模板标签的文本显示。
    private TextBlock BuildTemplateTabLabel()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(TemplateTabItemView.Name)),
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
