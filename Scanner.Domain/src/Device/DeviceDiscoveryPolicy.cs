/*
 * Filters discovered device names by keywords. FromInput builds a validated policy from typed
 * text. Allows passes any name when the filter is disabled, and otherwise needs a case-insensitive
 * substring match.
 */
namespace Scanner.Domain.Device;

public sealed record DeviceDiscoveryPolicy(bool Enabled, IReadOnlyList<string> Keywords)
{
    public static DeviceDiscoveryPolicy Default => new(false, Array.AsReadOnly(["scanner", "barcode"]));

    public bool Allows(string name) =>
        !Enabled || Keywords.Any(keyword => name.Contains(keyword, StringComparison.OrdinalIgnoreCase));

    public static DeviceDiscoveryPolicy FromInput(bool enabled, string text)
    {
        // Splits on ASCII or full-width commas and on line breaks, then keeps the first of any
        // case-insensitive duplicates, so "Scanner, scanner\nPOS" gives Scanner and POS.
        var keywords = text.Split([',', '，', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim()).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An empty keyword list fails only when the filter is enabled, while the 50-keyword and
        // 100-character limits always apply.
        if (enabled && keywords.Length == 0 || keywords.Length > 50 || keywords.Any(value => value.Length > 100))
            throw new ArgumentException("启用筛选时至少填写一个关键词；最多 50 个，每个不超过 100 字符。");
        return new(enabled, Array.AsReadOnly(keywords));
    }
}
