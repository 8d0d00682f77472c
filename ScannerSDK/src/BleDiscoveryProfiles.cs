using ScannerSDK.Internal;

namespace ScannerSDK;

/// <summary>
/// BLE matching data per model, read from the native catalog (service UUIDs and name hints of
/// each BleGatt model profile).
/// </summary>
internal static class BleDiscoveryProfiles
{
    /// <summary>
    /// The scan services of one model; Unknown gives the services of every scanner model.
    /// </summary>
    internal static IReadOnlyList<Guid> ScanServiceUuidsFor(DeviceModelId model) =>
        Profiles(model).SelectMany(profile => profile.Services).Distinct().ToArray();

    /// <summary>
    /// The first model (only the selected one unless it is Unknown) that advertises one of its
    /// services, else whose name hint the advertised name contains; null when none matches.
    /// </summary>
    internal static (DeviceModelId ModelId, string MatchReason)? Resolve(
        IReadOnlyList<Guid> services,
        string? name,
        DeviceModelId selected)
    {
        var profiles = Profiles(selected);
        foreach (var profile in profiles)
        {
            var service = profile.Services.FirstOrDefault(services.Contains);
            if (service != Guid.Empty)
            {
                return (profile.ModelId, "service:" + service);
            }
        }

        foreach (var profile in profiles)
        {
            var hint = profile.NameHints.FirstOrDefault(hint =>
                !string.IsNullOrEmpty(name) && name.Contains(hint, StringComparison.OrdinalIgnoreCase));
            if (hint is not null)
            {
                return (profile.ModelId, "name:" + hint);
            }
        }

        return null;
    }

    private static List<(DeviceModelId ModelId, Guid[] Services, IReadOnlyList<string> NameHints)> Profiles(DeviceModelId selected)
    {
        NativeMapper.Check(NativeMethods.nsdk_device_model_count(TransportType.BleGatt, out var count), "bleDiscoveryProfiles");
        var profiles = new List<(DeviceModelId, Guid[], IReadOnlyList<string>)>();
        for (uint index = 0; index < count; index++)
        {
            var native = NativeStructs.SupportedDeviceModel();
            NativeMapper.Check(NativeMethods.nsdk_device_model_get_at(TransportType.BleGatt, index, ref native), "bleDiscoveryProfiles");
            var model = native.ToManaged();
            var modelId = NativeMapper.ModelIdFromKey(model.ModelKey);
            if (selected == DeviceModelId.Unknown || modelId == selected)
            {
                var services = model.Profile.BleServiceUuids
                    .Select(text => Guid.TryParse(text, out var uuid) ? uuid : Guid.Empty)
                    .Where(uuid => uuid != Guid.Empty)
                    .ToArray();
                profiles.Add((modelId, services, model.Profile.BleNameHints));
            }
        }

        return profiles;
    }
}
