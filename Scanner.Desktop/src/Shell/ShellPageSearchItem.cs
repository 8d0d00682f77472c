/*
 * Builds and matches local search entries for the shell. Create turns each page into an entry
 * whose keyword list is chosen by the page key. When a page keyed settings exists, it also adds
 * entries for that page's sections, plus one more only when its view model shows developer tests.
 * Matches compares a query against the title and keywords with hyphens removed, ignoring case.
 * ToString returns the title wherever the record is turned into text.
 */
namespace Scanner.Desktop.Shell;

/// <summary>
/// 壳层检索的纯本地候选。
/// </summary>
/// <param name="Key">应用标识。</param>
/// <param name="Title">应用名称。</param>
/// <param name="Description">应用说明。</param>
/// <param name="Keywords">补充关键词。</param>
public sealed record ShellPageSearchItem(
    string Key,
    string Title,
    string Description,
    IReadOnlyList<string> Keywords)
{
    public override string ToString() => Title;

    public bool Matches(string? query)
    {
        // The query is trimmed and stripped of hyphens, and an empty result matches nothing;
        // "e-mail" becomes "email" and matches a keyword "Email" or "e-mail".
        var term = Normalize(query?.Trim() ?? string.Empty);
        // Only Title and Keywords are searched; Description is not.
        return term.Length > 0 && (new[] { Title }.Concat(Keywords)).Any(value =>
            Normalize(value).Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<ShellPageSearchItem> Create(IReadOnlyList<ShellPage> pages)
    {
        var results = pages
            .Select(page =>
            {
                // Keywords are translated through UiText.Get when Create runs, so they follow the
                // language current at that moment; terms such as EntryKey, TXT, CSV and XLSX stay
                // fixed, and the diagnostics list also carries untranslated Chinese and English
                // words. Unknown keys get no keywords.
                IReadOnlyList<string> keywords = page.Key switch
                {
                    "devices" => new[] { Localization.UiText.Get("设备发现"), Localization.UiText.Get("连接"), Localization.UiText.Get("蓝牙"), Localization.UiText.Get("扫码测试"), Localization.UiText.Get("设置搜索") },
                    "templates" => new[] { Localization.UiText.Get("设置模板"), Localization.UiText.Get("复制模板"), Localization.UiText.Get("目标"), "EntryKey", Localization.UiText.Get("差异"), Localization.UiText.Get("应用历史") },
                    "settings" => new[] { Localization.UiText.Get("语言"), Localization.UiText.Get("界面语言"), Localization.UiText.Get("主题"), Localization.UiText.Get("浅色"), Localization.UiText.Get("深色"), Localization.UiText.Get("外观"), Localization.UiText.Get("隐私"), Localization.UiText.Get("已知设备") },
                    "receive" => new[] { Localization.UiText.Get("设备数据接收"), Localization.UiText.Get("设备接收"), Localization.UiText.Get("导出"), "TXT", "CSV", "XLSX", Localization.UiText.Get("设备储存"), Localization.UiText.Get("上传"), Localization.UiText.Get("会话"), Localization.UiText.Get("历史") },
                    "offline-delivery" => new[] { Localization.UiText.Get("离线"), Localization.UiText.Get("文字预览"), Localization.UiText.Get("交付清单"), Localization.UiText.Get("保存") },
                    "diagnostics" => new[] { Localization.UiText.Get("日志"), Localization.UiText.Get("操作记录"), Localization.UiText.Get("脱敏"), "操作日志", "诊断中心", "operation log", "activity log", "diagnostics" },
                    "manual" => new[] { Localization.UiText.Get("手册"), Localization.UiText.Get("型号"), Localization.UiText.Get("在线文档") },
                    _ => Array.Empty<string>()
                };
                return new ShellPageSearchItem(page.Key, page.Title, page.Description, keywords);
            })
            .ToList();

        // Section entries use their own keys, such as receive-save and about, and are added only
        // when a page keyed settings exists.
        var settings = pages.FirstOrDefault(page => page.Key == "settings");
        if (settings is not null)
        {
            results.AddRange(new[]
            {
                new ShellPageSearchItem("receive-save", Localization.UiText.Get("接收记录保存"),
                    Localization.UiText.Get("设置 · 选择后续接收记录的保存方式。"), new[] { Localization.UiText.Get("接收历史"), Localization.UiText.Get("保存扫码"), Localization.UiText.Get("历史保存") }),
                new ShellPageSearchItem("discovery-filter", Localization.UiText.Get("发现筛选"),
                    Localization.UiText.Get("设置 · 按名称筛选发现结果，保存或取消筛选草稿。"), new[] { Localization.UiText.Get("发现名称筛选"), Localization.UiText.Get("关键词"), Localization.UiText.Get("过滤") }),
                new ShellPageSearchItem("local-data", Localization.UiText.Get("本地数据"),
                    Localization.UiText.Get("设置 · 查看当前会话数据并按范围清理。"), new[] { Localization.UiText.Get("本地数据与隐私"), Localization.UiText.Get("隐私"), Localization.UiText.Get("清理"), Localization.UiText.Get("缓存"), Localization.UiText.Get("历史") }),
                new ShellPageSearchItem("support", Localization.UiText.Get("帮助与支持"),
                    Localization.UiText.Get("设置 · 预览、复制或导出脱敏支持资料。"), new[] { Localization.UiText.Get("反馈"), Localization.UiText.Get("支持"), Localization.UiText.Get("脱敏"), Localization.UiText.Get("诊断资料"), Localization.UiText.Get("导出") }),
                new ShellPageSearchItem("about", Localization.UiText.Get("文档与关于"),
                    Localization.UiText.Get("设置 · 查看实际版本、运行环境、数据范围与第三方许可。"), new[] { Localization.UiText.Get("关于 Scanner Studio"), Localization.UiText.Get("版本"), Localization.UiText.Get("运行环境"), Localization.UiText.Get("数据范围"), Localization.UiText.Get("许可") })
            });
            // The preview-options entry is decided once per Create call from ShowDeveloperTests,
            // so a later change shows only after Create runs again.
            if (settings.ViewModel is Features.Settings.SettingsPageViewModel { ShowDeveloperTests: true })
                results.Add(new ShellPageSearchItem("preview-options", Localization.UiText.Get("预览选项"),
                    Localization.UiText.Get("设置 · 自动连接、接收格式和保留天数。"), new[] { Localization.UiText.Get("自动连接"), Localization.UiText.Get("编码"), Localization.UiText.Get("结束符"), Localization.UiText.Get("保留策略"), Localization.UiText.Get("保留天数") }));
        }

        // Returned as a read-only wrapper around the built list.
        return results.AsReadOnly();
    }

    /// <summary>
    /// Only hyphens are removed; spaces and other punctuation remain.
    /// </summary>
    private static string Normalize(string value) => value.Replace("-", string.Empty, StringComparison.Ordinal);
}
