/*
 * Holds one account's split among agents, keyed by agent name, plus its labelled windows. Equality
 * compares Account, the Windows sequence in order, and the Shares pairs regardless of dictionary
 * order. The hash uses only Account and the two counts, so it stays consistent with that equality.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

public sealed record AccountShare
{
	public AccountShare(string Account, IReadOnlyDictionary<string, double> Shares, IReadOnlyList<AccountShareWindow> Windows)
	{
		this.Account = Account;
		this.Shares = Shares;
		this.Windows = Windows;
	}

	public string Account { get; init; }

	public IReadOnlyDictionary<string, double> Shares { get; init; }

	public IReadOnlyList<AccountShareWindow> Windows { get; init; }

	/// <summary>
	/// Gives the label of the first window whose Main is true, or null when no window is marked or
	/// Windows is null.
	/// </summary>
	[JsonIgnore]
	public string? MainLabel => Windows?.FirstOrDefault(w => w?.Main is true)?.Label;

	public bool Equals(AccountShare? other)
	{
		if(other == null || this.Account != other.Account || this.Shares.Count != other.Shares.Count || !this.Windows.SequenceEqual(other.Windows)) return false;
		// value.Equals is used, so two NaN shares count as equal.
		foreach(var (agent, value) in this.Shares) if(!other.Shares.TryGetValue(agent, out var theirs) || !value.Equals(theirs)) return false;
		return true;
	}

	public override int GetHashCode() => HashCode.Combine(this.Account, this.Shares.Count, this.Windows.Count);

	public void Deconstruct(out string Account, out IReadOnlyDictionary<string, double> Shares, out IReadOnlyList<AccountShareWindow> Windows)
	{
		Account = this.Account;
		Shares = this.Shares;
		Windows = this.Windows;
	}
}
