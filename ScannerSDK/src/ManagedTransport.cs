/*
 * Connects the native scanner layer to managed Bluetooth links. ManagedBluetoothRuntime registers
 * connect, disconnect and write callbacks with the native side and keeps one Connection per native
 * token. Each connect starts a background run that opens a link through an IBluetoothBackend,
 * forwards incoming packets and disconnect reports to the notification sink, and drains a bounded
 * write queue into the link until stopped. InTheHandBluetoothBackend provides that backend: BLE
 * GATT and classic SPP discovery and opening, with BLE devices found during discovery cached for a
 * later open.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using InTheHand.Bluetooth;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using ScannerSDK.Internal;
#pragma warning disable CA1416

namespace ScannerSDK;

internal sealed class ManagedBluetoothRuntime
{ readonly IBluetoothBackend backend; readonly IManagedTransportNotifications notifications; readonly TimeSpan connectTimeout;
 readonly Action<Exception>? reportCleanupFailure;
 /// <summary>
 /// The callbacks are held in a field, so the delegates handed to native code stay reachable for as
 /// long as the runtime is. jobs maps each token to a task that completes when that token's run has
 /// fully cleaned up.
 /// </summary>
 readonly ManagedTransportNative.Callbacks callbacks; readonly ConcurrentDictionary<ulong,Connection> connections=new(); readonly ConcurrentDictionary<ulong,Task> jobs=new();
 internal ManagedBluetoothRuntime(IBluetoothBackend backend,IManagedTransportNotifications notifications,TimeSpan connectTimeout,Action<Exception>? reportCleanupFailure=null) { this.backend=backend;this.notifications=notifications;this.connectTimeout=connectTimeout;this.reportCleanupFailure=reportCleanupFailure;callbacks=new(){Connect=SafeConnect,Disconnect=SafeDisconnect,Write=Write}; }
 internal void Install() => ManagedTransportNative.nsdk_managed_transport_install(callbacks);
 /// <summary>
 /// Every exception is swallowed here, so none propagates to the native caller, and a failed
 /// connect reports false.
 /// </summary>
 bool SafeConnect(ulong token,int transport,string? deviceId){try{return Connect(token,transport,deviceId);}catch{return false;}} void SafeDisconnect(ulong token){try{Disconnect(token);}catch{}}
 /// <summary>
 /// Only BLE GATT and SPP are accepted. A duplicate token returns false and disposes only the new
 /// state, leaving the existing connection alone. The job is recorded before RunAsync starts, and
 /// RunAsync is not awaited, so true means the attempt has started, not that it succeeded.
 /// </summary>
 internal bool Connect(ulong token,int transport,string? deviceId){if((TransportType)transport is not(TransportType.BleGatt or TransportType.SppClassic))return false;var state=new Connection();if(!connections.TryAdd(token,state)){state.Dispose();return false;}var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);jobs[token]=completion.Task;_=RunAsync(token,deviceId!,(TransportType)transport,state,completion);return true;}
 /// <summary>
 /// The connect timeout is linked to Stop and covers only opening and starting notifications. When
 /// it fires, Stop itself is not cancelled, so the exception reaches the second catch and reports
 /// Disconnected with its HResult. A link-reported disconnect notifies first and then cancels, so
 /// the later cancellation is caught silently and Disconnected is sent once. Ready is sent only
 /// after the write loop exists. Cleanup always cancels, disposes the link, and awaits the writer
 /// to observe its fault. It removes the connection before disposing its state and completes the
 /// job before dropping it.
 /// </summary>
 async Task RunAsync(ulong token,string deviceId,TransportType transport,Connection state,TaskCompletionSource completion){IBluetoothConnection? link=null;Task? writer=null;try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(state.Stop.Token);timeout.CancelAfter(connectTimeout);link=await backend.OpenAsync(deviceId,transport,timeout.Token).ConfigureAwait(false);timeout.Token.ThrowIfCancellationRequested();await link.StartAsync(bytes=>{if(!state.Stop.IsCancellationRequested)notifications.Packet(token,bytes);},error=>{if(!state.Stop.IsCancellationRequested){notifications.Disconnected(token,error?.HResult??0);state.Cancel();}},timeout.Token).ConfigureAwait(false);state.Stop.Token.ThrowIfCancellationRequested();writer=WriteLoopAsync(link,state);notifications.Ready(token);await writer.WaitAsync(state.Stop.Token).ConfigureAwait(false);}catch(Exception) when(state.Stop.IsCancellationRequested){}catch(Exception error){notifications.Disconnected(token,error.HResult);}finally{state.Cancel();if(link is not null){try{await link.DisposeAsync().ConfigureAwait(false);}catch(Exception cleanupError){try{reportCleanupFailure?.Invoke(cleanupError);}catch{}System.Diagnostics.Trace.WriteLine($"[ScannerSDK.Bluetooth] connection cleanup failed: {cleanupError}");}}if(writer is not null){try{await writer.ConfigureAwait(false);}catch{}}connections.TryRemove(token,out _);state.Dispose();completion.TrySetResult();jobs.TryRemove(token,out _);}}
 /// <summary>
 /// Buffers are sent one at a time in queue order. The loop only ends by cancellation, because the
 /// channel is completed only when the connection is disposed.
 /// </summary>
 static async Task WriteLoopAsync(IBluetoothConnection link,Connection state){await foreach(var bytes in state.Writes.Reader.ReadAllAsync(state.Stop.Token).ConfigureAwait(false))await link.WriteAsync(bytes,state.Stop.Token).ConfigureAwait(false);}
 internal void Disconnect(ulong token){if(connections.TryGetValue(token,out var state))state.Cancel();}
 /// <summary>
 /// Returns false for an unknown or stopping token, or when 64 buffers are already pending. With
 /// Wait mode, TryWrite does not block; it just fails when the queue is full. The buffer is copied,
 /// so the caller may reuse it.
 /// </summary>
 internal bool QueueWrite(ulong token,byte[] bytes)=>connections.TryGetValue(token,out var state)&&!state.Stop.IsCancellationRequested&&state.Writes.Writer.TryWrite(bytes.ToArray());
 /// <summary>
 /// Rejects a null pointer, a zero size, or anything above 65536 bytes. The native bytes are copied
 /// into a managed array, so nothing queued depends on the native buffer after this returns.
 /// </summary>
 bool Write(ulong token,nint data,nuint size){try{if(data==0||size==0||size>65536)return false;var bytes=new byte[(int)size];Marshal.Copy(data,bytes,0,bytes.Length);return QueueWrite(token,bytes);}catch{return false;}}
 /// <summary>
 /// Cancels every connection present, then waits until each recorded run has finished its cleanup.
 /// </summary>
 internal async Task StopAsync(){foreach(var connection in connections.Values)connection.Cancel();await Task.WhenAll(jobs.Values.ToArray()).ConfigureAwait(false);}
 /// <summary>
 /// Holds one run's state. Stop ends the run, and Writes is a bounded queue of 64 buffers read only
 /// by the write loop.
 /// </summary>
 sealed class Connection:IDisposable{internal CancellationTokenSource Stop{get;}=new();internal Channel<byte[]> Writes{get;}=Channel.CreateBounded<byte[]>(new BoundedChannelOptions(64){SingleReader=true,FullMode=BoundedChannelFullMode.Wait});
 /// <summary>
 /// Cancel tolerates an already disposed source and exceptions thrown by token callbacks. Dispose
 /// completes the writer, so later writes fail instead of queuing.
 /// </summary>
 internal void Cancel(){try{Stop.Cancel();}catch(ObjectDisposedException){}catch(AggregateException){}} public void Dispose(){Writes.Writer.TryComplete();Stop.Dispose();}}
}

internal sealed class InTheHandBluetoothBackend:IBluetoothBackend
{ readonly ConcurrentDictionary<string,BluetoothDevice> devices=new(); static readonly Guid SppService=new("00001101-0000-1000-8000-00805f9b34fb");
 internal static void EnsureBlePlatform(){}
 /// <summary>
 /// RFCOMM is only attempted on Windows or Linux; other systems must use a mapped serial device.
 /// </summary>
 static void EnsureSppPlatform(){if(!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())throw new PlatformNotSupportedException("Native InTheHand RFCOMM is available on Windows/Linux. On macOS connect an OS-mapped serial device with spp-com:/dev/cu.…");}
 public async Task<IReadOnlyList<BluetoothCandidate>> DiscoverAsync(TransportType transport,TimeSpan timeout,CancellationToken cancellationToken)
 {
  // The handler is attached before the scan is requested, so no early advertisement is missed.
  // Cancellation makes Task.Delay throw, so a cancelled scan returns no partial list. The finally
  // block always unhooks the handler and stops any started scan.
  if(transport==TransportType.BleGatt)
  {
   EnsureBlePlatform();
   var found=new ConcurrentDictionary<string,BluetoothCandidate>();
   BluetoothLEScan? scan=null;
   EventHandler<BluetoothAdvertisingEvent> received=(_,args)=>
   {
    if(cancellationToken.IsCancellationRequested)return;
    // The "ith-ble:" prefix is 8 characters long, and OpenAsync strips exactly that many to
    // recover the platform id.
    var device=args.Device;var id="ith-ble:"+device.Id;
    // The device object is cached so OpenAsync can reuse it without another lookup.
    devices[id]=device;
    AccumulateAdvertisement(found,id,args.Name,device.Name,args.Uuids?.Select(uuid=>uuid.Value).ToArray()??Array.Empty<Guid>());
   };
   InTheHand.Bluetooth.Bluetooth.AdvertisementReceived+=received;
   try
   {
    scan=await InTheHand.Bluetooth.Bluetooth.RequestLEScanAsync(new BluetoothLEScanOptions{AcceptAllAdvertisements=true,KeepRepeatedDevices=true}).ConfigureAwait(false);
    await Task.Delay(timeout,cancellationToken).ConfigureAwait(false);
    return found.Values.ToArray();
   }
   finally{InTheHand.Bluetooth.Bluetooth.AdvertisementReceived-=received;scan?.Stop();}
  }
  if(transport==TransportType.SppClassic)
  {
   EnsureSppPlatform();
   return await WindowsSppDiscovery.DiscoverAsync(timeout,cancellationToken).ConfigureAwait(false);
  }
  throw new NotSupportedException("Not a Bluetooth transport.");
 }
 /// <summary>
 /// Merges repeated advertisements for one id. The name is chosen in this order: the advertised
 /// name, then the earlier name, then the cached name, then empty. Services are unioned in order of
 /// first appearance. Example: first [A] with no advertised name and cached "X" gives "X" [A]; then
 /// "Y" [B,A] gives "Y" [A,B]; then none with cached "X" keeps "Y".
 /// </summary>
 internal static BluetoothCandidate AccumulateAdvertisement(ConcurrentDictionary<string,BluetoothCandidate> found,
                                                           string id,
                                                           string? advertisedName,
                                                           string? cachedName,
                                                           IReadOnlyList<Guid> services)
 {
  return found.AddOrUpdate(id,_=>CreateCandidate(null),(_,previous)=>CreateCandidate(previous));
  BluetoothCandidate CreateCandidate(BluetoothCandidate? previous)=>new(
   id,
   !string.IsNullOrWhiteSpace(advertisedName)?advertisedName!:
   !string.IsNullOrWhiteSpace(previous?.Name)?previous!.Name!:
   !string.IsNullOrWhiteSpace(cachedName)?cachedName!:"",
   TransportType.BleGatt,
  (previous?.Services??Array.Empty<Guid>()).Concat(services).Distinct().ToArray());
 }
 /// <summary>
 /// The id prefix picks the route: "ith-ble:" for BLE, a mapped serial port or "ith-spp:" for SPP.
 /// A BLE id without its prefix falls through and throws ArgumentException.
 /// </summary>
 public async Task<IBluetoothConnection> OpenAsync(string deviceId,TransportType transport,CancellationToken cancellationToken)
 {
  if(transport==TransportType.BleGatt && deviceId.StartsWith("ith-ble:",StringComparison.Ordinal))
  {
   EnsureBlePlatform();
   BluetoothDevice device=devices.TryGetValue(deviceId,out var known)?known:
     await BluetoothDevice.FromIdAsync(deviceId[8..]).WaitAsync(cancellationToken).ConfigureAwait(false)
     ?? throw new IOException("BLE device ID was not found.");
   var link=new BleConnection(device);
   // A failed open disposes the link, which unhooks its handlers and disconnects GATT before
   // rethrowing.
   try{await link.OpenAsync(cancellationToken).ConfigureAwait(false);return link;}
   catch{await link.DisposeAsync().ConfigureAwait(false);throw;}
  }
  if(transport==TransportType.SppClassic && MappedSerialBluetoothBackend.IsMappedPort(deviceId))return MappedSerialBluetoothBackend.OpenMappedPort(deviceId);
  if(transport!=TransportType.SppClassic || !deviceId.StartsWith("ith-spp:",StringComparison.Ordinal))throw new ArgumentException("Device ID must use ith-ble:, ith-spp:, or spp-com: for the selected transport.");
  EnsureSppPlatform();
  // The lifetime owns closing and disposing the client. Any failure, including an unparsable
  // address, disposes it before rethrowing; on success the stream connection takes ownership.
  var client=new BluetoothClient();var lifetime=new SppClientLifetime(client.Close,client.Dispose);
  try
  {
   await lifetime.ConnectAsync(() => client.ConnectAsync(
     BluetoothAddress.Parse(deviceId[8..]),
     SppService), cancellationToken).ConfigureAwait(false);
   return new BluetoothStreamConnection(client.GetStream(),lifetime);
  }catch{lifetime.Dispose();throw;}
 }
 sealed class BleConnection:IBluetoothConnection
 {
  readonly BluetoothDevice device;GattCharacteristic? write;GattCharacteristic? notify;Action<byte[]>? receive;
  Action<Exception?>? disconnected;
  bool disposed;
  internal BleConnection(BluetoothDevice device){this.device=device;}
  internal async Task OpenAsync(CancellationToken cancellationToken)
  {
   // Cancellation disconnects GATT to abort a pending connect. The registration is removed when
   // this method exits.
   using var abort=cancellationToken.Register(device.Gatt.Disconnect);
   await device.Gatt.ConnectAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
   // Searches only the allowed service UUIDs and takes the first service that has both a write and
   // a notify characteristic. Write with response is preferred over write without response, and
   // indicate counts as notify.
   var allowed=BleDiscoveryProfiles.ScanServiceUuidsFor(DeviceModelId.Unknown);
   var services=await device.Gatt.GetPrimaryServicesAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
   foreach(var service in services.Where(s=>allowed.Contains(s.Uuid.Value)))
   {
    var chars=await service.GetCharacteristicsAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
    var preferredWrite=chars.FirstOrDefault(c=>c.Properties.HasFlag(GattCharacteristicProperties.Write))
                       ?? chars.FirstOrDefault(c=>c.Properties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse));
    var preferredNotify=chars.FirstOrDefault(c=>c.Properties.HasFlag(GattCharacteristicProperties.Notify)
                                                || c.Properties.HasFlag(GattCharacteristicProperties.Indicate));
    if(preferredWrite is not null && preferredNotify is not null)
    {write=preferredWrite;notify=preferredNotify;break;}
   }
   if(write is null || notify is null)throw new InvalidOperationException("Scanner service is missing a write/notify characteristic pair.");
   cancellationToken.ThrowIfCancellationRequested();
  }
  /// <summary>
  /// Handlers are attached before notifications start, so no value is missed. The final check
  /// catches a link that dropped while notifications were being enabled.
  /// </summary>
  public async Task StartAsync(Action<byte[]> receive,Action<Exception?> disconnected,CancellationToken cancellationToken){
   this.receive=receive;this.disconnected=disconnected;
   device.GattServerDisconnected+=OnDisconnected;
   notify!.CharacteristicValueChanged+=OnValue;
   await notify.StartNotificationsAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
   cancellationToken.ThrowIfCancellationRequested();
   if(!device.Gatt.IsConnected)throw new IOException("BLE disconnected before notifications were ready.");
  }
  /// <summary>
  /// Each non-empty value is copied before delivery; empty values and any value after disposal are
  /// ignored.
  /// </summary>
  void OnValue(object? sender,GattCharacteristicValueChangedEventArgs args){if(!disposed){var value=args.Value;if(value?.Length>0)receive?.Invoke(value.ToArray());}}
  void OnDisconnected(object? sender,EventArgs args){if(!disposed)disconnected?.Invoke(null);}
  public async Task WriteAsync(byte[] bytes,CancellationToken cancellationToken)
  {
   var characteristic=write ?? throw new IOException("BLE characteristic unavailable.");
   // Payload size is the MTU minus the 3-byte ATT header, capped at 512, or 20 when the MTU is
   // unknown. Example: with MTU 247, a 600-byte buffer goes out as 244, 244 and 112 bytes.
   int size=device.Gatt.Mtu>3 ? Math.Min(device.Gatt.Mtu-3,512) : 20;
   for(int offset=0;offset<bytes.Length;offset+=size)
   {
    cancellationToken.ThrowIfCancellationRequested();
    var chunk=bytes.AsSpan(offset,Math.Min(size,bytes.Length-offset)).ToArray();
    await (characteristic.Properties.HasFlag(GattCharacteristicProperties.Write)
      ?characteristic.WriteValueWithResponseAsync(chunk):characteristic.WriteValueWithoutResponseAsync(chunk)).WaitAsync(cancellationToken).ConfigureAwait(false);
   }
  }
  /// <summary>
  /// disposed is set first so late events are ignored, then the handlers are unhooked and GATT
  /// disconnected synchronously.
  /// </summary>
  public ValueTask DisposeAsync(){disposed=true;device.GattServerDisconnected-=OnDisconnected;if(notify is not null)notify.CharacteristicValueChanged-=OnValue;device.Gatt.Disconnect();return ValueTask.CompletedTask;}
 }
}
