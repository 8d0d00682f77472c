namespace ScannerSDK
{
    /// <summary>
    /// Represents a device discovered during scanner detection.
    /// </summary>
    public sealed record DiscoveredDevice
    {
        /// <summary>
        /// Only DeviceId, Name and TransportType are required; ModelKey defaults to empty, not
        /// null, while MatchReason and Rssi default to null to mean not reported.
        /// </summary>
        public DiscoveredDevice(
            string DeviceId,
            string Name,
            TransportType TransportType,
            string ModelKey = "",
            string? MatchReason = null,
            int? Rssi = null)
        {
            // The this. prefix keeps each assignment aimed at the property that the same-named
            // parameter shadows.
            this.DeviceId = DeviceId;
            this.Name = Name;
            this.TransportType = TransportType;
            this.ModelKey = ModelKey;
            this.MatchReason = MatchReason;
            this.Rssi = Rssi;
        }

        /// <summary>
        /// Unique discovered device identifier.
        /// </summary>
        public string DeviceId { get; init; }

        /// <summary>
        /// Discovered device name.
        /// For BLE, this may be empty when only a generic Bluetooth Device name or no reliable device name is available.
        /// Manufacturer identity is resolved via MatchReason / ModelKey.
        /// </summary>
        public string Name { get; init; }

        /// <summary>
        /// Transport used for discovery.
        /// </summary>
        public TransportType TransportType { get; init; }

        /// <summary>
        /// Model key matched by the discovery layer.
        /// </summary>
        public string ModelKey { get; init; }

        /// <summary>
        /// Reason this device was matched by the discovery layer.
        /// </summary>
        public string? MatchReason { get; init; }

        /// <summary>
        /// Received signal strength, when available.
        /// </summary>
        public int? Rssi { get; init; }

        /// <summary>
        /// DeviceKind is set only through an object initializer; the constructor and Deconstruct
        /// leave it out, so it stays at its default unless the caller sets it, and deconstructing
        /// and rebuilding a device drops it.
        /// </summary>
        public DeviceKind DeviceKind { get; init; }

        /// <summary>
        /// Deconstruct mirrors the six constructor parameters in order; DeviceKind is not among
        /// them.
        /// </summary>
        public void Deconstruct(
            out string DeviceId,
            out string Name,
            out TransportType TransportType,
            out string ModelKey,
            out string? MatchReason,
            out int? Rssi)
        {
            DeviceId = this.DeviceId;
            Name = this.Name;
            TransportType = this.TransportType;
            ModelKey = this.ModelKey;
            MatchReason = this.MatchReason;
            Rssi = this.Rssi;
        }
    }
}
