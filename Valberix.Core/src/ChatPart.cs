namespace Valberix.Core;

/// <summary>One row of a chat in the order it is shown: a chat item, or a need placed among the items.</summary>
public sealed record ChatPart(MobileChatItem? Item, long? Need)
{
    /// <summary>The row's key: its item's Id, or the need's request key.</summary>
    public string Id => Item is { } item ? item.Id : "request-" + Need;
}
