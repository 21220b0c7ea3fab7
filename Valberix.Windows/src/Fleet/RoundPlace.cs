using System;

namespace Valberix.Windows.Fleet;

/// <summary>Which company a member is at: the hub it was shared from, and the generation
/// it is at. Two places differ when either does.</summary>
internal sealed record RoundPlace(Uri Hub, string Generation);
