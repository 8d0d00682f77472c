/*
 * Reads every key, locale and text entry from the native library once, on first use, and groups
 * them into a table of translations per key, keyed by normalized locale tag. Resolve turns the
 * requested culture, or the current UI culture, into a ranked list of locale candidates and
 * returns the first translation it finds. If none matches, it returns the fallback display name,
 * and then the key itself. Locale tags from native entries and from cultures go through the same
 * normalization, so lookups compare like with like.
 */
using System.Globalization;
using ScannerSDK.Internal;

namespace ScannerSDK;

internal static class SdkLocalizationResolver
{
    private static readonly Lazy<IReadOnlyList<SdkLocalizationEntry>> Entries = new(LoadEntries);
    /// <summary>
    /// Keys match case-sensitively and locales ignore case. If two entries of one key normalize to
    /// the same locale tag, ToDictionary throws ArgumentException when the catalog is first built.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> Catalog =
        new(() => Entries.Value
            .GroupBy(entry => entry.Key, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyDictionary<string, string>)group.ToDictionary(
                    entry => NormalizeLocaleTag(entry.Locale),
                    entry => entry.Text,
                    StringComparer.OrdinalIgnoreCase),
                StringComparer.Ordinal));

    internal static IReadOnlyList<SdkLocalizationEntry> AllEntries => Entries.Value;

    /// <summary>
    /// Returns the raw locale strings, not normalized ones, and recomputes them on every access.
    /// </summary>
    internal static IReadOnlyCollection<string> SupportedLocales =>
        Entries.Value
            .Select(entry => entry.Locale)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(locale => locale)
            .ToArray();

    internal static string Resolve(string localizationKey, string fallbackDisplayName, CultureInfo? culture)
    {
        // An unknown key leaves translations null. An empty dictionary takes its place so the
        // fallback chain below still runs.
        Catalog.Value.TryGetValue(localizationKey, out var translations);
        translations ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in LocaleCandidates(culture ?? CultureInfo.CurrentUICulture))
        {
            if (translations.TryGetValue(candidate, out var translation))
            {
                return translation;
            }
        }

        // A null or empty fallback name falls through to returning the key itself.
        if (!string.IsNullOrEmpty(fallbackDisplayName))
        {
            return fallbackDisplayName;
        }

        return localizationKey;
    }

    private static IReadOnlyList<SdkLocalizationEntry> LoadEntries()
    {
        // The ABI check runs before any native call. The checked cast throws OverflowException if
        // the native count exceeds int.MaxValue.
        ScannerSdk.EnsureNativeAbiCompatible();
        NativeMapper.Check(NativeMethods.nsdk_localization_entry_count(out var count), "localizationEntryCount");
        var entries = new SdkLocalizationEntry[checked((int)count)];
        for (uint index = 0; index < count; index += 1)
        {
            var native = NativeStructs.LocalizationEntry();
            NativeMapper.Check(
                NativeMethods.nsdk_localization_entry_get_at(index, ref native),
                "localizationEntryGetAt");
            entries[index] = new SdkLocalizationEntry(
                NativeMapper.DecodeUtf8FixedBuffer(native.Key),
                NativeMapper.DecodeUtf8FixedBuffer(native.Locale),
                NativeMapper.DecodeUtf8FixedBuffer(native.Text));
        }

        return entries;
    }

    /// <summary>
    /// Yields unique candidates from most to least specific and always ends with "en". For "zh-CN"
    /// the order is zh-CN, zh-Hans, zh, en. An invariant culture, whose name is empty, normalizes
    /// to "en".
    /// </summary>
    private static IEnumerable<string> LocaleCandidates(CultureInfo culture)
    {
        var tag = NormalizeLocaleTag(culture.Name);
        var language = culture.TwoLetterISOLanguageName.ToLowerInvariant();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (seen.Add(tag))
        {
            yield return tag;
        }

        if (string.Equals(language, "zh", StringComparison.Ordinal) && IsSimplifiedChinese(culture) && seen.Add("zh-Hans"))
        {
            yield return "zh-Hans";
        }

        // TakeWhile stops at the first single-character subtag, so an extension and everything
        // after it is dropped. For example, "de-DE-u-co-phonebk" gives "de-DE" and then "de".
        var baseParts = tag.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .TakeWhile(part => part.Length != 1)
            .ToArray();
        for (var length = baseParts.Length; length >= 1; length -= 1)
        {
            var candidate = string.Join("-", baseParts.Take(length));
            if (seen.Add(candidate))
            {
                yield return candidate;
            }
        }

        if (seen.Add(language))
        {
            yield return language;
        }

        if (seen.Add("en"))
        {
            yield return "en";
        }
    }

    private static bool IsSimplifiedChinese(CultureInfo culture) =>
        culture.Name.Equals("zh", StringComparison.OrdinalIgnoreCase) ||
        culture.Name.StartsWith("zh-CN", StringComparison.OrdinalIgnoreCase) ||
        culture.Name.StartsWith("zh-SG", StringComparison.OrdinalIgnoreCase) ||
        culture.Name.IndexOf("Hans", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Turns underscores into hyphens, lowercases the first subtag, title-cases four-letter subtags
    /// and uppercases the rest, so "zh_hant_tw" becomes "zh-Hant-TW". Input with no subtags becomes
    /// "en".
    /// </summary>
    private static string NormalizeLocaleTag(string value)
    {
        var parts = value
            .Replace('_', '-')
            .Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return "en";
        }

        return string.Join("-", parts.Select((part, index) =>
        {
            if (index == 0)
            {
                return part.ToLowerInvariant();
            }

            return part.Length == 4
                ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(part.ToLowerInvariant())
                : part.ToUpperInvariant();
        }));
    }
}
