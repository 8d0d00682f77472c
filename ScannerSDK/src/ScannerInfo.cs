/*
 * ScannerInfo is an immutable record that carries one scanner's identity strings (id, name,
 * serial, firmware, hardware, manufacturer), eleven separately stored version options and two
 * Bluetooth details. The constructor copies each positional argument into an init-only property,
 * and Deconstruct hands them back in exactly the same order, so construction and positional
 * deconstruction mirror each other. After construction, values change only through object
 * initializers or `with` expressions, which produce a new instance. Being a record, two instances
 * whose properties all hold equal strings compare equal, so DeviceId alone does not decide
 * equality.
 */
namespace ScannerSDK
{
    /// <summary>
    /// Basic scanner information returned after discovery or connection.
    /// </summary>
    public sealed record ScannerInfo
    {
        /// <summary>
        /// All nineteen parameters are strings, so the compiler cannot catch two swapped arguments;
        /// callers should pass them by name or follow this exact order: six identity fields,
        /// version options 1 to 11, then the two Bluetooth values.
        /// </summary>
        public ScannerInfo(
            string DeviceId,
            string Name,
            string SerialNumber,
            string FirmwareVersion,
            string HardwareVersion,
            string Manufacturer,
            string VersionFormatFamily,
            string VersionBootCode,
            string VersionSeriesCode,
            string VersionTransportCode,
            string VersionTransportSuffix,
            string VersionWirelessCode,
            string VersionBluetoothCode,
            string VersionChipsetCode,
            string VersionChipsetSuffix,
            string VersionReleaseCode,
            string VersionExtensionCode,
            string BluetoothName,
            string BluetoothFirmwareVersion)
        {
            // The `this.` prefix is required because each parameter has the same name as its
            // property; without it the line would assign the parameter to itself and leave the
            // property unset.
            this.DeviceId = DeviceId;
            this.Name = Name;
            this.SerialNumber = SerialNumber;
            this.FirmwareVersion = FirmwareVersion;
            this.HardwareVersion = HardwareVersion;
            this.Manufacturer = Manufacturer;
            // Version options are assigned in their numbered order 1 to 11, matching the parameter
            // list and the Deconstruct order below.
            this.VersionFormatFamily = VersionFormatFamily;
            this.VersionBootCode = VersionBootCode;
            this.VersionSeriesCode = VersionSeriesCode;
            this.VersionTransportCode = VersionTransportCode;
            this.VersionTransportSuffix = VersionTransportSuffix;
            this.VersionWirelessCode = VersionWirelessCode;
            this.VersionBluetoothCode = VersionBluetoothCode;
            this.VersionChipsetCode = VersionChipsetCode;
            this.VersionChipsetSuffix = VersionChipsetSuffix;
            this.VersionReleaseCode = VersionReleaseCode;
            this.VersionExtensionCode = VersionExtensionCode;
            // Options 12 and 13 come last in both the constructor and Deconstruct, so any new
            // property must be added at the same position in both to keep them aligned.
            this.BluetoothName = BluetoothName;
            this.BluetoothFirmwareVersion = BluetoothFirmwareVersion;
        }

        /// <summary>
        /// Unique device identifier.
        /// </summary>
        public string DeviceId { get; init; }

        /// <summary>
        /// Device display name.
        /// </summary>
        public string Name { get; init; }

        /// <summary>
        /// Device serial number.
        /// </summary>
        public string SerialNumber { get; init; }

        /// <summary>
        /// Firmware version.
        /// </summary>
        public string FirmwareVersion { get; init; }

        /// <summary>
        /// Hardware version.
        /// </summary>
        public string HardwareVersion { get; init; }

        /// <summary>
        /// Device manufacturer.
        /// </summary>
        public string Manufacturer { get; init; }

        /// <summary>
        /// Fixed version option 1: VersionFormatFamily.
        /// </summary>
        public string VersionFormatFamily { get; init; }

        /// <summary>
        /// Fixed version option 2: VersionBootCode.
        /// </summary>
        public string VersionBootCode { get; init; }

        /// <summary>
        /// Fixed version option 3: VersionSeriesCode.
        /// </summary>
        public string VersionSeriesCode { get; init; }

        /// <summary>
        /// Fixed version option 4: VersionTransportCode.
        /// </summary>
        public string VersionTransportCode { get; init; }

        /// <summary>
        /// Fixed version option 5: VersionTransportSuffix.
        /// </summary>
        public string VersionTransportSuffix { get; init; }

        /// <summary>
        /// Fixed version option 6: VersionWirelessCode.
        /// </summary>
        public string VersionWirelessCode { get; init; }

        /// <summary>
        /// Fixed version option 7: VersionBluetoothCode.
        /// </summary>
        public string VersionBluetoothCode { get; init; }

        /// <summary>
        /// Fixed version option 8: VersionChipsetCode.
        /// </summary>
        public string VersionChipsetCode { get; init; }

        /// <summary>
        /// Fixed version option 9: VersionChipsetSuffix.
        /// </summary>
        public string VersionChipsetSuffix { get; init; }

        /// <summary>
        /// Fixed version option 10: VersionReleaseCode.
        /// </summary>
        public string VersionReleaseCode { get; init; }

        /// <summary>
        /// Fixed version option 11: VersionExtensionCode.
        /// </summary>
        public string VersionExtensionCode { get; init; }

        /// <summary>
        /// Fixed version option 12: Bluetooth name.
        /// </summary>
        public string BluetoothName { get; init; }

        /// <summary>
        /// Fixed version option 13: Bluetooth firmware version.
        /// </summary>
        public string BluetoothFirmwareVersion { get; init; }

        /// <summary>
        /// Lets callers write `var (id, name, serial, ...) = info;` with exactly nineteen targets
        /// in constructor order; a tuple with a different count will not compile against this
        /// method.
        /// </summary>
        public void Deconstruct(
            out string DeviceId,
            out string Name,
            out string SerialNumber,
            out string FirmwareVersion,
            out string HardwareVersion,
            out string Manufacturer,
            out string VersionFormatFamily,
            out string VersionBootCode,
            out string VersionSeriesCode,
            out string VersionTransportCode,
            out string VersionTransportSuffix,
            out string VersionWirelessCode,
            out string VersionBluetoothCode,
            out string VersionChipsetCode,
            out string VersionChipsetSuffix,
            out string VersionReleaseCode,
            out string VersionExtensionCode,
            out string BluetoothName,
            out string BluetoothFirmwareVersion)
        {
            // Every out parameter must be assigned before the method returns, and `this.` selects
            // the property rather than the identically named out parameter.
            DeviceId = this.DeviceId;
            Name = this.Name;
            SerialNumber = this.SerialNumber;
            FirmwareVersion = this.FirmwareVersion;
            HardwareVersion = this.HardwareVersion;
            Manufacturer = this.Manufacturer;
            VersionFormatFamily = this.VersionFormatFamily;
            VersionBootCode = this.VersionBootCode;
            VersionSeriesCode = this.VersionSeriesCode;
            VersionTransportCode = this.VersionTransportCode;
            VersionTransportSuffix = this.VersionTransportSuffix;
            VersionWirelessCode = this.VersionWirelessCode;
            VersionBluetoothCode = this.VersionBluetoothCode;
            VersionChipsetCode = this.VersionChipsetCode;
            VersionChipsetSuffix = this.VersionChipsetSuffix;
            VersionReleaseCode = this.VersionReleaseCode;
            VersionExtensionCode = this.VersionExtensionCode;
            // The Bluetooth values are copied last, keeping positions 18 and 19 identical to the
            // constructor's final two parameters.
            BluetoothName = this.BluetoothName;
            BluetoothFirmwareVersion = this.BluetoothFirmwareVersion;
        }
    }
}
