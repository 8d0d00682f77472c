/*
 * Turns the scanner SDK's capability metadata into the ordered list of device configuration
 * entries shown to the user. TryLoad reads the domains, entries, device capability summary and
 * labels from the session and SDK once. It passes them to the full Load, which keeps visible,
 * available entries that map to a display group, localizes their titles and option texts through
 * sdk.Localize, and classifies each value kind. Load also works out read/write permission and
 * risk, then sorts by label ranks with ordinal key tie-breaks. The other internal helpers apply
 * the same classification rules entry by entry.
 */
using System.Globalization;
using Scanner.Application.Shared;
using ScannerSDK;
using DomainDeviceConfigurationEntry = Scanner.Domain.Device.DeviceConfigurationEntry;
using DomainDeviceConfigurationOption = Scanner.Domain.Device.DeviceConfigurationOption;
using DomainDeviceConfigurationRisk = Scanner.Domain.Device.DeviceConfigurationRisk;
using DomainDeviceConfigurationValueKind = Scanner.Domain.Device.DeviceConfigurationValueKind;
using DomainDeviceSymbologyGroup = Scanner.Domain.Device.DeviceSymbologyGroup;

namespace Scanner.Infrastructure.ScannerSdk;

internal static class ScannerSdkConfigurationCatalog
{
    /// <summary>
    /// Value strings for the two choices of every boolean entry; they are also the EnumValue label
    /// keys searched when localizing those choices and the targets checked by
    /// FindReadAckBeepSetting.
    /// </summary>
    internal const string BooleanOff = "Off";
    internal const string BooleanOn = "On";
    /// <summary>
    /// ReadLabels queries the SDK once per kind listed here, so a kind left out would make every
    /// LabelFor lookup of that kind return null.
    /// </summary>
    private static readonly CapabilityLabelKind[] LabelKinds =
    [
        CapabilityLabelKind.Section,
        CapabilityLabelKind.Family,
        CapabilityLabelKind.Group,
        CapabilityLabelKind.Setting,
        CapabilityLabelKind.Action,
        CapabilityLabelKind.EnumValue
    ];

    /// <summary>
    /// Returns the acknowledgement-beep setting with its off/on target values only when it is
    /// writable, Boolean, Normal risk and accepts both "Off" and "On"; a null configuration or any
    /// failed condition gives null.
    /// </summary>
    internal static (DomainDeviceConfigurationEntry Entry, string DisabledValue, string EnabledValue)? FindReadAckBeepSetting(
        IReadOnlyList<DomainDeviceConfigurationEntry>? configuration)
    {
        // FirstOrDefault means only the first entry matching the key and conditions is considered,
        // even if later entries would also qualify.
        var entry = configuration?.FirstOrDefault(static entry =>
            entry is { EntryKey: "setting.SetAckBeepEnabled", CanWrite: true } &&
            entry.ValueKind == DomainDeviceConfigurationValueKind.Boolean &&
            entry.Risk == DomainDeviceConfigurationRisk.Normal);
        if (entry is null || !entry.AcceptsTarget(BooleanOff) || !entry.AcceptsTarget(BooleanOn))
            return null;

        return (entry, BooleanOff, BooleanOn);
    }

    internal static IReadOnlyList<DomainDeviceConfigurationEntry>? TryLoad(
        ScannerSDK.ScannerSdk sdk,
        ScannerSession session,
        CancellationToken cancellationToken,
        out Func<CultureInfo, IReadOnlyList<DomainDeviceConfigurationEntry>>? localize)
    {
        localize = null;
        // Checked before any session call; the catch below handles only ScannerException, so
        // cancellation propagates to the caller.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var domains = session.GetCapabilityDomains();
            var entries = session.GetCapabilityEntries();
            var support = session.GetDeviceCapabilitySummary();
            // Labels are read once here and shared by the initial load and every later call of the
            // localize delegate.
            var labels = ReadLabels(sdk);
            var currentCulture = WorkspaceText.DisplayCulture;
            var initial = Load(sdk, domains, entries, labels, support, cancellationToken, currentCulture, false);
            // The delegate captures the metadata already read, so switching culture never queries
            // the session again; asking for the current culture returns the same initial list, and
            // other cultures run without cancellation because the original token may have fired by
            // then.
            localize = culture => culture.Equals(currentCulture)
                ? initial
                : Load(sdk, domains, entries, labels, support, CancellationToken.None, culture, false);
            return initial;
        }
        catch (ScannerException) when (session.LatestState == SessionState.Disconnected)
        {
            return null;
        }
    }

    /// <summary>
    /// Passing a templateCulture switches on template mode, where untranslated labels come back as
    /// null and raw entry keys are used; with null the workspace display culture is used and
    /// template mode stays off.
    /// </summary>
    internal static IReadOnlyList<DomainDeviceConfigurationEntry> Load(
        ScannerSDK.ScannerSdk sdk,
        IReadOnlyList<CapabilityDomain> capabilityDomains,
        IReadOnlyList<CapabilityEntry> capabilityEntries,
        DeviceCapabilitySummary support,
        CancellationToken cancellationToken,
        CultureInfo? templateCulture = null)
    {
        return Load(
            sdk,
            capabilityDomains,
            capabilityEntries,
            ReadLabels(sdk),
            support,
            cancellationToken,
            templateCulture ?? WorkspaceText.DisplayCulture,
            templateCulture is not null);
    }

    /// <summary>
    /// DistinctBy keeps the first label for each (kind, key, owner) triple, so ToDictionary does
    /// not throw when the SDK reports the same label twice.
    /// </summary>
    private static Dictionary<(CapabilityLabelKind Kind, string Key, string OwnerKey), CapabilityLabel> ReadLabels(ScannerSDK.ScannerSdk sdk)
    {
        return LabelKinds
            .SelectMany(sdk.GetCapabilityLabels)
            .DistinctBy(label => (label.Kind, label.Key, label.OwnerKey))
            .ToDictionary(label => (label.Kind, label.Key, label.OwnerKey));
    }

    internal static IReadOnlyList<DomainDeviceConfigurationEntry> Load(
        ScannerSDK.ScannerSdk sdk,
        IReadOnlyList<CapabilityDomain> capabilityDomains,
        IReadOnlyList<CapabilityEntry> capabilityEntries,
        IReadOnlyDictionary<(CapabilityLabelKind Kind, string Key, string OwnerKey), CapabilityLabel> labels,
        DeviceCapabilitySummary support,
        CancellationToken cancellationToken,
        CultureInfo displayCulture,
        bool forTemplate)
    {
        // Only keys of domains visible by default are kept; entries in hidden or unknown domains
        // are dropped by the filter below.
        var domains = capabilityDomains
            .Where(static domain => domain.VisibleByDefault)
            .Select(static domain => domain.Key)
            .ToHashSet(StringComparer.Ordinal);
        // ownerKey defaults to empty, so only EnumValue lookups, which pass the entry's
        // SemanticKey, are scoped to an owning setting.
        CapabilityLabel? LabelFor(CapabilityLabelKind kind, string key, string ownerKey = "") =>
            labels.GetValueOrDefault((kind, key, ownerKey));

        string? LocalizedText(CapabilityLabel? label)
        {
            if (label is null)
                return null;
            var text = sdk.Localize(label, displayCulture);
            // In template mode a blank text or one equal to the localization key itself counts as
            // untranslated and yields null so callers fall back to raw keys; otherwise the SDK
            // text is returned unchanged.
            return forTemplate && (string.IsNullOrWhiteSpace(text) || text == label.LocalizationKey) ? null : text;
        }

        // Materialized first so an empty result returns before any label or localization work.
        var entries = capabilityEntries
            .Where(entry =>
                entry.VisibleByDefault &&
                entry.Availability == CapabilityEntryAvailability.Available &&
                domains.Contains(entry.DomainKey))
            .Select(entry => (Entry: entry, DisplayGroup: DisplayGroup(entry)))
            .Where(item => item.DisplayGroup is not null)
            .ToArray();
        if (entries.Length == 0)
            return [];

        return entries
            .Select(item =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = item.Entry;
                // Action entries take their label from the Action kind rather than Setting
                // and are flagged as actions.
                var isAction = entry.Kind == CapabilityEntryKind.Action;
                // Any of these lookups can still be null; LocalizedText then returns null and the
                // matching rank below falls back to int.MaxValue.
                var groupLabel = LabelFor(CapabilityLabelKind.Group, entry.GroupKey)!;
                var familyLabel = LabelFor(CapabilityLabelKind.Family, entry.FamilyKey)!;
                var sectionLabel = LabelFor(CapabilityLabelKind.Section, entry.SectionKey)!;
                var entryLabel = LabelFor(isAction ? CapabilityLabelKind.Action : CapabilityLabelKind.Setting, entry.SemanticKey);
                // Template mode always labels with EntryKey; otherwise SemanticKey is used unless
                // it is blank.
                var rawEntryLabel = forTemplate || string.IsNullOrWhiteSpace(entry.SemanticKey) ? entry.EntryKey : entry.SemanticKey;
                var familyTitle = LocalizedText(familyLabel);
                // System entries use the family title, symbology entries fall back to the raw
                // FamilyKey, and every other group prefers its group label before the family
                // title.
                var groupTitle = item.DisplayGroup switch
                {
                    "system" => familyTitle,
                    "symbology" => familyTitle ?? entry.FamilyKey,
                    _ => LocalizedText(groupLabel) ?? familyTitle
                };
                string? LocalizedValue(string value)
                {
                    var label = LabelFor(CapabilityLabelKind.EnumValue, value, entry.SemanticKey);
                    return LocalizedText(label);
                }

                // Fallback order: the entry's own On/Off enum label, then in normal mode the
                // workspace on/off text, in template mode a device-specific option pair from
                // FindTemplateBooleanOptionKey, and finally "true"/"false".
                string LocalizeBooleanValue(bool enabled)
                {
                    var localized = LocalizedValue(enabled ? BooleanOn : BooleanOff);
                    if (localized is not null)
                        return localized;
                    if (!forTemplate)
                        return enabled ? WorkspaceText.Get("开启") : WorkspaceText.Get("关闭");

                    var optionKey = FindTemplateBooleanOptionKey(entry, enabled);
                    var optionText = optionKey is null ? null : LocalizedValue(optionKey);
                    if (optionText is null)
                        return enabled ? "true" : "false";
                    return optionText;
                }

                // Unlike choices below, this keeps every option, including non-canonical values
                // and duplicates, each localized or left raw.
                var choiceValues = entry.Options.Select(option => LocalizedValue(option.Value) ?? option.Value).ToArray();
                var valueKind = GetConfigurableValueKind(entry);
                // Choice lists keep only canonical values and the first option per value; other
                // kinds, Integer and Text included, get no choices.
                var choices = valueKind switch
                {
                    DomainDeviceConfigurationValueKind.Choice => entry.Options
                        .Where(option => IsCanonicalEnumValue(entry, option.Value))
                        .DistinctBy(static option => option.Value, StringComparer.Ordinal)
                        .Select(option => new DomainDeviceConfigurationOption(option.Value, LocalizedValue(option.Value) ?? option.Value))
                        .ToArray(),
                    DomainDeviceConfigurationValueKind.Boolean =>
                    [
                        new(BooleanOff, LocalizeBooleanValue(false)) { BooleanValue = false },
                        new(BooleanOn, LocalizeBooleanValue(true)) { BooleanValue = true }
                    ],
                    _ => []
                };
                var supportedValueKind = valueKind != DomainDeviceConfigurationValueKind.Unsupported;
                // Non-integer kinds get (0, null), meaning no upper bound.
                var (minimumInteger, maximumInteger) = valueKind == DomainDeviceConfigurationValueKind.Integer
                    ? GetIntegerRange(entry)
                    : (0, null);
                // A restriction is only computed for supported entries the SDK can write; a
                // non-null reason then forces CanWrite false.
                var writeUnavailableReason = supportedValueKind && entry.SupportsWrite
                    ? GetWriteRestriction(entry)
                    : null;
                // Sorting puts the system group first by giving it rank 0; entries without a label
                // rank int.MaxValue and sort last, with ties broken by ordinal family, section and
                // entry keys.
                return (
                    Configuration: new DomainDeviceConfigurationEntry(
                        entry.EntryKey,
                        item.DisplayGroup!,
                        FormatSection(familyTitle, LocalizedText(sectionLabel)),
                        LocalizedText(entryLabel) ?? rawEntryLabel,
                        choiceValues,
                        isAction)
                    {
                        // CanRead and CanWrite need both the entry's own flag and the device-wide
                        // capability summary, and are false for unsupported value kinds.
                        GroupTitle = groupTitle,
                        SymbologyGroup = GetSymbologyGroup(entry.GroupKey),
                        Choices = choices,
                        ValueKind = valueKind,
                        DefaultValue = string.IsNullOrEmpty(entry.DefaultValue) ? null : entry.DefaultValue,
                        MinimumInteger = minimumInteger,
                        MaximumInteger = maximumInteger,
                        ValueHint = supportedValueKind && !string.IsNullOrWhiteSpace(entry.ValueHint) ? entry.ValueHint : null,
                        CanRead = supportedValueKind && entry.SupportsRead && support.SupportsSettingsRead,
                        CanWrite = supportedValueKind && entry.SupportsWrite && support.SupportsSettingsWrite &&
                            writeUnavailableReason is null,
                        WriteUnavailableReason = writeUnavailableReason,
                        Risk = supportedValueKind ? MapRisk(entry) : DomainDeviceConfigurationRisk.Normal
                    },
                    GroupRank: item.DisplayGroup == "system" ? 0 : groupLabel?.Rank ?? int.MaxValue,
                    FamilyRank: familyLabel?.Rank ?? int.MaxValue,
                    SectionRank: sectionLabel?.Rank ?? int.MaxValue,
                    EntryRank: entryLabel?.Rank ?? int.MaxValue,
                    entry.FamilyKey,
                    entry.SectionKey);
            })
            .OrderBy(static item => item.GroupRank)
            .ThenBy(static item => item.FamilyRank)
            .ThenBy(static item => item.FamilyKey, StringComparer.Ordinal)
            .ThenBy(static item => item.SectionRank)
            .ThenBy(static item => item.SectionKey, StringComparer.Ordinal)
            .ThenBy(static item => item.EntryRank)
            .ThenBy(static item => item.Configuration.EntryKey, StringComparer.Ordinal)
            .Select(static item => item.Configuration)
            .ToArray();
    }

    /// <summary>
    /// Only entries with exactly two options qualify; for example a Module entry with options
    /// "0x00" and "0x01" asked for enabled returns "0x01", while any other pair returns null.
    /// </summary>
    private static string? FindTemplateBooleanOptionKey(CapabilityEntry entry, bool enabled)
    {
        bool HasPair(string off, string on) =>
            entry.Options.Any(option => option.Value == off) &&
            entry.Options.Any(option => option.Value == on);

        if (entry.Options.Count != 2)
            return null;
        // Bluetooth settings live on the master board (the SDK's Master source); barcode
        // configuration lives in the decode module (Module).
        if (entry.Source == CapabilityEntrySource.Master && HasPair("AutoOff", "AutoOn"))
            return enabled ? "AutoOn" : "AutoOff";
        if (entry.Source != CapabilityEntrySource.Module)
            return null;
        if (HasPair("0x00", "0x01"))
            return enabled ? "0x01" : "0x00";
        if (!HasPair("0x0D", "0x0E"))
            return null;
        return enabled ? "0x0E" : "0x0D";
    }

    /// <summary>
    /// Actions, entries with no display group, and hidden or unavailable entries are Unsupported;
    /// an Enum whose options are all non-canonical is Unsupported too rather than an empty Choice.
    /// </summary>
    internal static DomainDeviceConfigurationValueKind GetConfigurableValueKind(CapabilityEntry entry)
    {
        if (entry.Kind != CapabilityEntryKind.Setting || DisplayGroup(entry) is null ||
            !entry.VisibleByDefault || entry.Availability != CapabilityEntryAvailability.Available)
            return DomainDeviceConfigurationValueKind.Unsupported;

        return entry.ValueKind switch
        {
            CapabilityValueKind.Enum when entry.Options.Any(option => IsCanonicalEnumValue(entry, option.Value)) =>
                DomainDeviceConfigurationValueKind.Choice,
            CapabilityValueKind.Boolean => DomainDeviceConfigurationValueKind.Boolean,
            CapabilityValueKind.UInt16 or CapabilityValueKind.UInt8 => DomainDeviceConfigurationValueKind.Integer,
            CapabilityValueKind.BytesAscii => DomainDeviceConfigurationValueKind.Text,
            _ => DomainDeviceConfigurationValueKind.Unsupported
        };
    }

    /// <summary>
    /// True only when the value is canonical and matches one of the entry's options by exact
    /// ordinal comparison.
    /// </summary>
    internal static bool IsEnumOption(CapabilityEntry entry, string value)
    {
        return IsCanonicalEnumValue(entry, value) && entry.Options.Any(option => option.Value == value);
    }

    internal static bool UsesBinaryEnumOption(CapabilityEntry entry, string value)
    {
        // Only barcode-configuration (decode module) entries treat "0x"-prefixed values as hex
        // bytes; other sources accept them as plain text.
        return entry.Source == CapabilityEntrySource.Module &&
            value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A value must be non-blank printable ASCII (space through tilde); for decode-module "0x"
    /// values the whole length must also be even and above 2 with hex digits after the prefix, so
    /// "0x0D" passes while "0x", "0x1" and "0x123" fail.
    /// </summary>
    private static bool IsCanonicalEnumValue(CapabilityEntry entry, string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            !value.All(static character => character is >= ' ' and <= '~'))
            return false;
        if (!UsesBinaryEnumOption(entry, value))
            return true;
        return value.Length > 2 &&
            value.Length % 2 == 0 &&
            value.Skip(2).All(char.IsAsciiHexDigit);
    }

    /// <summary>
    /// For example "Integer range 1-30" gives (1, 30), while "Integer range 5-300" on a UInt8 entry
    /// exceeds 255 and gives (0, 255).
    /// </summary>
    private static (int Minimum, int? Maximum) GetIntegerRange(CapabilityEntry entry)
    {
        // UInt8 ranges fall back to ushort.MaxValue >> 8, which is 255, and UInt16 ranges to
        // 65535; a parsed maximum above this cap is rejected.
        var fallbackMaximum = entry.ValueKind == CapabilityValueKind.UInt8 ? ushort.MaxValue >> 8 : ushort.MaxValue;
        const string prefix = "Integer range ";
        if (!entry.ValueHint.StartsWith(prefix, StringComparison.Ordinal))
            return (0, fallbackMaximum);

        var range = entry.ValueHint.AsSpan(prefix.Length);
        var separator = range.IndexOf('-');
        // separator below 1 covers both a missing dash and a leading one, and NumberStyles.None
        // rejects signs, spaces and separators, so any malformed hint falls back to the full range
        // from 0.
        if (separator <= 0 ||
            !int.TryParse(range[..separator], NumberStyles.None, CultureInfo.InvariantCulture, out var minimum) ||
            !int.TryParse(range[(separator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var maximum) ||
            minimum > maximum ||
            maximum > fallbackMaximum)
            return (0, fallbackMaximum);

        return (minimum, maximum);
    }

    /// <summary>
    /// The first matching pattern wins and yields a localized reason text; a null entry or one
    /// matching no pattern returns null, meaning writing is not blocked here.
    /// </summary>
    internal static string? GetWriteRestriction(CapabilityEntry? entry)
    {
        return entry switch
        {
            { SemanticKey: "DecodePacketFormat" or "DecodeDataPacketFormat" } => WorkspaceText.Get("桌面端暂不支持同步扫码封包格式。"),
            { FamilyKey: "terminator" } => WorkspaceText.Get("桌面端暂不支持同步设备结束符。"),
            { FamilyKey: "acknowledgement" } => WorkspaceText.Get("为保留设备命令回执，桌面端暂不支持写入此项。"),
            { FamilyKey: "hex_modbus", SectionKey: "mode" } => WorkspaceText.Get("桌面端暂不支持切换此输出协议。"),
            _ => null
        };
    }

    /// <summary>
    /// Normal-risk entries in the connectivity domain are raised to Connectivity, and any risk
    /// level not listed maps to DataLoss.
    /// </summary>
    private static DomainDeviceConfigurationRisk MapRisk(CapabilityEntry entry)
    {
        return entry.RiskLevel switch
        {
            CapabilityRiskLevel.Normal when entry.DomainKey == "connectivity" => DomainDeviceConfigurationRisk.Connectivity,
            CapabilityRiskLevel.Normal => DomainDeviceConfigurationRisk.Normal,
            CapabilityRiskLevel.Connectivity => DomainDeviceConfigurationRisk.Connectivity,
            CapabilityRiskLevel.Destructive => DomainDeviceConfigurationRisk.Destructive,
            _ => DomainDeviceConfigurationRisk.DataLoss
        };
    }

    /// <summary>
    /// Non-symbology groups get null.
    /// </summary>
    private static DomainDeviceSymbologyGroup? GetSymbologyGroup(string groupKey)
    {
        return groupKey switch
        {
            "symbology_global" => DomainDeviceSymbologyGroup.Global,
            "symbology_linear" or "symbology_upc_ean" or "symbology_postal" => DomainDeviceSymbologyGroup.Linear,
            "symbology_2d" => DomainDeviceSymbologyGroup.Matrix,
            _ => null
        };
    }

    /// <summary>
    /// Six domains map to themselves; connectivity settings whose keys mention bluetooth, bt, hid,
    /// receiver or keyboard are shown under output, and everything else returns null and is
    /// excluded from Load.
    /// </summary>
    private static string? DisplayGroup(CapabilityEntry entry)
    {
        if (entry.DomainKey is "system" or "feedback" or "output" or "scan" or "data_edit" or "symbology")
            return entry.DomainKey;
        if (entry.DomainKey != "connectivity" || entry.Kind != CapabilityEntryKind.Setting)
            return null;
        // Separating the keys with spaces keeps a substring match from spanning two adjacent keys;
        // matching is a case-insensitive substring test.
        var text = $"{entry.GroupKey} {entry.FamilyKey} {entry.SectionKey} {entry.SemanticKey}";
        return text.Contains("bluetooth", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("bt", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("hid", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("receiver", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("keyboard", StringComparison.OrdinalIgnoreCase)
            ? "output"
            : null;
    }

    /// <summary>
    /// For example family "Code 128" with section "Length" gives "Code 128 · Length", an equal or
    /// missing section gives the family alone, and a missing family gives the section or the
    /// workspace's general-section text.
    /// </summary>
    private static string FormatSection(string? family, string? section) =>
        family is null ? section ?? WorkspaceText.Get("通用") : section is not null && section != family ? $"{family} · {section}" : family;
}
