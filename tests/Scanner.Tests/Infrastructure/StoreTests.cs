/*
 * Checks the JSON template store and the interface-language store on disk. Each test instance uses
 * its own temp folder, which Dispose removes.
 */
using Scanner.Domain.Template;
using Scanner.Infrastructure.Persistence;

namespace Scanner.Tests.Infrastructure;

public sealed class StoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"scanner-tests-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void TemplateSavedByOneStoreIsReadByTheNext()
    {
        // The file sits two folders below a folder that does not exist yet, so Save has to create
        // the folders.
        var path = Path.Combine(_folder, "Scanner Studio", "templates.json");
        var template = new TemplateDefinition("t1", "入库", "M1", [new("beep", "蜂鸣", "Boolean", "true")], false,
            DateTimeOffset.UnixEpoch) { SdkModelKey = "m1" };
        new JsonTemplateStore(path).Save(template);

        var reloaded = new JsonTemplateStore(path);
        Assert.Null(reloaded.LoadError);
        var saved = Assert.Single(reloaded.GetAll());
        // Record equality compares the Targets list by reference, so the record is checked with
        // Targets swapped in, and the list is compared element by element on the next line.
        Assert.Equal(template with { Targets = saved.Targets }, saved);
        Assert.Equal(template.Targets, saved.Targets);
    }

    [Fact]
    public void CorruptTemplateFileIsReportedAndKept()
    {
        Directory.CreateDirectory(_folder);
        var path = Path.Combine(_folder, "templates.json");
        File.WriteAllText(path, "{ not json");

        var store = new JsonTemplateStore(path);
        Assert.NotNull(store.LoadError);
        Assert.Empty(store.GetAll());
        // A store that failed to load refuses to write, so Delete throws and the corrupt file is
        // left exactly as it was.
        Assert.Throws<IOException>(() => store.Delete("t1"));
        Assert.Equal("{ not json", File.ReadAllText(path));
    }

    [Fact]
    public async Task LanguageTagSavedIsReadBack()
    {
        var path = Path.Combine(_folder, "interface-language.txt");
        // Before anything is saved, Read returns an empty string.
        Assert.Equal("", new UiLanguageStore(path).Read());
        await new UiLanguageStore(path).SaveAsync("en-US");
        Assert.Equal("en-US", new UiLanguageStore(path).Read());
    }
}
