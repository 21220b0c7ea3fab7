/*
 * Holds the immutable result record of a profile save, serialized through the profile JSON
 * context.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

/// <summary>
/// Null optional members are omitted when written.
/// </summary>
public sealed record ProfileReceipt(
    bool Ok,
    string RequestId,
    string Agent,
    string Sha256,
    string Revision,
    bool Unchanged,
    string? Commit = null,
    string? Client = null,
    bool? Replayed = null,
    IReadOnlyList<string>? UpdatesRequested = null);
