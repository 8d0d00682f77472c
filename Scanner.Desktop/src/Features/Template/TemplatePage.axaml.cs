/*
 * Code-behind for the template page, which switches between a side-by-side list and detail layout
 * and a single pane depending on its width. It also runs the discard-confirmation and
 * SDK-parameter value dialogs, and passes list, tab and draft-target events on to the view model.
 * State shared across handlers lives in the attached view model, the current layout mode, the
 * narrow-mode "detail opened" flag and the two dialog references. After panes change, focus is
 * moved in callbacks posted at Loaded priority. Each callback re-checks state and gives up if the
 * user has moved focus in the meantime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using Scanner.Application;
using Scanner.Desktop.Localization;
using Scanner.Domain.Template;

namespace Scanner.Desktop.Features.Template;

public partial class TemplatePage : UserControl
{
    /// <summary>
    /// Width at or above which list and detail sit side by side. For example, a width of 759 gives
    /// the single-pane layout and 760 gives two columns.
    /// </summary>
    private const double TwoColumnMinimumWidth = 760;
    /// <summary>
    /// Width limits for the list column, applied only in the wide layout. The narrow layout removes
    /// them.
    /// </summary>
    private const double MinimumListWidth = 240;
    private const double MaximumListWidth = 440;
    private TemplatePageViewModel? _viewModel;
    /// <summary>
    /// Each field is non-null only while its dialog's ShowAsync is pending. This keeps a second
    /// copy of either dialog from opening.
    /// </summary>
    private FAContentDialog? _discardDialog, _sdkParameterDialog;
    /// <summary>
    /// _discardDialogDismissed marks a discard dialog closed by code, so its result is not turned
    /// into a command. _isWide starts false, so the grid is only rearranged on the first wide
    /// measurement.
    /// </summary>
    private bool _discardDialogDismissed, _isWide, _detailOpened;
    /// <summary>
    /// List column width restored on re-entering the wide layout. It is saved from the column, so a
    /// splitter drag survives a trip through narrow mode.
    /// </summary>
    private double _wideListWidth = 300;

    /// <summary>
    /// Moves the PropertyChanged subscription to the current DataContext so that only one view
    /// model is ever subscribed. Layout and dialog state are refreshed even when the instance is
    /// unchanged.
    /// </summary>
    private void AttachViewModel()
    {
        var viewModel = DataContext as TemplatePageViewModel;
        if (!ReferenceEquals(viewModel, _viewModel))
        {
            if (_viewModel is not null) _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel = viewModel;
            if (viewModel is not null) viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        UpdatePaneLayout();
        UpdateDiscardDialog();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Late notifications from a view model that has since been detached are ignored.
        if (sender is not TemplatePageViewModel viewModel || !ReferenceEquals(viewModel, _viewModel)) return;
        switch (e.PropertyName)
        {
            case nameof(viewModel.IsEditing) or nameof(viewModel.ShowApplyPreview) or nameof(viewModel.ShowSettingCodes):
                UpdatePaneLayout();
                break;
            case nameof(viewModel.ShowDiscardConfirmation):
                UpdateDiscardDialog();
                break;
            case nameof(viewModel.ShowSdkParameterPicker):
                // When the view model closes the picker, any open value dialog is hidden too.
                if (!viewModel.ShowSdkParameterPicker) DismissSdkParameterDialog();
                // Focus is moved both when the picker opens and when it closes.
                FocusParameterPickerTransition(viewModel);
                break;
        }
    }

    private void OnSettingCodeMetadataButtonChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Reacts only when a button with an open flyout becomes invisible. This way the flyout
        // does not stay open after its button disappears.
        if (e.Property != IsVisibleProperty ||
            sender is not Button { IsVisible: false, Flyout: { } flyout } ||
            !flyout.IsOpen)
        {
            return;
        }

        flyout.Hide();
    }

    private void OnDeviceComparisonSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        TemplateDeviceComparisonTable.Classes.Set("compact", e.NewSize.Width < 560);
    }

    private void OnSettingCodesBodySizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var compact = e.NewSize.Width < 560;
        // The list sits in row 1 only in the compact arrangement, so this detects when the layout
        // already matches. For example, at width 600 with the list in row 0 nothing changes.
        if (compact == (Grid.GetRow(TemplateSettingCodesList) == 1))
        {
            return;
        }

        var columns = TemplateSettingCodesBody.ColumnDefinitions;
        var rows = TemplateSettingCodesBody.RowDefinitions;
        // Compact stacks the preview over the list in a 2:1 row ratio in one column. Wide places
        // them side by side in a 2:3 column ratio.
        columns[0].Width = compact ? GridLength.Star : new GridLength(2, GridUnitType.Star);
        columns[1].Width = compact ? new GridLength(0) : new GridLength(3, GridUnitType.Star);
        rows[0].Height = compact ? new GridLength(2, GridUnitType.Star) : GridLength.Star;
        rows[1].Height = compact ? GridLength.Star : new GridLength(0);
        TemplateSettingCodesBody.ColumnSpacing = compact ? 0 : 12;
        TemplateSettingCodesBody.RowSpacing = compact ? 10 : 0;
        Grid.SetColumn(TemplateSettingCodePreview, compact ? 0 : 1);
        Grid.SetRow(TemplateSettingCodesList, compact ? 1 : 0);
    }

    private void FocusParameterPickerTransition(TemplatePageViewModel viewModel)
    {
        var showingPicker = viewModel.ShowSdkParameterPicker;
        // Opening the picker focuses its search box. Closing it returns focus to the button that
        // opens it.
        var target = showingPicker
            ? (Control)TemplateParameterSearchBox
            : OpenTemplateParameterPickerButton;
        var focusManager = TopLevel.GetTopLevel(this)?.FocusManager;
        // Focus is captured before posting so the callback can tell whether the user moved focus
        // in between.
        var previousFocus = focusManager?.GetFocusedElement();
        Dispatcher.UIThread.Post(() =>
        {
            // The callback drops out if the view model, the picker state or the attachment changed
            // meanwhile. It also drops out if a discard confirmation is now showing or the target
            // is not visible.
            if (!ReferenceEquals(viewModel, _viewModel) ||
                viewModel.ShowSdkParameterPicker != showingPicker ||
                viewModel.ShowDiscardConfirmation ||
                !this.IsAttachedToVisualTree() ||
                !target.IsEffectivelyVisible)
            {
                return;
            }

            var focusedElement = focusManager?.GetFocusedElement();
            // Focus the user placed somewhere else is left alone. Null focus or unchanged focus
            // still lets the target take it.
            if (focusedElement is not null && !ReferenceEquals(focusedElement, previousFocus))
            {
                return;
            }

            target.Focus();
        }, DispatcherPriority.Loaded);
    }

    private void UpdateDiscardDialog()
    {
        var viewModel = _viewModel;
        if (viewModel is null || !viewModel.ShowDiscardConfirmation)
        {
            DismissDiscardDialog();
            return;
        }

        // Only one discard dialog is shown at a time, and it needs a TopLevel to host it. Without
        // one, nothing opens until the next update.
        if (_discardDialog is not null || TopLevel.GetTopLevel(this) is not { } host)
        {
            return;
        }

        // Not awaited. The async method deals with its own outcome, including a failed ShowAsync.
        _ = ShowDiscardDialogAsync(viewModel, host);
    }

    private async Task ShowDiscardDialogAsync(
        TemplatePageViewModel viewModel,
        TopLevel host)
    {
        var dialog = new FAContentDialog
        {
            Name = "TemplateDiscardDialog",
            Title = viewModel.DiscardConfirmationTitle,
            Content = new TextBlock
            {
                Text = viewModel.DiscardConfirmationMessage,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            },
            PrimaryButtonText = viewModel.DiscardConfirmationButtonText,
            CloseButtonText = UiText.Get("取消"),
            DefaultButton = FAContentDialogButton.Close
        };
        _discardDialog = dialog;
        // Resets the flag for this new dialog, so a dismissal of an earlier dialog does not carry
        // over.
        _discardDialogDismissed = false;

        FAContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync(host);
        }
        catch (InvalidOperationException)
        {
            // A dialog that cannot be shown counts as no answer. If confirmation is still wanted,
            // that leads to the cancel command below.
            result = FAContentDialogResult.None;
        }

        // Cleared before reconciling so that UpdateDiscardDialog is able to open a fresh dialog.
        _discardDialog = null;
        // If code closed the dialog or the view model changed, the result is discarded.
        // UpdateDiscardDialog then reopens or stays closed to match the current state.
        if (_discardDialogDismissed ||
            !ReferenceEquals(viewModel, _viewModel) ||
            !viewModel.ShowDiscardConfirmation)
        {
            UpdateDiscardDialog();
            return;
        }

        // Only the primary button confirms. Close, Escape and None all run the cancel command.
        var command = result == FAContentDialogResult.Primary
            ? viewModel.ConfirmDiscardCommand
            : viewModel.CancelDiscardCommand;
        command.Execute(null);
    }

    private void DismissDiscardDialog()
    {
        if (_discardDialog is not { } dialog)
        {
            return;
        }

        // The flag is set before Hide so the awaiting continuation sees the dismissal when
        // ShowAsync returns.
        _discardDialogDismissed = true;
        if (dialog.IsHitTestVisible)
        {
            dialog.Hide();
        }
    }

    private void UpdatePaneLayout()
    {
        var isWide = Bounds.Width >= TwoColumnMinimumWidth;
        if (_isWide != isWide)
        {
            var listColumn = TemplateWorkspaceGrid.ColumnDefinitions[0];
            // The width is saved only when leaving the wide layout, while the column still holds a
            // pixel width.
            if (_isWide)
            {
                _wideListWidth = listColumn.Width.Value;
            }

            _isWide = isWide;
            // In narrow mode the list column takes all the space as Star, the splitter and detail
            // columns collapse to 0, and the detail pane moves into column 0. Visibility then
            // decides which of the two shows.
            listColumn.MinWidth = isWide ? MinimumListWidth : 0;
            listColumn.MaxWidth = isWide ? MaximumListWidth : double.PositiveInfinity;
            listColumn.Width = isWide
                ? new GridLength(_wideListWidth)
                : GridLength.Star;
            TemplateWorkspaceGrid.ColumnDefinitions[1].Width =
                new GridLength(isWide ? 4 : 0);
            TemplateWorkspaceGrid.ColumnDefinitions[2].Width = isWide
                ? GridLength.Star
                : new GridLength(0);
            TemplatePaneSplitter.IsVisible = isWide;
            Grid.SetColumn(TemplateDetailPane, isWide ? 2 : 0);
        }

        var editing = _viewModel?.IsEditing == true;
        var showingDetail = _viewModel is
        {
            ShowApplyPreview: true
        } or
        {
            ShowSettingCodes: true
        };
        var canShowList = !editing && !showingDetail;
        // Editing, apply preview or setting codes force the detail pane. For example, narrow and
        // editing makes canShowList false, so detail shows and the list hides. Narrow and idle
        // with _detailOpened false shows only the list.
        var showDetail = isWide || _detailOpened || !canShowList;
        var showList = isWide || !showDetail;

        var focusManager = TopLevel.GetTopLevel(this)?.FocusManager;
        var previousFocus = focusManager?.GetFocusedElement() as Visual;
        // Focus inside a pane that is about to hide is moved afterwards. Moving into the detail
        // pane only happens when the list could still be shown, that is, when the user opened the
        // detail.
        var restoreListFocus = !showDetail &&
            previousFocus is not null &&
            TemplateDetailPane.IsVisualAncestorOf(previousFocus);
        var restoreDetailFocus = !showList &&
            canShowList &&
            previousFocus is not null &&
            TemplateBrowserPane.IsVisualAncestorOf(previousFocus);
        TemplateBrowserPane.IsVisible = showList;
        CompactTemplateListActions.IsVisible = !isWide;
        TemplateDetailPane.IsVisible = showDetail;
        // The back button appears only in narrow mode, when detail is showing and nothing forces
        // the detail pane to stay.
        TemplateBackToListButton.IsVisible = !isWide && showDetail && canShowList;
        TemplateOverview.IsVisible = !showingDetail;
        UpdatePaneHeading();

        if (!restoreListFocus && !restoreDetailFocus)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (!this.IsAttachedToVisualTree())
            {
                return;
            }

            var focusedElement = focusManager?.GetFocusedElement();
            if (focusedElement is not null && !ReferenceEquals(focusedElement, previousFocus))
            {
                return;
            }

            Control? focusTarget = null;
            // Returning to the list prefers the selected item's container. This falls back to the
            // search box when there is no selection or no container.
            if (restoreListFocus && TemplateBrowserPane.IsEffectivelyVisible)
            {
                var selectedTemplate = TemplateList.SelectedItem;
                focusTarget = selectedTemplate is null
                    ? null
                    : TemplateList.ContainerFromItem(selectedTemplate);
            }

            focusTarget ??= restoreListFocus ? (Control)TemplateSearchBox : TemplateBackToListButton;
            // Nothing is focused if the chosen target is hidden, for example because the layout
            // flipped again.
            if (!focusTarget.IsEffectivelyVisible)
            {
                return;
            }

            focusTarget.Focus();
            focusTarget.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    private void UpdatePaneHeading()
    {
        TemplatePaneHeading.Text = _viewModel switch
        {
            { IsEditing: true } => UiText.Get("模板编辑"),
            { ShowApplyPreview: true } or { ShowSettingCodes: true } =>
                UiText.Get("应用演示"),
            _ => UiText.Get("模板详情")
        };
    }

    private void OnTemplateListTapped(object? sender, TappedEventArgs e)
    {
        // Walks up from the tapped element to its ListBoxItem, so a tap anywhere inside an item
        // opens that item's template.
        if (e.Source is not Visual visual ||
            visual.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()?
                .DataContext is not TemplateDefinition template)
        {
            return;
        }

        OpenTemplate(template);
    }

    private void OnTemplateListKeyDown(object? sender, KeyEventArgs e)
    {
        // The delete shortcut is Cmd+Backspace on macOS and a plain Delete on Windows. On other
        // platforms there is no shortcut.
        var deleteShortcut = OperatingSystem.IsMacOS()
            ? e.Key == Key.Back && e.KeyModifiers == KeyModifiers.Meta
            : OperatingSystem.IsWindows() &&
                e.Key == Key.Delete &&
                e.KeyModifiers == KeyModifiers.None;
        if (deleteShortcut)
        {
            // Marked handled only when the view model accepts the delete request. Otherwise the
            // key continues to route.
            if (TemplateList.IsKeyboardFocusWithin &&
                TemplateList.SelectedItem is TemplateDefinition selectedTemplate &&
                (_viewModel?.TryRequestDeleteTemplate(selectedTemplate) ?? false))
            {
                e.Handled = true;
            }

            return;
        }

        if (e.Key is not (Key.Enter or Key.Space))
        {
            return;
        }

        var visual = e.Source as Visual;
        // Uses the item that contains the key's source, falling back to the list's selected item.
        var template = (visual?.GetSelfAndVisualAncestors()
                .OfType<ListBoxItem>()
                .FirstOrDefault()?.DataContext ??
            TemplateList.SelectedItem) as TemplateDefinition;
        if (template is null)
        {
            return;
        }

        OpenTemplate(template);
        e.Handled = true;
    }

    private void OpenTemplate(TemplateDefinition template)
    {
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.OpenTemplate(template);
        // If the view model did not make this template the selected one, the narrow layout stays
        // on the list.
        if (_viewModel.SelectedTemplate?.Id != template.Id)
        {
            return;
        }

        _detailOpened = true;
        UpdatePaneLayout();
    }

    private void OnTemplateTabSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The source check ignores SelectionChanged bubbling up from selectors nested inside the
        // tab strip.
        if (e.Source != TemplateTabStrip || _viewModel is null ||
            TemplateTabStrip.SelectedItem is not TemplateTab tab)
        {
            return;
        }

        _viewModel.ActivateTemplateTab(tab);
        // The view model may activate a different tab. The strip is then set back to the active
        // tab with SetCurrentValue, which leaves any binding in place.
        if (!ReferenceEquals(TemplateTabStrip.SelectedItem, _viewModel.ActiveTemplateTab))
        {
            TemplateTabStrip.SetCurrentValue(
                SelectingItemsControl.SelectedItemProperty,
                _viewModel.ActiveTemplateTab);
        }
    }

    private void OnAddTemplateTabClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: TemplateDefinition template })
        {
            return;
        }

        AddTemplateTabButton.Flyout?.Hide();
        OpenTemplate(template);
    }

    private void OnCreateTemplateFromTabMenuClick(object? sender, RoutedEventArgs e)
    {
        AddTemplateTabButton.Flyout?.Hide();
        _viewModel?.CreateCommand.Execute(null);
    }

    private void OnImportTemplateFromTabMenuClick(object? sender, RoutedEventArgs e)
    {
        // When the import command cannot run, the flyout stays open and nothing happens.
        if (_viewModel?.PickImportFileCommand is not { } command ||
            !command.CanExecute(null))
        {
            return;
        }

        AddTemplateTabButton.Flyout?.Hide();
        command.Execute(null);
    }

    private void OnCloseTemplateTabClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TemplateTab tab })
        {
            _viewModel?.CloseTemplateTab(tab);
        }
    }

    private void OnBackToList(object? sender, RoutedEventArgs e)
    {
        // In narrow mode this returns to the list, unless editing or a preview forces the detail
        // pane.
        _detailOpened = false;
        UpdatePaneLayout();
    }

    private void OnClearSearch(object? sender, RoutedEventArgs e)
    {
        TemplateSearchBox.Focus();
    }

    private void OnClearTemplateParameterSearch(
        object? sender,
        RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.SuggestedTargetQuery = string.Empty;
        }

        TemplateParameterSearchBox.Focus();
    }

    private void OnDraftTargetSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The source check filters out nested selection events. Selection is only synced while
        // editing.
        if (e.Source != TemplateDraftTargets ||
            _viewModel is not { IsEditing: true } viewModel)
        {
            return;
        }

        viewModel.SelectedTarget = TemplateDraftTargets.SelectedItem as TemplateTarget;
        // The view model may adjust the assignment, so the list is brought back in line with it.
        if (!Equals(TemplateDraftTargets.SelectedItem, viewModel.SelectedTarget))
        {
            TemplateDraftTargets.SetCurrentValue(
                SelectingItemsControl.SelectedItemProperty,
                viewModel.SelectedTarget);
        }
    }

    private void OnEditDraftTargetClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: TemplateTarget target } ||
            _viewModel is not { } viewModel)
        {
            return;
        }

        viewModel.SelectedTarget = target;
        RevealDraftTarget(target);
    }

    private void OnRemoveDraftTargetClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: TemplateTarget target })
        {
            _viewModel?.RemoveDraftTarget(target);
        }
    }

    private void OnAddSuggestedTargetClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: TemplateTarget target } ||
            _viewModel is not { } viewModel)
        {
            return;
        }

        viewModel.AddSuggestedTarget(target);
        RevealDraftTarget(target);
    }

    /// <summary>
    /// The handler runs only when no value dialog is open, the row can be added and a host exists,
    /// and it runs only if BeginAddSdkSetting agrees. The finally block then calls
    /// CancelAddSdkSetting on every way the dialog closes.
    /// </summary>
    private async void OnAddSdkSettingClick(object? sender, RoutedEventArgs e)
    {
        if (_sdkParameterDialog is not null ||
            sender is not Button { DataContext: TemplateParameterRow row } ||
            row.Entry is not { } entry ||
            !row.CanAdd ||
            _viewModel is not { } viewModel ||
            TopLevel.GetTopLevel(this) is not { } host ||
            !viewModel.BeginAddSdkSetting(entry))
        {
            return;
        }

        var dialog = new FAContentDialog
        {
            Name = "TemplateSdkParameterValueDialog",
            Title = entry.Name,
            Content = viewModel,
            ContentTemplate = (IDataTemplate)Resources["TemplateSdkParameterValueEditor"]!,
            PrimaryButtonText = UiText.Get("添加"),
            CloseButtonText = UiText.Get("取消"),
            DefaultButton = FAContentDialogButton.Primary
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // A validation error that is already pending replaces the editor with its message and
            // keeps the dialog open.
            var validationError = viewModel.PendingSdkValueError;
            if (validationError is not null)
            {
                // The template is removed so that the validation message replaces the editor
                // content. The dialog stays open to show it.
                dialog.ContentTemplate = null;
                dialog.Content = validationError;
                args.Cancel = true;
                return;
            }

            // A value that fails validation keeps the dialog open, with the message under the
            // editor. Any other failure closes it without moving focus.
            if (!viewModel.ConfirmAddSdkSetting())
            {
                args.Cancel = viewModel.PendingSdkValueError is not null;
                return;
            }

            // After a successful add, focus moves forward once the dialog has closed.
            Dispatcher.UIThread.Post(() =>
                host.FocusManager?.TryMoveFocus(NavigationDirection.Next));
        };
        _sdkParameterDialog = dialog;
        try
        {
            await dialog.ShowAsync(host);
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            // Runs on success, cancel, dismissal and show failure alike, so the field is cleared
            // before another dialog can open.
            _sdkParameterDialog = null;
            viewModel.CancelAddSdkSetting();
        }
    }

    private void DismissSdkParameterDialog()
    {
        // Hides the value dialog only while it is hit-test visible.
        if (_sdkParameterDialog is { IsHitTestVisible: true } dialog)
        {
            dialog.Hide();
        }
    }

    private void OnToggleSdkParameterFamily(object? sender, RoutedEventArgs e)
    {
        // Only rows marked collapsible toggle their family.
        if (sender is ToggleButton { DataContext: TemplateParameterRow { IsCollapsible: true } row })
        {
            _viewModel?.ToggleSdkParameterFamily(row);
        }
    }

    private void RevealDraftTarget(TemplateTarget target)
    {
        // Nothing happens unless the view model accepted this target as the selection.
        if (_viewModel?.SelectedTarget != target)
        {
            return;
        }

        var focusManager = TopLevel.GetTopLevel(this)?.FocusManager;
        var previousFocus = focusManager?.GetFocusedElement();
        Dispatcher.UIThread.Post(() =>
        {
            // The selection may change before the callback runs. In that case the target is no
            // longer revealed.
            if (_viewModel?.SelectedTarget != target)
            {
                return;
            }

            var focusedElement = focusManager?.GetFocusedElement();
            if (focusedElement is not null && !ReferenceEquals(focusedElement, previousFocus))
            {
                return;
            }

            // Scrolls first so that the item's container exists before it is looked up. If no
            // TemplateTargetListItem is found, focus stays where it is.
            TemplateDraftTargets.ScrollIntoView(target);
            if (TemplateDraftTargets.ContainerFromItem(target) is TemplateTargetListItem item)
            {
                item.Focus();
                item.BringIntoView();
            }
        }, DispatcherPriority.Loaded);
    }
}
