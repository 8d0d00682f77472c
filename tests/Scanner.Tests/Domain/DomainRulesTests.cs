/*
 * Checks two domain rules: template validation, which collects every broken rule, and the device
 * discovery keyword policy.
 */
using Scanner.Domain.Device;
using Scanner.Domain.Template;

namespace Scanner.Tests.Domain;

public sealed class DomainRulesTests
{
    [Fact]
    public void TemplateValidationReportsEachBrokenRule()
    {
        // The second EntryKey, " a", differs from "a" only by a leading space, yet it is expected
        // to be reported as a duplicate, so keys compare after trimming. "x" fails the Integer
        // check.
        var targets = new[]
        {
            new TemplateTarget("a", "A", "Integer", "x"),
            new TemplateTarget(" a", "B", "Boolean", "true"),
        };
        var errors = TemplateRules.Validate("", "M1", targets);
        Assert.Contains("模板名称必须为 1–80 个字符。", errors);
        Assert.Contains("A: 请输入有效的 32 位整数。", errors);
        Assert.Contains("EntryKey 不可重复。", errors);
    }

    [Fact]
    public void DiscoveryPolicyFiltersOnlyWhenEnabled()
    {
        // Keywords split on the full-width comma and on newlines, and the repeated "scanner" is
        // dropped. The match on "USB SCANNER" shows matching ignores case. With filtering off,
        // even empty input allows any name; with it on, input holding only separators and spaces
        // throws.
        var policy = DeviceDiscoveryPolicy.FromInput(true, "scanner，Gun\nscanner");
        Assert.Equal(["scanner", "Gun"], policy.Keywords);
        Assert.True(policy.Allows("USB SCANNER"));
        Assert.False(policy.Allows("Keyboard"));
        Assert.True(DeviceDiscoveryPolicy.FromInput(false, "").Allows("Keyboard"));
        Assert.Throws<ArgumentException>(() => DeviceDiscoveryPolicy.FromInput(true, " , "));
    }
}
