/*
 * Builds the template page's detail-row controls in code: a button that adds a suggested target, a
 * three-line block for a parsed output, and a one-line change summary. Each builder binds its text
 * by path rather than reading the item argument, so the values come from whatever DataContext the
 * returned control inherits. The add button's click is handled by reading that DataContext back
 * and passing it to the page's view model.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Scanner.Application.Abstractions;
using Scanner.Application.Templates;
using Scanner.Desktop.Common.Commands;
using Scanner.Desktop.Common.Dialogs;
using Scanner.Desktop.Common.Pages;
using Scanner.Desktop.Features.Calibration.Services;
using Scanner.Desktop.Features.Jobs.Services;
using Scanner.Desktop.Features.Profiles.Services;
using Scanner.Desktop.Features.Query.Services;
using Scanner.Desktop.Features.Template.ViewModels;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Management;
using Scanner.Desktop.Services;
using FluentAvalonia.UI.Controls;

namespace Scanner.Desktop.Features.Template;

public partial class TemplatePage : UserControl
{
    private void OnAddSuggestedTargetClick(object? sender, RoutedEventArgs e)
    {
        // The property pattern only matches when the button's DataContext is a suggested-target
        // view model; any other context makes the click do nothing.
        if (sender is Button
            {
                DataContext: TemplateSuggestedTargetViewModel item,
            })
        {
            // The item comes from the clicked button's own DataContext, so one shared handler
            // serves every suggested-target button.
            ViewModel.AddSuggestedTarget(item);
        }
    }

    /// <summary>
    /// 建议目标按钮：单击添加该目标。
    /// </summary>
    private Control CreateDetailSuggestedTargetButton(TemplateSuggestedTargetViewModel item)
    {
        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };
        // The binding resolves against the button's inherited DataContext, so the text follows the
        // item's Label as it changes.
        label.Bind(TextBlock.TextProperty, new Binding("Label"));

        var icon = new FASymbolIcon
        {
            Symbol = FASymbol.Add,
            FontSize = 14,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        };
        // With columns "*,Auto", the icon keeps its natural width on the right and the wrapped
        // label takes the remaining space.
        Grid.SetColumn(icon, 1);

        var button = new Button
        {
            Name = "AddTemplateSuggestedTargetButton",
            Classes = { "TemplateDetailAction" },
            Margin = global::Avalonia.Thickness.Parse("0,0,0,4"),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8,
                Children =
                {
                    label,
                    icon,
                },
            },
        };
        button.Click += OnAddSuggestedTargetClick;
        // The content is a grid rather than plain text, so the accessible name is set separately
        // by inserting the bound Label into the format's {0}.
        button.Bind(AutomationProperties.NameProperty, new TextExtension("添加 {0}")
        {
            Value = new Binding("Label"),
        }.ProvideValue());
        return button;
    }

    /// <summary>
    /// 解析结果行：名称、目标值与当前值来源。
    /// </summary>
    private Control CreateDetailParsedOutputRow(TemplateDetailRowViewModel item)
    {
        var title = new TextBlock
        {
            FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));

        var value = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };
        // The bound Value fills the {0} slot of the format string, so the prefix stays fixed while
        // the value updates.
        value.Bind(TextBlock.TextProperty, new TextExtension("目标值：{0}")
        {
            Value = new Binding("Value"),
        }.ProvideValue());

        var source = new TextBlock
        {
            Classes = { "secondary" },
            TextWrapping = TextWrapping.Wrap,
        };
        source.Bind(TextBlock.TextProperty, new TextExtension("当前值来源：{0}")
        {
            Value = new Binding("Source"),
        }.ProvideValue());

        return new StackPanel
        {
            Margin = global::Avalonia.Thickness.Parse("0,8,0,8"),
            Spacing = 3,
            Children =
            {
                title,
                value,
                source,
            },
        };
    }

    /// <summary>
    /// Change row: a single line showing the summary of the row's change.
    /// </summary>
    private Control CreateDetailChangeRow(TemplateDetailRowViewModel item)
    {
        var text = new TextBlock
        {
            TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        // The nested path reads Summary from the row's Change object, and the ellipsis trimming
        // keeps a long summary on one line.
        text.Bind(TextBlock.TextProperty, new Binding("Change.Summary"));
        return text;
    }
}
