using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using Scanner.Desktop.Localization;
using Scanner.Domain.Device;

namespace Scanner.Desktop.Features.Device;

public partial class LiveDevicePage : UserControl
{
    private LiveDevicePageViewModel? _viewModel;
    private LiveDeviceRow? _configurationRow;

    public LiveDevicePage()
    {
        // Setting rows are FASettingsExpanderItems built in code; an expander takes a built item as
        // its own container, and the other lists find the template by type.
        DataTemplates.Add(new FuncDataTemplate<LiveDeviceSettingRow>((_, _) => BuildSettingItem()));
        InitializeComponent();
        DeviceRoster.ItemTemplate = new FuncDataTemplate<LiveDeviceRow>((_, _) => BuildDeviceRosterRow());
        DataContextChanged += (_, _) =>
        {
            if (_viewModel is not null) _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel = DataContext as LiveDevicePageViewModel;
            if (_viewModel is not null) _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            UpdateConfigurationVisibility();
        };
        AttachedToVisualTree += (_, _) => UpdateConfigurationVisibility();
        DetachedFromVisualTree += (_, _) => UpdateConfigurationVisibility();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(LiveDevicePageViewModel.SelectedDevice) or nameof(LiveDevicePageViewModel.IsDetailOpen))
            UpdateConfigurationVisibility();
    }

    private void OnDetailTabChanged(object? sender, SelectionChangedEventArgs args) => UpdateConfigurationVisibility();

    /// <summary>
    /// Only the selected device's configuration, while its tab is on screen, counts as visible; the
    /// view model reads from the device only then.
    /// </summary>
    private void UpdateConfigurationVisibility()
    {
        var row = this.IsAttachedToVisualTree() && DeviceDetailTabs?.SelectedIndex == 1
            && _viewModel is { IsDetailOpen: true, SelectedDevice: { } selected } ? selected : null;
        if (ReferenceEquals(row, _configurationRow)) return;
        _configurationRow?.Configuration.SetDetailVisible(false);
        _configurationRow = row;
        row?.Configuration.SetDetailVisible(true);
    }

    private void OnTabSelectionChanged(object? sender, SelectionChangedEventArgs args)
    {
        if ((sender as ListBox)?.SelectedItem is LiveDeviceTab tab) _viewModel?.ActivateTab(tab);
    }

    private void OnCloseTabClick(object? sender, RoutedEventArgs args)
    {
        if ((sender as Control)?.DataContext is LiveDeviceTab tab) _viewModel?.CloseTab(tab);
        args.Handled = true;
    }

    private void OnDeviceRowClick(object? sender, RoutedEventArgs args)
    {
        if ((sender as Control)?.DataContext is LiveDeviceRow row) _viewModel?.SelectDeviceCommand.Execute(row);
    }

    private void OnSettingChoiceChanged(object? sender, SelectionChangedEventArgs args)
    {
        if (sender is ComboBox { DataContext: LiveDeviceSettingRow row, SelectedItem: DeviceConfigurationOption choice })
            row.SelectChoice(choice);
    }

    private void OnSettingToggleClick(object? sender, RoutedEventArgs args)
    {
        if (sender is ToggleSwitch { DataContext: LiveDeviceSettingRow row } toggle)
            row.SelectBoolean(toggle.IsChecked == true);
    }

    private void OnSettingValueKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Enter || sender is not TextBox { DataContext: LiveDeviceSettingRow row }) return;
        row.CommitValue();
        args.Handled = true;
    }

    private static FuncDataTemplate<DeviceConfigurationOption> CreateSettingOptionTemplate() =>
        new((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Label") });

    /// <summary>
    /// Builds one row whose bindings resolve against the row's DataContext, a setting item exposing
    /// Name, Description, CanWrite, ShowChoices, ShowToggle, ShowValueInput, CanEdit and the value
    /// properties.
    /// </summary>
    private FASettingsExpanderItem BuildSettingItem()
    {
        var item = new FASettingsExpanderItem();
        item.Bind(ContentControl.ContentProperty, new Binding("Name"));
        item.Bind(FASettingsExpanderItem.DescriptionProperty, new Binding("Description"));

        // All three editors share this footer panel; the view model's ShowChoices, ShowToggle and
        // ShowValueInput flags pick which one is visible.
        var footer = new Panel();
        item.Footer = footer;
        // Hiding the footer hides every editor, so a read-only setting shows only its name and
        // description.
        footer.Bind(Visual.IsVisibleProperty, new Binding("CanWrite"));

        var choiceBox = new ComboBox();
        footer.Children.Add(choiceBox);
        choiceBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        // OneWay so the selection shows the device value without writing it back; a user pick goes
        // through OnSettingChoiceChanged.
        choiceBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedChoice") { Mode = BindingMode.OneWay });
        choiceBox.SelectionChanged += OnSettingChoiceChanged;
        choiceBox.Bind(ComboBox.PlaceholderTextProperty, new TextExtension("选择目标值").ProvideValue());
        choiceBox.MinWidth = 152d;
        choiceBox.MaxWidth = 240d;
        choiceBox.Bind(Visual.IsVisibleProperty, new Binding("ShowChoices"));
        choiceBox.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        var choiceName = new TextExtension("设置 {0} 的目标值") { Value = new Binding("Name") };
        choiceBox.Bind(AutomationProperties.NameProperty, choiceName.ProvideValue());
        choiceBox.ItemTemplate = CreateSettingOptionTemplate();

        var toggle = new ToggleSwitch();
        footer.Children.Add(toggle);
        // OneWay for the same reason as the list: the switch reflects BooleanTarget, and a user flip is
        // handled in OnSettingToggleClick.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("BooleanTarget") { Mode = BindingMode.OneWay });
        toggle.Bind(ToggleSwitch.OnContentProperty, new TextExtension("开启").ProvideValue());
        toggle.Bind(ToggleSwitch.OffContentProperty, new TextExtension("关闭").ProvideValue());
        // Click rather than a checked-change event, so a BooleanTarget update coming through the binding
        // does not count as a user edit.
        toggle.Click += OnSettingToggleClick;
        toggle.Bind(Visual.IsVisibleProperty, new Binding("ShowToggle"));
        toggle.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        var toggleName = new TextExtension("设置 {0} 的目标值") { Value = new Binding("Name") };
        toggle.Bind(AutomationProperties.NameProperty, toggleName.ProvideValue());

        var valueBox = new TextBox();
        footer.Children.Add(valueBox);
        // TwoWay so ValueDraft holds what was typed; OnSettingValueKeyDown handles Enter.
        valueBox.Bind(TextBox.TextProperty, new Binding("ValueDraft") { Mode = BindingMode.TwoWay });
        valueBox.Bind(TextBox.PlaceholderTextProperty, new TextExtension("输入后按 Enter").ProvideValue());
        valueBox.MinWidth = 152d;
        valueBox.MaxWidth = 240d;
        valueBox.Bind(Visual.IsVisibleProperty, new Binding("ShowValueInput"));
        valueBox.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        valueBox.Bind(ToolTip.TipProperty, new Binding("ValueInputHint"));
        valueBox.KeyDown += OnSettingValueKeyDown;
        var valueName = new TextExtension("设置 {0} 的目标值") { Value = new Binding("Name") };
        valueBox.Bind(AutomationProperties.NameProperty, valueName.ProvideValue());

        return item;
    }
}
