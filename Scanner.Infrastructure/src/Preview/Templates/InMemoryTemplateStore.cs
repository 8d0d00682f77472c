/*
 * Holds templates in one list, where Save's replace-or-append rule keeps at most one entry per Id.
 */
using Scanner.Application.Features.Template;
using Scanner.Domain.Template;

namespace Scanner.Infrastructure.Preview.Templates;

/// <summary>
/// 预览用的内存模板存储；内容不会在应用重启后保留。
/// </summary>
public sealed class InMemoryTemplateStore : ITemplateStore
{
    private readonly List<TemplateDefinition> _templates = new();

    /// <summary>
    /// Returns a copy, so callers can't change the stored list.
    /// </summary>
    public IReadOnlyList<TemplateDefinition> GetAll() => [.. _templates];

    public void Save(TemplateDefinition template)
    {
        // A matching Id replaces the entry in place, keeping its position; otherwise the template
        // is appended.
        int index = _templates.FindIndex(x => x.Id == template.Id);
        if (index < 0)
        {
            _templates.Add(template);
            return;
        }

        _templates[index] = template;
    }

    public void Delete(string id) => _templates.RemoveAll(x => x.Id == id);

    /// <summary>
    /// Removes every template whose IsExample is false, leaving the examples.
    /// </summary>
    public void ClearCustomTemplates() => _templates.RemoveAll(x => !x.IsExample);

    public void Clear() => _templates.Clear();

    public int Count => _templates.Count;
}
