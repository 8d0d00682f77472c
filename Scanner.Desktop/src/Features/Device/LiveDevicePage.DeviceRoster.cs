#pragma warning disable CS0108
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Scanner.Application.Features.Device;

namespace Scanner.Desktop.Features.Device;

public partial class LiveDevicePage : UserControl
{
    private Control BuildDeviceRosterRow()
    {
        var row = new Button();
        row.Classes.Add("DeviceRosterRow");
        // The selected class follows the row's IsSelected flag, which the page view model sets on
        // the active tab's row.
        row.BindClass("selected", new Binding("IsSelected"), null);
        row.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        row.Bind(AutomationProperties.HelpTextProperty, new Binding("Subtitle"));
        row.Bind(AutomationProperties.ItemStatusProperty, new Binding("Status"));
        // Registered for both the direct and the bubbling route; OnDeviceRowClick takes the row
        // from the button's DataContext.
        row.AddHandler(Button.ClickEvent, OnDeviceRowClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var tip = new StackPanel { Spacing = 2 };
        var tipTitle = new TextBlock();
        tipTitle.Bind(TextBlock.TextProperty, new Binding("Name"));
        tip.Children.Add(tipTitle);
        var tipDescription = new TextBlock();
        tipDescription.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        tipDescription.Classes.Add("secondary");
        tip.Children.Add(tipDescription);
        // The tooltip carries the full name and subtitle, since the roster texts below are cut to
        // one line.
        ToolTip.SetTip(row, tip);

        // A fixed 28-pixel icon column, the remaining width for the texts, and a fixed 56-pixel
        // status column.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(28, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(56, GridUnitType.Pixel)),
            },
            ColumnSpacing = 6,
        };
        row.Content = grid;

        var icon = new PathIcon
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (this.TryFindResource("ScannerGunGeometry", out var geometry))
        {
            // A missing resource, or one that is not a Geometry, leaves the icon without data.
            icon.Data = geometry as Geometry;
        }
        icon.Classes.Add("DeviceRosterIcon");
        icon.BindClass("ready", new Binding("IsReady"), null);
        grid.Children.Add(icon);

        var textPanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var nameText = new TextBlock
        {
            Name = "DeviceRosterName",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.LeadingCharacterEllipsis,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("RosterName"));
        textPanel.Children.Add(nameText);

        var transportText = new TextBlock
        {
            Name = "DeviceRosterTransport",
            FontSize = 11,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        transportText.Bind(TextBlock.TextProperty, new Binding("RosterTransport"));
        transportText.Classes.Add("secondary");
        textPanel.Children.Add(transportText);

        var statusText = new TextBlock
        {
            Name = "DeviceRosterStatus",
            FontSize = 11,
            TextWrapping = TextWrapping.NoWrap,
            TextAlignment = TextAlignment.Center,
        };
        Grid.SetColumn(statusText, 2);
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
        statusText.Classes.Add("DeviceState");
        statusText.BindClass("ready", new Binding("IsReady"), null);
        statusText.BindClass("failed", new Binding("IsFailed"), null);
        grid.Children.Add(statusText);

        return row;
    }

    private static Panel BuildDeviceRosterPanel() => new StackPanel { Orientation = Orientation.Horizontal };
}
