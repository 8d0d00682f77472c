/*
 * Creates one comparison row for the template page as a bordered four-column grid holding a
 * setting name, the device's current value, the template's target value and a status cell. Each
 * data cell binds by property name to whatever object becomes the row's DataContext, so the method
 * takes no arguments and can build one row per item. Brushes come from resource lookups on the
 * border, and the column labels come from the localization extension.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Features.Template;

public partial class TemplatePage : UserControl
{
    /// <summary>
    /// Builds one comparison row bound to its DataContext by property name: Name,
    /// CurrentValue, Source, TargetValue, Status, IsCaution, IsBlocked and
    /// BlockedReason.
    /// </summary>
    private static Control BuildDeviceComparisonRow()
    {
        var border = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        // Binding to a resource observable instead of assigning a brush lets the colours follow
        // resource changes such as a theme switch, and the top-only border thickness draws one
        // divider line above each stacked row.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("DividerStrokeColorDefaultBrush"));
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SolidBackgroundFillColorSecondaryBrush"));

        var grid = new Grid();
        border.Child = grid;
        grid.Classes.Add("TemplateDeviceComparisonRow");
        // The name column gets 1.2 shares and the other three get one share each: in a 520px grid,
        // three 12px gaps leave 484px, which split over 4.2 shares gives about 138px for the name
        // and 115px for each other column.
        grid.ColumnDefinitions = new ColumnDefinitions("1.2*,*,*,*");
        grid.ColumnSpacing = 12;
        grid.RowDefinitions = new RowDefinitions("Auto,Auto,Auto");

        // Setting name
        var settingName = new TextBlock();
        grid.Children.Add(settingName);
        settingName.Bind(TextBlock.TextProperty, new Binding("Name"));
        settingName.Classes.Add("TemplateDeviceSettingName");
        settingName.FontWeight = FontWeight.SemiBold;
        settingName.TextWrapping = TextWrapping.Wrap;
        settingName.VerticalAlignment = VerticalAlignment.Center;

        // Current device value
        var currentCell = new StackPanel();
        grid.Children.Add(currentCell);
        currentCell.Classes.Add("TemplateDeviceCurrentCell");
        currentCell.Spacing = 2;
        currentCell.VerticalAlignment = VerticalAlignment.Center;

        var currentLabel = new TextBlock();
        currentCell.Children.Add(currentLabel);
        // The label text is bound to the value that the localization extension provides for this
        // key, not set as a fixed string.
        currentLabel.Bind(TextBlock.TextProperty, new TextExtension("设备当前值").ProvideValue());
        currentLabel.Classes.Add("secondary");
        currentLabel.Classes.Add("TemplateDeviceValueLabel");
        currentLabel.FontSize = 12;
        currentLabel.TextWrapping = TextWrapping.Wrap;

        var currentValue = new TextBlock();
        currentCell.Children.Add(currentValue);
        currentValue.Bind(TextBlock.TextProperty, new Binding("CurrentValue"));
        // Source is shown both as a tooltip and as automation help text, so assistive technology
        // can reach the same information that a hover shows.
        currentValue.Bind(ToolTip.TipProperty, new Binding("Source"));
        currentValue.Bind(AutomationProperties.HelpTextProperty, new Binding("Source"));
        currentValue.TextWrapping = TextWrapping.Wrap;

        // Template target value
        var targetCell = new StackPanel();
        grid.Children.Add(targetCell);
        targetCell.Classes.Add("TemplateDeviceTargetCell");
        targetCell.Spacing = 2;
        targetCell.VerticalAlignment = VerticalAlignment.Center;

        var targetLabel = new TextBlock();
        targetCell.Children.Add(targetLabel);
        // This label follows the same localization binding as the current-value label.
        targetLabel.Bind(TextBlock.TextProperty, new TextExtension("模板目标值").ProvideValue());
        targetLabel.Classes.Add("secondary");
        targetLabel.Classes.Add("TemplateDeviceValueLabel");
        targetLabel.FontSize = 12;
        targetLabel.TextWrapping = TextWrapping.Wrap;

        var targetValue = new TextBlock();
        targetCell.Children.Add(targetValue);
        targetValue.Bind(TextBlock.TextProperty, new Binding("TargetValue"));
        targetValue.TextWrapping = TextWrapping.Wrap;

        // Status
        var statusCell = new StackPanel();
        grid.Children.Add(statusCell);
        statusCell.Classes.Add("TemplateDeviceStatusCell");
        statusCell.Spacing = 2;
        statusCell.VerticalAlignment = VerticalAlignment.Center;

        var status = new TextBlock();
        statusCell.Children.Add(status);
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.FontSize = 12;
        status.Classes.Add("TemplateDeviceStatus");
        // Each class is switched on or off by its flag, and both can apply at once when IsCaution
        // and IsBlocked are both true, so styles targeting these classes decide which look wins.
        status.BindClass("caution", new Binding("IsCaution"), null);
        status.BindClass("blocked", new Binding("IsBlocked"), null);
        status.TextWrapping = TextWrapping.Wrap;

        var statusDetail = new TextBlock();
        statusCell.Children.Add(statusDetail);
        statusDetail.Bind(TextBlock.TextProperty, new Binding("BlockedReason"));
        statusDetail.Classes.Add("secondary");
        statusDetail.FontSize = 12;
        statusDetail.TextWrapping = TextWrapping.Wrap;
        // Hides the detail line when BlockedReason is null or empty, so the status cell keeps no
        // blank second line or its 2px spacing.
        statusDetail.Bind(Visual.IsVisibleProperty, new Binding("BlockedReason")
        {
            Converter = StringConverters.IsNotNullOrEmpty,
        });

        // The method returns the outer border rather than the grid, so the caller gets the padded,
        // brushed element with the whole row inside it.
        return border;
    }
}
