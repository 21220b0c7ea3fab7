namespace Valberix.Owner.Vault;


/// <summary>
/// One row of the add/edit form: its id, title, value, placeholder, an optional detail and its words.
/// </summary>
public sealed record KeyFormRow(
    string Id,
    string Title,
    KeyRowValue Value,
    string Placeholder = "",
    string? Detail = null,
    string Words = "");
