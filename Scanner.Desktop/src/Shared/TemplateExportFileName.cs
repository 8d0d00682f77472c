/*
 * Builds the base file name for an exported template from an id part, a hyphen and a cleaned
 * template name.
 */
using System.IO;
using System.Linq;
using System.Text;
using Scanner.Domain.Template;
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Shared;

internal static class TemplateExportFileName
{
    private const int ShortIdLength = 12;

    public static string CreateBaseName(
        TemplateDefinition template,
        IReadOnlyList<TemplateDefinition> templates)
    {
        var sanitizedName = SanitizeTemplateName(template.Name);
        if (sanitizedName.Length == 0)
        {
            sanitizedName = UiText.Get("模板");
        }

        // The id part is percent-encoded, which matters for ids that are used whole.
        return Uri.EscapeDataString(GetFileId(template.Id, templates))
            + "-" + sanitizedName;
    }

    private static string GetFileId(string templateId, IReadOnlyList<TemplateDefinition> templates)
    {
        // An id is used in full unless it is a 32-digit GUID in N format.
        if (templateId.Length != 32 || !Guid.TryParseExact(templateId, "N", out _))
        {
            return templateId;
        }

        var prefix = templateId[..ShortIdLength];
        // The 12-character prefix is used only when no other template's id starts with it,
        // ignoring case; otherwise the full id keeps the file names distinct.
        var hasPrefixCollision = templates.Any(
            item => item.Id != templateId
                && item.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return hasPrefixCollision ? templateId : prefix;
    }

    private static string SanitizeTemplateName(string templateName)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        // Keeps at most 48 Unicode scalar values, turns control and invalid file-name characters
        // into "_", then trims trailing spaces and dots; a result left empty falls back to the
        // translated template word in CreateBaseName.
        return string.Concat(templateName
            .EnumerateRunes()
            .Take(48)
            .Select(rune => Rune.IsControl(rune)
                || rune.IsBmp && invalidCharacters.Contains((char)rune.Value)
                    ? "_"
                    : rune.ToString()))
            .TrimEnd(' ', '.');
    }
}
