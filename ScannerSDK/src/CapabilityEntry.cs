/*
 * Describes one scanner capability as an immutable positional record, holding its classification
 * keys, source, transport scopes, access flags, value kind, risk level and selectable options.
 */
using System.Collections.Generic;

namespace ScannerSDK;

/// <summary>
/// Record equality compares every component, but Options uses the list's own Equals, so two entries
/// with separate lists of identical options may compare unequal.
/// </summary>
public sealed record CapabilityEntry(
    string EntryKey,
    CapabilityEntryKind Kind,
    string DomainKey,
    string GroupKey,
    string FamilyKey,
    string SectionKey,
    string SemanticKey,
    string DefaultValue,
    string Notes,
    CapabilityEntrySource Source,
    uint TransportScopes,
    CapabilityEntryAvailability Availability,
    int RoutePriority,
    bool VisibleByDefault,
    bool SupportsRead,
    bool SupportsWrite,
    bool SupportsExecute,
    bool RequiresValue,
    CapabilityValueKind ValueKind,
    CapabilityRiskLevel RiskLevel,
    string ValueHint,
    IReadOnlyList<CapabilityOption> Options);
