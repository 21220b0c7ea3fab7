/*
 * Immutable record for one capacity agent: only Agent and Routes are required, and each other
 * property defaults to null when omitted, so with-expressions or named arguments can set any
 * subset.
 */
using System.Collections.Generic;

namespace Valberix.Owner.Servers;

public sealed record CapacityAgent(
    string Agent,
    IReadOnlyList<CapacityRoute> Routes,
    string? Title = null,
    string? Role = null,
    bool? Active = null,
    IReadOnlyList<string>? Expertise = null,
    IReadOnlyList<CapacityMembership>? Projects = null,
    string? ReportsTo = null,
    string? Account = null,
    double? SeenAt = null,
    CapacityHold? Hold = null,
    CapacityWorkload? Workload = null,
    bool? Eligible = null,
    IReadOnlyList<string>? WhyNot = null );
