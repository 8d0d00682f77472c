/*
 * Builds in code the visuals for the template page's list items and its tab strip. Each part binds
 * to properties of the data context it is placed in: Name, Description, IsReadOnly and
 * Settings.Count for list items, and Title for tabs. The item and panel factories are static
 * because they need no page state. The tab header is an instance method because its close button
 * sends clicks back to this page. That handler takes the tab from the button's data context and
 * the page view model from the page's, then asks the page view model to close the tab.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FluentAvalonia.UI.Controls;
using Scanner.Desktop.Controls;
using Microsoft.Extensions.DependencyInjection;
using Scanner.Application.Abstractions;
using Scanner.Application.Settings;
using Scanner.Application.Templates;
using Scanner.Desktop.Localization;
using Scanner.Desktop.ViewModels;
using Operations = Scanner.Application.Operations;

namespace Scanner.Desktop.Features.Template;

/// <summary>
/// 发票模板页。
/// </summary>
public partial class TemplatePage : UserControl
{
    /// <summary>
    /// 初始化模板页面。
    /// </summary>
    public TemplatePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 创建模板列表项的内容。
    /// </summary>
    private static Control CreateTemplateItemContent()
    {
        // A fixed 28-pixel icon column and a star column for the text, so long names are trimmed
        // with an ellipsis instead of widening the item.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(28, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            },
            ColumnSpacing = 6,
        };
        // The tooltip shows the full Name, which the single-line title below may cut short.
        grid.Bind(ToolTip.TipProperty, new Binding("Name"));

        var icon = new FASymbolIcon
        {
            Symbol = FASymbol.Document,
            FontSize = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The brush comes from a resource observable, so the icon colour follows later changes to
        // that resource, such as a theme switch.
        icon.Bind(FAIconElement.ForegroundProperty, icon.GetResourceObservable("TextFillColorSecondaryBrush"));
        grid.Children.Add(icon);

        var details = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        details.Children.Add(title);

        var description = new TextBlock
        {
            FontSize = 11,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("secondary");
        details.Children.Add(description);

        var tags = new WrapPanel { ItemSpacing = 4 };
        details.Children.Add(tags);

        var readOnlyLabel = new TextBlock { FontSize = 11 };
        // The label is shown only while the bound IsReadOnly is true.
        readOnlyLabel.Bind(TextBlock.TextProperty, new TextExtension("只读示例 ·").ProvideValue());
        readOnlyLabel.Bind(Visual.IsVisibleProperty, new Binding("IsReadOnly"));
        readOnlyLabel.Classes.Add("secondary");
        tags.Children.Add(readOnlyLabel);

        var settingCount = new TextBlock { FontSize = 11 };
        // The setting count is passed as the Value, so the localized text is formatted from
        // Settings.Count rather than shown as a bare number.
        var settingCountText = new TextExtension(SettingCountSource)
        {
            Value = new Binding("Settings.Count"),
        };
        settingCount.Bind(TextBlock.TextProperty, settingCountText.ProvideValue());
        settingCount.Classes.Add("secondary");
        tags.Children.Add(settingCount);

        return grid;
    }

    /// <summary>
    /// 创建模板标签栏的横向面板。
    /// </summary>
    private static Panel CreateTemplateTabItemsPanel()
    {
        var panel = new StackPanel();
        // Orientation is set at template priority rather than as a local value, so a local value
        // set on the panel later still wins.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }

    /// <summary>
    /// 创建模板标签的标题内容。
    /// </summary>
    private Control CreateTemplateTabHeader()
    {
        // The transparent background makes the whole header area hit-testable, not only the icon
        // and text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 6,
            Background = Brushes.Transparent,
        };

        grid.Children.Add(new FASymbolIcon
        {
            Symbol = FASymbol.Document,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var title = new TextBlock
        {
            MaxWidth = 164,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(ToolTip.TipProperty, new Binding("Title"));
        grid.Children.Add(title);

        var closeButton = new Button
        {
            Name = "CloseTemplateTabButton",
            Content = new FASymbolIcon
            {
                Symbol = FASymbol.Dismiss,
                FontSize = 12,
            },
        };
        Grid.SetColumn(closeButton, 2);
        closeButton.Classes.Add("WorkspaceToolbarAction");
        closeButton.Classes.Add("WorkspaceTabCloseButton");
        closeButton.Bind(ToolTip.TipProperty, new TextExtension("关闭标签").ProvideValue());
        // The automation name includes the tab's Title, so a screen reader can tell apart the
        // close buttons of different tabs.
        var automationName = new TextExtension("关闭标签：{0}")
        {
            Value = new Binding("Title"),
        };
        closeButton.Bind(AutomationProperties.NameProperty, automationName.ProvideValue());
        closeButton.AddHandler(Button.ClickEvent, OnCloseTemplateTabClick);
        grid.Children.Add(closeButton);

        return grid;
    }

    private void OnCloseTemplateTabClick(object? sender, RoutedEventArgs e)
    {
        // The click is ignored, and left unhandled, unless the button's context is a tab view
        // model and the page's context is the page view model.
        if (sender is not Button { DataContext: TemplateTabViewModel tab } ||
            DataContext is not TemplatePageViewModel viewModel)
        {
            return;
        }

        // Marking the event handled stops the click from reaching the normal handlers of ancestor
        // controls before the tab is closed.
        e.Handled = true;
        viewModel.CloseTab(tab);
    }
}
