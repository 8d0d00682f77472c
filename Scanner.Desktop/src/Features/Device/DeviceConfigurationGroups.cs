/*
 * Turns device configuration entries into localized display titles and a breadcrumb path. Two
 * fixed tables map category keys and symbology groups to titles. GetPath combines the category
 * title, a symbology section title (only for symbology entries) and the family title into one path
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scanner.Domain.Device;
namespace Scanner.Desktop.Features.Device;
internal static class DeviceConfigurationGroups
{
    internal const string SymbologyKey = "symbology";
    private const string GlobalSymbologyTitle = "全局设置";

    internal static IReadOnlyList<(string Key, string Title)> Categories { get; } = new[]
    {
        ("system", "系统设置"),
        ("feedback", "提示反馈"),
        ("output", "输出设置"),
        ("scan", "扫描设置"),
        ("data_edit", "数据编辑"),
        (SymbologyKey, "码制设置")
    };

    internal static IReadOnlyList<(DeviceSymbologyGroup Group, string Title)> SymbologyGroups { get; } = new[]
    {
        (DeviceSymbologyGroup.Global, GlobalSymbologyTitle),
        (DeviceSymbologyGroup.Linear, "一维码"),
        (DeviceSymbologyGroup.Matrix, "二维码")
    };

    internal static string GetGroupTitle(DeviceConfigurationEntry entry) =>
        Localization.UiText.Get(Categories.FirstOrDefault(category => category.Key == entry.DomainKey).Title ?? entry.DomainKey);

    internal static string GetSymbologyTitle(DeviceSymbologyGroup? group) =>
        Localization.UiText.Get(SymbologyGroups.FirstOrDefault(section => section.Group == group).Title ?? GlobalSymbologyTitle);

    internal static string GetFamilyTitle(DeviceConfigurationEntry entry) => entry.GroupTitle ?? entry.Section;

    internal static string GetPath(DeviceConfigurationEntry entry)
    {
        var symbologyTitle = entry.DomainKey == SymbologyKey ? GetSymbologyTitle(entry.SymbologyGroup) : null;
        var titles = new[] { GetGroupTitle(entry), symbologyTitle, GetFamilyTitle(entry) };
        // Blank parts are dropped and exact duplicates removed, e.g. titles "码制设置", "一维码", "一维码"
        // give "码制设置 › 一维码".
        return string.Join(" › ", titles.Where(title => !string.IsNullOrWhiteSpace(title)).Distinct(StringComparer.Ordinal));
    }
}
