/*
 * Checks how the configuration catalog maps SDK capability entries to domain configuration
 * entries, and that the desktop gateway factory returns null on Linux without native discovery.
 * The catalog test derives its inputs from one Code128 entry with record with-expressions, each
 * variant changing the fields for one mapping rule.
 */
using System.Globalization;
using Scanner.Domain.Device;
using Scanner.Infrastructure.ScannerSdk;
using ScannerSDK;

namespace Scanner.Tests.Gateway;

[Collection(nameof(ScannerSdkCollection))]
public sealed class ScannerSdkGatewayTests
{
    /// <summary>
    /// A writable Enum entry with three options. The catalog is expected to drop "0xZZ", which
    /// leaves two choices.
    /// </summary>
    private static readonly CapabilityEntry Code128 = new(
        "setting.Code128", CapabilityEntryKind.Setting, "symbology", "symbology_linear", "code128", "enable",
        "Code128Enable", "0x01", "", CapabilityEntrySource.Module, 0, CapabilityEntryAvailability.Available, 0,
        true, true, true, false, false, CapabilityValueKind.Enum, CapabilityRiskLevel.Normal, "",
        [new("0x00"), new("0x01"), new("0xZZ")]);

    [Fact]
    public void CatalogMapsSdkEntriesToDomainEntries()
    {
        CapabilityEntry[] entries =
        [
            Code128,
            Code128 with { EntryKey = "setting.BtName", DomainKey = "connectivity", GroupKey = "bluetooth",
                ValueKind = CapabilityValueKind.Boolean, Options = [] },
            Code128 with { EntryKey = "setting.Delay", DomainKey = "scan", GroupKey = "timing",
                ValueKind = CapabilityValueKind.UInt8, ValueHint = "Integer range 1-300" },
            Code128 with { EntryKey = "setting.Suffix", DomainKey = "output", FamilyKey = "terminator" },
            Code128 with { EntryKey = "setting.Hidden", Availability = CapabilityEntryAvailability.UnsupportedByProfile },
        ];
        // Each domain uses its key for every text field, and the label dictionary is empty, so no
        // labels take part in the mapping.
        CapabilityDomain[] domains = [.. new[] { "symbology", "connectivity", "scan", "output" }
            .Select(key => new CapabilityDomain(key, key, key, 0, true))];
        var support = new DeviceCapabilitySummary("m", "M", true, true, true, true, false, false, DeviceSupportStatus.Verified);

        var result = ScannerSdkConfigurationCatalog.Load(
            new ScannerSDK.ScannerSdk(), domains, entries, new Dictionary<(CapabilityLabelKind, string, string), CapabilityLabel>(),
            support, CancellationToken.None, CultureInfo.InvariantCulture, false).ToDictionary(entry => entry.EntryKey);

        // Five entries go in and four come out, because the entry marked UnsupportedByProfile is
        // left out.
        Assert.Equal(4, result.Count);
        var code128 = result["setting.Code128"];
        Assert.Equal((DeviceConfigurationValueKind.Choice, DeviceSymbologyGroup.Linear, DeviceConfigurationRisk.Normal),
            (code128.ValueKind, code128.SymbologyGroup, code128.Risk));
        Assert.Equal(["0x00", "0x01"], code128.Choices.Select(choice => choice.Value));
        Assert.True(code128.CanWrite);
        var bluetooth = result["setting.BtName"];
        // The bluetooth entry is expected under domain "output" with Connectivity risk, not under
        // its SDK domain "connectivity".
        Assert.Equal(("output", DeviceConfigurationValueKind.Boolean, DeviceConfigurationRisk.Connectivity),
            (bluetooth.DomainKey, bluetooth.ValueKind, bluetooth.Risk));
        // UInt8 caps the range at 255, so an advertised maximum of 300 falls back to 0-255.
        Assert.Equal((DeviceConfigurationValueKind.Integer, 0, 255),
            (result["setting.Delay"].ValueKind, result["setting.Delay"].MinimumInteger, result["setting.Delay"].MaximumInteger));
        // The entry in the "terminator" family is expected to be read-only and to carry a reason
        // for that.
        Assert.False(result["setting.Suffix"].CanWrite);
        Assert.NotNull(result["setting.Suffix"].WriteUnavailableReason);
    }

    [Fact]
    public void DesktopGatewayIsOffOnLinuxWithoutNativeDiscovery()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "Linux only");
        // The variable is cleared first because the live gateway tests in the same collection set
        // it to "1".
        Environment.SetEnvironmentVariable("SCANNER_SDK_NATIVE_DISCOVERY", null);
        Assert.Null(ScannerSdkDeviceGateway.CreateForDesktop());
    }
}
