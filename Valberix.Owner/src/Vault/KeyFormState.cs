namespace Valberix.Owner.Vault;

using System.Collections.Generic;

/// <summary>The state of the add/edit form other than which values are typed.</summary>
public sealed class KeyFormState
{
    /// <summary>
    /// These flags are independent setters; nothing here stops several being true together.
    /// </summary>
    public bool Managing { get; set; }

    public bool WithSeed { get; set; }

    public bool Clarifying { get; set; }

    public bool SendingWords { get; set; }

    public bool CursorToWords { get; set; }

    /// <summary>The catalog matches, each with its key.</summary>
    public IReadOnlyList<(string Key, CatalogEntry Fit)> Fits { get; set; } = [];
}
