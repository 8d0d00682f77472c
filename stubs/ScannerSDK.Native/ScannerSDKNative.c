/*
 * Stand-in for the maker's native scanner SDK (libScannerSDKNative.so) and a simulated scanner.
 *
 * The real library and a real scanner cannot be had here. This library exports only the nsdk_*
 * functions that a managed call path of ScannerSDK reaches on Linux, with the struct layouts
 * the managed side marshals (ScannerSDK/src/Internal), and behaves as a plain scanner would:
 * a small model catalogue (USB and BLE, VID/PID), capability domains, entries, options and
 * labels, values kept per session (and per device when persisted), scans raised through the scan
 * callback, stored records, battery and storage figures, setting codes built from the entry and
 * value, localisation entries and discovery of a few simulated devices.
 *
 * Ordering kept for the managed side: Connecting is raised on the calling thread inside
 * nsdk_session_connect; Connected and Ready are raised before nsdk_session_wait_until_ready
 * returns. Pointers the caller passes are never kept (strings and bytes are copied); callbacks are
 * always invoked without the library lock held.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define API __attribute__((visibility("default")))
#define COUNT(a) (sizeof(a) / sizeof((a)[0]))

/* ---- Values shared with the managed enums (Enums.cs, ScannerError.cs) ---- */
enum { OK = 0, E_ARG = 1, E_NOT_INIT = 2, E_UNSUPPORTED = 3, E_BUSY = 4, E_TIMEOUT = 5, E_OPEN = 6,
       E_NOT_READY = 12, E_SMALL = 13, E_KEY = 14, E_STATE = 15 };
enum { T_BLE = 0, T_HID = 1, T_SERIAL = 2, T_SPP = 3, T_COUNT = 4 };
enum { S_CONNECTING = 2, S_CONNECTED = 3, S_READY = 4, S_DISCONNECTED = 7 };
enum { K_SETTING = 1, K_ACTION = 2 };
enum { SRC_MODULE = 0, SRC_MASTER = 1, SRC_SESSION = 2 };
enum { AV_AVAILABLE = 0, AV_OTHER_TRANSPORT = 1 };
enum { L_DOMAIN = 1, L_FAMILY = 2, L_SECTION = 3, L_GROUP = 4, L_SETTING = 5, L_ACTION = 6, L_VALUE = 7 };
enum { R_NORMAL = 0, R_DESTRUCTIVE = 1, R_CONNECTIVITY = 2, R_DATALOSS = 3 };
enum { V_BOOL = 1, V_ENUM = 2, V_U8 = 3, V_U16 = 4, V_ASCII = 5, V_ACTION = 6 };
enum { P_TEXT = 1, P_MODULE = 2 };
enum { SYM_CODE128 = 1, SYM_QR = 2 };
enum { DK_UNKNOWN = 0, DK_WIRELESS = 1, DK_WIRED = 2, DK_MODULE = 3 };
enum { NT_READ_VERSION = 1, NT_START_DECODE = 2, NT_NAK = 14 };

#define ABI_VERSION 0x010000u
#define STORAGE_CAPACITY 1000

/* ---- Struct layouts (x86-64, natural alignment = managed Pack 8) ---- */
typedef uint32_t u32;
typedef uint16_t u16;
typedef uint8_t u8;
typedef uint64_t u64;

typedef void (*StateCb)(u64, int, void *);
typedef void (*PtrCb)(u64, const void *, void *);
typedef void (*DeviceCb)(const void *, void *);
typedef void (*RecordCb)(u32, const void *, u32, void *);

typedef struct {
    u32 StructSize;
    void *DiscoveryFailure, *DiscoveryFailureUd, *Discovered, *DiscoveredUd, *State, *StateUd,
        *Scan, *ScanUd, *Failure, *FailureUd, *Stage, *StageUd, *Trace, *TraceUd, *Log, *LogUd;
    u32 Reserved[4];
} Callbacks;
typedef struct { void *Connect, *Disconnect, *Write; } TransportCallbacks;
typedef struct {
    u32 StructSize; const char *DeviceId; int Transport; char SelectedModelKey[64];
    int ModelConfigPolicy; u32 Reserved[4];
} ConnectRequest;
typedef struct { u32 StructSize; u32 TransportMask; char SelectedModelKey[64]; u32 Reserved[4]; } DiscoveryRequest;
typedef struct {
    u32 StructSize; char DeviceId[128]; char Name[128]; int Transport; char ModelKey[64];
    char MatchReason[64]; int Rssi; int RssiAvailable; u32 Reserved[4];
} DiscoveredDevice;
typedef struct {
    u32 StructSize; char DeviceId[128], Name[128], SerialNumber[64], FirmwareVersion[64],
        HardwareVersion[64], Manufacturer[64];
    char VersionFormatFamily[32], VersionBootCode[32], VersionSeriesCode[32], VersionTransportCode[32],
        VersionTransportSuffix[32], VersionWirelessCode[32], VersionBluetoothCode[32],
        VersionChipsetCode[32], VersionChipsetSuffix[32], VersionReleaseCode[32], VersionExtensionCode[32];
    char BluetoothName[64], BluetoothFirmwareVersion[64]; u32 Reserved[4];
} ScannerInfo;
typedef struct { u32 StructSize; char RawText[64]; char VoltageText[32]; int Percent; u32 Reserved[4]; } BatteryInfo;
typedef struct {
    u32 StructSize; int BarcodeCount, Used, Capacity, Remaining; char RawText[128]; u32 Reserved[4];
} StorageUsage;
typedef struct {
    u32 StructSize; char ModelKey[64], ModelName[64];
    int ScanControl, DeviceCommands, SettingsRead, SettingsWrite, DataRules, Battery, SupportStatus;
    u32 Reserved[4];
} CapabilitySummary;
typedef struct {
    u32 StructSize; int RefreshInfo, InitializeSession, GetBatteryInfo, ApplyDataRule, TriggerScan,
        SetAckBeepEnabled, SetVibrationEnabled; u32 Reserved[4];
} OperationSupport;
typedef struct {
    u32 StructSize; CapabilitySummary Capability; u32 BleServiceUuidCount; u8 BleServiceUuids[160];
    u32 BleNameHintCount; u8 BleNameHints[512]; u16 UsbVendorId; u32 UsbProductIdCount;
    u16 UsbProductIds[8]; int UsbInterfaceNumber; int UsbHidReportId; u32 Reserved[4];
} ModelProfile;
typedef struct {
    u32 StructSize; char ModelKey[64], ModelName[64], SeriesKey[64], SeriesName[64];
    ModelProfile Profile; u32 Reserved[4];
} SupportedModel;
typedef struct {
    u32 StructSize; u8 Key[64], DisplayName[128], LocalizationKey[128]; u32 SortOrder;
    int VisibleByDefault; u32 Reserved[4];
} CapabilityDomain;
typedef struct {
    u32 StructSize; u8 EntryKey[96]; int Kind; u8 DomainKey[64], GroupKey[64], FamilyKey[64],
        SectionKey[64], SemanticKey[96], DefaultValue[64], Notes[256];
    int Source; u32 TransportScopes; int Availability, RoutePriority, VisibleByDefault, SupportsRead,
        SupportsWrite, SupportsExecute, RequiresValue, ValueKind, RiskLevel;
    u8 ValueHint[128]; u32 OptionCount; u32 Reserved[4];
} CapabilityEntry;
typedef struct {
    u32 StructSize; int Kind; u8 Key[96], OwnerKey[96], DisplayName[128], LocalizationKey[128];
    u32 Rank; u32 Reserved[4];
} CapabilityLabel;
typedef struct { u32 StructSize; u8 Value[64]; u32 Reserved[4]; } CapabilityOption;
typedef struct { u32 StructSize; u8 Key[128], Locale[32], Text[256]; u32 Reserved[4]; } LocalizationEntry;
typedef struct {
    u32 StructSize; int ValueKind; u8 ValueBytes[512]; u32 ValueSize, ValueFullSize;
    int ValueAvailable; u64 StorageToken; u32 Reserved[4];
} ValueResult;
typedef struct { u32 StructSize; const char *EntryKey; const u8 *ValueBytes; u32 ValueSize; u32 Reserved[4]; } ActionRequest;
typedef struct {
    u32 StructSize; const char *EntryKey; const u8 *ValueBytes; u32 ValueSize; int Persist; u32 Reserved[4];
} WriteRequest;
typedef struct {
    u32 StructSize; int Kind; const u8 *ParameterBytes; u32 ParameterSize; const u8 *PayloadBytes;
    u32 PayloadSize; int Persist; u32 Reserved[4];
} Nt212xRequest;
typedef struct {
    u32 StructSize; char Text[512]; u8 TextBytes[512]; u32 TextSize, TextFullSize;
    char RecordsText[4096]; u8 RecordsData[4096]; u16 RecordOffsets[128], RecordLengths[128];
    int RecordCount, PackedRecordCount, RecordsComplete; u8 RawBytes[64]; u32 RawSize, RawFullSize;
    int Acknowledged; u64 StorageToken; u32 Reserved[4];
} CommandResponse;
typedef struct {
    u32 StructSize; u8 CodeKey[128], EntryKey[96]; int CapabilityKind, Source; u8 SemanticKey[96],
        DomainKey[64]; int ValueKind, RiskLevel, RequiresValue, SupportsStaticCode,
        SupportsTemplateCode, PayloadKind, Symbology; u8 Value[64], ValueHint[128], PayloadText[512];
    u32 PayloadFullSize; u32 Reserved[4];
} SettingCodeEntry;
typedef struct {
    u32 StructSize; int PayloadKind, Symbology; u8 Text[512], TextBytes[512]; u32 TextSize, TextFullSize;
    u32 Reserved[4];
} SettingCodeResult;
typedef struct { u32 StructSize; char LocalizationKey[64], FallbackDisplayName[64]; u32 Reserved[4]; } DataRuleLabel;
typedef struct {
    u32 StructSize; u64 TimestampMs; int BarcodeType; const u8 *TextBytes; u32 TextSize;
    const u8 *RawBytes; u32 RawSize; u32 Reserved[4];
} ScanData;

/* The managed Marshal.SizeOf of each struct; a mismatch here means a layout drifted. */
_Static_assert(sizeof(Callbacks) == 152, "NativeCallbacks");
_Static_assert(sizeof(ConnectRequest) == 104, "NativeConnectRequest");
_Static_assert(sizeof(DiscoveryRequest) == 88, "NativeDiscoveryRequest");
_Static_assert(sizeof(DiscoveredDevice) == 416, "NativeDiscoveredDevice");
_Static_assert(sizeof(ScannerInfo) == 1012, "NativeScannerInfo");
_Static_assert(sizeof(BatteryInfo) == 120, "NativeBatteryInfo");
_Static_assert(sizeof(StorageUsage) == 164, "NativeStorageUsage");
_Static_assert(sizeof(CapabilitySummary) == 176, "NativeDeviceCapabilitySummary");
_Static_assert(sizeof(OperationSupport) == 48, "NativeSessionOperationSupport");
_Static_assert(sizeof(ModelProfile) == 908, "NativeDeviceModelProfile");
_Static_assert(sizeof(SupportedModel) == 1184, "NativeSupportedDeviceModel");
_Static_assert(sizeof(CapabilityDomain) == 348, "NativeCapabilityDomain");
_Static_assert(sizeof(CapabilityEntry) == 968, "NativeCapabilityEntry");
_Static_assert(sizeof(CapabilityLabel) == 476, "NativeCapabilityLabel");
_Static_assert(sizeof(CapabilityOption) == 84, "NativeCapabilityOption");
_Static_assert(sizeof(LocalizationEntry) == 436, "NativeLocalizationEntry");
_Static_assert(sizeof(ValueResult) == 560, "NativeCapabilityValueResult");
_Static_assert(sizeof(ActionRequest) == 48, "NativeCapabilityActionRequest");
_Static_assert(sizeof(WriteRequest) == 48, "NativeCapabilityWriteRequest");
_Static_assert(sizeof(Nt212xRequest) == 56, "NativeNt212xCommandRequest");
_Static_assert(sizeof(CommandResponse) == 9856, "NativeCommandResponse");
_Static_assert(sizeof(SettingCodeEntry) == 1148, "NativeSettingCodeEntry");
_Static_assert(sizeof(SettingCodeResult) == 1060, "NativeSettingCodeResult");
_Static_assert(sizeof(DataRuleLabel) == 148, "NativeDataRuleKindLabel");
_Static_assert(sizeof(ScanData) == 72, "NativeScanData");

/* ---- Catalogue ---- */
enum { F_VIBRATION = 1, F_BLUETOOTH = 2, F_STORAGE = 4, F_SLEEP = 8, F_BATTERY = 16, F_NT212X = 32 };
#define TB(t) (1u << (t))
#define ALL_T 0xFu

typedef struct {
    const char *key, *name, *series_key, *series_name;
    unsigned transports, features;
    int kind;
    u16 vid, pids[2];
    int hid_report_id;
    const char *ble_uuid, *ble_hint, *firmware, *series_code, *release, *extension;
} Model;

static const Model MODELS[] = {
    { "NT-1228BC", "NT-1228BC", "nt12", "NT12", ALL_T,
      F_VIBRATION | F_BLUETOOTH | F_STORAGE | F_SLEEP | F_BATTERY, DK_WIRELESS, 0x1209, { 0x5A01, 0x5A02 }, 2,
      "0000fff0-0000-1000-8000-00805f9b34fb", "NT1228BC", "V2.3.14", "NT12", "R23", "E14" },
    { "C750", "C750", "c7", "C7", TB(T_HID) | TB(T_SERIAL), 0, DK_WIRED, 0x1209, { 0x5A10, 0x5A11 }, 2,
      NULL, NULL, "V1.8.02", "C750", "R18", "E02" },
    { "YX-NT212X", "NT212X Module", "yx", "YX", TB(T_SERIAL), F_NT212X, DK_MODULE, 0x1209, { 0x5A20, 0 }, -1,
      NULL, NULL, "V3.0.07", "NT21", "R30", "E07" },
};

/* Simulated units. The device id of a unit on a transport is PREFIX[transport] + serial. */
typedef struct { int model; const char *serial, *name; unsigned transports; int rssi, battery; } UnitDef;
static const UnitDef UNITS[] = {
    { 0, "NT12A7F3A", "NT1228BC-7F3A", TB(T_BLE) | TB(T_SPP) | TB(T_SERIAL), -58, 87 },
    { 0, "NT12B21C4", "NT1228BC-21C4", TB(T_BLE) | TB(T_SPP), -71, 64 },
    { 1, "C750Q0193", "C750-0193", TB(T_HID), 0, 0 },
    { 2, "NT212X5520", "NT212X-5520", TB(T_SERIAL), 0, 0 },
};
static const char *const PREFIX[T_COUNT] = { "sim-ble:", "sim-hid:", "sim-serial:", "sim-spp:" };
static const char *const MATCH[T_COUNT] = { "ble-name-hint", "usb-vid-pid", "usb-vid-pid", "spp-name-hint" };

typedef struct {
    const char *key, *domain, *group, *family, *section, *semantic;
    int kind, vkind, source, risk;
    const char *options, *def;
    int lo, hi;                   /* integer range, or text length range */
    unsigned feature, scopes;     /* 0: every model; 0: every transport */
    const char *en, *zh;
} EntryDef;

static const EntryDef ENTRIES[] = {
    { "setting.SetAckBeepEnabled", "feedback", "feedback", "beep", "general", "AckBeep", K_SETTING, V_BOOL,
      SRC_MASTER, R_NORMAL, NULL, "On", 0, 0, 0, 0, "Read acknowledgement beep", "读码提示音" },
    { "setting.BeepVolume", "feedback", "feedback", "beep", "general", "BeepVolume", K_SETTING, V_ENUM,
      SRC_MASTER, R_NORMAL, "Low|Medium|High", "Medium", 0, 0, 0, 0, "Beep volume", "蜂鸣音量" },
    { "setting.SetVibrationEnabled", "feedback", "feedback", "vibration", "general", "Vibration", K_SETTING,
      V_BOOL, SRC_MASTER, R_NORMAL, NULL, "On", 0, 0, F_VIBRATION, 0, "Vibration", "振动提示" },
    { "setting.ScanMode", "scan", "scan", "trigger", "mode", "ScanMode", K_SETTING, V_ENUM, SRC_MASTER,
      R_NORMAL, "Trigger|Continuous|Auto", "Trigger", 0, 0, 0, 0, "Scan mode", "扫描模式" },
    { "setting.ScanTimeout", "scan", "scan", "trigger", "timing", "ScanTimeout", K_SETTING, V_U8, SRC_MODULE,
      R_NORMAL, NULL, "5", 1, 30, 0, 0, "Scan timeout (s)", "单次扫描时长（秒）" },
    { "setting.Ean13", "symbology", "symbology_upc_ean", "ean13", "enable", "Ean13Enable", K_SETTING, V_ENUM,
      SRC_MODULE, R_NORMAL, "0x00|0x01", "0x01", 0, 0, 0, 0, "EAN-13", "EAN-13" },
    { "setting.Code128", "symbology", "symbology_linear", "code128", "enable", "Code128Enable", K_SETTING,
      V_ENUM, SRC_MODULE, R_NORMAL, "0x00|0x01", "0x01", 0, 0, 0, 0, "Code 128", "Code 128" },
    { "setting.QrCode", "symbology", "symbology_2d", "qr", "enable", "QrEnable", K_SETTING, V_ENUM,
      SRC_MODULE, R_NORMAL, "0x00|0x01", "0x01", 0, 0, 0, 0, "QR Code", "QR 码" },
    { "setting.Prefix", "data_edit", "data_edit", "prefix", "general", "Prefix", K_SETTING, V_ASCII,
      SRC_MASTER, R_NORMAL, NULL, "", 0, 16, 0, 0, "Prefix", "前缀" },
    { "setting.KeyboardLayout", "output", "output", "keyboard", "general", "KeyboardLayout", K_SETTING,
      V_ENUM, SRC_MASTER, R_NORMAL, "EN|FR|GE|UK|JP", "EN", 0, 0, 0, TB(T_HID) | TB(T_BLE),
      "Keyboard layout", "键盘布局" },
    { "setting.SleepTimeout", "system", "system", "power", "timing", "SleepTimeout", K_SETTING, V_U16,
      SRC_MASTER, R_NORMAL, NULL, "600", 0, 3600, F_SLEEP, 0, "Auto sleep (s)", "自动休眠时间（秒）" },
    { "setting.WorkMode", "system", "system", "storage", "mode", "WorkMode", K_SETTING, V_ENUM, SRC_MASTER,
      R_NORMAL, "Normal|Store", "Normal", 0, 0, F_STORAGE, 0, "Work mode", "工作模式" },
    { "setting.TransportMode", "connectivity", "bluetooth", "bluetooth", "link", "TransportMode", K_SETTING,
      V_ENUM, SRC_MASTER, R_CONNECTIVITY, "Bluetooth|Usb", "Bluetooth", 0, 0, F_BLUETOOTH, 0,
      "Transport mode", "传输方式" },
    { "setting.BluetoothMode", "connectivity", "bluetooth", "bluetooth", "link", "BluetoothMode", K_SETTING,
      V_ENUM, SRC_MASTER, R_CONNECTIVITY, "Hid|Spp|Ble", "Hid", 0, 0, F_BLUETOOTH, 0, "Bluetooth mode",
      "蓝牙模式" },
    { "setting.BluetoothAutoReconnect", "connectivity", "bluetooth", "bluetooth", "link",
      "BluetoothAutoReconnect", K_SETTING, V_ENUM, SRC_MASTER, R_NORMAL, "AutoOff|AutoOn", "AutoOn", 0, 0,
      F_BLUETOOTH, 0, "Bluetooth auto reconnect", "蓝牙自动回连" },
    { "action.TriggerScan", "scan", "scan", "trigger", "general", "TriggerScan", K_ACTION, V_ACTION,
      SRC_SESSION, R_NORMAL, NULL, "", 0, 0, 0, 0, "Trigger a scan", "触发扫描" },
    { "action.PowerOff", "system", "system", "power", "general", "PowerOff", K_ACTION, V_ACTION, SRC_MASTER,
      R_CONNECTIVITY, NULL, "", 0, 0, F_SLEEP, 0, "Sleep now", "立即休眠" },
    { "action.UploadMemoryData", "system", "system", "storage", "general", "UploadMemoryData", K_ACTION,
      V_ACTION, SRC_MASTER, R_NORMAL, NULL, "", 0, 0, F_STORAGE, 0, "Upload stored barcodes", "上传存储条码" },
    { "action.ClearMemory", "system", "system", "storage", "general", "ClearMemory", K_ACTION, V_ACTION,
      SRC_MASTER, R_DATALOSS, NULL, "", 0, 0, F_STORAGE, 0, "Clear stored barcodes", "清空存储条码" },
    { "action.SetBluetoothName", "connectivity", "bluetooth", "bluetooth", "link", "SetBluetoothName",
      K_ACTION, V_ASCII, SRC_MASTER, R_CONNECTIVITY, NULL, "", 1, 31, F_BLUETOOTH,
      TB(T_BLE) | TB(T_SPP) | TB(T_SERIAL), "Set Bluetooth name", "设置蓝牙名称" },
    { "action.RestoreDefaults", "system", "system", "defaults", "general", "RestoreDefaults", K_ACTION,
      V_ACTION, SRC_MASTER, R_DESTRUCTIVE, NULL, "", 0, 0, 0, 0, "Restore factory defaults", "恢复出厂设置" },
};
#define N_ENTRIES ((int)COUNT(ENTRIES))

/* Domain, group, family and section labels; setting, action and value labels come from ENTRIES. */
typedef struct { int kind; const char *key, *en, *zh; } LabelDef;
static const LabelDef LABELS[] = {
    { L_DOMAIN, "system", "System", "系统" }, { L_DOMAIN, "feedback", "Feedback", "提示反馈" },
    { L_DOMAIN, "scan", "Scanning", "扫描" }, { L_DOMAIN, "symbology", "Symbologies", "码制" },
    { L_DOMAIN, "data_edit", "Data editing", "数据编辑" }, { L_DOMAIN, "output", "Output", "输出" },
    { L_DOMAIN, "connectivity", "Connectivity", "连接" },
    { L_GROUP, "system", "System", "系统" }, { L_GROUP, "feedback", "Feedback", "提示反馈" },
    { L_GROUP, "scan", "Scanning", "扫描" }, { L_GROUP, "symbology_linear", "1D symbologies", "一维码" },
    { L_GROUP, "symbology_upc_ean", "UPC/EAN", "UPC/EAN" }, { L_GROUP, "symbology_2d", "2D symbologies", "二维码" },
    { L_GROUP, "data_edit", "Data editing", "数据编辑" }, { L_GROUP, "output", "Output", "输出" },
    { L_GROUP, "bluetooth", "Bluetooth", "蓝牙" },
    { L_FAMILY, "power", "Power", "电源" }, { L_FAMILY, "storage", "Storage", "存储" },
    { L_FAMILY, "defaults", "Defaults", "出厂设置" }, { L_FAMILY, "beep", "Beep", "蜂鸣" },
    { L_FAMILY, "vibration", "Vibration", "振动" }, { L_FAMILY, "trigger", "Trigger", "触发" },
    { L_FAMILY, "ean13", "EAN-13", "EAN-13" }, { L_FAMILY, "code128", "Code 128", "Code 128" },
    { L_FAMILY, "qr", "QR Code", "QR 码" }, { L_FAMILY, "prefix", "Prefix", "前缀" },
    { L_FAMILY, "keyboard", "Keyboard", "键盘" }, { L_FAMILY, "bluetooth", "Bluetooth", "蓝牙" },
    { L_SECTION, "general", "General", "常规" }, { L_SECTION, "mode", "Mode", "模式" },
    { L_SECTION, "timing", "Timing", "时间" }, { L_SECTION, "enable", "Enable", "启用" },
    { L_SECTION, "link", "Link", "连接" },
};
static const struct { const char *value, *en, *zh; } VALUE_TEXT[] = {
    { "On", "On", "开启" }, { "Off", "Off", "关闭" }, { "Low", "Low", "低" }, { "Medium", "Medium", "中" },
    { "High", "High", "高" }, { "Trigger", "Trigger", "按键触发" }, { "Continuous", "Continuous", "连续扫描" },
    { "Auto", "Auto sense", "感应扫描" }, { "0x00", "Disabled", "禁用" }, { "0x01", "Enabled", "启用" },
    { "Normal", "Send at once", "普通模式" }, { "Store", "Store in memory", "存储模式" },
    { "Bluetooth", "Bluetooth", "蓝牙" }, { "Usb", "USB cable", "USB 有线" }, { "Hid", "HID keyboard", "HID 键盘" },
    { "Spp", "SPP serial", "SPP 串口" }, { "Ble", "BLE", "BLE" }, { "AutoOff", "Off", "关闭" },
    { "AutoOn", "On", "开启" }, { "EN", "English (US)", "英语（美国）" }, { "FR", "French", "法语" },
    { "GE", "German", "德语" }, { "UK", "English (UK)", "英语（英国）" }, { "JP", "Japanese", "日语" },
};
static const struct { int kind; const char *name, *zh; } DATA_RULES[] = {
    { 1, "Suffix", "后缀" }, { 2, "Prefix", "前缀" }, { 3, "HideEnd", "隐藏末尾" },
    { 4, "HideMiddle", "隐藏中间" }, { 5, "HideStart", "隐藏开头" }, { 7, "Replace", "替换" },
};
static const char *const LOCALES[] = { "en", "zh-Hans" };

/* ---- State ---- */
typedef struct { u8 b[64]; u32 n; } Value;
typedef struct { char text[64]; } Record;
typedef struct {
    int ready;
    Value saved[COUNT(ENTRIES)];
    Record *records;
    int record_count;
    char ble_name[32];
    u32 scan_counter;
} Unit;
typedef struct { u8 primary[32], secondary[32]; u32 primary_len, secondary_len; int set; } Rule;
typedef struct Session {
    u64 handle;
    int unit, model, transport, state, asleep, model_config_applied;
    char selected[64];
    Value values[COUNT(ENTRIES)];
    Rule rules[8];
    u8 terminator[8];
    u32 terminator_len;
    long long rtc_delta_ms;
    struct Session *next;
} Session;
typedef struct Job {
    u64 due_ms, handle, generation;
    int type, barcode_type;
    u8 text[160], raw[168];
    u32 text_len, raw_len;
    u64 timestamp;
    struct Job *next;
} Job;
enum { JOB_SCAN, JOB_SLEEP, JOB_DISCOVERY };

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_wake = PTHREAD_COND_INITIALIZER;
static Callbacks g_cb;
static int g_initialized, g_worker_running, g_worker_stop;
static pthread_t g_worker;
static Job *g_jobs;
static Session *g_sessions;
static u64 g_next_handle = 1;
static Unit g_units[COUNT(UNITS)];
static u64 g_start_ms;
static struct { int active; u64 generation; u32 mask; char model[64]; u32 tick; } g_discovery;

static u64 now_ms(void) {
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return (u64)ts.tv_sec * 1000u + (u64)ts.tv_nsec / 1000000u;
}
static u64 mono_ms(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (u64)ts.tv_sec * 1000u + (u64)ts.tv_nsec / 1000000u;
}
static void sleep_ms(u32 ms) {
    struct timespec ts = { ms / 1000, (long)(ms % 1000) * 1000000L };
    nanosleep(&ts, NULL);
}
/* Copies a NUL-terminated string into a fixed buffer, cutting it to fit. */
static void put(void *dst, size_t cap, const char *src) {
    size_t n = src ? strlen(src) : 0;
    if (n >= cap) n = cap - 1;
    memcpy(dst, src ? src : "", n);
    ((char *)dst)[n] = 0;
}
static void clear_after_size(void *s, size_t size) { memset((u8 *)s + 4, 0, size - 4); }
#define CHECK_OUT(p, T) do { if (!(p) || (p)->StructSize < sizeof(T)) return E_ARG; clear_after_size((p), sizeof(T)); } while (0)

/* ---- Callbacks (never under g_lock) ---- */
static Callbacks callbacks(void) {
    pthread_mutex_lock(&g_lock);
    Callbacks cb = g_cb;
    pthread_mutex_unlock(&g_lock);
    return cb;
}
static void raise_state(u64 handle, int state) {
    Callbacks cb = callbacks();
    if (cb.State) ((StateCb)cb.State)(handle, state, cb.StateUd);
}

/* ---- Catalogue helpers ---- */
static int find_model(const char *key) {
    for (size_t i = 0; key && i < COUNT(MODELS); i++)
        if (strcmp(MODELS[i].key, key) == 0) return (int)i;
    return -1;
}
static int entry_in_model(int e, int m) {
    return !ENTRIES[e].feature || (MODELS[m].features & ENTRIES[e].feature);
}
static int entry_available(int e, int transport) {
    return !ENTRIES[e].scopes || (ENTRIES[e].scopes & TB(transport));
}
static int model_has(int m, int transport) {
    return m >= 0 && transport >= 0 && transport < T_COUNT && (MODELS[m].transports & TB(transport));
}
/* The index-th entry of the model on the transport, or -1. */
static int entry_at(int m, int transport, u32 index) {
    if (!model_has(m, transport)) return -1;
    for (int e = 0; e < N_ENTRIES; e++)
        if (entry_in_model(e, m) && index-- == 0) return e;
    return -1;
}
static int find_entry(int m, const char *key) {
    for (int e = 0; key && e < N_ENTRIES; e++)
        if (entry_in_model(e, m) && strcmp(ENTRIES[e].key, key) == 0) return e;
    return -1;
}
static int option_count(int e) {
    const char *o = ENTRIES[e].options;
    if (!o) return 0;
    int n = 1;
    for (; *o; o++) n += *o == '|';
    return n;
}
static int option_at(int e, int index, char *out, size_t cap) {
    const char *o = ENTRIES[e].options;
    for (; o && index > 0; index--) {
        o = strchr(o, '|');
        if (o) o++;
    }
    if (!o) return 0;
    size_t n = strcspn(o, "|");
    if (n >= cap) n = cap - 1;
    memcpy(out, o, n);
    out[n] = 0;
    return 1;
}
static int hex_options(int e) { return ENTRIES[e].options && strncmp(ENTRIES[e].options, "0x", 2) == 0; }
static void value_hint(int e, char *out, size_t cap) {
    const EntryDef *d = &ENTRIES[e];
    if (d->vkind == V_U8 || d->vkind == V_U16) snprintf(out, cap, "Integer range %d-%d", d->lo, d->hi);
    else if (d->vkind == V_ASCII) snprintf(out, cap, "ASCII text, %d-%d characters", d->lo, d->hi);
    else if (d->vkind == V_ENUM) snprintf(out, cap, "One of %s", d->options);
    else out[0] = 0;
}
static const char *value_text(const char *value, int zh) {
    for (size_t i = 0; i < COUNT(VALUE_TEXT); i++)
        if (strcmp(VALUE_TEXT[i].value, value) == 0) return zh ? VALUE_TEXT[i].zh : VALUE_TEXT[i].en;
    return NULL;
}

/* Canonical text of a value (On/Off, option, number, text); returns an error for a bad value. */
static int decode_value(int e, const u8 *b, u32 n, char *out, size_t cap) {
    const EntryDef *d = &ENTRIES[e];
    char option[64];
    switch (d->vkind) {
    case V_BOOL:
        if (n != 1 || b[0] > 1) return E_ARG;
        put(out, cap, b[0] ? "On" : "Off");
        return OK;
    case V_ENUM:
        for (int i = 0; option_at(e, i, option, sizeof option); i++) {
            if (hex_options(e) ? n == 1 && strtol(option + 2, NULL, 16) == b[0]
                               : n == strlen(option) && memcmp(option, b, n) == 0) {
                put(out, cap, option);
                return OK;
            }
        }
        return E_ARG;
    case V_U8:
    case V_U16: {
        if (n != (d->vkind == V_U8 ? 1u : 2u)) return E_ARG;
        int v = d->vkind == V_U8 ? b[0] : (b[0] << 8 | b[1]);
        if (v < d->lo || v > d->hi) return E_ARG;
        snprintf(out, cap, "%d", v);
        return OK;
    }
    case V_ASCII:
        if ((int)n < d->lo || (int)n > d->hi || n >= cap) return E_ARG;
        for (u32 i = 0; i < n; i++)
            if (b[i] < 0x20 || b[i] > 0x7E) return E_ARG;
        memcpy(out, b, n);
        out[n] = 0;
        return OK;
    }
    return E_UNSUPPORTED;
}
/* Bytes of a value given as canonical text (the inverse of decode_value). */
static void encode_value(int e, const char *text, Value *v) {
    const EntryDef *d = &ENTRIES[e];
    v->n = 0;
    if (d->vkind == V_BOOL) v->b[v->n++] = strcmp(text, "On") == 0;
    else if (d->vkind == V_ENUM && hex_options(e)) v->b[v->n++] = (u8)strtol(text + 2, NULL, 16);
    else if (d->vkind == V_U8) v->b[v->n++] = (u8)atoi(text);
    else if (d->vkind == V_U16) {
        int x = atoi(text);
        v->b[v->n++] = (u8)(x >> 8);
        v->b[v->n++] = (u8)x;
    } else if (d->vkind == V_ENUM || d->vkind == V_ASCII) {
        v->n = (u32)strlen(text);
        memcpy(v->b, text, v->n);
    }
}
static void defaults(Value *values) {
    for (int e = 0; e < N_ENTRIES; e++)
        if (ENTRIES[e].kind == K_SETTING) encode_value(e, ENTRIES[e].def, &values[e]);
}
static void current_text(const Session *s, const char *key, char *out, size_t cap) {
    int e = find_entry(s->model, key);
    out[0] = 0;
    if (e >= 0 && decode_value(e, s->values[e].b, s->values[e].n, out, cap) != OK) out[0] = 0;
}
static Unit *unit(int u) {
    Unit *x = &g_units[u];
    if (!x->ready) {
        defaults(x->saved);
        put(x->ble_name, sizeof x->ble_name, UNITS[u].name);
        x->ready = 1;
    }
    return x;
}
static int battery_percent(int u) {
    int drained = (int)((mono_ms() - g_start_ms) / 600000u);   /* one percent per ten minutes */
    int p = UNITS[u].battery - drained;
    return p < 5 ? 5 : p;
}
static Session *find_session(u64 handle) {
    for (Session *s = g_sessions; s; s = s->next)
        if (s->handle == handle) return s;
    return NULL;
}
static void remove_session(Session *s) {
    for (Session **p = &g_sessions; *p; p = &(*p)->next)
        if (*p == s) {
            *p = s->next;
            free(s);
            return;
        }
}

/* ---- Worker: delayed scans, sleep disconnects and discovery announcements ---- */
static void schedule(Job *job, u32 delay_ms) {
    job->due_ms = mono_ms() + delay_ms;
    Job **p = &g_jobs;
    while (*p && (*p)->due_ms <= job->due_ms) p = &(*p)->next;
    job->next = *p;
    *p = job;
    pthread_cond_signal(&g_wake);
}
static void fill_discovered(DiscoveredDevice *d, int u, int t, u32 tick) {
    memset(d, 0, sizeof *d);
    d->StructSize = sizeof *d;
    snprintf(d->DeviceId, sizeof d->DeviceId, "%s%s", PREFIX[t], UNITS[u].serial);
    put(d->Name, sizeof d->Name, t == T_BLE || t == T_SPP ? unit(u)->ble_name : UNITS[u].name);
    d->Transport = t;
    put(d->ModelKey, sizeof d->ModelKey, MODELS[UNITS[u].model].key);
    put(d->MatchReason, sizeof d->MatchReason, MATCH[t]);
    if (t == T_BLE) {
        d->Rssi = UNITS[u].rssi + (int)((tick * 7u + (u32)u * 3u) % 5u) - 2;
        d->RssiAvailable = 1;
    }
}
static void run_job(Job *job) {
    Callbacks cb = g_cb;
    if (job->type == JOB_DISCOVERY) {
        if (!g_discovery.active || job->generation != g_discovery.generation) return;
        DiscoveredDevice found[COUNT(UNITS) * T_COUNT];
        int n = 0;
        u32 tick = g_discovery.tick++;
        for (size_t u = 0; u < COUNT(UNITS); u++)
            for (int t = 0; t < T_COUNT; t++)
                if ((g_discovery.mask & TB(t)) && (UNITS[u].transports & TB(t)) &&
                    (!g_discovery.model[0] || strcmp(g_discovery.model, MODELS[UNITS[u].model].key) == 0))
                    fill_discovered(&found[n++], (int)u, t, tick);
        Job *again = calloc(1, sizeof *again);
        if (again) {
            *again = (Job){ .type = JOB_DISCOVERY, .generation = job->generation };
            schedule(again, 1000);
        }
        pthread_mutex_unlock(&g_lock);
        for (int i = 0; i < n && cb.Discovered; i++) ((DeviceCb)cb.Discovered)(&found[i], cb.DiscoveredUd);
        pthread_mutex_lock(&g_lock);
        return;
    }
    Session *s = find_session(job->handle);
    if (!s) return;
    if (job->type == JOB_SLEEP) {
        remove_session(s);
        pthread_mutex_unlock(&g_lock);
        raise_state(job->handle, S_DISCONNECTED);
        pthread_mutex_lock(&g_lock);
        return;
    }
    if (s->state != S_READY || s->asleep) return;
    pthread_mutex_unlock(&g_lock);
    ScanData data = { sizeof data, job->timestamp, job->barcode_type, job->text, job->text_len, job->raw,
                      job->raw_len, { 0 } };
    if (cb.Scan) ((PtrCb)cb.Scan)(job->handle, &data, cb.ScanUd);
    pthread_mutex_lock(&g_lock);
}
static void *worker(void *unused) {
    (void)unused;
    pthread_mutex_lock(&g_lock);
    while (!g_worker_stop) {
        if (!g_jobs) {
            pthread_cond_wait(&g_wake, &g_lock);
            continue;
        }
        u64 now = mono_ms();
        if (g_jobs->due_ms > now) {
            struct timespec until;
            clock_gettime(CLOCK_REALTIME, &until);
            u64 wait = g_jobs->due_ms - now;
            until.tv_sec += (time_t)(wait / 1000);
            until.tv_nsec += (long)(wait % 1000) * 1000000L;
            if (until.tv_nsec >= 1000000000L) {
                until.tv_sec++;
                until.tv_nsec -= 1000000000L;
            }
            pthread_cond_timedwait(&g_wake, &g_lock, &until);
            continue;
        }
        Job *job = g_jobs;
        g_jobs = job->next;
        run_job(job);
        free(job);
    }
    pthread_mutex_unlock(&g_lock);
    return NULL;
}

/* ---- Library ---- */
API int nsdk_initialize(void) {
    pthread_mutex_lock(&g_lock);
    if (!g_start_ms) g_start_ms = mono_ms();
    g_initialized = 1;
    if (!g_worker_running) {
        g_worker_stop = 0;
        g_worker_running = pthread_create(&g_worker, NULL, worker, NULL) == 0;
    }
    int rc = g_worker_running ? OK : -1;
    pthread_mutex_unlock(&g_lock);
    return rc;
}
API int nsdk_shutdown(void) {
    pthread_mutex_lock(&g_lock);
    int join = g_worker_running;
    g_initialized = 0;
    g_worker_stop = 1;
    g_worker_running = 0;
    g_discovery.active = 0;
    g_discovery.generation++;
    while (g_jobs) {
        Job *job = g_jobs;
        g_jobs = job->next;
        free(job);
    }
    while (g_sessions) remove_session(g_sessions);
    pthread_cond_broadcast(&g_wake);
    pthread_mutex_unlock(&g_lock);
    if (join) {
        if (pthread_equal(g_worker, pthread_self())) pthread_detach(g_worker);
        else pthread_join(g_worker, NULL);
    }
    return OK;
}
API const char *nsdk_version(void) { return "1.0.0-simulated"; }
API u32 nsdk_abi_version(void) { return ABI_VERSION; }
API int nsdk_abi_is_compatible(u32 requested) {
    return (requested >> 16) == (ABI_VERSION >> 16) && (requested & 0xFFFFu) <= (ABI_VERSION & 0xFFFFu);
}
static const char *const ERROR_NAMES[] = { "Ok", "InvalidArgument", "NotInitialized", "NotSupported", "Busy",
    "Timeout", "TransportOpenFailed", "TransportWriteFailed", "DiscoveryFailed", "ConnectFailed",
    "DisconnectFailed", "ProtocolError", "DeviceNotReady", "BufferTooSmall", "KeyNotFound", "InvalidState" };
static const char *const ERROR_MESSAGES[] = { "", "an argument is missing, malformed or out of range",
    "nsdk_initialize has not been called", "the device or model does not support this operation",
    "the device is busy with another connection", "the device did not answer in time",
    "the device could not be opened on this transport", "the write to the device failed",
    "discovery failed", "the connection failed", "the disconnection failed", "the device reply was malformed",
    "the device is not ready (asleep or not yet connected)", "the buffer is too small", "no such key",
    "the session is not in a state that allows this" };
API const char *nsdk_error_name(int code) {
    return code >= 0 && code < (int)COUNT(ERROR_NAMES) ? ERROR_NAMES[code] : code == -1 ? "InternalError" : "";
}
API const char *nsdk_error_message(int code) {
    return code >= 0 && code < (int)COUNT(ERROR_MESSAGES) ? ERROR_MESSAGES[code] : code == -1 ? "internal error" : "";
}
API int nsdk_set_callbacks(const Callbacks *callbacks) {
    if (callbacks && callbacks->StructSize < sizeof(Callbacks)) return E_ARG;
    pthread_mutex_lock(&g_lock);
    if (callbacks) g_cb = *callbacks;
    else memset(&g_cb, 0, sizeof g_cb);
    pthread_mutex_unlock(&g_lock);
    return OK;
}
/* The managed Bluetooth and USB HID transports: simulated devices need none of them. */
API void nsdk_managed_transport_install(TransportCallbacks callbacks) { (void)callbacks; }
API void nsdk_windows_usb_hid_install_transport(void) {}
API void nsdk_windows_usb_hid_set_connection_callbacks(TransportCallbacks callbacks) { (void)callbacks; }
API void nsdk_windows_usb_hid_set_usb_fingerprint_callback(void *callback) { (void)callback; }

/* ---- Discovery ---- */
API int nsdk_discovery_start(const DiscoveryRequest *request) {
    if (!request || request->StructSize < sizeof *request || !request->TransportMask ||
        (request->TransportMask & ~ALL_T))
        return E_ARG;
    pthread_mutex_lock(&g_lock);
    if (!g_initialized) {
        pthread_mutex_unlock(&g_lock);
        return E_NOT_INIT;
    }
    g_discovery.active = 1;
    g_discovery.generation++;
    g_discovery.mask = request->TransportMask;
    g_discovery.tick = 0;
    put(g_discovery.model, sizeof g_discovery.model, request->SelectedModelKey);
    Job *job = calloc(1, sizeof *job);
    if (job) {
        *job = (Job){ .type = JOB_DISCOVERY, .generation = g_discovery.generation };
        schedule(job, 150);
    }
    pthread_mutex_unlock(&g_lock);
    return job ? OK : -1;
}
API int nsdk_discovery_stop(void) {
    pthread_mutex_lock(&g_lock);
    int was_active = g_discovery.active;
    g_discovery.active = 0;
    g_discovery.generation++;
    pthread_mutex_unlock(&g_lock);
    return was_active ? OK : E_KEY;
}
API int nsdk_classify_usb_device(int transport, u16 vid, u16 pid, int report_id) {
    (void)report_id;
    for (size_t m = 0; m < COUNT(MODELS); m++)
        if (model_has((int)m, transport) && MODELS[m].vid == vid && vid &&
            (MODELS[m].pids[0] == pid || MODELS[m].pids[1] == pid))
            return MODELS[m].kind;
    return DK_UNKNOWN;
}

/* ---- Models ---- */
static void fill_summary(CapabilitySummary *c, int m) {
    const Model *x = &MODELS[m];
    c->StructSize = sizeof *c;
    put(c->ModelKey, sizeof c->ModelKey, x->key);
    put(c->ModelName, sizeof c->ModelName, x->name);
    c->ScanControl = c->SettingsRead = c->SettingsWrite = c->DataRules = 1;
    c->DeviceCommands = (x->features & (F_SLEEP | F_STORAGE | F_NT212X)) != 0;
    c->Battery = (x->features & F_BATTERY) != 0;
    c->SupportStatus = 2;
}
static void fill_profile(ModelProfile *p, int m) {
    const Model *x = &MODELS[m];
    fill_summary(&p->Capability, m);
    if (x->ble_uuid) {
        p->BleServiceUuidCount = 1;
        put(p->BleServiceUuids, 40, x->ble_uuid);
        p->BleNameHintCount = 1;
        put(p->BleNameHints, 64, x->ble_hint);
    }
    p->UsbVendorId = x->vid;
    for (int i = 0; i < 2; i++)
        if (x->pids[i]) p->UsbProductIds[p->UsbProductIdCount++] = x->pids[i];
    p->UsbInterfaceNumber = 0;
    p->UsbHidReportId = x->hid_report_id;
}
API int nsdk_device_model_get_profile(const char *model_key, ModelProfile *profile) {
    CHECK_OUT(profile, ModelProfile);
    int m = find_model(model_key);
    if (m < 0) return E_KEY;
    fill_profile(profile, m);
    return OK;
}
API int nsdk_device_model_is_compatible(const char *template_key, const char *device_key) {
    int a = find_model(template_key), b = find_model(device_key);
    return a >= 0 && b >= 0 && (a == b || strcmp(MODELS[a].series_key, MODELS[b].series_key) == 0);
}
static int model_at(int transport, u32 index) {
    for (size_t m = 0; m < COUNT(MODELS); m++)
        if (model_has((int)m, transport) && index-- == 0) return (int)m;
    return -1;
}
API int nsdk_device_model_count(int transport, u32 *count) {
    if (!count || transport < 0 || transport >= T_COUNT) return E_ARG;
    *count = 0;
    while (model_at(transport, *count) >= 0) ++*count;
    return OK;
}
API int nsdk_device_model_get_at(int transport, u32 index, SupportedModel *model) {
    CHECK_OUT(model, SupportedModel);
    int m = model_at(transport, index);
    if (m < 0) return E_ARG;
    put(model->ModelKey, 64, MODELS[m].key);
    put(model->ModelName, 64, MODELS[m].name);
    put(model->SeriesKey, 64, MODELS[m].series_key);
    put(model->SeriesName, 64, MODELS[m].series_name);
    model->Profile.StructSize = sizeof model->Profile;
    fill_profile(&model->Profile, m);
    return OK;
}

/* ---- Capability catalogue ---- */
static int domain_used(int m, int transport, const char *domain) {
    for (u32 i = 0;; i++) {
        int e = entry_at(m, transport, i);
        if (e < 0) return 0;
        if (strcmp(ENTRIES[e].domain, domain) == 0) return 1;
    }
}
static int domain_at(int m, int transport, u32 index) {
    for (size_t i = 0; i < COUNT(LABELS); i++)
        if (LABELS[i].kind == L_DOMAIN && domain_used(m, transport, LABELS[i].key) && index-- == 0) return (int)i;
    return -1;
}
static const char *const KIND_NAMES[] = { "", "domain", "family", "section", "group", "setting", "action", "value" };
static void loc_key(char *out, size_t cap, int kind, const char *owner, const char *key) {
    if (owner && owner[0]) snprintf(out, cap, "nsdk.%s.%.48s.%.60s", KIND_NAMES[kind], owner, key);
    else snprintf(out, cap, "nsdk.%s.%.60s", KIND_NAMES[kind], key);
}
API int nsdk_capability_domain_count(const char *model_key, int transport, u32 *count) {
    int m = find_model(model_key);
    if (!count) return E_ARG;
    if (m < 0) return E_KEY;
    *count = 0;
    while (domain_at(m, transport, *count) >= 0) ++*count;
    return OK;
}
API int nsdk_capability_domain_get_at(const char *model_key, int transport, u32 index, CapabilityDomain *domain) {
    CHECK_OUT(domain, CapabilityDomain);
    int m = find_model(model_key);
    if (m < 0) return E_KEY;
    int i = domain_at(m, transport, index);
    if (i < 0) return E_ARG;
    put(domain->Key, 64, LABELS[i].key);
    put(domain->DisplayName, 128, LABELS[i].en);
    loc_key((char *)domain->LocalizationKey, 128, L_DOMAIN, NULL, LABELS[i].key);
    domain->SortOrder = (u32)i;
    domain->VisibleByDefault = 1;
    return OK;
}

/* Labels: the fixed rows, then one per entry (setting or action), then one per entry value. */
typedef struct { int kind; char key[96], owner[96]; const char *en, *zh; } Label;
static int label_walk(int kind, u32 index, Label *out, u32 *count) {
    u32 n = 0;
    for (size_t i = 0; i < COUNT(LABELS); i++) {
        if (LABELS[i].kind != kind) continue;
        if (out && n == index) {
            *out = (Label){ kind, "", "", LABELS[i].en, LABELS[i].zh };
            put(out->key, 96, LABELS[i].key);
            return 1;
        }
        n++;
    }
    for (int e = 0; e < N_ENTRIES; e++) {
        const EntryDef *d = &ENTRIES[e];
        if (kind == (d->kind == K_SETTING ? L_SETTING : L_ACTION)) {
            if (out && n == index) {
                *out = (Label){ kind, "", "", d->en, d->zh };
                put(out->key, 96, d->semantic);
                return 1;
            }
            n++;
        }
        if (kind != L_VALUE) continue;
        char option[64];
        for (int o = 0; d->vkind == V_BOOL ? o < 2 : option_at(e, o, option, sizeof option); o++) {
            if (d->vkind == V_BOOL) put(option, sizeof option, o ? "On" : "Off");
            if (!value_text(option, 0)) continue;
            if (out && n == index) {
                *out = (Label){ kind, "", "", value_text(option, 0), value_text(option, 1) };
                put(out->key, 96, option);
                put(out->owner, 96, d->semantic);
                return 1;
            }
            n++;
        }
    }
    if (count) *count = n;
    return 0;
}
static void fill_label(CapabilityLabel *l, const Label *x, u32 rank) {
    l->Kind = x->kind;
    put(l->Key, 96, x->key);
    put(l->OwnerKey, 96, x->owner);
    put(l->DisplayName, 128, x->en);
    loc_key((char *)l->LocalizationKey, 128, x->kind, x->owner, x->key);
    l->Rank = rank;
}
API int nsdk_capability_label_count(int kind, u32 *count) {
    if (!count) return E_ARG;
    label_walk(kind, 0, NULL, count);
    return OK;
}
API int nsdk_capability_label_get_at(int kind, u32 index, CapabilityLabel *label) {
    CHECK_OUT(label, CapabilityLabel);
    Label x;
    if (!label_walk(kind, index, &x, NULL)) return E_ARG;
    fill_label(label, &x, index);
    return OK;
}
API int nsdk_capability_label_find_by_key(int kind, const char *owner, const char *key, CapabilityLabel *label) {
    CHECK_OUT(label, CapabilityLabel);
    Label x;
    for (u32 i = 0; key && label_walk(kind, i, &x, NULL); i++)
        if (strcmp(x.key, key) == 0 && strcmp(x.owner, owner ? owner : "") == 0) {
            fill_label(label, &x, i);
            return OK;
        }
    return E_KEY;
}

static void fill_entry(CapabilityEntry *c, int e, int transport) {
    const EntryDef *d = &ENTRIES[e];
    put(c->EntryKey, 96, d->key);
    c->Kind = d->kind;
    put(c->DomainKey, 64, d->domain);
    put(c->GroupKey, 64, d->group);
    put(c->FamilyKey, 64, d->family);
    put(c->SectionKey, 64, d->section);
    put(c->SemanticKey, 96, d->semantic);
    put(c->DefaultValue, 64, d->def);
    c->Source = d->source;
    c->TransportScopes = d->scopes ? d->scopes : ALL_T;
    c->Availability = entry_available(e, transport) ? AV_AVAILABLE : AV_OTHER_TRANSPORT;
    c->VisibleByDefault = 1;
    c->SupportsRead = c->SupportsWrite = d->kind == K_SETTING;
    c->SupportsExecute = d->kind == K_ACTION;
    c->RequiresValue = d->kind == K_ACTION && d->vkind != V_ACTION;
    c->ValueKind = d->vkind;
    c->RiskLevel = d->risk;
    value_hint(e, (char *)c->ValueHint, 128);
    c->OptionCount = (u32)option_count(e);
}
API int nsdk_capability_entry_count(const char *model_key, int transport, u32 *count) {
    int m = find_model(model_key);
    if (!count) return E_ARG;
    if (m < 0) return E_KEY;
    *count = 0;
    while (entry_at(m, transport, *count) >= 0) ++*count;
    return OK;
}
API int nsdk_capability_entry_get_at(const char *model_key, int transport, u32 index, CapabilityEntry *entry) {
    CHECK_OUT(entry, CapabilityEntry);
    int m = find_model(model_key);
    if (m < 0) return E_KEY;
    int e = entry_at(m, transport, index);
    if (e < 0) return E_ARG;
    fill_entry(entry, e, transport);
    return OK;
}
API int nsdk_capability_entry_find_by_key(const char *model_key, int transport, const char *key, CapabilityEntry *entry) {
    CHECK_OUT(entry, CapabilityEntry);
    int m = find_model(model_key);
    int e = m >= 0 && model_has(m, transport) ? find_entry(m, key) : -1;
    if (e < 0) return E_KEY;
    fill_entry(entry, e, transport);
    return OK;
}
API int nsdk_capability_option_get_at(const char *model_key, int transport, const char *key, u32 index,
                                      CapabilityOption *option) {
    CHECK_OUT(option, CapabilityOption);
    int m = find_model(model_key);
    int e = m >= 0 && model_has(m, transport) ? find_entry(m, key) : -1;
    if (e < 0) return E_KEY;
    return option_at(e, (int)index, (char *)option->Value, 64) ? OK : E_ARG;
}

/* ---- Setting codes: a static code per Boolean or option value, a template code otherwise ---- */
static int codes_of(int e) {
    const EntryDef *d = &ENTRIES[e];
    if (d->kind != K_SETTING) return 0;
    return d->vkind == V_BOOL ? 2 : d->vkind == V_ENUM ? option_count(e) : 1;
}
/* The value of code c of entry e ("" for a template code). */
static void code_value(int e, int c, char *out, size_t cap) {
    if (ENTRIES[e].vkind == V_BOOL) put(out, cap, c ? "On" : "Off");
    else if (ENTRIES[e].vkind == V_ENUM) option_at(e, c, out, cap);
    else out[0] = 0;
}
static void code_key(int e, const char *value, char *out, size_t cap) {
    if (value[0]) snprintf(out, cap, "code.%s.%s", ENTRIES[e].semantic, value);
    else snprintf(out, cap, "code.%s", ENTRIES[e].semantic);
}
/* "#S:" (text command) or "~M:" (decode module), name=value, then '*' and the XOR of the bytes before. */
static u32 payload(int e, const char *value, char *out, size_t cap) {
    int n = snprintf(out, cap, "%s%s=%s", ENTRIES[e].source == SRC_MODULE ? "~M:" : "#S:", ENTRIES[e].semantic,
                     value);
    if (n < 0 || (size_t)n + 4 >= cap) return 0;
    u8 sum = 0;
    for (int i = 0; i < n; i++) sum ^= (u8)out[i];
    return (u32)(n + snprintf(out + n, cap - (size_t)n, "*%02X", sum));
}
static int code_at(int m, int transport, u32 index, int *code) {
    if (!model_has(m, transport)) return -1;
    for (int e = 0; e < N_ENTRIES; e++) {
        if (!entry_in_model(e, m)) continue;
        for (int c = 0; c < codes_of(e); c++)
            if (index-- == 0) {
                *code = c;
                return e;
            }
    }
    return -1;
}
static void fill_code(SettingCodeEntry *s, int e, int c) {
    const EntryDef *d = &ENTRIES[e];
    char value[64], key[128], text[512];
    code_value(e, c, value, sizeof value);
    code_key(e, value, key, sizeof key);
    put(s->CodeKey, 128, key);
    put(s->EntryKey, 96, d->key);
    s->CapabilityKind = d->kind;
    s->Source = d->source;
    put(s->SemanticKey, 96, d->semantic);
    put(s->DomainKey, 64, d->domain);
    s->ValueKind = d->vkind;
    s->RiskLevel = d->risk;
    s->RequiresValue = s->SupportsTemplateCode = value[0] == 0;
    s->SupportsStaticCode = value[0] != 0;
    s->PayloadKind = d->source == SRC_MODULE ? P_MODULE : P_TEXT;
    s->Symbology = d->source == SRC_MODULE ? SYM_CODE128 : SYM_QR;
    put(s->Value, 64, value);
    value_hint(e, (char *)s->ValueHint, 128);
    if (value[0]) s->PayloadFullSize = payload(e, value, text, sizeof text);
    else s->PayloadFullSize = (u32)snprintf(text, sizeof text, "%s%s={value}", d->source == SRC_MODULE ? "~M:" : "#S:",
                                            d->semantic);
    put(s->PayloadText, 512, text);
}
API int nsdk_setting_code_entry_count(const char *model_key, int transport, u32 *count) {
    int m = find_model(model_key), c;
    if (!count) return E_ARG;
    if (m < 0) return E_KEY;
    *count = 0;
    while (code_at(m, transport, *count, &c) >= 0) ++*count;
    return OK;
}
API int nsdk_setting_code_entry_get_at(const char *model_key, int transport, u32 index, SettingCodeEntry *code) {
    CHECK_OUT(code, SettingCodeEntry);
    int m = find_model(model_key), c;
    if (m < 0) return E_KEY;
    int e = code_at(m, transport, index, &c);
    if (e < 0) return E_ARG;
    fill_code(code, e, c);
    return OK;
}
/* Finds a code by its code key, or the first code of an entry key. */
static int find_code(int m, int transport, const char *key, int *code) {
    char k[128], value[64];
    for (u32 i = 0; key; i++) {
        int e = code_at(m, transport, i, code);
        if (e < 0) break;
        code_value(e, *code, value, sizeof value);
        code_key(e, value, k, sizeof k);
        if (strcmp(k, key) == 0 || strcmp(ENTRIES[e].key, key) == 0) return e;
    }
    return -1;
}
API int nsdk_setting_code_entry_find_by_key(const char *model_key, int transport, const char *key,
                                            SettingCodeEntry *code) {
    CHECK_OUT(code, SettingCodeEntry);
    int m = find_model(model_key), c;
    int e = m >= 0 ? find_code(m, transport, key, &c) : -1;
    if (e < 0) return E_KEY;
    fill_code(code, e, c);
    return OK;
}
API int nsdk_build_setting_code(const char *model_key, int transport, const char *key, const u8 *value_bytes,
                                u32 value_size, SettingCodeResult *result) {
    CHECK_OUT(result, SettingCodeResult);
    int m = find_model(model_key), c;
    int e = m >= 0 ? find_code(m, transport, key, &c) : -1;
    if (e < 0) return E_KEY;
    char value[64], text[512];
    code_value(e, c, value, sizeof value);
    /* A value given for an entry picks that value's code; a template code takes the value in. */
    if (value_size && (!value_bytes || decode_value(e, value_bytes, value_size, value, sizeof value) != OK))
        return E_ARG;
    if (!value[0]) return E_ARG;
    u32 n = payload(e, value, text, sizeof text);
    if (!n) return E_SMALL;
    result->PayloadKind = ENTRIES[e].source == SRC_MODULE ? P_MODULE : P_TEXT;
    result->Symbology = ENTRIES[e].source == SRC_MODULE ? SYM_CODE128 : SYM_QR;
    put(result->Text, 512, text);
    memcpy(result->TextBytes, text, n);
    result->TextSize = result->TextFullSize = n;
    return OK;
}
API int nsdk_data_rule_kind_get_label(int kind, DataRuleLabel *label) {
    CHECK_OUT(label, DataRuleLabel);
    for (size_t i = 0; i < COUNT(DATA_RULES); i++)
        if (DATA_RULES[i].kind == kind) {
            snprintf(label->LocalizationKey, 64, "nsdk.datarule.%s", DATA_RULES[i].name);
            put(label->FallbackDisplayName, 64, DATA_RULES[i].name);
            return OK;
        }
    return E_ARG;
}

/* Localisation: every label and data rule kind, once per locale. */
static u32 label_total(void) {
    u32 total = 0, n;
    for (int kind = L_DOMAIN; kind <= L_VALUE; kind++) {
        label_walk(kind, 0, NULL, &n);
        total += n;
    }
    return total;
}
API int nsdk_localization_entry_count(u32 *count) {
    if (!count) return E_ARG;
    *count = (label_total() + (u32)COUNT(DATA_RULES)) * (u32)COUNT(LOCALES);
    return OK;
}
API int nsdk_localization_entry_get_at(u32 index, LocalizationEntry *entry) {
    CHECK_OUT(entry, LocalizationEntry);
    u32 item = index / COUNT(LOCALES), zh = index % COUNT(LOCALES), n;
    put(entry->Locale, 32, LOCALES[zh]);
    for (int kind = L_DOMAIN; kind <= L_VALUE; kind++) {
        label_walk(kind, 0, NULL, &n);
        if (item >= n) {
            item -= n;
            continue;
        }
        Label x;
        label_walk(kind, item, &x, NULL);
        loc_key((char *)entry->Key, 128, kind, x.owner, x.key);
        put(entry->Text, 256, zh ? x.zh : x.en);
        return OK;
    }
    if (item >= COUNT(DATA_RULES)) return E_ARG;
    snprintf((char *)entry->Key, 128, "nsdk.datarule.%s", DATA_RULES[item].name);
    put(entry->Text, 256, zh ? DATA_RULES[item].zh : DATA_RULES[item].name);
    return OK;
}

/* ---- Sessions ---- */
static int parse_device(const char *id, int *transport) {
    for (int t = 0; id && t < T_COUNT; t++) {
        size_t n = strlen(PREFIX[t]);
        if (strncmp(id, PREFIX[t], n) != 0) continue;
        for (size_t u = 0; u < COUNT(UNITS); u++)
            if (strcmp(id + n, UNITS[u].serial) == 0 && (UNITS[u].transports & TB(t))) {
                *transport = t;
                return (int)u;
            }
    }
    return -1;
}
API int nsdk_session_connect(const ConnectRequest *request, u64 *handle) {
    if (!request || request->StructSize < sizeof *request || !handle) return E_ARG;
    int transport = -1;
    pthread_mutex_lock(&g_lock);
    int u = parse_device(request->DeviceId, &transport);
    int rc = !g_initialized ? E_NOT_INIT : u < 0 || transport != request->Transport ? E_OPEN : OK;
    for (Session *s = g_sessions; rc == OK && s; s = s->next)
        if (s->unit == u && s->transport == transport && !s->asleep) rc = E_BUSY;
    Session *s = rc == OK ? calloc(1, sizeof *s) : NULL;
    if (rc == OK && !s) rc = -1;
    if (rc != OK) {
        pthread_mutex_unlock(&g_lock);
        return rc;
    }
    s->handle = g_next_handle++;
    s->unit = u;
    s->model = UNITS[u].model;
    s->transport = transport;
    s->state = S_CONNECTING;
    s->model_config_applied = request->ModelConfigPolicy != 1;
    put(s->selected, sizeof s->selected, request->SelectedModelKey);
    memcpy(s->values, unit(u)->saved, sizeof s->values);
    s->terminator[0] = 0x0D;
    s->terminator_len = 1;
    s->next = g_sessions;
    g_sessions = s;
    *handle = s->handle;
    pthread_mutex_unlock(&g_lock);
    raise_state(*handle, S_CONNECTING);
    return OK;
}
API int nsdk_session_wait_until_ready(u64 handle, u32 timeout_ms) {
    static const u32 HANDSHAKE_MS[T_COUNT] = { 120, 20, 20, 80 };
    pthread_mutex_lock(&g_lock);
    Session *s = find_session(handle);
    int rc = !s ? E_ARG : s->asleep ? E_NOT_READY : OK;
    int connecting = s && s->state == S_CONNECTING;
    u32 handshake = s ? HANDSHAKE_MS[s->transport] : 0;
    pthread_mutex_unlock(&g_lock);
    if (rc != OK || !connecting) return rc;
    if (timeout_ms < handshake) {
        sleep_ms(timeout_ms);
        return E_TIMEOUT;
    }
    sleep_ms(handshake);
    for (int state = S_CONNECTED; state <= S_READY; state++) {
        pthread_mutex_lock(&g_lock);
        s = find_session(handle);
        if (s) s->state = state;
        pthread_mutex_unlock(&g_lock);
        if (!s) return E_STATE;
        raise_state(handle, state);
    }
    return OK;
}
API int nsdk_session_disconnect(u64 handle) {
    pthread_mutex_lock(&g_lock);
    Session *s = find_session(handle);
    if (s) remove_session(s);
    pthread_mutex_unlock(&g_lock);
    return OK;
}

/* Looks up a ready session and keeps g_lock held on success. */
static int lock_session(u64 handle, Session **out) {
    pthread_mutex_lock(&g_lock);
    Session *s = find_session(handle);
    int rc = !s ? E_ARG : s->asleep ? E_NOT_READY : s->state != S_READY ? E_STATE : OK;
    if (rc != OK) pthread_mutex_unlock(&g_lock);
    *out = s;
    return rc;
}
static void fill_info(ScannerInfo *i, const Session *s) {
    const Model *m = &MODELS[s->model];
    static const char *const TRANSPORT_CODES[T_COUNT] = { "BL", "UH", "US", "BS" };
    snprintf(i->DeviceId, 128, "%s%s", PREFIX[s->transport], UNITS[s->unit].serial);
    put(i->Name, 128, UNITS[s->unit].name);
    put(i->SerialNumber, 64, UNITS[s->unit].serial);
    put(i->FirmwareVersion, 64, m->firmware);
    put(i->HardwareVersion, 64, "H1.2");
    put(i->Manufacturer, 64, "Simulated scanner");
    put(i->VersionFormatFamily, 32, "N");
    put(i->VersionBootCode, 32, "B10");
    put(i->VersionSeriesCode, 32, m->series_code);
    put(i->VersionTransportCode, 32, TRANSPORT_CODES[s->transport]);
    put(i->VersionChipsetCode, 32, "C3");
    put(i->VersionChipsetSuffix, 32, "A");
    put(i->VersionReleaseCode, 32, m->release);
    put(i->VersionExtensionCode, 32, m->extension);
    if (m->features & F_BLUETOOTH) {
        put(i->VersionWirelessCode, 32, "W1");
        put(i->VersionBluetoothCode, 32, "B5");
        put(i->BluetoothName, 64, g_units[s->unit].ble_name);
        put(i->BluetoothFirmwareVersion, 64, "BT5.0-1.4");
    }
}
static int fill_battery(BatteryInfo *b, const Session *s) {
    if (!(MODELS[s->model].features & F_BATTERY)) return E_UNSUPPORTED;
    b->Percent = battery_percent(s->unit);
    int millivolts = 3300 + b->Percent * 9;
    snprintf(b->VoltageText, 32, "%d.%02dV", millivolts / 1000, millivolts % 1000 / 10);
    snprintf(b->RawText, 64, "BAT=%d%%,%dmV", b->Percent, millivolts);
    return OK;
}
API int nsdk_session_refresh_scanner_info(u64 handle, ScannerInfo *info) {
    CHECK_OUT(info, ScannerInfo);
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    fill_info(info, s);
    pthread_mutex_unlock(&g_lock);
    return OK;
}
API int nsdk_session_get_cached_scanner_info(u64 handle, ScannerInfo *info) {
    return nsdk_session_refresh_scanner_info(handle, info);
}
API int nsdk_session_initialize(u64 handle, ScannerInfo *info, BatteryInfo *battery, int *config_applied) {
    CHECK_OUT(info, ScannerInfo);
    CHECK_OUT(battery, BatteryInfo);
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    fill_info(info, s);
    fill_battery(battery, s);   /* a model without a battery leaves the figures empty */
    if (config_applied) *config_applied = s->model_config_applied;
    pthread_mutex_unlock(&g_lock);
    return OK;
}
API int nsdk_session_get_resolved_model_key(u64 handle, char *out, u32 size) {
    if (!out || !size) return E_ARG;
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    int selected = find_model(s->selected);
    /* A selected model of the same series stands; anything else resolves to the device's own model. */
    const char *key = selected >= 0 && nsdk_device_model_is_compatible(s->selected, MODELS[s->model].key)
        ? MODELS[selected].key : MODELS[s->model].key;
    put(out, size, key);
    pthread_mutex_unlock(&g_lock);
    return OK;
}
API int nsdk_session_get_device_capability_summary(u64 handle, CapabilitySummary *summary) {
    CHECK_OUT(summary, CapabilitySummary);
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    fill_summary(summary, s->model);
    pthread_mutex_unlock(&g_lock);
    return OK;
}
API int nsdk_session_get_operation_support(u64 handle, OperationSupport *support) {
    CHECK_OUT(support, OperationSupport);
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    unsigned f = MODELS[s->model].features;
    support->RefreshInfo = support->InitializeSession = support->ApplyDataRule = support->TriggerScan = 1;
    support->SetAckBeepEnabled = 1;
    support->GetBatteryInfo = (f & F_BATTERY) != 0;
    support->SetVibrationEnabled = (f & F_VIBRATION) != 0;
    pthread_mutex_unlock(&g_lock);
    return OK;
}
API int nsdk_session_get_battery_info(u64 handle, BatteryInfo *battery) {
    CHECK_OUT(battery, BatteryInfo);
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    rc = fill_battery(battery, s);
    pthread_mutex_unlock(&g_lock);
    return rc;
}
API int nsdk_session_get_cached_battery_info(u64 handle, BatteryInfo *battery) {
    return nsdk_session_get_battery_info(handle, battery);
}
API int nsdk_session_get_storage_usage(u64 handle, StorageUsage *usage) {
    CHECK_OUT(usage, StorageUsage);
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    if (MODELS[s->model].features & F_STORAGE) {
        usage->BarcodeCount = usage->Used = g_units[s->unit].record_count;
        usage->Capacity = STORAGE_CAPACITY;
        usage->Remaining = STORAGE_CAPACITY - usage->Used;
        snprintf(usage->RawText, 128, "STORE=%d/%d", usage->Used, usage->Capacity);
    } else {
        rc = E_UNSUPPORTED;
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

/* ---- Command responses ---- */
static void reply(CommandResponse *r, int acknowledged, const char *text) {
    r->Acknowledged = acknowledged;
    put(r->Text, sizeof r->Text, text);
    r->TextSize = r->TextFullSize = (u32)strlen(r->Text);
    memcpy(r->TextBytes, r->Text, r->TextSize);
}
static int copy_out(const u8 *bytes, u32 size, u8 *out, u32 capacity, u32 *length) {
    if (!length) return E_ARG;
    *length = size;
    if (!out || !capacity) return OK;
    if (capacity < size) return E_SMALL;
    memcpy(out, bytes, size);
    return OK;
}
API int nsdk_command_response_copy_full_text_bytes(const CommandResponse *r, u8 *out, u32 capacity, u32 *length) {
    return r ? copy_out(r->TextBytes, r->TextSize < 512 ? r->TextSize : 512, out, capacity, length) : E_ARG;
}
API int nsdk_command_response_copy_full_raw_bytes(const CommandResponse *r, u8 *out, u32 capacity, u32 *length) {
    return r ? copy_out(r->RawBytes, r->RawSize < 64 ? r->RawSize : 64, out, capacity, length) : E_ARG;
}
API int nsdk_command_response_for_each_record(const CommandResponse *r, RecordCb callback, void *user_data) {
    if (!r || !callback || r->PackedRecordCount < 0 || r->PackedRecordCount > 128) return E_ARG;
    for (int i = 0; i < r->PackedRecordCount; i++) {
        if ((u32)r->RecordOffsets[i] + r->RecordLengths[i] > sizeof r->RecordsData) return E_ARG;
        callback((u32)i, r->RecordsData + r->RecordOffsets[i], r->RecordLengths[i], user_data);
    }
    return OK;
}
/* Responses and value results hold everything inline; there is nothing to free. */
API void nsdk_command_response_dispose(CommandResponse *r) { (void)r; }
API int nsdk_capability_value_result_copy_full_value_bytes(const ValueResult *v, u8 *out, u32 capacity, u32 *length) {
    return v ? copy_out(v->ValueBytes, v->ValueSize < 512 ? v->ValueSize : 512, out, capacity, length) : E_ARG;
}
API void nsdk_capability_value_result_dispose(ValueResult *v) { (void)v; }

/* ---- Settings ---- */
static int session_entry(const Session *s, const char *key, int kind) {
    int e = find_entry(s->model, key);
    if (e < 0) return -E_KEY;
    if (ENTRIES[e].kind != kind || !entry_available(e, s->transport)) return -E_UNSUPPORTED;
    return e;
}
API int nsdk_session_read_capability_value(u64 handle, const char *key, ValueResult *result) {
    CHECK_OUT(result, ValueResult);
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    int e = session_entry(s, key, K_SETTING);
    if (e >= 0) {
        result->ValueKind = ENTRIES[e].vkind;
        memcpy(result->ValueBytes, s->values[e].b, s->values[e].n);
        result->ValueSize = result->ValueFullSize = s->values[e].n;
        result->ValueAvailable = 1;
    }
    pthread_mutex_unlock(&g_lock);
    return e >= 0 ? OK : -e;
}
API int nsdk_session_write_capability_value(u64 handle, const WriteRequest *request, CommandResponse *response) {
    CHECK_OUT(response, CommandResponse);
    if (!request || request->StructSize < sizeof *request || (request->ValueSize && !request->ValueBytes))
        return E_ARG;
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    int e = session_entry(s, request->EntryKey, K_SETTING);
    char text[96], message[160];
    rc = e < 0 ? -e : decode_value(e, request->ValueBytes, request->ValueSize, text, sizeof text);
    if (rc == OK) {
        Value *v = &s->values[e];
        v->n = request->ValueSize;
        memcpy(v->b, request->ValueBytes, v->n);
        if (request->Persist) g_units[s->unit].saved[e] = *v;
        snprintf(message, sizeof message, "OK %s=%s", ENTRIES[e].semantic, text);
        reply(response, 1, message);
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

/* ---- Scans ---- */
static void apply_rules(const Session *s, char *text, size_t cap) {
    char out[160];
    const Rule *r = s->rules;
    if (r[7].set && r[7].primary_len) {   /* Replace every occurrence of primary with secondary */
        size_t n = 0;
        for (const char *p = text; *p && n + r[7].secondary_len < sizeof out - 1;) {
            if (strncmp(p, (const char *)r[7].primary, r[7].primary_len) == 0) {
                memcpy(out + n, r[7].secondary, r[7].secondary_len);
                n += r[7].secondary_len;
                p += r[7].primary_len;
            } else {
                out[n++] = *p++;
            }
        }
        out[n] = 0;
        put(text, cap, out);
    }
    size_t len = strlen(text);
    if (r[5].set) for (size_t i = 0; i < r[5].primary[0] && i < len; i++) text[i] = '*';               /* HideStart */
    if (r[4].set) for (size_t i = r[4].primary[0] ? r[4].primary[0] - 1u : 0, k = 0; k < r[4].secondary[0] && i < len; i++, k++)
        text[i] = '*';                                                                            /* HideMiddle */
    if (r[3].set) for (size_t i = 0; i < r[3].primary[0] && i < len; i++) text[len - 1 - i] = '*';     /* HideEnd */
    char prefix[64];
    current_text(s, "setting.Prefix", prefix, sizeof prefix);
    snprintf(out, sizeof out, "%s%.*s%s%.*s", prefix, r[2].set ? (int)r[2].primary_len : 0, (const char *)r[2].primary, text,
             r[1].set ? (int)r[1].primary_len : 0, (const char *)r[1].primary);
    put(text, cap, out);
}
/* Decodes the next barcode of the unit: EAN-13, Code 128 and QR in turn, skipping disabled ones. */
static int decode_barcode(Session *s, char *text, size_t cap) {
    static const char *const KEYS[] = { "setting.Ean13", "setting.Code128", "setting.QrCode" };
    Unit *x = &g_units[s->unit];
    for (int tries = 0; tries < 3; tries++) {
        u32 n = ++x->scan_counter;
        int type = (int)(n % 3u);
        char enabled[8];
        current_text(s, KEYS[type], enabled, sizeof enabled);
        if (strcmp(enabled, "0x01") != 0) continue;
        if (type == 0) {
            char digits[14];
            snprintf(digits, sizeof digits, "69%03u%07u", (unsigned)(s->unit + 1), n % 10000000u);
            int sum = 0;
            for (int i = 0; i < 12; i++) sum += (digits[i] - '0') * (i % 2 ? 3 : 1);
            digits[12] = (char)('0' + (10 - sum % 10) % 10);
            digits[13] = 0;
            put(text, cap, digits);
        } else if (type == 1) {
            snprintf(text, cap, "%s-%05u", UNITS[s->unit].serial, n);
        } else {
            snprintf(text, cap, "https://scan.example/%s/%u", UNITS[s->unit].serial, n);
        }
        apply_rules(s, text, cap);
        return type + 1;
    }
    return 0;
}
static int trigger_scan(Session *s, CommandResponse *response) {
    char text[160];
    int type = decode_barcode(s, text, sizeof text);
    if (!type) {
        reply(response, 1, "NO READ");
        return OK;
    }
    char mode[16];
    current_text(s, "setting.WorkMode", mode, sizeof mode);
    if (strcmp(mode, "Store") == 0) {
        Unit *x = &g_units[s->unit];
        if (x->record_count >= STORAGE_CAPACITY) {
            reply(response, 0, "STORAGE FULL");
            return OK;
        }
        Record *grown = realloc(x->records, sizeof *grown * (size_t)(x->record_count + 1));
        if (!grown) return -1;
        x->records = grown;
        put(grown[x->record_count++].text, sizeof grown->text, text);
        reply(response, 1, "STORED");
        return OK;
    }
    Job *job = calloc(1, sizeof *job);
    if (!job) return -1;
    job->type = JOB_SCAN;
    job->handle = s->handle;
    job->barcode_type = type;
    job->timestamp = now_ms() + (u64)s->rtc_delta_ms;
    job->text_len = (u32)strlen(text);
    memcpy(job->text, text, job->text_len);
    memcpy(job->raw, text, job->text_len);
    memcpy(job->raw + job->text_len, s->terminator, s->terminator_len);
    job->raw_len = job->text_len + s->terminator_len;
    schedule(job, 80);
    reply(response, 1, "OK");
    return OK;
}
static void upload_records(const Unit *x, CommandResponse *r) {
    u32 used = 0, text_used = 0;
    int packed = 0;
    for (; packed < x->record_count && packed < 128; packed++) {
        u32 n = (u32)strlen(x->records[packed].text);
        if (used + n > sizeof r->RecordsData || text_used + n + 1 >= sizeof r->RecordsText) break;
        memcpy(r->RecordsData + used, x->records[packed].text, n);
        r->RecordOffsets[packed] = (u16)used;
        r->RecordLengths[packed] = (u16)n;
        used += n;
        text_used += (u32)snprintf(r->RecordsText + text_used, sizeof r->RecordsText - text_used, "%s\n",
                                   x->records[packed].text);
    }
    r->RecordCount = x->record_count;
    r->PackedRecordCount = packed;
    r->RecordsComplete = packed == x->record_count;
    char message[64];
    snprintf(message, sizeof message, "OK %d/%d", packed, x->record_count);
    reply(r, 1, message);
}
static void go_to_sleep(Session *s, CommandResponse *response) {
    Job *job = calloc(1, sizeof *job);
    if (job) {
        job->type = JOB_SLEEP;
        job->handle = s->handle;
        schedule(job, 300);
    }
    s->asleep = 1;
    reply(response, 1, "SLEEP");
}
API int nsdk_session_execute_capability_action(u64 handle, const ActionRequest *request, CommandResponse *response) {
    CHECK_OUT(response, CommandResponse);
    if (!request || request->StructSize < sizeof *request || (request->ValueSize && !request->ValueBytes))
        return E_ARG;
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    int e = session_entry(s, request->EntryKey, K_ACTION);
    const char *key = e >= 0 ? ENTRIES[e].key : "";
    char name[64];
    if (e < 0) rc = -e;
    else if (ENTRIES[e].vkind == V_ACTION && request->ValueSize) rc = E_ARG;
    else if (strcmp(key, "action.TriggerScan") == 0) rc = trigger_scan(s, response);
    else if (strcmp(key, "action.PowerOff") == 0) go_to_sleep(s, response);
    else if (strcmp(key, "action.UploadMemoryData") == 0) upload_records(&g_units[s->unit], response);
    else if (strcmp(key, "action.ClearMemory") == 0) {
        g_units[s->unit].record_count = 0;
        reply(response, 1, "OK");
    } else if (strcmp(key, "action.RestoreDefaults") == 0) {
        defaults(s->values);
        defaults(g_units[s->unit].saved);
        reply(response, 1, "OK");
    } else if (strcmp(key, "action.SetBluetoothName") == 0) {
        rc = decode_value(e, request->ValueBytes, request->ValueSize, name, sizeof name);
        if (rc == OK) {
            put(g_units[s->unit].ble_name, sizeof g_units[s->unit].ble_name, name);
            reply(response, 1, "OK");
        }
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}
API int nsdk_session_execute_nt212x_command(u64 handle, const Nt212xRequest *request, CommandResponse *response) {
    CHECK_OUT(response, CommandResponse);
    if (!request || request->StructSize < sizeof *request || (request->ParameterSize && !request->ParameterBytes) ||
        (request->PayloadSize && !request->PayloadBytes))
        return E_ARG;
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    /* The decode module reports its version and decodes on request; other commands are acknowledged. */
    if (!(MODELS[s->model].features & F_NT212X)) rc = E_UNSUPPORTED;
    else if (request->Kind == NT_READ_VERSION) reply(response, 1, MODELS[s->model].firmware);
    else if (request->Kind == NT_START_DECODE) rc = trigger_scan(s, response);
    else if (request->Kind >= 1 && request->Kind <= NT_NAK) reply(response, request->Kind != NT_NAK, request->Kind != NT_NAK ? "ACK" : "NAK");
    else rc = E_ARG;
    pthread_mutex_unlock(&g_lock);
    return rc;
}
API int nsdk_session_apply_data_rule(u64 handle, int kind, const u8 *primary, u32 primary_size, const u8 *secondary,
                                     u32 secondary_size, CommandResponse *response) {
    CHECK_OUT(response, CommandResponse);
    if (kind < 1 || kind > 7 || kind == 6 || primary_size > 32 || secondary_size > 32 ||
        (primary_size && !primary) || (secondary_size && !secondary))
        return E_ARG;
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    Rule *r = &s->rules[kind];
    memcpy(r->primary, primary, primary_size);
    memcpy(r->secondary, secondary, secondary_size);
    r->primary_len = primary_size;
    r->secondary_len = secondary_size;
    r->set = primary_size > 0;
    reply(response, 1, "OK");
    pthread_mutex_unlock(&g_lock);
    return OK;
}
API int nsdk_session_set_scan_text_terminator(u64 handle, const u8 *bytes, u32 size) {
    if (!bytes || !size || size > 8) return E_ARG;
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    memcpy(s->terminator, bytes, size);
    s->terminator_len = size;
    pthread_mutex_unlock(&g_lock);
    return OK;
}
API int nsdk_session_set_rtc_timestamp(u64 handle, long long unix_ms, int utc_offset_s, CommandResponse *response) {
    CHECK_OUT(response, CommandResponse);
    Session *s;
    int rc = lock_session(handle, &s);
    if (rc != OK) return rc;
    /* The device clock then runs at the given time; scans carry its timestamps. */
    (void)utc_offset_s;
    s->rtc_delta_ms = unix_ms - (long long)now_ms();
    reply(response, 1, "OK");
    pthread_mutex_unlock(&g_lock);
    return OK;
}
