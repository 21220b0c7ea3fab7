using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Setup.Install;
using Valberix.Setup.Network;

namespace Valberix.Setup.Servers;

public sealed partial class AddServerModel
{
    /// <summary>
    /// Reads the fleet again: the hub's server list and this PC's Tailscale devices, each kept as it was when its read
    /// fails or gives nothing, and the view built over both.
    /// </summary>
    private async Task RefreshFleetAsync(CancellationToken cancel = default)
    {
        if (settings.Refresh is { } refresh) await refresh(cancel).ConfigureAwait(false);
        ServerList? list = null;
        try { list = (await OwnerReads.ServersAsync(settings.Calls, cancel).ConfigureAwait(false)).Value; }
        catch (Exception error) when (error is HubException or InvalidOperationException or JsonException) { }
        string? status = null;
        try { status = await settings.Status(cancel).ConfigureAwait(false); }
        catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException) { }
        lock (gate)
        {
            if (closed != 0) return;
            if (list != null) servers = list;
            if (PcNetwork.Live(status) is { } now)
            {
                live = now;
                devices = PcNetwork.Devices(status![status.IndexOf('{')..]);
            }
            view = BuildView(view);
        }
        NotifyChanged();
    }

    /// <summary>
    /// Ends an install that places nothing: the server is taken as the hub names it (its join record first, the
    /// reached address otherwise), remembered, and the page shows it installed with its checklist.
    /// </summary>
    private async Task FinishStandaloneAsync(JoinCode code, string name, InstallTarget reached, VerifyChecklist checklist)
    {
        var server = name;
        try
        {
            var list = (await OwnerReads.ServersAsync(settings.Calls, ends).ConfigureAwait(false)).Value;
            if (list != null)
            {
                lock (gate)
                {
                    if (closed != 0) return;
                    servers = list;
                }
                server = ResolveServerName(list, code, reached, server);
            }
        }
        catch (OperationCanceledException) when (ends.IsCancellationRequested) { return; }
        catch (Exception error) when (error is HubException or InvalidOperationException or JsonException) { }
        if (server != null)
        {
            RememberEnd(reached, server);
            if (server != name) settings.NoteJoined?.Invoke(server);
        }
        Set(v => v with
        {
            Install = v.Install with { Running = false, Checklist = checklist },
            Installed = true,
            InstalledServer = server,
            BuiltByProvider = false,
        });
    }
}
