using Valberix.Remote;

namespace Valberix.Windows.Fleet;

// Each run goes to the inner remote until the round is cancelled. After that, a run starts no ssh. It
// blanks the login's secrets and answers at once with a cancelled result.
internal sealed class RoundRemote : IRemote
{
    private IRemote inner;
    private CancellationToken round;

    public RoundRemote(IRemote inner, CancellationToken round)
    {
        this.inner = inner;
        this.round = round;
    }

    public Task<RemoteResult> RunAsync(RemoteCall call, Action<string> line, CancellationToken cancel)
    {
        if (!round.IsCancellationRequested)
            return inner.RunAsync(call, line, cancel);

        // No ssh will read what the login carries, so its secrets are blanked here.
        switch (call.Login)
        {
            case RemoteLogin.PasswordOnce password when password.Password is not null:
                Array.Clear(password.Password);
                break;
            case RemoteLogin.KeyOnce key:
                if (key.KeyFile is not null)
                    Array.Clear(key.KeyFile);
                if (key.Passphrase is not null)
                    Array.Clear(key.Passphrase);
                break;
        }
        return Task.FromResult(
            new RemoteResult(null, "", "", RemoteFailure.Canceled));
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
