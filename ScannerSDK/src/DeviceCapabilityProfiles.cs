/*
 * Immutable records describing supported scanner models with their BLE and USB identifiers, plus
 * capability domains, options, labels and per-locale localized texts.
 */
namespace ScannerSDK;

using System.Collections.Generic;

/// <summary>
/// A null UsbVendorId, UsbInterfaceNumber or UsbHidReportId leaves that USB value unset, unlike the
/// lists, which cannot be null-free by type.
/// </summary>
public sealed record DeviceModelProfile(
    DeviceCapabilitySummary Capability,
    IReadOnlyList<string> BleServiceUuids,
    IReadOnlyList<string> BleNameHints,
    int? UsbVendorId,
    IReadOnlyList<int> UsbProductIds,
    int? UsbInterfaceNumber,
    int? UsbHidReportId);

/// <summary>
/// Each model pairs key strings with display names for itself and its series.
/// </summary>
public sealed record SupportedDeviceModel(
    string ModelKey,
    string ModelName,
    string SeriesKey,
    string SeriesName,
    DeviceModelProfile Profile);

public sealed record CapabilityDomain(
    string Key,
    string DisplayName,
    string LocalizationKey,
    int SortOrder,
    bool VisibleByDefault);

public sealed record CapabilityOption(string Value);

public sealed record CapabilityLabel(
    CapabilityLabelKind Kind,
    string Key,
    string OwnerKey,
    string DisplayName,
    string LocalizationKey,
    int Rank);

public sealed record SdkLocalizationEntry(string Key, string Locale, string Text);
