/*
 * Records one template-apply run's time, template id and item counts, and turns its Result code
 * into a localized label through WorkspaceText.
 */
using Scanner.Application.Shared;
namespace Scanner.Application.Features.Template;
public sealed record TemplateApplyHistoryEntry(
    DateTimeOffset HappenedAt,
    string TemplateId,
    int ItemCount,
    int SimulatedSuccessCount,
    int FailedCount,
    int UnexecutedCount,
    string Result)
{
    /// <summary>
    /// Any Result outside the three known codes falls to the unknown-result label.
    /// </summary>
    public string ResultLabel => Result switch
    {
        "PreviewCompleted" => WorkspaceText.Get("演示完成 · 非设备确认"), "PreviewPartiallyFailed" => WorkspaceText.Get("演示部分失败 · 未执行项保留"),
        "Cancelled" => WorkspaceText.Get("演示已取消 · 无自动回滚"), _ => WorkspaceText.Get("演示结果未知")
    };
}
