/*
 * Code-behind for a device connection guide that adds keyboard, tap and focus handling around a
 * model picker list and a device discovery search. State changes go to a LiveDevicePageViewModel
 * taken from DataContext. Picking a model by tap, Enter or Space sets the view model's selected
 * model and returns focus to the change or search button. A flag remembers whether the search
 * button had focus when discovery began, so that when the progress indicator hides, focus moves to
 * the device results or status text.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Scanner.Application.Features.Device;

namespace Scanner.Desktop.Features.Device;

public partial class DeviceConnectionGuide : UserControl
{
	/// <summary>
	/// Set when the search button has focus at click time or while progress is visible; cleared
	/// once progress hides and a focus move is posted.
	/// </summary>
	private bool _searchStartedWithFocus;

	public DeviceConnectionGuide()
	{
		InitializeComponent();
		GuideModelResults.ItemTemplate = ModelOptionTemplate;
		GuideDeviceResults.ItemTemplate = DeviceRowTemplate;
		GuideDiscoveryProgress.PropertyChanged += OnDiscoveryProgressChanged;
		// Tunnel routing lets the editor see keys before the search box or list items handle them.
		GuideModelEditor.AddHandler(KeyDownEvent, OnModelEditorKeyDown, RoutingStrategies.Tunnel);
		// A new items source clears selection and scroll, so each fresh result list starts at the
		// top.
		GuideModelResults.PropertyChanged += (_, args) =>
		{
			if (args.Property == ItemsControl.ItemsSourceProperty)
				ResetModelResults();
		};
	}

	private void OnChangeModelClick(object? sender, RoutedEventArgs args)
	{
		if (DataContext is not LiveDevicePageViewModel viewModel)
			return;

		ResetModelResults();
		viewModel.BeginGuideModelChange();
		GuideModelSearchBox.Focus();
	}

	private void OnCancelModelChangeClick(object? sender, RoutedEventArgs args)
	{
		if (DataContext is not LiveDevicePageViewModel viewModel)
			return;
		viewModel.CancelGuideModelChange();
		GuideChangeModelButton.Focus(NavigationMethod.Tab);
	}

	private void OnModelEditorKeyDown(object? sender, KeyEventArgs args)
	{
		if (args.Key == Key.Escape
			&& DataContext is LiveDevicePageViewModel { GuideIsChangingModel: true })
		{
			OnCancelModelChangeClick(sender, args);
			args.Handled = true;
		}
		else if (args.Key == Key.Down
			&& GuideModelSearchBox.IsKeyboardFocusWithin
			&& GuideModelResults.ItemCount > 0)
		{
			GuideModelResults.SelectedIndex = 0;
			(GuideModelResults.ContainerFromIndex(0) ?? GuideModelResults).Focus(NavigationMethod.Directional);
			args.Handled = true;
		}
		else if (args.Key is Key.Enter or Key.Space
			&& GuideModelResults.IsKeyboardFocusWithin
			&& (FindModelRow(args.Source)?.DataContext ?? GuideModelResults.SelectedItem) is DeviceDiscoveryModel model)
		{
			SelectModel(model);
			args.Handled = true;
		}
	}

	private void OnModelTapped(object? sender, TappedEventArgs args)
	{
		if (FindModelRow(args.Source)?.DataContext is DeviceDiscoveryModel model)
		{
			SelectModel(model);
		}
	}

	private static ListBoxItem? FindModelRow(object? source)
	{
		if (source is not Visual visual)
			return null;
		return visual.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault();
	}

	private void SelectModel(DeviceDiscoveryModel model)
	{
		// Picks made while the picker is not shown are ignored.
		if (DataContext is not LiveDevicePageViewModel viewModel || !viewModel.ShowGuideModelPicker)
			return;
		viewModel.SelectedGuideModel = model;
		// If the change button can't take focus, the search button gets it instead.
		if (!GuideChangeModelButton.Focus(NavigationMethod.Tab))
			GuideSearchButton.Focus(NavigationMethod.Tab);
	}

	private void ResetModelResults()
	{
		GuideModelResults.SelectedIndex = -1;
		if (GuideModelResults.Scroll is ScrollViewer scrollViewer)
			scrollViewer.Offset = default;
	}

	private void OnSearchClick(object? sender, RoutedEventArgs args)
	{
		// Records focus only when a search starts; a click while discovery runs keeps the earlier
		// value.
		if (!GuideDiscoveryProgress.IsVisible)
			_searchStartedWithFocus = GuideSearchButton.IsFocused;
	}

	private void OnDiscoveryProgressChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
	{
		if (args.Property != IsVisibleProperty)
			return;
		if (GuideDiscoveryProgress.IsVisible)
		{
			_searchStartedWithFocus |= GuideSearchButton.IsFocused;
		}
		else if (_searchStartedWithFocus || GuideSearchButton.IsFocused)
		{
			_searchStartedWithFocus = false;
			// Posting at Loaded priority lets the results or status text appear before focus is
			// sought.
			Avalonia.Threading.Dispatcher.UIThread.Post(
				FocusSearchOutcome,
				Avalonia.Threading.DispatcherPriority.Loaded);
		}
	}

	private void FocusSearchOutcome()
	{
		if (!IsEffectivelyVisible || GuideDiscoveryProgress.IsVisible
			|| TopLevel.GetTopLevel(this) is not { } topLevel)
			return;
		var focusedElement = topLevel.FocusManager?.GetFocusedElement();
		// Leaves focus alone if the user moved it; takes over only when nothing, the top level or
		// the search button is focused.
		if (focusedElement is not null && focusedElement != topLevel && focusedElement != GuideSearchButton)
			return;

		if (GuideDeviceResults.IsEffectivelyVisible)
			(GuideDeviceResults.ContainerFromIndex(System.Math.Max(0, GuideDeviceResults.SelectedIndex))
				?? GuideDeviceResults).Focus(NavigationMethod.Tab);
		else if (GuideStatusText.IsEffectivelyVisible)
			GuideStatusText.Focus(NavigationMethod.Tab);
	}
}
