/*
 * Builds in code two Avalonia item templates for the device connection guide: a model option that
 * shows a name beside its series, and a device row that stacks name and subtitle next to a status.
 * Each time a template runs it creates a new control tree. The text blocks bind by property name
 * to the data context the host control supplies. Only the model option registers its text blocks
 * in the template's name scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Scanner.Desktop.Features.Device;

public partial class DeviceConnectionGuide : UserControl
{
    /// <summary>
    /// The item argument is ignored because the bindings resolve against the data context. The
    /// scope is passed in so the named blocks can be registered in it.
    /// </summary>
    internal static readonly FuncDataTemplate<object> ModelOptionTemplate = new((_, scope) => BuildModelOption(scope));

    /// <summary>
    /// This template ignores both arguments and registers nothing, so its parts cannot be looked up
    /// by name.
    /// </summary>
    internal static readonly FuncDataTemplate<object> DeviceRowTemplate = new((_, _) => BuildDeviceRow());

    private static Control BuildModelOption(INameScope scope)
    {
        // The name column takes 3/5 of the width and the series column 2/5; with 250 px left after
        // spacing, that gives 150 and 100.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,2*"),
            ColumnSpacing = 12,
        };

        var modelName = new TextBlock
        {
            Name = "GuideModelName",
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        modelName.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(modelName);
        // Registering the block makes it findable by this name within the scope of each built
        // instance.
        scope.Register("GuideModelName", modelName);

        var modelSeries = new TextBlock
        {
            Name = "GuideModelSeries",
            FontSize = 12,
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(modelSeries, 1);
        modelSeries.Bind(TextBlock.TextProperty, new Binding("SeriesName"));
        modelSeries.Classes.Add("secondary");
        grid.Children.Add(modelSeries);
        scope.Register("GuideModelSeries", modelSeries);

        return grid;
    }

    private static Control BuildDeviceRow()
    {
        // The star column absorbs the leftover width, so a long title is trimmed with an ellipsis
        // while the Auto status column keeps its full text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(4, 3, 4, 3),
        };
        // The tooltip shows the full name, which the trimmed title may cut off.
        grid.Bind(ToolTip.TipProperty, new Binding("Name"));

        var text = new StackPanel { Spacing = 2 };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Children.Add(title);

        var detail = new TextBlock { FontSize = 12 };
        detail.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        detail.Classes.Add("secondary");
        text.Children.Add(detail);

        grid.Children.Add(text);

        var status = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 1);
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.Classes.Add("secondary");
        grid.Children.Add(status);

        return grid;
    }
}
