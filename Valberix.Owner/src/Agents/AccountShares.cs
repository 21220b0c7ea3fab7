/*
 * Holds the agent share rows for one database generation and answers lookups on them. Share and
 * AgentSharesOf answer only for an account whose main window label matches the caller's label and
 * whose shares name more than one agent; otherwise they give null or an empty list. Problem checks
 * the rows before use, and ForDatabase passes them on only for an exact Db match. OwnFill clamps
 * usage to 0–100 and caps it by the owned points, so 70 used with 40 owned gives 0.4.
 */
using System.Text.Json;
using Valberix.Core;

namespace Valberix.Owner.Agents;

public sealed record AccountShares
{
	public const string CostsFeature = "costs";

	public AccountShares(string Db, IReadOnlyList<AccountShare> Accounts)
	{
		this.Db = Db;
		this.Accounts = Accounts;
	}

	public string Db { get; init; }

	public IReadOnlyList<AccountShare> Accounts { get; init; }

	public double? Share(string agent, string? account, string windowLabel)
	{
		if(account == null || this.Accounts == null) return null;
		var row = this.Accounts.FirstOrDefault(a => a != null && a.Account == account);
		// Example: shares {a: 60, b: 40} with main window "5h" give 60 for a at "5h"; a
		// single-agent row, or a negative or infinite share, gives null.
		if(row == null || row.MainLabel != windowLabel || row.Shares == null || row.Shares.Count <= 1) return null;
		return row.Shares.TryGetValue(agent, out var share) && double.IsFinite(share) && share >= 0 ? share : null;
	}

	public IReadOnlyList<AgentShare> AgentSharesOf(string account, string windowLabel)
	{
		if(account == null || this.Accounts == null) return Array.Empty<AgentShare>();
		var row = this.Accounts.FirstOrDefault(a => a != null && a.Account == account);
		if(row == null || row.MainLabel != windowLabel || row.Shares == null || row.Shares.Count <= 1) return Array.Empty<AgentShare>();
		// Equal values are ordered by ordinal key, so {b: 40, a: 40, c: 20} lists a, b, c.
		return row.Shares.Where(kv => double.IsFinite(kv.Value) && kv.Value >= 0).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => new AgentShare(kv.Key, kv.Value)).ToList();
	}

	public AccountShares? ForDatabase(string database) => this.Db == database ? this : null;

	/// <summary>0–1 fill: the consumed part, capped by what the agent owns.</summary>
	public static double? OwnFill(double usedPercent, double? ownPoints) => ownPoints is not { } own || !double.IsFinite(usedPercent) || !double.IsFinite(own) ? null : Math.Min(Math.Min(100, Math.Max(0, usedPercent)) / 100, Math.Max(0, own) / 100);

	internal string? Problem(string database)
	{
		// An empty Db is refused even when database is empty too; the checks run in order and
		// report only the first problem found.
		if(this.Db != database || this.Db.Length == 0) return "the account shares are of another generation";
		if(this.Accounts == null) return "accounts is missing";
		foreach(var account in this.Accounts)
		{
			if(account == null) return "accounts contains a null entry";
			if(account.Account == null) return "an account key is missing";
			if(account.Shares == null) return "an account's shares are missing";
			if(account.Shares.Values.Any(v => !double.IsFinite(v))) return "an account's shares contain a non-finite number";
			if(account.Windows == null) return "an account's windows are missing";
			if(account.Windows.Any(w => w == null)) return "an account's windows contain a null entry";
		}

		return null;
	}

	public bool Equals(AccountShares? other) => other != null && this.Db == other.Db && this.Accounts.SequenceEqual(other.Accounts);

	public override int GetHashCode() => HashCode.Combine(this.Db, this.Accounts.Count);

	public void Deconstruct(out string Db, out IReadOnlyList<AccountShare> Accounts)
	{
		Db = this.Db;
		Accounts = this.Accounts;
	}
}
