/*
 * Unit tests for the SDK's internal mapping and validation. They cover model key round trips,
 * copying native profile and setting-code structs into managed objects, the protocol value
 * parsers, data rule limits, and how SPP discovery ends. The native structs are filled by hand and
 * then converted with ToManaged.
 */
using ScannerSDK;
using ScannerSDK.Internal;

namespace Scanner.Tests.Sdk;

public sealed class SdkRulesTests
{
    [Fact]
    public void ModelKeysRoundTripForEveryModel()
    {
        // Template ids carry no key and map back to Unknown.
        foreach (var id in Enum.GetValues<DeviceModelId>())
        {
            // An id whose key is empty must map back to Unknown; every other id must map back to
            // itself.
            var key = NativeMapper.ModelKey(id);
            Assert.Equal(key.Length == 0 ? DeviceModelId.Unknown : id, NativeMapper.ModelIdFromKey(key));
        }
        Assert.Equal(DeviceModelId.WxSe4750, NativeMapper.ModelIdFromKey("WX-SE4750"));
        Assert.Equal(DeviceModelId.Unknown, NativeMapper.ModelIdFromKey("nt-91"));
    }

    [Fact]
    public void ProfileMappingReadsCountedSlotsAndUnsetUsbFields()
    {
        var native = NativeStructs.DeviceModelProfile();
        "0000fff0-0000-1000-8000-00805f9b34fb"u8.CopyTo(native.BleServiceUuids);
        "NT"u8.CopyTo(native.BleNameHints.AsSpan(64));
        // Both counts exceed the filled slots, and only non-empty entries are expected back: nine
        // UUID slots yield one UUID and two hint slots yield "NT".
        native.BleServiceUuidCount = 9;
        native.BleNameHintCount = 2;
        native.UsbProductIds[0] = 0x1234;
        // A count of 20 comes back as 8 product ids, the first being 0x1234, so the count is
        // capped at eight slots.
        native.UsbProductIdCount = 20;
        // An interface number of -1 and the unset vendor id both come out as null, while the
        // report id of 2 is kept.
        native.UsbInterfaceNumber = -1;
        native.UsbHidReportId = 2;

        var profile = native.ToManaged();

        Assert.Equal(["0000fff0-0000-1000-8000-00805f9b34fb"], profile.BleServiceUuids);
        Assert.Equal(["NT"], profile.BleNameHints);
        Assert.Null(profile.UsbVendorId);
        Assert.Equal(8, profile.UsbProductIds.Count);
        Assert.Equal(0x1234, profile.UsbProductIds[0]);
        Assert.Null(profile.UsbInterfaceNumber);
        Assert.Equal(2, profile.UsbHidReportId);
    }

    [Fact]
    public void SettingCodeResultKeepsOnlyReturnedBytesAndReportsTruncation()
    {
        var native = NativeStructs.SettingCodeResult();
        "ABCDEF"u8.CopyTo(native.TextBytes);
        // Only TextSize bytes are kept, and a TextFullSize larger than TextSize sets
        // TextTruncated.
        native.TextSize = 4;
        native.TextFullSize = 6;

        var result = native.ToManaged();

        Assert.Equal("ABCD", result.Text);
        Assert.True(result.TextTruncated);
        // Decoding stops at the first zero byte, so the trailing 0x43 is ignored.
        Assert.Equal("AB", NativeMapper.DecodeUtf8FixedBuffer([0x41, 0x42, 0, 0x43]));
        // An availability flag of 0 throws ScannerException with code 3.
        var missing = Assert.Throws<ScannerException>(() => NativeMapper.CheckCapabilityValueAvailable(0, "read"));
        Assert.Equal(3, missing.Code);
    }

    [Fact]
    public void ProtocolParsersFollowTheirCaseRules()
    {
        // Surrounding spaces are trimmed and unknown charsets give null. "Androd" is accepted as
        // Android and the keyboard parser accepts lowercase "fr", but the terminal-code parser
        // returns null for "cr".
        Assert.Equal(DeviceCharset.Utf8Word, ProtocolValueParsers.ParseDeviceCharset(" UTF8 (Word) "));
        Assert.Null(ProtocolValueParsers.ParseDeviceCharset("gbk"));
        Assert.Equal(ReceiveDeviceType.Android, ProtocolValueParsers.ParseReceiveDeviceType("Androd"));
        Assert.Equal(KeyboardLayout.FR, ProtocolValueParsers.ParseKeyboardLayout("fr"));
        Assert.Null(ProtocolValueParsers.ParseDeviceTerminalCode("cr"));
    }

    [Fact]
    public void DataRulesEnforceProtocolLimits()
    {
        // HideMiddle(3, 255) stores only the 3 as its primary byte, and the hide rules reject 0
        // and 256.
        Assert.Equal([3], DataRule.HideMiddle(3, 255).PrimaryBytes);
        Assert.Throws<ArgumentOutOfRangeException>(() => DataRule.HideEnd(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => DataRule.HideStart(256));
        // Replacing "abcd" accepts a 2-character replacement but not a 3-character one, and an
        // empty search text is refused. An 11-byte suffix and the prefix "é" are also rejected.
        Assert.Equal(DataRuleKind.Replace, DataRule.Replace("abcd", "xy").Kind);
        Assert.Throws<ArgumentOutOfRangeException>(() => DataRule.Replace("abcd", "xyz"));
        Assert.Throws<ArgumentException>(() => DataRule.Replace("", "x"));
        Assert.Throws<ArgumentOutOfRangeException>(() => DataRule.Suffix(new byte[11]));
        Assert.Throws<ArgumentException>(() => DataRule.Prefix("é"));
    }

    [Fact]
    public async Task SppDiscoveryReturnsWhenItsWindowEndsUnderALiveToken()
    {
        using var cancellation = new CancellationTokenSource();
        var watcher = new QuietWatcher();
        // The scan callback makes the watcher raise one Added observation. The one-second window
        // must end on its own while the token stays live, and WaitAsync fails the test after ten
        // seconds.
        var found = await SppDiscoveryScan.DiscoverAsync(watcher, TimeSpan.FromSeconds(1), cancellation.Token,
            (_, _) =>
            {
                watcher.See(new SppDiscoveryObservation("id-1", "NT-1228", "aa:bb:cc:dd:ee:ff"));
                return Task.CompletedTask;
            }).WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);

        // The device id is built from the address with its colons removed and its letters
        // upper-cased.
        Assert.Equal("ith-spp:AABBCCDDEEFF", Assert.Single(found).DeviceId);
    }

    /// <summary>
    /// Only Added has a backing event; the other events drop their subscribers, Status stays
    /// Created, and Start and Stop do nothing, so only the scan window can end discovery.
    /// </summary>
    private sealed class QuietWatcher : ISppDiscoveryWatcher
    {
        public event Action<SppDiscoveryObservation>? Added;
        public event Action<SppDiscoveryObservation>? Updated { add { } remove { } }
        public event Action<string>? Removed { add { } remove { } }
        public event Action<SppDiscoveryWatcherStatus>? Stopped { add { } remove { } }
        public event Action<Exception>? Error { add { } remove { } }
        public SppDiscoveryWatcherStatus Status => SppDiscoveryWatcherStatus.Created;
        public void See(SppDiscoveryObservation item) => Added?.Invoke(item);
        public void Start() { }
        public void Stop() { }
        public void Dispose() { }
    }
}
