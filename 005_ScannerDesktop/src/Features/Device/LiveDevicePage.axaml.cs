using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using FluentAvalonia.UI.Controls;
using Scanner.Desktop.Localization;
using Scanner.Domain.Device;

namespace Scanner.Desktop.Features.Device;

public partial class LiveDevicePage : UserControl
{
    /// <summary>
    /// Builds one row whose bindings resolve against the row's DataContext, a setting item exposing
    /// DisplayName, Description, IsWritable, IsChoice, IsToggle, IsTextInput, CanEdit and the value
    /// properties.
    /// </summary>
    private FASettingsExpanderItem BuildSettingItem()
    {
        var item = new FASettingsExpanderItem();
        item.Bind(ContentControl.ContentProperty, new Binding("DisplayName"));
        item.Bind(FASettingsExpanderItem.DescriptionProperty, new Binding("Description"));

        // All three editors share this footer panel; the view model's IsChoice, IsToggle and
        // IsTextInput flags pick which one is visible.
        var footer = new Panel();
        item.Footer = footer;
        // Hiding the footer hides every editor, so a read-only setting shows only its name and
        // description.
        footer.Bind(Visual.IsVisibleProperty, new Binding("IsWritable"));

        var choiceBox = new ComboBox();
        footer.Children.Add(choiceBox);
        choiceBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        // OneWay so the selection shows the device value without writing it back; a user pick goes
        // through OnSettingChoiceChanged.
        choiceBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedOption", BindingMode.OneWay));
        choiceBox.SelectionChanged += OnSettingChoiceChanged;
        choiceBox.Bind(ComboBox.PlaceholderTextProperty, new TextExtension("选择目标值").ProvideValue());
        choiceBox.MinWidth = 152d;
        choiceBox.MaxWidth = 240d;
        choiceBox.Bind(Visual.IsVisibleProperty, new Binding("IsChoice"));
        choiceBox.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        var choiceName = new TextExtension("设置 {0} 的目标值") { Value = new Binding("DisplayName") };
        choiceBox.Bind(AutomationProperties.NameProperty, choiceName.ProvideValue());
        choiceBox.ItemTemplate = CreateSettingOptionTemplate();

        var toggle = new ToggleSwitch();
        footer.Children.Add(toggle);
        // OneWay for the same reason as the list: the switch reflects IsOn, and a user flip is
        // handled in OnSettingToggleClick.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOn", BindingMode.OneWay));
        toggle.Bind(ToggleSwitch.OnContentProperty, new TextExtension("开启").ProvideValue());
        toggle.Bind(ToggleSwitch.OffContentProperty, new TextExtension("关闭").ProvideValue());
        // Click rather than a checked-change event, so an IsOn update coming through the binding
        // does not count as a user edit.
        toggle.Click += OnSettingToggleClick;
        toggle.Bind(Visual.IsVisibleProperty, new Binding("IsToggle"));
        toggle.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        var toggleName = new TextExtension("设置 {0} 的目标值") { Value = new Binding("DisplayName") };
        toggle.Bind(AutomationProperties.NameProperty, toggleName.ProvideValue());

        var valueBox = new TextBox();
        footer.Children.Add(valueBox);
        // TwoWay so PendingValue holds what was typed; OnSettingValueKeyDown handles Enter.
        valueBox.Bind(TextBox.TextProperty, new Binding("PendingValue", BindingMode.TwoWay));
        valueBox.Bind(TextBox.PlaceholderTextProperty, new TextExtension("输入后按 Enter").ProvideValue());
        valueBox.MinWidth = 152d;
        valueBox.MaxWidth = 240d;
        valueBox.Bind(Visual.IsVisibleProperty, new Binding("IsTextInput"));
        valueBox.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
        valueBox.Bind(ToolTip.TipProperty, new Binding("ValueHint"));
        valueBox.KeyDown += OnSettingValueKeyDown;
        var valueName = new TextExtension("设置 {0} 的目标值") { Value = new Binding("DisplayName") };
        valueBox.Bind(AutomationProperties.NameProperty, valueName.ProvideValue());

        return item;
    }
}
