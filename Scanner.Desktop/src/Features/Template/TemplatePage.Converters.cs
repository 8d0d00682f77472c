/*
 * Provides static multi-value converters that the page's bindings use to display template targets
 * against device configuration entries, to decide when a raw key is shown, and to offset a
 * feedback element above a visible bottom panel. It also wires size changes to pane layout and
 * attaches the view model once the control is in the visual tree.
 */
using System;
using System.Collections.Generic;
using Avalonia.Data.Converters;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Scanner.Domain.Device;
using Scanner.Domain.Template;

namespace Scanner.Desktop.Features.Template;

public partial class TemplatePage : UserControl
{
    /// <summary>
    /// Needs the entry key string first. The second value is cast with "as", so anything that is
    /// not an entry list is passed on as null. With fewer than two values, it shows an empty
    /// string.
    /// </summary>
    public static IMultiValueConverter TargetNameDisplayConverter { get; } =
        new FuncMultiValueConverter<object, string>(values =>
            values is { Count: >= 2 } && values[0] is string entryKey
                ? TemplateSettingDisplay.Name(entryKey, values[1] as IReadOnlyList<DeviceConfigurationEntry>)
                : string.Empty);

    public static IMultiValueConverter TargetValueDisplayConverter { get; } =
        new FuncMultiValueConverter<object, string>(values =>
            values is { Count: >= 2 } && values[0] is TemplateTarget target
                ? TemplateSettingDisplay.Value(target.EntryKey, target.TargetValue, values[1] as IReadOnlyList<DeviceConfigurationEntry>, target.ValueKind)
            : string.Empty);

    /// <summary>
    /// True only for exactly two non-null strings that differ ordinally. For example, a name of
    /// "Brightness" and a key of "brightness" show the key.
    /// </summary>
    public static IMultiValueConverter ShowTargetKeyConverter { get; } =
        new FuncMultiValueConverter<string, bool>(values =>
            values is { Count: 2 } &&
            values[0] is { } name &&
            values[1] is { } key &&
            !string.Equals(name, key, StringComparison.Ordinal));

    public static IMultiValueConverter FeedbackBottomOffsetConverter { get; } =
        new FuncMultiValueConverter<object, double>(values =>
        {
            // Values come as flag/height pairs, checked in order, and the first visible pair wins.
            // For example, [false, 40, true, 30] returns 42.
            if (values is not null && values.Count >= 2 && values[0] is true && values[1] is double navigationHeight)
                return 12 + navigationHeight;
            if (values is not null && values.Count >= 4 && values[2] is true && values[3] is double guideHeight)
                return 12 + guideHeight;
            if (values is not null && values.Count >= 6 && values[4] is true && values[5] is double metadataHeight)
                return 12 + metadataHeight;
            // This last pair needs exactly eight values, not at least eight.
            if (values is not null && values.Count is 8 &&
                values[6] is true && values[7] is double loadingIndicatorHeight)
                return 12 + loadingIndicatorHeight;

            return 12d;
        });

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e) => UpdatePaneLayout();

    private void OnAttachedToVisualTree(object? sender, EventArgs e)
    {
        // The view model is attached only while the control is actually in the visual tree.
        if (this.IsAttachedToVisualTree())
            AttachViewModel();
    }
}
