/*
 * Builds JSON text by composing pieces whose serialized form is fixed when each one is made, with
 * no separating whitespace. List and Object join their children's written text with commas.
 * Strings and names go through CanonicalJson.Quote, and numbers are written with the invariant
 * culture.
 */
using System.Globalization;
using System.Text.Json;

namespace Valberix.Core.Members;

public sealed record SharedLinkKeys(byte[] Up, byte[] Down, byte[] End, string BoxUp, string BoxDown)
{
    /// <summary>
    /// Replaces the record's generated ToString so that Up, Down and End are not printed.
    /// </summary>
    public override string ToString() => $"SharedLinkKeys(boxUp: {BoxUp}, boxDown: {BoxDown})";
}

public sealed class SharedLinkTooLargeException : Exception
{
    public SharedLinkTooLargeException() : base("the message is larger than a sealed message may be") { }
}

/// <summary>
/// Builds a message so that what this side writes is exactly what the sender's canonical form
/// reads back.
/// </summary>
public sealed class SharedLinkJson
{
    private readonly string written;

    /// <summary>
    /// Private, so a written form comes only from the factories below.
    /// </summary>
    private SharedLinkJson(string written) => this.written = written;

    public static SharedLinkJson Text(string text) => new SharedLinkJson(CanonicalJson.Quote(text));

    /// <summary>An exact whole number, which the sender refuses to round.</summary>
    public static SharedLinkJson Number(long number) => new SharedLinkJson(number.ToString(CultureInfo.InvariantCulture));

    public static SharedLinkJson Flag(bool flag) => new SharedLinkJson(flag ? "true" : "false");

    public static readonly SharedLinkJson Null = new SharedLinkJson("null");

    /// <summary>
    /// No items gives "[]".
    /// </summary>
    public static SharedLinkJson List(IEnumerable<SharedLinkJson> items) =>
        new SharedLinkJson("[" + string.Join(",", items.Select(item => item.written)) + "]");

    /// <summary>
    /// Fields are written in the order given, and duplicate names are kept.
    /// </summary>
    public static SharedLinkJson Object(IEnumerable<(string, SharedLinkJson)> fields) =>
        new SharedLinkJson("{" + string.Join(",", fields.Select(field => CanonicalJson.Quote(field.Item1) + ":" + field.Item2.written)) + "}");

    public string Written => written;

    public override string ToString() => written;
}
