using Avalonia.Controls;

namespace Scanner.Desktop.Features.Template;

/// <summary>The draft-target list; its rows are <see cref="TemplateTargetListItem"/> containers.</summary>
public sealed class TemplateTargetList : ListBox
{
    protected override Type StyleKeyOverride => typeof(ListBox);

    protected override Control CreateContainerForItemOverride(object? item, int index, object? recycleKey) =>
        new TemplateTargetListItem();

    protected override bool NeedsContainerOverride(object? item, int index, out object? recycleKey) =>
        NeedsContainer<TemplateTargetListItem>(item, out recycleKey);
}

/// <summary>One draft-target row; while selected it shows the inline value editor.</summary>
public sealed class TemplateTargetListItem : ListBoxItem
{
    protected override Type StyleKeyOverride => typeof(ListBoxItem);
}
