/*
 * Runs one program on a remote host over SSH and returns its exit status, output and error, or a
 * failure kind with the login ways the server listed. RunAsync checks the call, sets a time limit
 * linked to the caller's token and gets a client. App-key logins go through KeptAsync, which
 * reuses or replaces a client held per target. Other logins get a fresh client from ConnectAsync,
 * and RunAsync disposes it after the run. An Attempt object is shared by ConnectAsync, the
 * host-key handler and the failure mapping, so a failed connect can still be classed by the
 * host-key verdict and report the server's login ways.
 */
using System.Net.Sockets;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;

namespace Valberix.Remote;

/// <summary>
/// The <see cref="IRemote"/> over SSH.NET. The host's key is checked against <see cref="HostKeys"/>
/// before any login. A connection made with the app's key is kept per target until disposal; one
/// made with a key or password handed over for one call ends with that call.
/// </summary>
public sealed class SshRemote : IRemote
{
    private readonly HostKeys hostKeys;
    private readonly Func<byte[]?> appKey;
    /// <summary>
    /// App-key clients by target; every read or change of this dictionary happens while holding
    /// keeping.
    /// </summary>
    private readonly Dictionary<RemoteTarget, SshClient> kept = new();
    /// <summary>
    /// A semaphore rather than a lock, because it stays held across the await of ConnectAsync in
    /// KeptAsync. As a result, app-key connects for all targets run one at a time.
    /// </summary>
    private readonly SemaphoreSlim keeping = new(1, 1);

    /// <param name="appKey">Reads the app's 32-byte key (<see cref="AppSshKey.BoxName"/>) at each
    /// new connection; null when there is none.</param>
    public SshRemote(HostKeys hostKeys, Func<byte[]?> appKey)
    {
        this.hostKeys = hostKeys ?? throw new ArgumentNullException(nameof(hostKeys));
        this.appKey = appKey ?? throw new ArgumentNullException(nameof(appKey));
    }

    public async Task<RemoteResult> RunAsync(RemoteCall call, Action<string>? line = null, CancellationToken cancel = default)
    {
        try
        {
            RemoteRules.Check(call);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // One limit covers both connecting and running. Which side cancelled is told apart
            // later by looking at the caller's token alone.
            limit.CancelAfter(call.Limit);
            // Made here, outside the try, so that the verdict and methods ConnectAsync recorded
            // before throwing still reach ConnectFailure and Failed.
            var attempt = new Attempt();
            SshClient? client;
            try
            {
                client = call.Login is RemoteLogin.AppKey
                    ? await KeptAsync(call, attempt, limit.Token).ConfigureAwait(false)
                    : await ConnectAsync(call, attempt, limit.Token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or SshException or SocketException or IOException)
            {
                return Failed(ConnectFailure(e, attempt, cancel), attempt);
            }
            // Null means nothing could be offered: no app key of the right length, an owner key
            // that did not open as Usable, or an unknown login kind.
            if (client is null)
            {
                return Failed(RemoteFailure.LoginNotOffered, attempt);
            }

            try
            {
                return await ExecuteAsync(client, call, line, limit.Token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or SshException or IOException or SocketException)
            {
                // A kept client that failed mid-run is dropped, so the next app-key call to this
                // target connects again.
                if (call.Login is RemoteLogin.AppKey) await ForgetAsync(call.Target, client).ConfigureAwait(false);
                // If the limit fired while the caller's token is still live, the result is
                // TimedOut. If the caller cancelled, it is Canceled even though the limit's token
                // also shows cancellation.
                return Failed(e switch
                {
                    OperationCanceledException when cancel.IsCancellationRequested => RemoteFailure.Canceled,
                    OperationCanceledException or SshOperationTimeoutException => RemoteFailure.TimedOut,
                    _ => RemoteFailure.Dropped,
                }, attempt);
            }
            finally
            {
                // Kept clients stay open for reuse; only one-call clients end here.
                if (call.Login is not RemoteLogin.AppKey) client.Dispose();
            }
        }
        finally
        {
            // Whatever happened, the login's secrets are zeroed.
            call?.Login?.Clear();
        }
    }

    /// <summary>Opens the owner's private key file, in OpenSSH or PEM form, with its passphrase.
    /// The key is handed back only when it is <see cref="OwnerKeyCheck.Usable"/>.</summary>
    internal static OwnerKeyCheck OpenOwnerKey(byte[] file, char[]? passphrase, out IDisposable? key)
    {
        key = null;
        // A null, empty or oversized file is rejected before any parsing.
        if (file is null || file.Length == 0 || file.Length > OwnerKeyFile.MaxLength) return OwnerKeyCheck.NotAKey;
        // An empty passphrase counts as none, so an encrypted file then throws the null-or-empty
        // exception and gives NeedsPassphrase.
        var phrase = passphrase is { Length: > 0 } ? new string(passphrase) : null;
        try
        {
            key = Open(file, phrase);
            return OwnerKeyCheck.Usable;
        }
        catch (SshPassPhraseNullOrEmptyException)
        {
            return OwnerKeyCheck.NeedsPassphrase;
        }
        catch (Exception e) when (e is SshException or FormatException or ArgumentException or NotSupportedException)
        {
            if (phrase is null) return OwnerKeyCheck.NotAKey;
            // With a phrase given, a file that asks for one without it is locked by another phrase.
            try
            {
                // If the file opens without a phrase, the failure is not put down to the phrase,
                // and the result is NotAKey.
                Open(file, null).Dispose();
                return OwnerKeyCheck.NotAKey;
            }
            catch (SshPassPhraseNullOrEmptyException)
            {
                return OwnerKeyCheck.WrongPassphrase;
            }
            catch (Exception again) when (again is SshException or FormatException or ArgumentException or NotSupportedException)
            {
                return OwnerKeyCheck.NotAKey;
            }
        }
    }

    private static PrivateKeyFile Open(byte[] file, string? phrase)
    {
        // The stream is disposed as soon as the constructor returns, so the key has been read from
        // it by then.
        using var stream = new MemoryStream(file, writable: false);
        return new PrivateKeyFile(stream, phrase);
    }

    public async ValueTask DisposeAsync()
    {
        // No token here, so disposal waits out any connect that KeptAsync is holding the semaphore
        // for.
        await keeping.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var client in kept.Values) client.Dispose();
            kept.Clear();
        }
        finally
        {
            keeping.Release();
        }
    }

    // The kept app-key connection to the target, made anew when there is none or it has closed.
    private async Task<SshClient?> KeptAsync(RemoteCall call, Attempt attempt, CancellationToken token)
    {
        await keeping.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A stale client is disposed and removed before reconnecting, so a failed reconnect
            // leaves no entry behind.
            if (kept.TryGetValue(call.Target, out var open) && open.IsConnected) return open;
            open?.Dispose();
            kept.Remove(call.Target);
            open = await ConnectAsync(call, attempt, token).ConfigureAwait(false);
            // A null result, meaning no app key, is not stored, so the next call tries again.
            if (open is not null) kept[call.Target] = open;
            return open;
        }
        finally
        {
            keeping.Release();
        }
    }

    // Null when the login has nothing to offer: no app key, or a key file that does not open.
    private async Task<SshClient?> ConnectAsync(RemoteCall call, Attempt attempt, CancellationToken token)
    {
        var target = call.Target;
        byte[]? seed = null;
        IDisposable? key = null;
        byte[]? password = null;
        try
        {
            switch (call.Login)
            {
                case RemoteLogin.AppKey:
                    seed = appKey();
                    // The seed must be exactly AppSshKey.Length bytes; anything else returns null,
                    // which RunAsync reports as LoginNotOffered.
                    if (seed is not { Length: AppSshKey.Length }) return null;
                    var made = new PrivateKeyFile(new ED25519Key(seed));
                    key = made;
                    attempt.Methods = [new PrivateKeyAuthenticationMethod(target.User, made)];
                    break;
                case RemoteLogin.KeyOnce once:
                    // NeedsPassphrase and WrongPassphrase also end here as null, so RunAsync
                    // reports LoginNotOffered rather than the key problem.
                    if (OpenOwnerKey(once.KeyFile, once.Passphrase, out key) != OwnerKeyCheck.Usable) return null;
                    attempt.Methods = [new PrivateKeyAuthenticationMethod(target.User, (PrivateKeyFile)key!)];
                    break;
                case RemoteLogin.PasswordOnce once:
                    password = Encoding.UTF8.GetBytes(once.Password);
                    var typed = new KeyboardInteractiveAuthenticationMethod(target.User);
                    var text = new string(once.Password);
                    typed.AuthenticationPrompt += (_, e) =>
                    {
                        foreach (var prompt in e.Prompts) prompt.Response = text;
                    };
                    // The password is offered two ways, in this order: plain password
                    // authentication with its UTF-8 bytes, then keyboard-interactive, which
                    // answers every prompt with the same text.
                    attempt.Methods = [new PasswordAuthenticationMethod(target.User, password), typed];
                    break;
                default:
                    return null;
            }

            var client = new SshClient(new ConnectionInfo(target.Host, target.Port, target.User, attempt.Methods)
            {
                Timeout = call.Connect,
            });
            // The verdict is stored before trust is decided. When CanTrust is false the connect
            // throws, and ConnectFailure turns a Changed or Unknown verdict into its host-key
            // failure.
            client.HostKeyReceived += (_, e) =>
            {
                attempt.Verdict = hostKeys.Check(target, e.HostKey, call.HostKey);
                e.CanTrust = attempt.Verdict == HostKeyVerdict.Trusted;
            };
            try
            {
                await client.ConnectAsync(token).ConfigureAwait(false);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            return client;
        }
        finally
        {
            // This runs on success too. It clears the array appKey returned and the UTF-8 password
            // copy, and disposes the key and methods whether or not the connect went through.
            if (seed is not null) Array.Clear(seed);
            if (password is not null) Array.Clear(password);
            key?.Dispose();
            foreach (var method in attempt.Methods) method.Dispose();
        }
    }

    private static async Task<RemoteResult> ExecuteAsync(SshClient client, RemoteCall call, Action<string>? line, CancellationToken token)
    {
        using var command = client.CreateCommand(call.Program);
        // The command starts before its input is opened, and output is drained by a separate task,
        // so a program that writes while it reads does not stall.
        var running = command.ExecuteAsync(token);
        var output = new StringBuilder();
        // No token is passed to Task.Run, so the reading body always starts. It then stops only at
        // the end of the stream or when ReadLineAsync is cancelled.
        var reading = Task.Run(async () =>
        {
            using var reader = new StreamReader(command.OutputStream, Encoding.UTF8);
            while (await reader.ReadLineAsync(token).ConfigureAwait(false) is { } text)
            {
                // Line endings are normalised: output "a\r\nb" is kept as "a\nb\n", and the last
                // line gains a newline.
                output.Append(text).Append('\n');
                line?.Invoke(text);
            }
        }, CancellationToken.None);
        // The input is written whole, then closed, so the program sees its end. A program that has
        // ended before its input could be opened (SSH.NET refuses it then) took none: its answer stands.
        try
        {
            using var input = command.CreateInputStream();
            if (call.Input is { Length: > 0 } bytes) await input.WriteAsync(bytes, token).ConfigureAwait(false);
        }
        catch (InvalidOperationException) { }
        await running.ConfigureAwait(false);
        await reading.ConfigureAwait(false);
        // A command with no exit status still returns its output, but is marked Closed.
        return new RemoteResult(command.ExitStatus, output.ToString(), command.Error,
            command.ExitStatus is null ? RemoteFailure.Closed : null) { LoginWays = [] };
    }

    /// <summary>
    /// Arm order decides the result. The caller's cancel comes before the limit's, and a login
    /// refusal comes before host-key verdicts. A Changed or Unknown verdict outranks the exception
    /// that followed it. A timeout with no verdict means no host key ever arrived.
    /// </summary>
    private static RemoteFailure ConnectFailure(Exception e, Attempt attempt, CancellationToken cancel) => e switch
    {
        OperationCanceledException when cancel.IsCancellationRequested => RemoteFailure.Canceled,
        OperationCanceledException => RemoteFailure.TimedOut,
        SshAuthenticationException => RemoteFailure.LoginRefused,
        _ when attempt.Verdict == HostKeyVerdict.Changed => RemoteFailure.HostKeyChanged,
        _ when attempt.Verdict == HostKeyVerdict.Unknown => RemoteFailure.HostKeyUnknown,
        // Nothing spoke SSH before the time was up.
        SshOperationTimeoutException when attempt.Verdict is null => RemoteFailure.NoAnswer,
        SshOperationTimeoutException => RemoteFailure.TimedOut,
        SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain }
            => RemoteFailure.NotFound,
        SocketException { SocketErrorCode: SocketError.ConnectionRefused } => RemoteFailure.Refused,
        SocketException => RemoteFailure.NoAnswer,
        // The server ended the connection before the login was through.
        _ => RemoteFailure.Closed,
    };

    // The server's own list of login ways, as it gave it on refusing one.
    private static RemoteResult Failed(RemoteFailure failure, Attempt attempt) =>
        new(null, "", "", failure)
        {
            LoginWays = attempt.Methods.Select(m => m.AllowedAuthentications).FirstOrDefault(w => w is not null) ?? [],
        };

    /// <summary>
    /// Removes the entry only if it still points at this client, so a newer client stored for the
    /// target by another call survives. The failed client itself is always disposed.
    /// </summary>
    private async Task ForgetAsync(RemoteTarget target, SshClient client)
    {
        await keeping.WaitAsync().ConfigureAwait(false);
        try
        {
            if (kept.TryGetValue(target, out var open) && ReferenceEquals(open, client)) kept.Remove(target);
            client.Dispose();
        }
        finally
        {
            keeping.Release();
        }
    }

    /// <summary>
    /// Filled by ConnectAsync and the host-key handler, then read by RunAsync's failure paths after
    /// a connect has thrown.
    /// </summary>
    private sealed class Attempt
    {
        /// <summary>
        /// Null until the server's host key has been received and checked.
        /// </summary>
        public HostKeyVerdict? Verdict;
        public AuthenticationMethod[] Methods = [];
    }
}
