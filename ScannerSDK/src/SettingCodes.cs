using System.Collections.Concurrent;
using System.Text;

namespace ScannerSDK;

/// <summary>设置码条目快照。</summary>
/// <param name="CodeKey">Profile 内设置码的标识。</param>
/// <param name="EntryKey">稳定的能力条目标识。</param>
/// <param name="CapabilityKind">能力条目类型。</param>
/// <param name="Source">条目来源。</param>
/// <param name="SemanticKey">跨设备语义标识。</param>
/// <param name="DomainKey">业务域标识。</param>
/// <param name="ValueKind">值类型。</param>
/// <param name="RiskLevel">风险等级。</param>
/// <param name="RequiresValue">是否需要值。</param>
/// <param name="SupportsStaticCode">是否支持静态码。</param>
/// <param name="SupportsTemplateCode">是否支持模板码。</param>
/// <param name="PayloadKind">Payload 类型。</param>
/// <param name="Symbology">Payload 条码类型。</param>
/// <param name="Value">已绑定值。</param>
/// <param name="ValueHint">用户输入提示。</param>
/// <param name="PayloadText">Payload 文本，受读取上限限制。</param>
/// <param name="PayloadFullSize">Payload 文本实际字节数。</param>
public sealed record SettingCodeEntry(
   string CodeKey,
   string EntryKey,
   CapabilityEntryKind CapabilityKind,
   CapabilityEntrySource Source,
   string SemanticKey,
   string DomainKey,
   CapabilityValueKind ValueKind,
   CapabilityRiskLevel RiskLevel,
   bool RequiresValue,
   bool SupportsStaticCode,
   bool SupportsTemplateCode,
   SettingCodePayloadKind PayloadKind,
   SettingCodeSymbology Symbology,
   string Value,
   string ValueHint,
   string PayloadText,
   int PayloadFullSize);

/// <summary>设置码生成结果。</summary>
/// <param name="PayloadKind">Payload 类型。</param>
/// <param name="Symbology">条码类型。</param>
/// <param name="TextBytes">文本字节，可能截断。</param>
/// <param name="TextFullSize">Payload 完整字节数。</param>
public sealed record SettingCodeResult(SettingCodePayloadKind PayloadKind, SettingCodeSymbology Symbology, byte[] TextBytes, int TextFullSize)
{
    /// <summary>按 UTF-8 解码文本字节，可能得到不完整字符串。</summary>
    public string Text => Encoding.UTF8.GetString(TextBytes);
    /// <summary>文本字节是否包含完整 Payload。</summary>
    public bool TextBytesComplete => TextBytes.Length >= TextFullSize;
    /// <summary>文本字节是否被读取上限截断。</summary>
    public bool TextTruncated => !TextBytesComplete;
}

/// <summary>电池信息解析结果。</summary>
/// <param name="RawText">设备返回的原始文本。</param>
/// <param name="VoltageText">电压文本。</param>
/// <param name="Percent">电量百分比。</param>
public sealed record BatteryInfo(string RawText, string VoltageText, int Percent);

/// <summary>存储使用量解析结果。</summary>
/// <param name="BarcodeCount">条码数量。</param>
/// <param name="Used">已用结构单元数。</param>
/// <param name="Capacity">总容量结构单元数。</param>
/// <param name="Remaining">剩余结构单元数。</param>
/// <param name="RawText">设备返回的原始文本。</param>
public sealed record StorageUsage(int BarcodeCount, int Used, int Capacity, int Remaining, string RawText);
