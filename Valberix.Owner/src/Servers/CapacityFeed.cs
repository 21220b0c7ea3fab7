/*
 * Holds the latest CapacityReport or an error message, and decides which readings may be shown.
 * Received clears any earlier error, while Failed keeps the previous report but blocks its use.
 * IsCurrent gates Allowance and Email, and Availability and Emails build on those. So each reading
 * goes dark once the feed errors, ages out or the caller passes fresh as false.
 */
using System.Collections.Generic;
using System.Linq;

using Valberix.Core;

namespace Valberix.Owner.Servers;

public sealed class CapacityFeed
{
    /// <summary>
    /// Same unit as now and report.Time: a report at 1000 is current up to now 1090, and not at
    /// 1091.
    /// </summary>
    public const double MaxAge = 90;

    public CapacityReport? Report { get; private set; }

    public string? Error { get; private set; }

    public void Received( CapacityReport report )
    {
        Report = report;
        Error = null;
    }

    public void Failed( System.Exception error )
    {
        var hub = error as HubException;
        // A 409 refusal with no Auth and non-empty HubWords shows the hub's own words, other hub
        // errors show Message, and non-hub errors get fixed text.
        Error = hub is not null
                    ? hub.Kind == HubErrorKind.Refusal && hub.Status == 409 && hub.Auth is null && !string.IsNullOrEmpty( hub.HubWords )
                          ? hub.HubWords
                          : hub.Message
                    : "Capacity could not be read.";
    }

    public void Failed( string message )
    {
        Error = string.IsNullOrWhiteSpace( message ) ? "Capacity could not be read." : message;
    }

    public bool IsCurrent( double now, bool fresh )
    {
        // A report up to 60 units ahead of now still counts, so a report at 1000 is current from
        // now 940.
        return fresh && Error is null && Report is { } report && now - report.Time <= MaxAge && now >= report.Time - 60;
    }

    public RouteAvailability Availability( CapacityRoute route, double now, bool fresh )
    {
        // A route without a Group is not tied to an account, so only its own State decides between
        // local model and agent.
        if ( route.Group is null )
            return route.State is "available"
                   ? new RouteAvailability.LocalModel()
                   : new RouteAvailability.Agent( route.State );
        var account = Report?.Account( route.Group );
        // A missing account or a state that disagrees with the report falls back to the route's
        // own state.
        if ( account is null || route.State != account.State )
            return new RouteAvailability.Agent( route.State );
        return new RouteAvailability.Account( Allowance( account, now, fresh ) );
    }

    public AllowanceState Allowance( CapacityAccount account, double now, bool fresh )
    {
        return IsCurrent( now, fresh )
                   ? account.Allowance( now, Report!.StaleAfter )
                   : account.ReadAt is not null ? new AllowanceState.AwaitingReading() : new AllowanceState.Unknown();
    }

    public string? Email( CapacityRoute route, double now, bool fresh )
    {
        var read = route.AccountEmailReadAt;
        // The email needs a current report, and its own reading must also sit within StaleAfter,
        // with the same 60-unit tolerance ahead.
        var readable = read is not null
            && IsCurrent( now, fresh )
            && Report!.StaleAfter is var stale && now - read.Value <= stale && now >= read.Value - 60;
        return readable ? route.AccountEmail : null;
    }

    public IReadOnlyList<string> Emails( CapacityAccount account, double now, bool fresh )
    {
        var readable = ( Report?.Agents ?? System.Array.Empty<CapacityAgent>() )
            .SelectMany( a => a.Routes )
            .Where( r => r.Group == account.Group )
            .Select( r => Email( r, now, fresh ) )
            .Where( e => e is not null )
            .Select( e => e! )
            .ToHashSet( System.StringComparer.Ordinal );
        // Keeps account.Emails order and any duplicates, keeping only addresses some route of that
        // group can currently show.
        return account.Emails.Where( readable.Contains ).ToList();
    }
}

public abstract record RouteAvailability
{
    /// <summary>
    /// The private constructor limits subclasses to the three nested records.
    /// </summary>
    private RouteAvailability()
    {
    }

    public abstract RouteAvailabilityKind Kind { get; }

    public sealed record Agent( string State ) : RouteAvailability
    {
        public override RouteAvailabilityKind Kind => RouteAvailabilityKind.Agent;
    }

    public sealed record LocalModel : RouteAvailability
    {
        public override RouteAvailabilityKind Kind => RouteAvailabilityKind.LocalModel;
    }

    public sealed record Account( AllowanceState Allowance ) : RouteAvailability
    {
        public override RouteAvailabilityKind Kind => RouteAvailabilityKind.Account;
    }
}
