using System.Security.Cryptography;
using Valberix.Install;

namespace Valberix.Windows.Fleet;

internal sealed partial class WindowsTailscale
{
    /// <summary>
    /// Whether the program at <see cref="Program"/> is Tailscale's own: it carries a signature
    /// Windows finds valid, made by Tailscale Inc. (CA), as the installer is checked. A file that
    /// cannot be read counts as not Tailscale's.
    /// </summary>
    public bool IsTailscales()
    {
        try
        {
            using var file = new FileStream(Program, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Publisher.SignedBy(file, "Tailscale Inc.", "CA");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }
}
