using System.Runtime.CompilerServices;
using System.Text;

namespace Valberix.Core.Members;

/// <summary>
/// The inviting business's logo and name.
/// The logo is an opaque fleet id, passed verbatim. The name is checked
/// as a name of at most 60 characters; a company with neither a readable
/// name nor a logo is not kept.
/// </summary>
public sealed record SharedLinkCompany
{
    public string? Name { get; init; }
    public string? Logo { get; init; }
    /// <summary>
    /// Logo128 is kept only alongside a name or a logo. A company carrying logo128 alone reads as
    /// null.
    /// </summary>
    public string? Logo128 { get; init; }

    /// Always prints `Name = ...` even for null values.
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("SharedLinkCompany");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Name = ");
        // A null member appends nothing after its label.
        builder.Append((object?)Name);
        builder.Append(", Logo = ");
        builder.Append((object?)Logo);
        builder.Append(", Logo128 = ");
        builder.Append((object?)Logo128);
        return true;
    }

    public SharedLinkCompany(string? Name, string? Logo, string? Logo128)
    {
        this.Name = Name;
        this.Logo = Logo;
        this.Logo128 = Logo128;
    }

    public void Deconstruct(out string? Name, out string? Logo, out string? Logo128)
    {
        Name = this.Name;
        Logo = this.Logo;
        Logo128 = this.Logo128;
    }

    /// <summary>
    /// Member-controlled logo text must already be an opaque fleet id.
    /// </summary>
    public static string? LogoValue(string? text) => SharedLinkWire.FleetId(text);

    /// <summary>
    /// Every receiver uses the same validation, so a future caller can't
    /// persist one "valid" copy while another reader uses another.
    /// </summary>
    public static SharedLinkCompany? Read(SharedLinkMessage? company)
    {
        // No company member gives no company.
        if (company is null)
        {
            return null;
        }

        string? name = null;
        // A name that isn't a string or fails the 60-character check is dropped, not refused. The
        // offer reader refuses such a name before getting here.
        if (company.Text("name") is { } text && SharedLinkNames.Ok(text, 60))
        {
            name = text;
        }

        // Only the name and logo decide whether the company is kept.
        var logo = LogoValue(company.Text("logo"));
        return name is null && logo is null
            ? null
            : new SharedLinkCompany(
                name,
                logo,
                LogoValue(company.Text("logo128")));
    }
}
