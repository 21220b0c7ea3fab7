using Valberix.Owner.Vault;

namespace Valberix.Tests.Owner;

public sealed class GrantClockTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("valberix-grant-clock-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void NumbersGoOnFromTheKeptOneAndOneOutsideTheWindowIsSetBack()
    {
        const long now = 1_000_000;
        var file = new GrantClockFile(Path.Combine(folder, "grant-clock.json"));

        Assert.Equal(now, GrantClock.Next("0123456789abcdef", now, file));
        Assert.Equal(now + 1, GrantClock.Next("0123456789abcdef", now, file));
        // A fresh reader of the same file goes on from the kept number, fleet by fleet.
        var again = new GrantClockFile(Path.Combine(folder, "grant-clock.json"));
        Assert.Equal(now + 2, GrantClock.Next("0123456789abcdef", now - 50, again));
        Assert.Equal(now, GrantClock.Next("fedcba9876543210", now, again));

        // A kept number further ahead of the hub's clock than the window is no number to go on from.
        again.Keep("0123456789abcdef", now + GrantClock.Ahead + 1);
        Assert.Equal(now, GrantClock.Next("0123456789abcdef", now, again));
        Assert.Equal(now, again.Last("0123456789abcdef"));
    }
}
