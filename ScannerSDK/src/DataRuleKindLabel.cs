/*
 * Immutable record pairing a localization key with a fallback display name.
 */
namespace ScannerSDK;

public sealed record DataRuleKindLabel(
    string LocalizationKey,
    string FallbackDisplayName);
