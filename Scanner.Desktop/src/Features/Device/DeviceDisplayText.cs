/*
 * Turns discovered and recent devices into display strings, with UiText doing the localization.
 * Preview devices always have their text passed through UiText. Real devices keep known model
 * names and any name that does not end with their own number suffix.
 */
using System;
using Scanner.Domain.Device;
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Features.Device;

internal static class DeviceDisplayText
{
    internal static string Name(DiscoveredDevice device)
    {
        if (device.IsPreview)
        {
            return UiText.Get(device.DisplayName);
        }

        // A device without a number has no suffix to strip, so its raw name is shown.
        if (device.DeviceNumber is not { } number)
        {
            return device.DisplayName;
        }

        // For number 3 the suffix is " · 设备 3", and a name "X · 设备 3" leaves the base "X".
        var suffix = $" · 设备 {number}";
        if (!device.DisplayName.EndsWith(suffix, StringComparison.Ordinal))
        {
            return device.DisplayName;
        }

        var baseName = device.DisplayName.Substring(0, device.DisplayName.Length - suffix.Length);
        // Names from Bluetooth discovery and known model names stay untranslated; any other base
        // is localized.
        if (device.BluetoothDiscoveryName == null && !DeviceModelName.IsKnown(device.DisplayModel))
        {
            baseName = UiText.Get(baseName);
        }

        // The rejoined string goes through UiText.Format, so the suffix text can be localized as
        // well.
        return UiText.Format($"{baseName} · 设备 {number}");
    }

    internal static string Model(DiscoveredDevice device) => !device.IsPreview && DeviceModelName.IsKnown(device.DisplayModel) ? device.DisplayModel : UiText.Get(device.DisplayModel);

    internal static string Subtitle(DiscoveredDevice device) => device.IsPreview ? UiText.Format($"{Model(device)} · {UiText.Get(device.Transport)} · 信号 {device.Signal} dBm · 示例") : Model(device) + " · " + UiText.Get(device.Transport);

    internal static string RecentDetail(RecentDevice recent)
    {
        var source = UiText.Get(recent.Device.IsPreview ? "当前会话示例历史" : "当前会话历史");
        // The timestamp is converted to local time and shown as month-day hour:minute.
        return $"{Model(recent.Device)} · {recent.LastConnectedAt.ToLocalTime():MM-dd HH:mm} · {source}";
    }
}
