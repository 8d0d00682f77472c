/*
 * Code-behind for the device page that sets up its lists in code and supplies converters for its
 * bindings. Both device lists share one panel factory, each list gets its own card template, and
 * the manual example box shows names only. The static converters turn device records into
 * localized text, and a null input gives an empty string.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Scanner.Domain.Device;

namespace Scanner.Desktop.Features.Device;

/// <summary>Connects a scanning device: pick a discovered device, re-connect to a remembered one
/// or choose one by hand, connect, then try a test scan.</summary>
public partial class DevicePage : UserControl
{
    public DevicePage()
    {
        // This must run first, because it loads the markup and assigns the named controls used
        // below.
        InitializeComponent();
        // One template object serves both lists, and it calls CreateDevicesPanel to build each
        // list's panel.
        DeviceList.ItemsPanel = RecentList.ItemsPanel = new FuncTemplate<Panel?>(CreateDevicesPanel);
        DeviceList.ItemTemplate = new FuncDataTemplate<DiscoveredDevice>((_, _) => CreateDeviceCard());
        RecentList.ItemTemplate = new FuncDataTemplate<RecentDevice>((_, _) => CreateRecentCard());
        ManualExampleBox.ItemTemplate = new FuncDataTemplate<DiscoveredDevice>((_, _) => CreateDeviceNameText());
    }

    public static readonly IValueConverter LocalizedDeviceName = new FuncValueConverter<DiscoveredDevice?, string>(
        device => device is null ? "" : DeviceDisplayText.Name(device));
    /// <summary>
    /// This uses the wrapped Device, so a recent entry shows the same name as its discovered
    /// device.
    /// </summary>
    public static readonly IValueConverter LocalizedRecentName = new FuncValueConverter<RecentDevice?, string>(
        recent => recent is null ? "" : DeviceDisplayText.Name(recent.Device));
    public static readonly IValueConverter LocalizedSubtitle = new FuncValueConverter<DiscoveredDevice?, string>(
        device => device is null ? "" : DeviceDisplayText.Subtitle(device));
    public static readonly IValueConverter LocalizedRecentDetail = new FuncValueConverter<RecentDevice?, string>(
        recent => recent is null ? "" : DeviceDisplayText.RecentDetail(recent));
    /// <summary>
    /// The bound string is treated as a key and looked up through UiText.Get.
    /// </summary>
    public static readonly IValueConverter LocalizedChoice = new FuncValueConverter<string?, string?>(
        choice => choice is null ? "" : Localization.UiText.Get(choice));
}
