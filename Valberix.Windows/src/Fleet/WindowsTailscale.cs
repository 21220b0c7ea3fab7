/*
 * Valberix for Windows — whether the tailnet is up (the VPN switch).
 *
 * WHAT
 *   Reads Tailscale's own local answer (`tailscale status --json`) and
 *   hands the JSON on. No answer (null) when the program is not
 *   installed, does not pass IsTailscales, or does not answer within
 *   five seconds.
 *
 * BUILDS ON
 *   Core ITailscaleStatus.
 */

using System.Diagnostics;
using System.Text.Json;
using Valberix.Core;

namespace Valberix.Windows.Fleet;

internal sealed partial class WindowsTailscale : ITailscaleStatus
{
    /// <summary>
    /// Only the default Program Files location is looked at. An install anywhere else gives no
    /// answer.
    /// </summary>
    public static readonly string Program =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Tailscale", "tailscale.exe");

    public async Task<string?> ReadAsync(CancellationToken cancel)
    {
        if (!File.Exists(Program) || !IsTailscales()) return null;
        var start = new ProcessStartInfo(Program, "status --json")
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true
        };
        using var process = Process.Start(start);
        if (process is null) return null;
        // The five-second limit runs alongside the caller's token, and either one stops the wait.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            var output = process.StandardOutput.ReadToEndAsync(limit.Token);
            // Standard error is drained as well, so a full error pipe cannot stall the child
            // before it exits.
            _ = process.StandardError.ReadToEndAsync(limit.Token);
            await process.WaitForExitAsync(limit.Token);
            var text = await output;
            // Output that does not open with '{' is not handed on as JSON.
            return text.TrimStart().StartsWith('{') ? text : null;
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // This is reached only on the five-second limit; a cancel from the caller passes
            // straight through. Kill throws InvalidOperationException once the process has already
            // exited.
            try { process.Kill(); } catch (InvalidOperationException) { }
            return null;
        }
    }
    private readonly object gate = new();
    private DateTime checkedWrite;
    private bool trusted;
    private DateTime checkedAt;
}

/// <summary>Who signs the Tailscale program.</summary>
internal static class Signer
{
    public const string Organisation = "Tailscale Inc.";
    public const string Country = "CA";
}
