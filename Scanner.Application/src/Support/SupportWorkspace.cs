/*
 * Builds a plain-text support summary: it reads a runtime snapshot, adds the SDK status, then adds
 * either the recent journal entries or a note that operations were not included, and ends with a
 * fixed closing line.
 */
using Scanner.Application.Shared;

namespace Scanner.Application.Features.Support;

public sealed class SupportWorkspace(IRuntimeInfoProvider runtime, OperationJournal journal, bool localSdk = false)
{
    public bool IsLocalSdkEnabled { get; } = localSdk;
    public string? SdkPackageVersion { get; init; }
    /// <summary>
    /// True when either the local SDK flag or a package version is set.
    /// </summary>
    public bool IsSdkEnabled => IsLocalSdkEnabled || SdkPackageVersion is not null;

    public string BuildSummary(bool includeOperations)
    {
        var snapshot = runtime.Read();
        // The timestamp is local time with its UTC offset, so summaries from machines in different
        // zones can be compared.
        var text = new System.Text.StringBuilder()
            .AppendLine(WorkspaceText.Get("Scanner Studio · 支持摘要"))
            .AppendLine(WorkspaceText.Format($"生成时间：{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}"))
            .AppendLine(WorkspaceText.Format($"应用：{snapshot.AppVersion}"))
            .AppendLine(WorkspaceText.Format($"系统：{snapshot.OperatingSystem}"))
            .AppendLine(WorkspaceText.Format($"架构：{snapshot.Architecture}"))
            .AppendLine(WorkspaceText.Format($"运行时：{snapshot.Framework}"));
        // A package version takes precedence over the local flag, and when neither is set a third
        // fixed line is used.
        var compatibility = SdkPackageVersion is { } version
            ? WorkspaceText.Format($"ScannerSdk：NuGet {version}")
            : WorkspaceText.Get(IsLocalSdkEnabled ? "ScannerSdk：本地源码" : "ScannerSdk：未接入");
        text
            .AppendLine(compatibility)
            .AppendLine(WorkspaceText.Get("数据范围：不包含接收正文、网络凭据、设备唯一标识或真实设备日志。"));
        if (includeOperations)
        {
            text.AppendLine().AppendLine(WorkspaceText.Get("最近操作摘要（最多 20 条，默认脱敏）："));
            // Only the first 20 entries are listed, in the journal's own order, and every field
            // except the time label goes through WorkspaceText.Get.
            foreach (var entry in journal.Entries.Take(20))
            {
                text.AppendLine($"{entry.TimeLabel} | {WorkspaceText.Get(entry.Area)} | {WorkspaceText.Get(entry.Action)} | {WorkspaceText.Get(entry.Outcome)}");
            }
            // An empty journal gets an explicit note instead of an empty section.
            if (journal.Count == 0)
            {
                text.AppendLine(WorkspaceText.Get("当前会话没有操作记录。"));
            }
        }
        else
        {
            text.AppendLine(WorkspaceText.Get("操作摘要：未选择。"));
        }
        text.AppendLine().AppendLine(WorkspaceText.Get("SDK 原始日志：未采集。"));
        return text.ToString();
    }
}
