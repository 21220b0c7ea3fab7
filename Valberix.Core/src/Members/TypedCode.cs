namespace Valberix.Core.Members;

/// <summary>A reference a founder typed, as its kind and its value.</summary>
public readonly record struct TypedCode(TypedCodeKind Kind, string Value)
{
    /// <summary>
    /// Fault and Short carry no text: Value is null despite its type, so read it only for other
    /// kinds.
    /// </summary>
    public static readonly TypedCode Fault = new(TypedCodeKind.Fault, null!);

    public static readonly TypedCode Short = new(TypedCodeKind.Short, null!);
}
