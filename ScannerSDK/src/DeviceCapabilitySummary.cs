using System.Linq;

namespace ScannerSDK
{
    /// <summary>
    /// Represents the public model-level capability metadata that the SDK knows about
    /// for a connected or discovered device.
    ///
    /// Important:
    /// This type describes model capability expectations resolved from the SDK model
    /// registry. It is not a direct runtime command-discovery result from the device.
    /// </summary>
    public sealed record DeviceCapabilitySummary
    {
        /// <summary>
        /// Constructor parameters are named like the properties, so named arguments and the
        /// matching Deconstruct read the same way; each one is stored as given, with no null or
        /// empty checks.
        /// </summary>
        public DeviceCapabilitySummary(
            string ModelKey,
            string ModelName,
            bool SupportsScanControl,
            bool SupportsDeviceCommands,
            bool SupportsSettingsRead,
            bool SupportsSettingsWrite,
            bool SupportsDataRules,
            bool SupportsBattery,
            DeviceSupportStatus SupportStatus)
        {
            // The this. prefix is required because each parameter shadows the property of the same
            // name; without it the assignment would write the parameter back to itself and leave
            // the property at its default.
            this.ModelKey = ModelKey;
            this.ModelName = ModelName;
            this.SupportsScanControl = SupportsScanControl;
            this.SupportsDeviceCommands = SupportsDeviceCommands;
            this.SupportsSettingsRead = SupportsSettingsRead;
            this.SupportsSettingsWrite = SupportsSettingsWrite;
            this.SupportsDataRules = SupportsDataRules;
            this.SupportsBattery = SupportsBattery;
            this.SupportStatus = SupportStatus;
        }

        /// <summary>
        /// Stable model key understood by the SDK.
        /// </summary>
        public string ModelKey { get; init; }

        /// <summary>
        /// Human-readable model name from the SDK catalog, when known.
        /// </summary>
        public string ModelName { get; init; }

        /// <summary>
        /// Indicates whether the model is expected to support scan control behavior.
        /// </summary>
        public bool SupportsScanControl { get; init; }

        /// <summary>
        /// Indicates whether the model is expected to support device command APIs.
        /// </summary>
        public bool SupportsDeviceCommands { get; init; }

        /// <summary>
        /// Indicates whether the model is expected to support settings read behavior.
        /// </summary>
        public bool SupportsSettingsRead { get; init; }

        /// <summary>
        /// Indicates whether the model is expected to support settings write behavior.
        /// </summary>
        public bool SupportsSettingsWrite { get; init; }

        /// <summary>
        /// Indicates whether the model is expected to support data-rule APIs.
        /// </summary>
        public bool SupportsDataRules { get; init; }

        /// <summary>
        /// Indicates whether the model is expected to support battery query behavior.
        /// </summary>
        public bool SupportsBattery { get; init; }

        /// <summary>
        /// Public support classification for the model.
        /// </summary>
        public DeviceSupportStatus SupportStatus { get; init; }

        /// <summary>
        /// Returns the best display name available for UI or demo output.
        /// </summary>
        public string DisplayModelName
        {
            // ModelName wins only when it has visible text; null, empty or whitespace-only names
            // fall back to ModelKey.
            get
            {
                if (!string.IsNullOrWhiteSpace(ModelName))
                {
                    return ModelName;
                }

                // ModelKey is returned unchecked, so when both values are blank the display name
                // is blank too, for example ModelName "  " with ModelKey "" gives "".
                return ModelKey;
            }
        }

        /// <summary>
        /// Returns a simple single-line summary suitable for CLI or quick logging.
        /// </summary>
        public string DisplaySummary
        {
            // The summary has no settings-level detail beyond these flags, and
            // SupportsDeviceCommands is left out, so two models that differ only in device-command
            // support print the same line.
            get
            {
                // Example: name "X", scan control and battery true, the rest false, status
                // Supported gives "X / scanControl=True / settingsRead=False / settingsWrite=False
                // / dataRules=False / battery=True / status=Supported"; booleans print as True or
                // False.
                return
                    $"{DisplayModelName} / scanControl={SupportsScanControl} / " +
                    $"settingsRead={SupportsSettingsRead} / settingsWrite={SupportsSettingsWrite} / " +
                    $"dataRules={SupportsDataRules} / battery={SupportsBattery} / status={SupportStatus}";
            }
        }

        /// <summary>
        /// Out parameters follow the constructor order, so positional deconstruction and
        /// construction round-trip all nine values.
        /// </summary>
        public void Deconstruct(
            out string ModelKey,
            out string ModelName,
            out bool SupportsScanControl,
            out bool SupportsDeviceCommands,
            out bool SupportsSettingsRead,
            out bool SupportsSettingsWrite,
            out bool SupportsDataRules,
            out bool SupportsBattery,
            out DeviceSupportStatus SupportStatus)
        {
            ModelKey = this.ModelKey;
            ModelName = this.ModelName;
            SupportsScanControl = this.SupportsScanControl;
            SupportsDeviceCommands = this.SupportsDeviceCommands;
            SupportsSettingsRead = this.SupportsSettingsRead;
            SupportsSettingsWrite = this.SupportsSettingsWrite;
            SupportsDataRules = this.SupportsDataRules;
            SupportsBattery = this.SupportsBattery;
            SupportStatus = this.SupportStatus;
        }
    }
}
