/*
 * Code-behind for a page that shows received records beside their controls. It reflows its grids
 * to the available width, follows one view model through PropertyChanged, and opens or hides an
 * export dialog as the view model's ShowExport flag changes. The constructor wires templates and
 * size events. Attaching to the visual tree picks up the view model from DataContext. After that,
 * property changes drive both the export dialog and the record-detail layout and focus. The
 * observed view model and the open dialog are kept in two fields shared by these handlers.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Scanner.Desktop.Shell;
using Scanner.Domain.DataReceive;

namespace Scanner.Desktop.Features.DataReceive;

public partial class DataReceivePage : UserControl
{
    /// <summary>
    /// A null record becomes an empty string instead of being passed to the view model's label
    /// lookup.
    /// </summary>
    public static readonly IValueConverter LocalizedSource =
        new FuncValueConverter<ReceivedRecord, string>(record =>
            record is null ? "" : DataReceivePageViewModel.RecordSourceLabel(record));

    public static readonly IValueConverter LocalizedDeviceOptionName =
        new FuncValueConverter<ReceiveDeviceOption, string>(option => option?.DisplayName ?? "");

    /// <summary>
    /// The handler is detached from the previous instance before this field is replaced, so one
    /// page never listens to two view models.
    /// </summary>
    private DataReceivePageViewModel? _viewModel;
    /// <summary>
    /// Non-null only while a dialog is showing, which stops a second dialog from opening.
    /// </summary>
    private ReceiveExportDialog? _exportDialog;

    public DataReceivePage()
    {
        InitializeComponent();
        ReceiveDevicePicker.ItemTemplate = DeviceOptionTemplate;
        ReceiveDevicePicker.SelectionBoxItemTemplate = DeviceNameTemplate;
        ReceiveRecordList.ItemTemplate = ReceivedItemTemplate;
        SizeChanged += OnSizeChanged;
        ReceiveRecordsHost.SizeChanged += OnRecordsSizeChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    /// <summary>
    /// From 960 wide the controls sit in a column beside the records; narrower, they stack above
    /// them with a bounded height.
    /// </summary>
    private void UpdateReceiveModeLayout(double width)
    {
        // For example, width 1000 gives columns 360 and *, with the records in row 1, column 1.
        // Width 800 gives one column of three rows, with the controls capped at 320.
        var wide = width >= 960;
        ReceiveLayout.ColumnDefinitions = new ColumnDefinitions(wide ? "360,*" : "*");
        ReceiveLayout.RowDefinitions = new RowDefinitions(wide ? "Auto,*" : "Auto,Auto,*");
        ReceiveControlsPane.MaxHeight = wide ? double.PositiveInfinity : 320;
        Grid.SetRow(ReceiveRecordsPane, wide ? 1 : 2);
        Grid.SetColumn(ReceiveRecordsPane, wide ? 1 : 0);
    }

    /// <summary>
    /// An open detail sits beside the list when the records area is wide enough, else below it.
    /// </summary>
    private void UpdateRecordLayout()
    {
        var wide = ReceiveRecordsHost.Bounds.Width >= 720;
        // The gap appears only when the detail is both open and beside the list, so a closed
        // detail leaves no empty spacing.
        ReceiveRecordsHost.ColumnSpacing = wide && _viewModel is { IsRecordDetailOpen: true } ? 12 : 0;
        // NaN lets the stacked detail stretch across the full width.
        ReceiveRecordDetail.Width = wide ? 320 : double.NaN;
        Grid.SetColumn(ReceiveRecordDetail, wide ? 1 : 0);
        Grid.SetRow(ReceiveRecordDetail, wide ? 0 : 1);
    }

    private void ObserveViewModel(DataReceivePageViewModel? viewModel)
    {
        // Re-observing the same instance would subscribe the handler twice.
        if (ReferenceEquals(_viewModel, viewModel))
            return;
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel = viewModel;
        if (viewModel is null)
            return;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // A request made before subscribing raises no later change event, so the dialog is opened
        // here.
        if (viewModel.ShowExport)
            ShowExportDialog(viewModel);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not DataReceivePageViewModel viewModel)
            return;
        if (e.PropertyName == nameof(DataReceivePageViewModel.ShowExport))
        {
            if (viewModel.ShowExport)
                ShowExportDialog(viewModel);
            else
                _exportDialog?.Hide();
        }
        else if (e.PropertyName == nameof(DataReceivePageViewModel.IsRecordDetailOpen))
        {
            UpdateRecordLayout();
            if (viewModel.IsRecordDetailOpen)
                Dispatcher.UIThread.Post(FocusCloseDetailButton, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// The dialog stays open across saves; however it closes, the export snapshot is discarded.
    /// </summary>
    private async void ShowExportDialog(DataReceivePageViewModel viewModel)
    {
        // Nothing happens if a dialog is already open or the page has no top level yet.
        if (_exportDialog is not null || TopLevel.GetTopLevel(this) is not { } topLevel)
            return;
        var dialog = _exportDialog = new ReceiveExportDialog { DataContext = viewModel };
        await dialog.ShowAsync(topLevel);
        // Clearing the field after the await lets a later ShowExport open a fresh dialog.
        _exportDialog = null;
        // Runs however the dialog ended, resetting the view model's export state.
        viewModel.CloseExportCommand.Execute(null);
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e) =>
        UpdateReceiveModeLayout(e.NewSize.Width);

    private void OnRecordsSizeChanged(object? sender, SizeChangedEventArgs e) =>
        UpdateRecordLayout();

    private void OnAttachedToVisualTree(object? sender, EventArgs e)
    {
        if (this.IsAttachedToVisualTree())
        {
            ObserveViewModel(DataContext as DataReceivePageViewModel);
        }
    }

    private void FocusCloseDetailButton()
    {
        // The detail may have closed again before the posted call ran, so focus is given only to a
        // visible button.
        if (ReceiveCloseDetailButton.IsEffectivelyVisible)
        {
            ReceiveCloseDetailButton.Focus();
        }
    }
}
