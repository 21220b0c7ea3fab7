namespace Valberix.Setup.Cloud;

/// <summary>One server a provider offers: its type, where it runs, what it costs, and what it holds when the provider says so.</summary>
internal sealed record Offer(string Type, string Location, decimal Price, string Currency, int? Cores = null, double? MemoryGb = null, int? DiskGb = null, bool Dedicated = false);
