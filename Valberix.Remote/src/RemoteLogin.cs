#nullable enable
using System;

namespace Valberix.Remote;

/// <summary>
/// The way to log in somewhere. Host key trust is not part of this; that is the <c>RemoteCall</c>'s
/// <c>HostKey</c>. The only kinds of login are the ones nested here.
/// </summary>
public abstract record RemoteLogin
{
    /// <summary>
    /// The private constructor lets only the records nested here derive from this one, so a login
    /// is always one of these three kinds.
    /// </summary>
    private RemoteLogin() { }

    /// <summary>A login with a key the app holds; it carries nothing of its own.</summary>
    public sealed record AppKey : RemoteLogin;

    /// <summary>
    /// A key handed over for one call, given as the bytes of its file, with its passphrase.
    /// Both are zeroed in <see cref="RemoteLogin.Clear"/>.
    /// </summary>
    public sealed record KeyOnce(byte[] KeyFile, char[] Passphrase) : RemoteLogin
    {
        internal override void Clear()
        {
            // Check refuses a null key file but not a null passphrase, so each array is tested
            // before it is zeroed.
            if (KeyFile != null)
            {
                Array.Clear(KeyFile);
            }
            if (Passphrase != null)
            {
                Array.Clear(Passphrase);
            }
        }
    }

    /// <summary>
    /// A password for one call. It is zeroed in <see cref="RemoteLogin.Clear"/>, the same as
    /// <see cref="KeyOnce"/>.
    /// </summary>
    public sealed record PasswordOnce(char[] Password) : RemoteLogin
    {
        internal override void Clear()
        {
            if (Password != null)
            {
                Array.Clear(Password);
            }
        }
    }

    /// <summary>Zeroes whatever secret this login holds.</summary>
    internal virtual void Clear() { }
}
