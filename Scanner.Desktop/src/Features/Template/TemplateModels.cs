/*
 * Holds the view models for the template editor: an open-template tab whose display name follows
 * its definition, the dialog's filter and category records, rows for a settings list, and a code
 * preview row. TemplateSettingDisplay turns a setting key and its raw value into display text by
 * looking both up in an optional configuration catalog. When the lookup fails, it falls back to
 * the key or the raw value. Rows raise change notifications for their computed properties so that
 * bound views stay current.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media.Imaging;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Domain.Device;
using Scanner.Domain.Template;

namespace Scanner.Desktop.Features.Template;

/// <summary>Tracks an independently opened template and its unsaved editing state.</summary>
public sealed class TemplateTab : ObservableObject
{
    private TemplateDefinition _template;

    public TemplateTab(TemplateDefinition template)
    {
        _template = template;
    }

    public TemplateDefinition Template
    {
        get => _template;
        internal set
        {
            // SetProperty returns true only when the value actually changed, and Name is derived
            // from Template, so Name needs its own notification.
            if (SetProperty(ref _template, value))
            {
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    /// <summary>
    /// With no template, a localized fallback text is shown instead.
    /// </summary>
    public string Name => Template?.Name ?? UiText.Get("新建模板");

    /// <summary>
    /// Raising Name again makes bindings re-read it, so the UiText lookup runs in the current
    /// language.
    /// </summary>
    internal void RefreshLanguage()
    {
        OnPropertyChanged(nameof(Name));
    }
}

/// <summary>One filter shown in the compact template-symbology dialog.</summary>
public sealed record TemplateParameterCategory(string Key, string Title)
{
    /// <summary>
    /// Controls that show items through ToString display the title.
    /// </summary>
    public override string ToString() => Title;
}

public sealed record TemplateSymbologyFilter(DeviceSymbologyGroup Group, string SourceTitle)
{
    /// <summary>
    /// The title is looked up on every read, so it follows the current language.
    /// </summary>
    public string Title => UiText.Get(SourceTitle);
}

/// <summary>Display-only settings row; settings have no editable values in the component-list dialog.</summary>
public sealed partial class TemplateParameterRow : ObservableObject
{
    private bool _isAdded;
    private bool _isExpanded;

    public TemplateParameterRow(string title, string detail = "", DeviceConfigurationEntry? entry = null)
    {
        Title = title;
        Detail = detail;
        Entry = entry;
        FamilyEntries = [];
    }

    public string Title { get; }

    public string Detail { get; }

    public DeviceConfigurationEntry? Entry { get; }

    internal DeviceSymbologyGroup? FamilyGroup { get; init; }

    internal IReadOnlyList<DeviceConfigurationEntry> FamilyEntries { get; init; }

    public bool IsHeading => Entry is null;

    /// <summary>
    /// A heading is a collapsible family header only when it has a group and at least one member
    /// setting; otherwise it is a plain section heading.
    /// </summary>
    public bool IsCollapsible => FamilyGroup is not null && FamilyEntries.Count > 0;

    public bool IsSectionHeading => IsHeading && !IsCollapsible;

    public bool IsSetting => Entry is not null;

    public bool IsExpanded
    {
        get => _isExpanded;
        internal set => SetProperty(ref _isExpanded, value);
    }

    public bool IsAdded
    {
        get => _isAdded;
        internal set
        {
            // CanAdd depends on IsAdded, so CanAdd is re-raised only on a real change.
            if (SetProperty(ref _isAdded, value))
            {
                OnPropertyChanged(nameof(CanAdd));
            }
        }
    }

    public bool CanAdd => IsSetting && !IsAdded;
}

internal static class TemplateSettingDisplay
{
    internal static string Name(string key, IReadOnlyList<DeviceConfigurationEntry>? catalog)
    {
        string? name = catalog?.FirstOrDefault(entry => entry.EntryKey == key)?.Name;
        // A key with no catalog match, or one whose name is blank, is shown as the key itself.
        return string.IsNullOrWhiteSpace(name) ? key : name;
    }

    internal static string Value(
        string key,
        string rawValue,
        IReadOnlyList<DeviceConfigurationEntry>? catalog,
        string? valueKind = null)
    {
        DeviceConfigurationEntry? setting = catalog?.FirstOrDefault(entry => entry.EntryKey == key);
        // Because && binds tighter than ||, a given valueKind that differs from the setting's kind
        // name skips the label lookup and returns the raw text.
        if (setting is null || valueKind is not null && setting.ValueKind.ToString() != valueKind)
        {
            return rawValue;
        }

        // Boolean raw values are parsed first: "true" matches the option whose BooleanValue is
        // true. Unparsable text, and kinds other than Choice or Boolean, yield no choice.
        DeviceConfigurationOption? choice = setting.ValueKind switch
        {
            DeviceConfigurationValueKind.Choice => setting.Choices.FirstOrDefault(
                choice => choice.Value == rawValue),
            DeviceConfigurationValueKind.Boolean when bool.TryParse(rawValue, out bool value) =>
                setting.Choices.FirstOrDefault(choice => choice.BooleanValue == value),
            _ => null
        };
        // A missing or blank label falls back to the raw value.
        return string.IsNullOrWhiteSpace(choice?.Label) ? rawValue : choice.Label;
    }
}

/// <summary>Code preview row backed by the current template definition and enabled runtime catalog.</summary>
public sealed record TemplateCodePreviewRow(
    string Name,
    string EntryKey,
    string TargetValue,
    string Result,
    Bitmap? Image)
{
    /// <summary>
    /// Exposes whether a preview bitmap exists as a bindable flag.
    /// </summary>
    public bool HasImage => Image is not null;
}
