/*
 * Carries the outcome of a rename request, with the previous name in Was and optional server, job
 * and spelling details.
 */
using System.Text.Json;

namespace Valberix.Owner.Reads;

public sealed record RenameReceipt(bool Ok, string RequestId, string Agent, string Was,
                                   string Revision, string Sha256,
                                   string? Server = null, long? Job = null, string? Spelling = null);
