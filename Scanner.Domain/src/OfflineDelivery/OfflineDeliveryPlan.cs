/*
 * Validates an offline delivery request, collecting every problem as a message instead of
 * throwing. It returns a plan whose items are sorted by Order, and previewing is allowed only when
 * no message was collected.
 */
using Scanner.Domain.Template;

namespace Scanner.Domain.OfflineDelivery;

public sealed record OfflineDeliveryPlan(string Title,string TargetScope,int Copies,IReadOnlyList<OfflineDeliveryItem> Items,IReadOnlyList<string> Errors)
{public bool CanPreview=>Errors.Count==0;public bool CanDeliverToDevice=>false;}

public static class OfflineDeliveryRules
{
 public static OfflineDeliveryPlan Build(string title,string targetScope,int copies,IReadOnlyList<OfflineDeliveryItem> items)
 {
 var errors=new List<string>();
 if(string.IsNullOrWhiteSpace(title)||title.Length>80)errors.Add("交付名称必须为 1–80 个字符。");
 if(string.IsNullOrWhiteSpace(targetScope)||targetScope.Length>80)errors.Add("请填写目标范围（不代表 SDK 兼容验证）。");
 if(copies<1||copies>20)errors.Add("预览份数应为 1–20。");
 if(items.Count==0)errors.Add("请至少选择一个设置目标。");
 if(items.Any(x=>x.Order<1||x.Order>100))errors.Add("步骤序号应为 1–100。");
 // Repeated orders shrink the distinct count: orders 1, 2, 2 give 2 distinct values against 3
 // items.
 if(items.Select(x=>x.Order).Distinct().Count()!=items.Count)errors.Add("步骤序号不能重复。");
 if(items.Select(x=>x.Target.EntryKey).Distinct(StringComparer.Ordinal).Count()!=items.Count)errors.Add("设置目标不可重复。");
 // Each target's own check comes from TemplateRules, and any non-null reason is prefixed with that
 // target's name.
 foreach(var item in items){var reason=TemplateRules.ValidateTarget(item.Target);if(reason!=null)errors.Add(item.Target.Name+": "+reason);}
 return new(title.Trim(),targetScope.Trim(),copies,items.OrderBy(x=>x.Order).ToArray(),errors);}
}
