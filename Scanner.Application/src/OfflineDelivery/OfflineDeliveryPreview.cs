/*
 * Turns an offline delivery plan into a plain-text preview manifest: a fixed header, then the
 * plan's title, target scope and copy count, then one block for each item in the order of
 * plan.Items, with every line passed through WorkspaceText.
 */
using Scanner.Application.Shared;
using Scanner.Domain.OfflineDelivery;

namespace Scanner.Application.Features.OfflineDelivery;

public static class OfflineDeliveryPreview
{
    public static string CreateManifest(OfflineDeliveryPlan plan)
    {
        // A plan that cannot preview fails fast, and all of its errors are joined one per line
        // into the exception message.
        if (!plan.CanPreview)
        {
            throw new ArgumentException(string.Join("\n", plan.Errors.Select(WorkspaceText.Get)));
        }
        var text = new System.Text.StringBuilder();
        text.AppendLine(WorkspaceText.Get("SCANNER DESKTOP · 离线交付预览清单"));
        text.AppendLine(WorkspaceText.Get("仅供界面流程评审，不可用于设备。未生成设置码或条形码。"));
        text.AppendLine(WorkspaceText.Format($"名称：{plan.Title}\n目标范围：{plan.TargetScope}（未验证）\n预览份数：{plan.Copies}"));
        text.AppendLine(WorkspaceText.Get("SDK：未接入；固件与 operation support：未验证"));
        foreach (var item in plan.Items)
        {
            text.AppendLine(WorkspaceText.Format($"\n步骤 {item.Order}：{item.Target.Name}\nEntryKey：{item.Target.EntryKey}\n目标：{item.Target.TargetValue} ({item.Target.ValueKind})\n设置码：待 SDK 生成 · 不可用于设备"));
        }
        text.AppendLine(WorkspaceText.Get("\n后续门槛：SDK 能力核验 → 正式构建 → 导出 → 目标机型/固件真机扫描验证。"));
        return text.ToString();
    }
}
