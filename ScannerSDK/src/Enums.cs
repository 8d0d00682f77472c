/*
 * Declares the value sets used by the SDK's public types and its interop structs. Several of them
 * are fields of the sequential-layout structs in SdkLogObserver.cs. There each one travels as its
 * integer value, so the explicit numbers here are part of what crosses the native boundary and
 * cannot be renumbered without changing that exchange. Gaps in a sequence and enums without a zero
 * member have the consequences noted on each.
 */
namespace ScannerSDK;

public enum BleScanIssue
{
    /// <summary>
    /// Zero is a real issue here, AlreadyStarted, not "none". NativeDiscoveryFailure therefore
    /// carries a separate BleIssueAvailable int beside its BleIssue field.
    /// </summary>
    AlreadyStarted = 0,
    RegistrationFailed = 1,
    InternalError = 2,
    FeatureUnsupported = 3,
    OutOfHardwareResources = 4,
    Throttled = 5,
    Unknown = 6,
}

public enum BleTransportProvider
{
    Automatic = 0,
    WindowsWinRt = 1,
    InTheHand = 2,
    AppleCoreBluetooth = 3,
}

public enum CapabilityEntryAvailability
{
    Available = 0,
    UnavailableInCurrentTransport = 1,
    UnsupportedByProfile = 2,
    ShadowedByPreferredRoute = 3,
}

public enum CapabilityEntryKind
{
    /// <summary>
    /// No member is 0, so a zero-filled struct field or default(CapabilityEntryKind) holds a value
    /// with no name. A switch over it needs a default branch.
    /// </summary>
    Setting = 1,
    Action = 2,
}

public enum CapabilityEntrySource
{
    Module = 0,
    Master = 1,
    Session = 2,
}

public enum CapabilityLabelKind
{
    /// <summary>
    /// Numbering starts at 1, so a zeroed label kind matches no member.
    /// </summary>
    Domain = 1,
    Family = 2,
    Section = 3,
    Group = 4,
    Setting = 5,
    Action = 6,
    EnumValue = 7,
}

public enum CapabilityRiskLevel
{
    Normal = 0,
    Destructive = 1,
    Connectivity = 2,
    DataLoss = 3,
}

public enum CapabilityValueKind
{
    Unknown = 0,
    Boolean = 1,
    Enum = 2,
    UInt8 = 3,
    UInt16 = 4,
    BytesAscii = 5,
    Action = 6,
    Complex = 7,
    Custom = 8,
    Object = 9,
    Template = 10,
}

public enum CommandTraceKind
{
    Unknown = 0,
    /// <summary>
    /// Value 1 is unassigned, so a trace carrying 1 casts to an unnamed CommandTraceKind rather
    /// than to Unknown (0).
    /// </summary>
    Master = 2,
    Text = 3,
    DataRule = 4,
    CapabilityRead = 5,
    CapabilityWrite = 6,
    ScanControl = 7,
    CapabilityAction = 8,
}

public enum DataRuleKind
{
    /// <summary>
    /// Starts at 1 and skips 6, so both 0 and 6 cast to unnamed values.
    /// </summary>
    Suffix = 1,
    Prefix = 2,
    HideEnd = 3,
    HideMiddle = 4,
    HideStart = 5,
    Replace = 7,
}

public enum DeviceCharset
{
    Auto = 0,
    Gbk = 1,
    Utf8Word = 2,
    Iso8859 = 3,
    Normal = 4,
    Utf8Txt = 5,
}

public enum DeviceKind
{
    Unknown = 0,
    WirelessScanner = 1,
    WiredScanner = 2,
    ScanModule = 3,
}

internal enum DeviceModelId
{
    Unknown = 0,
    /// <summary>
    /// Identifiers are sparse: nothing lies between 4 and 10, or between 23 and 1001. Enumerate
    /// members with Enum.GetValues, not a numeric range.
    /// </summary>
    NT91 = 1,
    NT1228BC = 4,
    C750 = 10,
    CS7501 = 12,
    CS8501 = 13,
    CS9501 = 14,
    C740 = 15,
    YxNt212x = 16,
    YxNtc06h = 17,
    YxNt280h = 18,
    YxSe4750 = 19,
    WxNt212x = 20,
    WxNtc06h = 21,
    WxNt280h = 22,
    WxSe4750 = 23,
    TemplateModuleNT212X = 1001,
    TemplateModuleNTC06H = 1002,
    TemplateModuleNT280H = 1003,
    TemplateModuleSE4750 = 1004,
    TemplateMasterOnlyNTC06H = 1102,
    TemplateMasterWithModuleNT212X = 1201,
    TemplateMasterWithModuleNTC06H = 1202,
    TemplateMasterWithModuleNT280H = 1203,
    TemplateMasterWithModuleSE4750 = 1204,
}

public enum DeviceSupportStatus
{
    Unknown = 0,
    CodeOnly = 1,
    Verified = 2,
}

public enum DeviceTerminalCode
{
    None = 0,
    CR = 1,
    TAB = 2,
    CRLF = 3,
    LF = 4,
}

public enum DiscoveryFailureCode
{
    /// <summary>
    /// BleAdapterDisabled is 0, so a zero-filled failure record reads as that code rather than as
    /// PlatformError.
    /// </summary>
    BleAdapterDisabled = 0,
    BleScannerUnavailable = 1,
    BleFilteredScanFailed = 2,
    BleFilteredScanFallbackFailed = 3,
    BleUnfilteredScanFailed = 4,
    BlePermissionDenied = 5,
    PlatformError = 6,
}

public enum KeyboardLayout
{
    EN = 0,
    FR = 1,
    GE = 2,
    IT = 3,
    PT = 4,
    ES = 5,
    TK = 6,
    TF = 7,
    UK = 8,
    CS = 9,
    CY = 10,
    HU = 11,
    FB = 12,
    PB = 13,
    FC = 14,
    HR = 15,
    SK = 16,
    SQ = 17,
    DA = 18,
    FI = 19,
    EL = 20,
    NL = 21,
    NO = 22,
    PL = 23,
    SR = 24,
    SL = 25,
    SV = 26,
    DS = 27,
    JP = 28,
    TH = 29,
    AG = 30,
    RU = 31,
}

internal enum NativeModelConfigPolicy
{
    /// <summary>
    /// Auto is 0, so a NativeConnectRequest whose ModelConfigPolicy is never assigned carries Auto.
    /// </summary>
    Auto = 0,
    Disabled = 1,
    Enabled = 2,
}

public enum Nt212xCommandKind
{
    /// <summary>
    /// No zero member, so default(Nt212xCommandKind) has no name.
    /// </summary>
    ReadVersion = 1,
    StartDecode = 2,
    StopDecode = 3,
    ReadParameter = 4,
    WriteParameter = 5,
    FactoryDefaults = 6,
    ScanEnable = 7,
    ScanDisable = 8,
    Sleep = 9,
    Reset = 10,
    LedOn = 11,
    LedOff = 12,
    Ack = 13,
    Nak = 14,
}

public enum ReceiveDeviceType
{
    Windows = 0,
    MacOsIos = 1,
    Android = 2,
}

public enum ScanTextCharset
{
    Utf8 = 0,
    UsAscii = 1,
    Iso88591 = 2,
    Gbk = 3,
}

public enum SdkLogLevel
{
    /// <summary>
    /// Values rise from Debug to Error, so a minimum-level check can compare numbers directly. For
    /// example, Warn (2) passes a threshold of Info (1).
    /// </summary>
    Debug = 0,
    Info = 1,
    Warn = 2,
    Error = 3,
}

internal enum SerializedBleWriteStatus
{
    /// <summary>
    /// Success is 0, so a default or unassigned status reads as Success.
    /// </summary>
    Success = 0,
    Failed = 1,
    TimedOut = 2,
    Canceled = 3,
}

public enum SessionInitializationStage
{
    Started = 0,
    ReadingDeviceInfo = 1,
    ReadingBattery = 2,
    ReadingCapabilitySummary = 3,
    ReadingOperationSupport = 4,
    Completed = 5,
    Failed = 6,
}

public enum SessionState
{
    Idle = 0,
    Discovering = 1,
    Connecting = 2,
    Connected = 3,
    Ready = 4,
    Busy = 5,
    Reconnecting = 6,
    Disconnected = 7,
    Error = 8,
}

public enum SettingCodePayloadKind
{
    Unknown = 0,
    TextCommand = 1,
    ModuleSettingCode = 2,
    DataRuleTextCommand = 3,
    Template = 4,
    CommandOnly = 5,
    Unavailable = 6,
}

public enum SettingCodeSymbology
{
    Unknown = 0,
    Code128 = 1,
    QrCode = 2,
    DataMatrix = 3,
    Pdf417 = 4,
}

internal enum SppDiscoveryWatcherStatus
{
    Created = 0,
    Started = 1,
    EnumerationCompleted = 2,
    Stopping = 3,
    Stopped = 4,
    Aborted = 5,
}

public enum TransportIssue
{
    Unknown = 0,
    PlatformError = 1,
    ConnectionTimeout = 2,
    BleGattFailure = 3,
    BleServiceDiscoveryStartFailed = 4,
    BleServiceDiscoveryFailed = 5,
    BleNotifyServiceMissing = 6,
    BleNotifyCharacteristicMissing = 7,
    BleNotificationEnableFailed = 8,
    BleNotifyDescriptorMissing = 9,
    BleNotifyDescriptorWriteFailed = 10,
}

public enum TransportType
{
    /// <summary>
    /// BleGatt is 0, so a zeroed Transport field in any native struct reads as BleGatt.
    /// </summary>
    BleGatt = 0,
    UsbHid = 1,
    UsbSerial = 2,
    SppClassic = 3,
}
