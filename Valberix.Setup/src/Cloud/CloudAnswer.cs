using System.Text.Json.Nodes;
using Valberix.Setup.Network;

namespace Valberix.Setup.Cloud;

/// <summary>What came back: always the numbers; the <c>Object</c> only when the body really is one (the first thing a cloud can do to a script).</summary>
internal sealed class CloudAnswer
{
    public CloudAnswer(int status, JsonObject obj, IReadOnlyList<JsonObject> items, string text)
    {
        Status = status;
        Object = obj;
        Items = items;
        Text = text;
    }

    /// <summary>The HTTP status the provider answered with.</summary>
    public int Status { get; }

    /// <summary>The body as an object (an empty one when it is not an object).</summary>
    public JsonObject Object { get; }

    /// <summary>Every object anywhere in the body: what <c>First…</c> looks through.</summary>
    public IReadOnlyList<JsonObject> Items { get; }

    /// <summary>The body as it came (for the one folded message at the edge).</summary>
    public string Text { get; }

    /// <summary>Vultr answers 202 and DigitalOcean 201 to a create (<see cref="CloudCall.SendAsync"/> passes both; plan law 9).</summary>
    public bool Ok => Status >= 200 && Status <= 299;

    /// <summary>What the failure calls itself: <c>error.code</c>, else <c>id</c>.</summary>
    public string Code => Json.String(Json.At(Json.At(Object, "error"), "code")) ?? Json.String(Json.At(Object, "id"))!;

    /// <summary>What the failure itself says (for the fold: the word the provider said): <c>error</c>/<c>message</c> texts, else every coded error's reason; else the body as it came.</summary>
    public string Says
    {
        get
        {
            // The provider's own sentence wins in this order: error.message, then a top-level
            // message, then error itself when that is a plain string.
            string? said = Json.String(Json.At(Json.At(Object, "error"), "message"))
                ?? Json.String(Json.At(Object, "message"))
                ?? Json.String(Json.At(Object, "error"));
            if (said != null) return said;
            // Each coded error gives "field: reason", or just the reason when no field is named.
            // For example, two entries give "name: taken; size: unknown". Entries without a reason
            // are dropped.
            List<string> reasons = (CloudServers.AllObjects(Json.At(Object, "errors")) ?? [])
                .Select(e => Json.String(Json.At(e, "reason")) is { } reason
                    ? Json.String(Json.At(e, "field")) is { } field ? field + ": " + reason : reason
                    : null)
                .OfType<string>()
                .ToList();
            // Text holds at most the first 300 bytes of the body, so this fallback is short too.
            return reasons.Count > 0 ? string.Join("; ", reasons) : Text;
        }
    }
}
