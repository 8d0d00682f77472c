using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Scanner.Desktop.Shell;
using Scanner.Domain.DataReceive;

namespace Scanner.Desktop.Features.DataReceive;

public partial class DataReceivePage : UserControl
{
    /// <summary>
    /// Bindings may hand a null record before data arrives, so null becomes an empty label rather
    /// than a call into the view model.
    /// </summary>
    public static readonly IValueConverter LocalizedSource =
        new FuncValueConverter<ReceivedRecord, string>(record =>
            record is null ? "" : DataReceivePageViewModel.RecordSourceLabel(record));

    public static readonly IValueConverter LocalizedDeviceOptionName =
        new FuncValueConverter<ReceiveDeviceOption, string>(option => option?.DisplayName ?? "");

    /// <summary>
    /// Mode layout depends on the page's new width alone.
    /// </summary>
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e) =>
        UpdateReceiveModeLayout(e.NewSize.Width);

    private void OnRecordsSizeChanged(object? sender, SizeChangedEventArgs e) =>
        UpdateRecordLayout();

    private void OnAttachedToVisualTree(object? sender, EventArgs e)
    {
        // Attach can fire before the control is fully in the tree, so the view model is observed
        // only once attachment is confirmed.
        if (this.IsAttachedToVisualTree())
        {
            // A DataContext of another type passes null here.
            ObserveViewModel(DataContext as DataReceivePageViewModel);
        }
    }

    private void FocusCloseDetailButton()
    {
        // Focus goes to the close button only while it is effectively visible, including through
        // its ancestors.
        if (ReceiveCloseDetailButton.IsEffectivelyVisible)
        {
            ReceiveCloseDetailButton.Focus();
        }
    }
}
