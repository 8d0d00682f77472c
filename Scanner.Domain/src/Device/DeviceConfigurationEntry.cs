/*
 * Describes one device setting and checks candidate strings against its value kind. AcceptsValue
 * tests only the format: Choice and Boolean need an exact match with a Choices value, Integer
 * needs plain digits, Text needs printable ASCII, and any other kind rejects everything.
 * AcceptsTarget builds on this with stricter rules for a value to be written: integers are
 * range-checked and text must be non-empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Scanner.Domain.Device;

public sealed record DeviceConfigurationEntry(
    string EntryKey,
    string DomainKey,
    string Section,
    string Name,
    IReadOnlyList<string> Options,
    bool IsAction = false)
{
    public string? GroupTitle
    {
        get;
        init;
    }

    public DeviceSymbologyGroup? SymbologyGroup
    {
        get;
        init;
    }

    /// <summary>
    /// Defaults to empty, so an unset list makes Choice and Boolean entries reject every value.
    /// </summary>
    public IReadOnlyList<DeviceConfigurationOption> Choices
    {
        get;
        init;
    } = Array.Empty<DeviceConfigurationOption>();

    public DeviceConfigurationValueKind ValueKind
    {
        get;
        init;
    }

    public int MinimumInteger
    {
        get;
        init;
    }

    public int? MaximumInteger
    {
        get;
        init;
    }

    public string? DefaultValue
    {
        get;
        init;
    }

    public string? ValueHint
    {
        get;
        init;
    }

    public string? WriteUnavailableReason
    {
        get;
        init;
    }

    public bool CanRead
    {
        get;
        init;
    }

    public bool CanWrite
    {
        get;
        init;
    }

    public DeviceConfigurationRisk Risk
    {
        get;
        init;
    }

    /// <summary>
    /// An integer is accepted only when MaximumInteger is set and the value lies within both bounds
    /// inclusive. With minimum 1 and maximum 10, "10" passes, while "0", "11" and "+5" fail because
    /// NumberStyles.None admits digits only.
    /// </summary>
    public bool AcceptsTarget(string value)
        => this.ValueKind switch
        {
            DeviceConfigurationValueKind.Integer when this.MaximumInteger is { } maximum =>
                int.TryParse(
                    value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var result)
                    && result >= this.MinimumInteger
                    && result <= maximum,
            DeviceConfigurationValueKind.Integer => false,
            DeviceConfigurationValueKind.Text => value.Length > 0 && this.AcceptsValue(value),
            _ => this.AcceptsValue(value)
        };

    /// <summary>
    /// Text accepts the empty string here because All is true on an empty sequence. Integers too
    /// large for int fail TryParse.
    /// </summary>
    public bool AcceptsValue(string value)
        => this.ValueKind switch
        {
            DeviceConfigurationValueKind.Choice or DeviceConfigurationValueKind.Boolean =>
                this.Choices.Any(choice => choice.Value == value),
            DeviceConfigurationValueKind.Integer =>
                int.TryParse(
                    value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out _),
            DeviceConfigurationValueKind.Text =>
                value.All(character => character >= ' ' && character <= '~'),
            _ => false
        };
}
