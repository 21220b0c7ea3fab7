using Valberix.Setup.Cloud;

namespace Valberix.Setup.FirstRun;

/// The server we just made, as the dashboard last saw it — labelled with its
/// provider and kept, so the dashboard can carry on from here when we cannot reach
/// the cloud.
public sealed record MadeServer(string Name, string Address, string Id,
    CloudProvider Provider);
