/*
 * Holds the bindable state and code-built controls of the live device tab page. Styled properties
 * expose the tab, device, preferences, connection notices, configuration navigation and pane
 * widths, so XAML bindings and styles can react when they change. The builder methods create a tab
 * header, an open-device button, list panels and a configuration group expander. The header,
 * button and expander bind to names on whatever DataContext they receive (Title,
 * IsConnectionGuide, DeviceName, Header, IsExpanded, Sections), not to the page. Button clicks go
 * to the page's OnCloseDeviceTabClick and OnAddDeviceTabClick handlers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using Scanner.Application.Services.Business;
using Scanner.Domain.Enums;
using Scanner.Domain.Models;
using Scanner.Desktop.Controls;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Features.Base;
using Scanner.Desktop.Features.Settings;
using Scanner.Desktop.Infrastructure;
using Scanner.Infrastructure.Serializers;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;

namespace Scanner.Desktop.Features.Device;

/// <summary>
/// 设备实时标签页。
/// </summary>
public partial class LiveDevicePage : UserControl
{
    /// <summary>
    /// Static, so one collection is shared by every LiveDevicePage instance rather than held per
    /// tab.
    /// </summary>
    private static ObservableCollection<SidebarNavItem>? _sharedNavItems;
    private DeviceType _connectedDeviceType;

    /// <summary>
    /// Of these styled properties, only Tab, Preferences, ViewModel and
    /// SelectedConfigurationNavItem have non-private setters. The rest can be set only from inside
    /// the page, though bindings can read all of them.
    /// </summary>
    internal static readonly StyledProperty<WorkspaceTabItem?> TabProperty =
        AvaloniaProperty.Register<LiveDevicePage, WorkspaceTabItem?>(nameof(Tab));

    internal static readonly StyledProperty<string?> DeviceNameProperty =
        AvaloniaProperty.Register<LiveDevicePage, string?>(nameof(DeviceName));

    internal static readonly StyledProperty<DeviceInfo?> DeviceInfoProperty =
        AvaloniaProperty.Register<LiveDevicePage, DeviceInfo?>(nameof(DeviceInfo));

    internal static readonly StyledProperty<UserPreferences?> PreferencesProperty =
        AvaloniaProperty.Register<LiveDevicePage, UserPreferences?>(nameof(Preferences));

    internal static readonly StyledProperty<bool> ShowDebugPlaceholderProperty =
        AvaloniaProperty.Register<LiveDevicePage, bool>(nameof(ShowDebugPlaceholder));

    internal static readonly StyledProperty<WorkspaceViewModel?> ViewModelProperty =
        AvaloniaProperty.Register<LiveDevicePage, WorkspaceViewModel?>(nameof(ViewModel));

    internal static readonly StyledProperty<ObservableCollection<DeviceConnectionNoticeItem>?> DeviceConnectionNoticesProperty =
        AvaloniaProperty.Register<LiveDevicePage, ObservableCollection<DeviceConnectionNoticeItem>?>(nameof(DeviceConnectionNotices));

    internal static readonly StyledProperty<bool> HasDeviceConnectionNoticesProperty =
        AvaloniaProperty.Register<LiveDevicePage, bool>(nameof(HasDeviceConnectionNotices));

    internal static readonly StyledProperty<ObservableCollection<SidebarNavItem>?> ConfigurationNavItemsProperty =
        AvaloniaProperty.Register<LiveDevicePage, ObservableCollection<SidebarNavItem>?>(nameof(ConfigurationNavItems));

    internal static readonly StyledProperty<bool> HasConfigurationNavItemsProperty =
        AvaloniaProperty.Register<LiveDevicePage, bool>(nameof(HasConfigurationNavItems));

    internal static readonly StyledProperty<SidebarNavItem?> SelectedConfigurationNavItemProperty =
        AvaloniaProperty.Register<LiveDevicePage, SidebarNavItem?>(nameof(SelectedConfigurationNavItem));

    internal static readonly StyledProperty<double> ConfigurationNavPaneWidthProperty =
        AvaloniaProperty.Register<LiveDevicePage, double>(nameof(ConfigurationNavPaneWidth));

    internal static readonly StyledProperty<bool> AreConfigurationNavLabelsVisibleProperty =
        AvaloniaProperty.Register<LiveDevicePage, bool>(nameof(AreConfigurationNavLabelsVisible));

    /// <summary>
    /// The default of 420 equals PreferredDeviceInfoPaneWidth, so an unset page starts at the
    /// preferred info width.
    /// </summary>
    internal static readonly StyledProperty<double> DeviceInfoPaneWidthProperty =
        AvaloniaProperty.Register<LiveDevicePage, double>(nameof(DeviceInfoPaneWidth), 420);

    /// <summary>
    /// The default of 520 equals PreferredDevicePreviewPaneWidth.
    /// </summary>
    internal static readonly StyledProperty<double> DevicePreviewPaneWidthProperty =
        AvaloniaProperty.Register<LiveDevicePage, double>(nameof(DevicePreviewPaneWidth), 520);

    /// <summary>
    /// The info pane width has a range of 320 to 560 with 420 preferred. The preview pane has a
    /// minimum of 360 and a preferred 520 but no maximum.
    /// </summary>
    private const double PreferredDeviceInfoPaneWidth = 420;
    private const double MinimumDeviceInfoPaneWidth = 320;
    private const double MaximumDeviceInfoPaneWidth = 560;
    private const double PreferredDevicePreviewPaneWidth = 520;
    private const double MinimumDevicePreviewPaneWidth = 360;
    private const double DeviceCenterReservedWidth = 280;
    private const double ScannerOperationPinCombinedWidth = 93;
    private const double ScannerOperationPinPadding = 11;

    internal WorkspaceTabItem? Tab
    {
        get => GetValue(TabProperty);
        set => SetValue(TabProperty, value);
    }

    internal string? DeviceName
    {
        get => GetValue(DeviceNameProperty);
        private set => SetValue(DeviceNameProperty, value);
    }

    internal DeviceInfo? DeviceInfo
    {
        get => GetValue(DeviceInfoProperty);
        private set => SetValue(DeviceInfoProperty, value);
    }

    internal UserPreferences? Preferences
    {
        get => GetValue(PreferencesProperty);
        set => SetValue(PreferencesProperty, value);
    }

    internal bool ShowDebugPlaceholder
    {
        get => GetValue(ShowDebugPlaceholderProperty);
        private set => SetValue(ShowDebugPlaceholderProperty, value);
    }

    internal WorkspaceViewModel? ViewModel
    {
        get => GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    internal ObservableCollection<DeviceConnectionNoticeItem> DeviceConnectionNotices
    {
        // While the property is unset, each read returns a new empty collection that is never
        // stored back. Items added to that result are not kept by the page, and two reads return
        // different instances.
        get => GetValue(DeviceConnectionNoticesProperty) ?? new ObservableCollection<DeviceConnectionNoticeItem>();
        private set => SetValue(DeviceConnectionNoticesProperty, value);
    }

    /// <summary>
    /// Stored as its own property rather than computed from the notice count, so it changes only
    /// when set explicitly.
    /// </summary>
    internal bool HasDeviceConnectionNotices
    {
        get => GetValue(HasDeviceConnectionNoticesProperty);
        private set => SetValue(HasDeviceConnectionNoticesProperty, value);
    }

    internal ObservableCollection<SidebarNavItem> ConfigurationNavItems
    {
        // Uses the same unstored fallback as DeviceConnectionNotices, so a read while unset gives
        // a throwaway empty collection.
        get => GetValue(ConfigurationNavItemsProperty) ?? new ObservableCollection<SidebarNavItem>();
        private set => SetValue(ConfigurationNavItemsProperty, value);
    }

    /// <summary>
    /// Like HasDeviceConnectionNotices, this flag is independent of the collection's contents.
    /// </summary>
    internal bool HasConfigurationNavItems
    {
        get => GetValue(HasConfigurationNavItemsProperty);
        private set => SetValue(HasConfigurationNavItemsProperty, value);
    }

    internal SidebarNavItem? SelectedConfigurationNavItem
    {
        get => GetValue(SelectedConfigurationNavItemProperty);
        set => SetValue(SelectedConfigurationNavItemProperty, value);
    }

    internal double ConfigurationNavPaneWidth
    {
        get => GetValue(ConfigurationNavPaneWidthProperty);
        private set => SetValue(ConfigurationNavPaneWidthProperty, value);
    }

    internal bool AreConfigurationNavLabelsVisible
    {
        get => GetValue(AreConfigurationNavLabelsVisibleProperty);
        private set => SetValue(AreConfigurationNavLabelsVisibleProperty, value);
    }

    internal double DeviceInfoPaneWidth
    {
        get => GetValue(DeviceInfoPaneWidthProperty);
        private set => SetValue(DeviceInfoPaneWidthProperty, value);
    }

    internal double DevicePreviewPaneWidth
    {
        get => GetValue(DevicePreviewPaneWidthProperty);
        private set => SetValue(DevicePreviewPaneWidthProperty, value);
    }

    /// <summary>
    /// 设备标签页的标签头：图标、标题和关闭按钮。
    /// </summary>
    private Control BuildDeviceTabHeader()
    {
        // The three columns hold the icon host, the title that takes the remaining width, and the
        // close button.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 6
        };

        // Both icons share this single cell. Their visibility bindings are opposite, so for a
        // given IsConnectionGuide value only one of them shows.
        var iconHost = new Grid { VerticalAlignment = VerticalAlignment.Center };

        // If ScannerGunGeometry is not found or is not a Geometry, the "as" cast yields null and
        // the icon has no shape.
        var deviceIcon = new PathIcon
        {
            Data = this.FindResource("ScannerGunGeometry") as Geometry,
            Width = 14,
            Height = 14
        };
        // The "!" prefix negates the bound value, so the scanner icon shows for ordinary device
        // tabs and hides on the connection guide tab.
        deviceIcon.Bind(IsVisibleProperty, new Binding("!IsConnectionGuide"));
        iconHost.Children.Add(deviceIcon);

        var guideIcon = new FASymbolIcon
        {
            Name = "DeviceConnectionGuideTab",
            Symbol = FASymbol.Add,
            FontSize = 14
        };
        guideIcon.Bind(IsVisibleProperty, new Binding("IsConnectionGuide"));
        iconHost.Children.Add(guideIcon);

        header.Children.Add(iconHost);

        // The title is capped at 164 wide and trimmed with an ellipsis instead of wrapping, which
        // keeps tab headers one line high.
        var title = new TextBlock
        {
            MaxWidth = 164,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Because the visible title may be trimmed, the tooltip shows the full Title.
        title.Bind(ToolTip.TipProperty, new Binding("Title"));
        header.Children.Add(title);

        var closeButton = new Button();
        Grid.SetColumn(closeButton, 2);
        closeButton.Classes.Add("WorkspaceToolbarAction");
        closeButton.Classes.Add("WorkspaceTabCloseButton");
        // ProvideValue is called by hand because the extension is used from code rather than from
        // XAML markup.
        var closeText = new TextExtension("关闭标签");
        closeButton.Bind(ToolTip.TipProperty, closeText.ProvideValue());
        // The "{0}" placeholder is paired with a Title binding as Value, so each close button's
        // accessible name includes its own tab's title.
        var closeName = new TextExtension("关闭标签：{0}")
        {
            Value = new Binding("Title")
        };
        closeButton.Bind(AutomationProperties.NameProperty, closeName.ProvideValue());
        // The handler is attached at build time, so every header built by this method routes its
        // close click to the page.
        closeButton.Click += OnCloseDeviceTabClick;
        closeButton.Content = new FASymbolIcon
        {
            Symbol = FASymbol.Dismiss,
            FontSize = 12
        };
        header.Children.Add(closeButton);

        return header;
    }

    /// <summary>
    /// 打开设备标签的按钮。
    /// </summary>
    private Control BuildOpenDeviceTabButton()
    {
        // The button stretches across the row while its content stays left-aligned, so long device
        // names trim at the right edge.
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        var openName = new TextExtension("打开设备标签：{0}")
        {
            Value = new Binding("DeviceName")
        };
        button.Bind(AutomationProperties.NameProperty, openName.ProvideValue());
        // The label trims, so the tooltip carries the full DeviceName.
        button.Bind(ToolTip.TipProperty, new Binding("DeviceName"));
        button.Click += OnAddDeviceTabClick;

        var label = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
        button.Content = label;

        return button;
    }

    private static Control BuildDeviceListPanel()
    {
        // Each call returns a new, empty StackPanel with 8 spacing; it carries no children or
        // bindings of its own.
        return new StackPanel { Spacing = 8 };
    }

    private static Control BuildConfigurationListPanel()
    {
        // Has the same shape as BuildDeviceListPanel: a fresh, empty StackPanel with 8 spacing.
        return new StackPanel { Spacing = 8 };
    }

    /// <summary>
    /// 设备配置分组的展开项。
    /// </summary>
    private Control BuildConfigurationGroupExpander()
    {
        var expander = new FASettingsExpander();
        expander.Bind(FASettingsExpander.HeaderProperty, new Binding("Header"));
        // The binding is two-way, so a user's expanding or collapsing writes back to the data
        // item's IsExpanded and survives the control being rebuilt from that item.
        expander.Bind(FASettingsExpander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
        expander.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
        // If the template resource is missing or is not an IDataTemplate, the cast gives null and
        // the expander has no custom item template for its sections.
        expander.ItemTemplate = this.FindResource("DeviceConfigurationSectionTemplate") as IDataTemplate;
        return expander;
    }
}
