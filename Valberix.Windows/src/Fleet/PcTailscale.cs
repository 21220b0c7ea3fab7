using System.IO;
using Valberix.Core;

namespace Valberix.Windows.Fleet;

// Tailscale's status on this PC, or a proof's stand-in read from a file.
internal sealed class PcTailscale : ITailscaleStatus
{
    // The file a stand-in is read from; null for the real installation.
    private readonly string? standIn;
    private readonly WindowsTailscale real = new();

    private PcTailscale(string? standIn) => this.standIn = standIn;

    // The real installation, or the proof's stand-in; a blank variable is no stand-in at all.
    public static PcTailscale Create()
    {
        var variable = Proofs.Variable("VALBERIX_TAILSCALE_STATUS");
        // An empty variable is treated like a missing one and gives the real installation.
        return new PcTailscale(variable is { Length: > 0 } ? variable : null);
    }

    // A stand-in read from the given file.
    internal static PcTailscale StandIn(string file) => new(file);

    public bool IsStandIn => standIn is not null;

    // A stand-in saying "none" is not installed; otherwise the executable has to be there.
    public bool Installed => standIn is { } file ? Read(file) != "none" : File.Exists(WindowsTailscale.Program);

    // The stand-in's word (none for "none" or an unreadable file), or the real installation's status.
    public Task<string?> ReadAsync(CancellationToken cancel)
    {
        if (standIn is { } file)
        {
            var said = Read(file);
            // Both "none" and an unreadable file give null, the same as no status.
            return Task.FromResult(said is not null && said != "none" ? said : null);
        }
        return real.ReadAsync(cancel);
    }

    // The executable's path, only for a real installation that is Tailscale's own.
    public string? Program() =>
        standIn is not null ||
        !File.Exists(WindowsTailscale.Program) ||
        !real.IsTailscales()
            ? null
            : WindowsTailscale.Program;

    // Trimmed, so a trailing line break is still one word.
    private static string? Read(string file)
    {
        // Only IO and access errors give null; any other exception propagates to the caller.
        try { return File.ReadAllText(file).Trim(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
