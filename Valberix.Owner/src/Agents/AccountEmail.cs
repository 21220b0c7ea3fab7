namespace Valberix.Owner.Agents;

/// <summary>
/// The account e-mail a runtime reports: a current reading, an old one, or none reported.
/// </summary>
public abstract record AccountEmail
{
    /// <summary>
    /// The private constructor makes the three nested records the only kinds, so the switches in
    /// Words and Address cover every case.
    /// </summary>
    private AccountEmail()
    {
    }

    /// <summary>
    /// The e-mail state from the account limits, or null where the hub does not offer the
    /// <c>account_email</c> feature.
    /// </summary>
    public static AccountEmail? Of(AccountLimits? limits, double time, bool fresh, IReadOnlyList<string>? features)
    {
        // Without the feature the result is null, which is distinct from Unknown, where a
        // feature-offering hub reports nothing.
        if (features is null || !features.Contains("account_email"))
        {
            return null;
        }

        // A current address comes only from a fresh reading. A fresh reading with none falls back
        // to the stored address, shown as Old.
        if (fresh)
        {
            var current = limits?.CurrentEmail(time);
            if (current is not null)
            {
                return new Current(current);
            }
        }

        var old = limits?.AccountEmail;
        if (old is not null)
        {
            return new Old(old);
        }

        return Unknown.Instance;
    }

    /// <summary>The words the desk shows for this state.</summary>
    public string Words => this switch
    {
        Current current => current.Value,
        Old => "Email reading is old",
        _ => "Email not reported",
    };

    /// <summary>The address where one is known, current or old.</summary>
    public string? Address => this switch
    {
        Current current => current.Value,
        Old old => old.Value,
        _ => null,
    };

    public bool IsOld => this is Old;

    public bool IsUnknown => this is Unknown;

    /// <summary>An address read now.</summary>
    public sealed record Current(string Value) : AccountEmail;

    /// <summary>An address from an earlier reading.</summary>
    public sealed record Old(string Value) : AccountEmail;

    /// <summary>No address reported.</summary>
    public sealed record Unknown : AccountEmail
    {
        private Unknown()
        {
        }

        /// <summary>
        /// A single shared instance, since Unknown carries no data.
        /// </summary>
        public static Unknown Instance { get; } = new();
    }
}
