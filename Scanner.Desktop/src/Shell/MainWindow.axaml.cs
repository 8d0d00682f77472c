/*
 * Code-behind for the main shell window that wires keyboard shortcuts, closing, navigation and
 * page search to a MainWindowViewModel taken from DataContext. When the data context changes, the
 * window subscribes to the view model's PropertyChanged and mirrors SelectedPage into the
 * navigation view, and user selections flow back through Navigate; the _synchronizingNavigation
 * flag keeps that mirroring from re-entering. Closing is a two-step handshake: the first Closing
 * is cancelled and handed to RequestClose, whose callback posts CloseAfterCleanup, which awaits
 * BeforeCloseAsync and closes again with _closeApproved set. On macOS the title bar leaves room
 * for the native window buttons and realigns them after open, resize and state changes.
 */
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Windowing;
using Scanner.Desktop.Features.Device;
using Scanner.Desktop.Features.Diagnostics;
using Scanner.Desktop.Features.OfflineDelivery;
using Scanner.Desktop.Features.Support;
using Scanner.Desktop.Features.Tools;
using Scanner.Desktop.Features.Template;
using Scanner.Desktop.Features.DataReceive;
using Scanner.Desktop.Features.Settings;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;

namespace Scanner.Desktop.Shell;

public partial class MainWindow : FAAppWindow
{
    /// <summary>
    /// Left margin given to the leading title-bar content, applied only on macOS.
    /// </summary>
    private const double MacTitleBarHistoryInset = 80;

    private MainWindowViewModel? _viewModel;
    /// <summary>
    /// True while SynchronizeNavigation writes SelectedItem, so the selection event that write
    /// raises is not treated as a user navigation.
    /// </summary>
    private bool _synchronizingNavigation;
    /// <summary>
    /// Set only by CloseAfterCleanup just before its own Close call, so that second Closing passes
    /// through uncancelled.
    /// </summary>
    private bool _closeApproved;
    /// <summary>
    /// Set once the view model's close callback runs; later close requests are still cancelled but
    /// start no second cleanup.
    /// </summary>
    private bool _preparingClose;

    /// <summary>
    /// Optional async cleanup awaited before the window really closes; init-only, so it is fixed
    /// when the window is created.
    /// </summary>
    internal Func<Task>? BeforeCloseAsync { get; init; }

    public MainWindow()
    {
        InitializeComponent();
        TitleBar.ExtendsContentIntoTitleBar = true;
        TitleBar.Height = TitleBarHost.Height;
        PageSearchBox.FilterMode = AutoCompleteFilterMode.Custom;
        // Custom filtering leaves matching to each ShellPageSearchItem; items of any other type
        // never match.
        PageSearchBox.ItemFilter = (text, item) => item is ShellPageSearchItem page && page.Matches(text);
        // Tunnelling lets the exit overlay swallow keys before any control sees them.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        Closing += OnWindowClosing;
        DataContextChanged += OnDataContextChanged;
        PropertyChanged += (_, e) =>
        {
            if (e.Property == ClientSizeProperty) UpdateWindowsTitleBarBrand();
            else if (e.Property == WindowStateProperty && OperatingSystem.IsMacOS()) QueueMacWindowButtonLayout();
        };
        if (!OperatingSystem.IsMacOS()) return;
        // The native traffic lights sit at the left of the title bar, so the history buttons move
        // right of them.
        TitleBarLeading.Margin = new Thickness(MacTitleBarHistoryInset, 0, 0, 0);
        Opened += ScheduleMacWindowButtonLayout;
        Resized += ScheduleMacWindowButtonLayout;
    }

    /// <summary>Disposing the shell stops the workspace and disposes every page.</summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _viewModel?.Dispose();
    }

    /// <summary>
    /// Runs on every ClientSize change: a width of 959 hides the brand, 960 shows it.
    /// </summary>
    private void UpdateWindowsTitleBarBrand() =>
        WindowBrand.IsVisible = ClientSize.Width >= 960;

    private void ScheduleMacWindowButtonLayout(object? sender, EventArgs e) =>
        QueueMacWindowButtonLayout();

    private void QueueMacWindowButtonLayout() =>
        Dispatcher.UIThread.Post(delegate {
            if (IsVisible && WindowState is WindowState.Normal or WindowState.Maximized)
                if (TryGetPlatformHandle() is { HandleDescriptor: "NSWindow" } handle &&
                    handle.Handle != 0)
                    MacWindowButtons.Align(handle.Handle, TitleBarHost.Height);
        }, DispatcherPriority.Loaded);

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // While the exit confirmation is shown, Escape cancels it and every key except Tab is
        // marked handled, so Tab still moves focus but nothing else reacts.
        if (_viewModel?.ShowExitConfirmation == true)
        {
            if (e.Key == Key.Escape)
                _viewModel.CancelExitCommand.Execute(null);
            if (e.Key != Key.Tab)
                e.Handled = true;
            return;
        }

        if (_viewModel?.SelectedPage.ViewModel is TemplatePageViewModel
                { ShowDiscardConfirmation: true })
            return;

        // The pattern binds tighter than &&, so Left, Right and F, with or without modifiers, are
        // left to any visible content dialog.
        if (e.Key is Key.Left or Key.Right or Key.F && FindContentDialog() is not null)
            return;

        if (e.Key == Key.F &&
            (e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
             e.KeyModifiers.HasFlag(KeyModifiers.Meta))) {
            // Ctrl+F, or Cmd+F via Meta, focuses the TextBox inside the search box's template.
            PageSearchBox.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()?.Focus();
            e.Handled = true;
            return;
        }

        // Only Alt+Left (back) and Alt+Right (forward) go on; other keys stay unhandled.
        if (e.Key is not (Key.Left or Key.Right) ||
            !e.KeyModifiers.HasFlag(KeyModifiers.Alt)) return;
        var command =
            e.Key == Key.Left ? _viewModel?.BackCommand : _viewModel?.ForwardCommand;
        command?.Execute(null);
        e.Handled = true;
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Once approved, or with no view model, the close proceeds normally.
        if (_closeApproved || _viewModel is null) return;
        e.Cancel = true;
        if (_preparingClose) return;

        // A window-initiated close while the operation confirmation dialog is visible and
        // hit-testable only dismisses that dialog.
        if (e.CloseReason == WindowCloseReason.WindowClosing &&
            FindContentDialog("operationConfirmation") is { IsHitTestVisible: true } dialog)
        {
            dialog.Hide();
            return;
        }

        // The callback marks cleanup as started and posts CloseAfterCleanup, so the real close
        // happens outside this Closing handler.
        _viewModel.RequestClose(delegate {
            _preparingClose = true;
            Dispatcher.UIThread.Post(CloseAfterCleanup);
        });
    }

    /// <summary>
    /// Searches the window's overlay layer for the first effectively visible FAContentDialog,
    /// optionally requiring a style class; null when no overlay layer exists or nothing matches.
    /// </summary>
    private FAContentDialog? FindContentDialog(string? dialogClass = null) =>
        OverlayLayer.GetOverlayLayer(this)
            ?.GetVisualDescendants().OfType<FAContentDialog>()
            .FirstOrDefault(dialog => dialog.IsEffectivelyVisible &&
                                      (dialogClass is null ||
                                       dialog.Classes.Contains(dialogClass)));

    private async void CloseAfterCleanup()
    {
        try
        {
            if (BeforeCloseAsync is { } closeAsync)
            {
                // The window is disabled so no input reaches it while cleanup is awaited.
                IsEnabled = false;
                await closeAsync();
            }
        }
        catch (Exception)
        {
            // A failing cleanup only logs a warning; the finally block still closes the window.
            Trace.TraceWarning(UiText.Get("ScannerSdk 会话关闭未确认。"));
        }
        finally
        {
            // Must be set before Close so OnWindowClosing lets this close through.
            _closeApproved = true;
            Close();
        }
    }

    private void ScrollToTop() => PageScrollViewer.Offset = default;

    private void OnPageTransitionCompleted(
        object? sender,
        TransitionCompletedEventArgs e) {
        // Interrupted transitions are ignored; the scroll resets only when the workspace overview
        // has fully become the page content.
        if (!e.HasRunToCompletion) return;
        if (_viewModel?.IsWorkspaceOverview == true && ReferenceEquals(e.To, _viewModel.PageContent))
            ScrollToTop();
    }

    private void OnSearchTemplateApplied(object? sender, TemplateAppliedEventArgs e) {
        // Pointer input on the title bar passes through the search popup's overlay instead of
        // being swallowed by it.
        if (e.NameScope.Find<Popup>("PART_Popup") is { } popup)
            popup.OverlayInputPassThroughElement = TitleBarHost;
    }

    private void OnTitleBarDragAreaPointerPressed(
        object? sender,
        PointerPressedEventArgs e) {
        // A left press on the drag area closes the search dropdown.
        if (e.GetCurrentPoint(TitleBarDragArea).Properties.IsLeftButtonPressed)
            PageSearchBox.IsDropDownOpen = false;
    }

    private void OnDataContextChanged(object? sender, EventArgs e) {
        // The previous view model is unsubscribed first so it no longer drives this window.
        DetachViewModel();
        _viewModel = DataContext as MainWindowViewModel;
        if (_viewModel is null) return;

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        SynchronizeNavigation();
    }

    private void DetachViewModel() {
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel = null;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e) {
        // When the exit confirmation appears, the dropdown closes and focus moves to the cancel
        // button in a posted call, after this change notification has finished.
        if (e.PropertyName == nameof(MainWindowViewModel.ShowExitConfirmation))
            if (_viewModel?.ShowExitConfirmation == true) {
                PageSearchBox.IsDropDownOpen = false;
                Dispatcher.UIThread.Post(() => CancelExitButton.Focus());
            }

        if (e.PropertyName != nameof(MainWindowViewModel.SelectedPage)) return;

        SynchronizeNavigation();
        // Each newly selected page starts scrolled to the top.
        PageScrollViewer.Offset = default;
    }

    private void SynchronizeNavigation() {
        if (_viewModel is null) return;

        _synchronizingNavigation = true;
        try {
            // Looks through menu and footer items for a Tag equal to the page's NavigationKey;
            // with no match, SelectedItem becomes null.
            NavigationView.SelectedItem = NavigationView.MenuItems.Concat(NavigationView.FooterMenuItems)
                .OfType<FANavigationViewItem>()
                .FirstOrDefault(item => Equals(item.Tag, _viewModel.SelectedPage.NavigationKey));
        }
        finally {
            _synchronizingNavigation = false;
        }
    }

    private void OnNavigationSelectionChanged(
        object? sender,
        FANavigationViewSelectionChangedEventArgs e) {
        // Skips events raised by the window's own sync and stale events whose item is no longer
        // the current selection.
        if (_synchronizingNavigation ||
            !ReferenceEquals(e.SelectedItem, NavigationView.SelectedItem)) return;
        if (e.SelectedItem is not FANavigationViewItem { Tag: string key }) return;

        _viewModel?.Navigate(key);
        // If Navigate did not land on the key, the navigation view is reset to the page actually
        // shown.
        if (_viewModel?.SelectedPage.NavigationKey != key) SynchronizeNavigation();
    }

    private void OnNavigationItemInvoked(
        object? sender,
        FANavigationViewItemInvokedEventArgs e) {
        // Re-clicking an already selected item raises no selection change, so the invoke event is
        // what re-navigates to "manual" while the manual page is shown.
        if (_synchronizingNavigation || _viewModel?.IsManualPage != true) return;
        if (e.InvokedItemContainer is not FANavigationViewItem { Tag: string key } ||
            key != "manual") return;

        _viewModel.Navigate("manual");
    }

    private void OnSearchKeyUp(object? sender, KeyEventArgs e) {
        // Enter is marked handled only when the search found a target.
        if (e.Key != Key.Enter || !SubmitSearch()) return;
        e.Handled = true;
    }

    private void OnSearchSubmitted(object? sender, EventArgs e) => SubmitSearch();

    private bool SubmitSearch() {
        if (_viewModel is null) return false;

        // Prefers the selected suggestion, else a case-insensitive title match on the trimmed
        // text; "  settings " matches a title "Settings".
        var target = PageSearchBox.SelectedItem as ShellPageSearchItem ??
                     _viewModel.SearchItems.FirstOrDefault(item => string.Equals(
                         item.Title, PageSearchBox.Text?.Trim(),
                         StringComparison.OrdinalIgnoreCase));
        if (target is null) return false;

        _viewModel.Navigate(target.Key);
        PageSearchBox.IsDropDownOpen = false;
        // The box is cleared after navigating, ready for the next search.
        PageSearchBox.SelectedItem = null;
        PageSearchBox.Text = string.Empty;
        return true;
    }
}
