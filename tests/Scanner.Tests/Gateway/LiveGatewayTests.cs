/*
 * Exercises the SDK-backed device gateway end to end against the native library that the test
 * build copies beside the assembly. A shared helper enables native discovery, finds the NT-1228BC
 * model and connects. The first test reads and flips a setting, triggers scans, drives storage
 * mode and upload, and checks that a disconnected session is refused. The second checks refusals
 * for unknown entries, out-of-range values, over-long text and unknown models.
 */
using Scanner.Application.Features.DataReceive;
using Scanner.Application.Features.Device;
using Scanner.Domain.Device;
using Scanner.Infrastructure.ScannerSdk;

namespace Scanner.Tests.Gateway;

/// <summary>
/// The SDK keeps process-wide state (one current instance, native initialize/shutdown) and the
/// gateway reads SCANNER_SDK_NATIVE_DISCOVERY, so tests that reach them run apart from all others.
/// </summary>
[CollectionDefinition(nameof(ScannerSdkCollection), DisableParallelization = true)]
public sealed class ScannerSdkCollection;

/// <summary>
/// The live gateway over the native stand-in (stubs/ScannerSDK.Native), which the test build puts
/// next to the test assembly.
/// </summary>
[Collection(nameof(ScannerSdkCollection))]
public sealed class LiveGatewayTests
{
    /// <summary>
    /// The environment variable is set before the gateway is created because creation reads it. The
    /// null-forgiving cast relies on native discovery making CreateForDesktop return a gateway.
    /// Single fails if the model is missing or listed twice.
    /// </summary>
    private static async Task<(ILiveDeviceGateway Gateway, DeviceSession Session)> ConnectAsync(CancellationToken token)
    {
        Environment.SetEnvironmentVariable("SCANNER_SDK_NATIVE_DISCOVERY", "1");
        var gateway = ScannerSdkDeviceGateway.CreateForDesktop(UsbDiscoveryTransport.WindowsSdk)!;
        var device = (await gateway.DiscoverAsync(token)).Single(device => device.Model == "NT-1228BC");
        return (gateway, await gateway.ConnectAsync(device, false, token));
    }

    [Fact]
    public async Task DiscoversConnectsConfiguresScansUploadsAndDisconnects()
    {
        var token = TestContext.Current.CancellationToken;
        var (gateway, session) = await ConnectAsync(token);
        // Disposes the gateway asynchronously when the test ends, even after a failed assertion.
        await using var _ = gateway;
        Assert.Equal(("USB 串口", "V2.3.14"), (session.Device.Transport, session.Firmware));
        Assert.NotEmpty(session.Configuration!);

        var mode = await gateway.ReadConfigurationValueAsync(session, "setting.ScanMode", token);
        // Picks whichever of Auto and Trigger is not current, so the write always changes the
        // value and the read-back proves the write took effect.
        var target = mode == "Auto" ? "Trigger" : "Auto";
        Assert.True(await gateway.WriteConfigurationValueAsync(session, "setting.ScanMode", target, token));
        Assert.Equal(target, await gateway.ReadConfigurationValueAsync(session, "setting.ScanMode", token));

        // The wait starts before the trigger so the scan result cannot arrive before anything is
        // listening for it.
        var scan = gateway.WaitForScanAsync(session, token);
        Assert.True(await gateway.RunQuickActionAsync(session, DeviceQuickAction.TriggerScan, token));
        Assert.NotEmpty((await scan).Text);

        var storage = (ILiveDeviceReceiveStorage)gateway;
        Assert.Equal(new DeviceReceiveCapabilities(true, true, true, true, true), storage.GetReceiveCapabilities(session));
        await storage.SetReceiveModeAsync(session, DeviceReceiveMode.Storage, token);
        Assert.Equal(DeviceReceiveMode.Storage, await storage.ReadReceiveModeAsync(session, token));
        // Storage is cleared before the single trigger, so the count of 1 and the one uploaded
        // record both come from this scan.
        await storage.ClearStorageAsync(session, token);
        Assert.True(await gateway.RunQuickActionAsync(session, DeviceQuickAction.TriggerScan, token));
        Assert.Equal(1, (await storage.QueryStorageAsync(session, token)).Count);
        var upload = await storage.UploadStorageAsync(session, token);
        Assert.True(upload.Complete);
        Assert.NotEmpty(Assert.Single(upload.Records).Text);
        // Leaves the device in normal receive mode once the storage checks are done.
        await storage.SetReceiveModeAsync(session, DeviceReceiveMode.Normal, token);

        await gateway.DisconnectAsync(session);
        // After disconnect, the same session object must be rejected with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => gateway.ReadConfigurationValueAsync(session, "setting.ScanMode", token));
    }

    [Fact]
    public async Task RefusesUnknownEntriesInvalidValuesAndUnknownModels()
    {
        var token = TestContext.Current.CancellationToken;
        var (gateway, session) = await ConnectAsync(token);
        await using var _ = gateway;
        // The unknown entry is both reported as unsupported and refused with NotSupportedException
        // when read.
        Assert.False(gateway.SupportsConfigurationOperation(session, "setting.Missing", write: false));
        await Assert.ThrowsAsync<NotSupportedException>(
            () => gateway.ReadConfigurationValueAsync(session, "setting.Missing", token));
        // 31 is expected to fall outside the ScanTimeout range, so the write is refused as an
        // argument error.
        await Assert.ThrowsAsync<ArgumentException>(
            () => gateway.WriteConfigurationValueAsync(session, "setting.ScanTimeout", "31", token));
        // The catalog sets no length on text; the device refuses a prefix over its 16 characters.
        await Assert.ThrowsAsync<ScannerSDK.ScannerException>(
            () => gateway.WriteConfigurationValueAsync(session, "setting.Prefix", new string('A', 17), token));
        // An unknown model name is an argument error rather than an empty discovery result.
        await Assert.ThrowsAsync<ArgumentException>(() => gateway.DiscoverUsbAsync("NO-SUCH-MODEL", token));
        await gateway.DisconnectAsync(session);
    }
}
