/*
 * Defines two records: a task summary whose required fields come first and whose optional fields
 * default to null, and one page of chat items tied to a database and agent name with a cursor
 * value.
 */
using System.Collections.Generic;

namespace Valberix.Core;

public sealed record MobileTaskHead(
    long Id, string Title, string State, string Owner, string Requester,
    long Attempt, double Created, string? Goal = null, string? Needs = null,
    long? Accepted = null, double? Started = null, double? LastActivity = null,
    double? Delivered = null, double? CheckedAt = null, string? WaitingOn = null,
    long? Follows = null, double? StalledSince = null, long? NudgeLevel = null,
    double? MissingSince = null, bool? Works = null, string? Doing = null,
    double? ParkedUntil = null, long? Parent = null, long? TriggerId = null,
    RuntimeLimit? Limit = null)
{
    /// <summary>
    /// True only for these four exact State strings; the match is case-sensitive, so any other
    /// value, including a differently cased one, counts as not terminal.
    /// </summary>
    public bool IsTerminal => State is "completed" or "failed" or "rejected" or "canceled";
}

public sealed record MobileChatPage(
    string Db, string Agent, IReadOnlyList<MobileChatItem> Items, double Cursor);
