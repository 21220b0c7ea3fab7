namespace Valberix.Core;

/// <summary>The hub's answer to a pairing claim: its status, whether it kept the owner key, and the
/// first characters of its own words.</summary>
public sealed record ClaimAnswer(int Status, bool KeyKept, string Body);
