using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>What card the first-run setup should show, as decided by the state, nothing else.</summary>
internal readonly record struct TokenView(TokenMode Mode, CloudProvider? Provider)
{
    public static TokenView Of(SetupState s)
    {
        // A cloud build on a shaped state shows the error card without a provider, ahead of any
        // token check.
        if (s.CloudBuilds && s.Shaped) return new TokenView(TokenMode.Build, null);
        // The managers token wins over TokenOf, and Hetzner is the fallback, so every later card
        // has a provider.
        var provider = s.ManagersToken ?? s.TokenOf ?? CloudProvider.Hetzner;
        if (s.ManagersToken is not null) return new TokenView(TokenMode.ManagersToken, provider);
        var fleet = s.Cloud?.Stage == CloudStep.Stage.Choosing;
        if (fleet && s.ShowsFleet) return new TokenView(TokenMode.Fleet, provider);
        // The Choosing stage without a fleet to show lists the servers to choose from.
        return new TokenView(fleet ? TokenMode.List : TokenMode.Token, provider);
    }

    public StepMark Mark => Provider is { } p ? StepMark.Of(p) : StepMark.Quiet;

    /// <summary>Whether the card has to be rebuilt for a fresh view rather than just relabelled underneath.</summary>
    public bool NewViewAfter(TokenView? was) =>
        was is not { } w || w.Mode != Mode ||
        (w.Mode is TokenMode.ManagersToken or TokenMode.Fleet && w.Provider != Provider);
}
