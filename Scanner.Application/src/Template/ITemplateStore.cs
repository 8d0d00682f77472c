using Scanner.Domain.Template;

namespace Scanner.Application.Features.Template;

/// <summary>
/// Application-facing template persistence port.
/// </summary>
public interface ITemplateStore
{
    IReadOnlyList<TemplateDefinition> GetAll();
    void Save(TemplateDefinition template);
    void Delete(string id);
    void ClearCustomTemplates();
    /// <summary>Redacted load diagnostic; null by default.</summary>
    string? LoadError => null;
}
