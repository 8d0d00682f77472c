using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace ScannerSDK;
/// <summary>Known Bluetooth SPP/RFCOMM or BLE candidate presented by a backend.</summary>
/// <param name="DeviceId">Host-unique identifier.</param>
/// <param name="Name">Advertised name; null is valid.</param>
/// <param name="Transport">The physical BLE or Classic Bluetooth transport.</param>
/// <param name="Services">Advertised or requested candidate services.</param>
internal sealed record BluetoothCandidate(string DeviceId, string? Name, TransportType Transport, IReadOnlyList<Guid> Services);
