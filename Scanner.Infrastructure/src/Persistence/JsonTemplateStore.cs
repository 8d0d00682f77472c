using System.Text.Json;
using Scanner.Application.Features.Template;
using Scanner.Application.Shared;
using Scanner.Domain.Template;

namespace Scanner.Infrastructure.Persistence;

/// <summary>
/// File-backed twin of InMemoryTemplateStore: the file is read once, reads are served from memory,
/// and every change rewrites the whole file.
/// </summary>
public sealed class JsonTemplateStore : ITemplateStore
{
    private const int CurrentVersion = 1;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    private readonly string? _filePath;
    private readonly TemplateDefinition[] _examples;
    private List<TemplateDefinition> _templates = [];

    /// <summary>
    /// A null path keeps templates in memory only. A damaged file is left as it is: LoadError says
    /// so and changes are refused, so the file is never overwritten with data lost. The examples
    /// file, shipped with the program, is read in the same form; its templates are served before
    /// the user's own and never written to the user's file.
    /// </summary>
    public JsonTemplateStore(string? filePath, string? examplesPath = null)
    {
        _filePath = string.IsNullOrEmpty(filePath) ? null : Path.GetFullPath(filePath);
        _examples = examplesPath is not null && File.Exists(examplesPath)
            ? [.. Read(examplesPath).Where(static item => item.IsExample)] : [];
        if (_filePath is null)
        {
            return;
        }

        try
        {
            _templates = [.. Read(_filePath)];
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (JsonException)
        {
            LoadError = WorkspaceText.Get("本地模板文件损坏或版本无法识别，原文件已保留。");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LoadError = WorkspaceText.Get("无法读取本地模板，请检查本地存储权限。");
        }
    }

    private static TemplateDefinition[] Read(string path)
    {
        var document = JsonSerializer.Deserialize<TemplateFile>(File.ReadAllBytes(path), JsonOptions);
        // The whole file is rejected if any template fails the template rules or an Id repeats.
        if (document is null || document.Version != CurrentVersion || document.Templates is null
            || !document.Templates.All(IsValid)
            || document.Templates.Select(static item => item.Id).Distinct(StringComparer.Ordinal).Count()
                != document.Templates.Length)
        {
            throw new JsonException();
        }

        return document.Templates;
    }

    public string? LoadError { get; }

    public IReadOnlyList<TemplateDefinition> GetAll() => [.. _examples, .. _templates];

    public void Save(TemplateDefinition template) => Update(templates =>
    {
        // Matching is by Id only, so an existing template is replaced in place.
        var index = templates.FindIndex(x => x.Id == template.Id);
        if (index < 0)
        {
            templates.Add(template);
        }
        else
        {
            templates[index] = template;
        }
    });

    public void Delete(string id) => Update(templates => templates.RemoveAll(x => x.Id == id));

    public void ClearCustomTemplates() => Update(templates => templates.RemoveAll(x => !x.IsExample));

    /// <summary>
    /// The change is applied to a copy, and the copy replaces the list only after the file is
    /// written, so a failed save leaves memory and file alike unchanged.
    /// </summary>
    private void Update(Action<List<TemplateDefinition>> change)
    {
        if (LoadError is not null)
        {
            throw new IOException(LoadError);
        }

        var templates = new List<TemplateDefinition>(_templates);
        change(templates);
        if (_filePath is not null)
        {
            Write(_filePath, templates);
        }
        _templates = templates;
    }

    private static void Write(string path, List<TemplateDefinition> templates)
    {
        var temporaryPath = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            JsonLiveDeviceRecentStore.CreatePrivateDirectory(Path.GetDirectoryName(path)!);
            using (var stream = JsonLiveDeviceRecentStore.OpenPrivateWriteFile(temporaryPath, FileMode.CreateNew, FileAccess.Write))
            {
                JsonSerializer.Serialize(stream, new TemplateFile(CurrentVersion, [.. templates]), JsonOptions);
                stream.Flush(flushToDisk: true);
            }
            // The move replaces the target in one step, so readers see the old or the new file.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new IOException(WorkspaceText.Get("无法保存本地模板，请检查本地存储权限和可用空间。"), exception);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static bool IsValid(TemplateDefinition? template) => template is not null
        && !string.IsNullOrWhiteSpace(template.Id)
        && template.Targets.All(static target => target is not null)
        && TemplateRules.Validate(template.Name, template.ModelScope, template.Targets).Count == 0;

    private sealed record TemplateFile(int Version, TemplateDefinition[]? Templates);
}
