using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>One task read through the public work contract - one page of
/// events, newest-first. Every event the server returns carries its id;
/// <paramref name="Next"/>, when present, cursors the next (older) page.
/// </summary>
public sealed record TaskEventPage(
    long Task,
    IReadOnlyList<JsonElement> Events,
    long? Next);

/// <summary>
/// Each key must be present, though its value may be null; a missing "estimated_cost" fails the
/// read.
/// </summary>
public sealed record EndedReading(
    long? Version,
    string? StartKind,
    long? EnterFleet,
    long? EnteredBy,
    double? EnteredAt,
    double? EstimatedCost,
    string? Note);

public sealed record EndedBlockList(IReadOnlyList<EndedBlock> Blocks);

public sealed record EndedBlock(
    long? Id,
    string? Title,
    string? Summary,
    long? Order,
    string? State);

/// <summary>
/// Unlike EndedBlock, nothing here is nullable, so a null or missing title, summary or state fails
/// the read.
/// </summary>
public sealed record KeptEndedBlock(
    long Task,
    long Block,
    string Title,
    string Summary,
    long Order,
    string State,
    double At);

/// <summary>A device's response to one permission surface.
/// Every conforming type carries its surface id and its version back, the
/// same discipline the blob envelopes hold.</summary>
public sealed record TaskPermission(long? Version, long? Id, string? Surface);
