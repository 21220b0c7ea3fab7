/*
 * Collects one agent's provider account facts into a value record and renders them as text. Of
 * reads the agent's AccountLimits, and DesktopOf reads its on-screen limits. Line,
 * AccountDetailFor and Help then format the fields, and all of them use PlanName for the plan.
 * Equals and GetHashCode are hand-written so that records with equal SharedWith contents compare
 * equal.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Valberix.Core;
namespace Valberix.Owner.Agents;
public sealed record ProviderAccountFacts(string? Runtime, AccountEmail Email, string? Plan, bool LocalModel = false, bool WeekMissing = false, bool? SignedIn = null, bool Stale = false, double? CollectedAt = null, IReadOnlyList<string>? SharedWith = null, long? Tokens = null, string? Error = null)
{
 /// <summary>
 /// Null becomes an empty array, so the members below can use SharedWith.Count without null checks.
 /// </summary>
 public IReadOnlyList<string> SharedWith { get; init; } = SharedWith ?? System.Array.Empty<string>();
 public static ProviderAccountFacts Of(OwnerAgentState agent, UsageBar bar, double time, bool isFresh, IReadOnlyList<string>? features, bool? signedIn = null)
 {
  AccountLimits? limits=agent.AccountLimits;
  // Stale is set when the caller's data isn't fresh or the limits are stale at time; a usage error
  // takes precedence over the limits' error.
  return new ProviderAccountFacts(agent.Runtime,AccountEmail.Of(limits,time,isFresh,features),limits?.Plan,agent.LocalModel==true,limits?.WeekMissing==true,signedIn,!isFresh||limits?.IsStale(time)==true,limits?.CollectedAt,bar?.SharedWith,agent.Usage?.CombinedTokens?.Total,agent.UsageError??limits?.Error);
 }
 public static ProviderAccountFacts? DesktopOf(OwnerAgentState agent, double time, bool isFresh, IReadOnlyList<string>? features)
 {
  // Returns null when there are no screen limits, or when the email read from them is missing or
  // unknown.
  var limits=agent.Usage?.Screen?.Limits;if(limits is null)return null;
  var account=AccountEmail.Of(limits,time,isFresh,features);
  if(account is null||account.IsUnknown)return null;
  // A Source containing "codex" in any letter case forces the runtime to "codex".
  var runtime=limits.Source.Contains("codex",System.StringComparison.OrdinalIgnoreCase)?"codex":agent.Runtime;
  return new ProviderAccountFacts(runtime,account,limits.Plan,false,false,null,!isFresh||limits.IsStale(time),limits.CollectedAt,null,null,limits.Error);
 }
 public string Title=>LocalModel?"Local model":Email?.Address??"Account not reported";
 public string Detail=>Line(true,AgentBook.Empty);
 public string DetailFor(AgentBook? names)=>Line(true,names??AgentBook.Empty);
 public string DetailWithoutAge=>Line(false,AgentBook.Empty);
 public string DetailWithoutAgeFor(AgentBook? names)=>Line(false,names??AgentBook.Empty);
 public string AccountWords=>LocalModel?"Local model":SignedIn==false?"Not signed in":Email?.Address??"Not reported";
 public string? AccountDetail=>AccountDetailFor(AgentBook.Empty);
 /// <summary>
 /// Returns null for a local model, for a signed-out account, or when no part applies; the plan is
 /// skipped when the provider name already contains it.
 /// </summary>
 public string? AccountDetailFor(AgentBook? names){if(LocalModel||SignedIn==false)return null;var runtime=Screens.ProviderName(Runtime);var parts=new List<string>();var plan=PlanName(Plan);if(plan!=null&&!runtime.Contains(plan,System.StringComparison.OrdinalIgnoreCase))parts.Add(plan);if(SharedWith.Count>0)parts.Add("shared with "+UsageBar.FormatAgentList(SharedWith,names??AgentBook.Empty));if((Email is AccountEmail.Old||Stale)&&Email?.Address!=null)parts.Add("last reading");return parts.Count==0?null:string.Join(" · ",parts);}
 /// <summary>
 /// Lines are joined by newlines; the read time appears only for a finite CollectedAt, and tokens
 /// use N0 grouping in the invariant culture unless one is given.
 /// </summary>
 public string Help(System.Func<double,string> date,AgentBook? names=null,CultureInfo? culture=null)
 {var parts=new List<string>();if(LocalModel)parts.Add("A local model has no provider account and no allowance.");if(CollectedAt is {} at&&double.IsFinite(at))parts.Add(Stale?"Last reading: "+date(at):"Read: "+date(at));if(SharedWith.Count>0)parts.Add("Same account as "+UsageBar.FormatAgentList(SharedWith,names??AgentBook.Empty)+": one allowance between them.");if(Tokens is {} tokens)parts.Add(tokens.ToString("N0",culture??CultureInfo.InvariantCulture)+" tokens recorded");if(!string.IsNullOrEmpty(Error))parts.Add(Error);return string.Join("\n",parts);}
 /// <summary>
 /// Starts with the provider name and joins parts with " · "; passing age as false drops "last
 /// reading", which the WithoutAge members rely on.
 /// </summary>
 private string Line(bool age,AgentBook names)
 {if(LocalModel)return"No account of a provider";var runtime=Screens.ProviderName(Runtime);var parts=new List<string>{runtime};var plan=PlanName(Plan);if(plan!=null&&!runtime.Contains(plan,System.StringComparison.OrdinalIgnoreCase))parts.Add(plan);if(WeekMissing)parts.Add("week not reported");if(SharedWith.Count>0)parts.Add("shared with "+UsageBar.FormatAgentList(SharedWith,names));if(SignedIn==false)parts.Add("not signed in");if(age&&(Email is AccountEmail.Old||Stale))parts.Add("last reading");return string.Join(" · ",parts);}
 /// <summary>
 /// All-lowercase plans go through AgentBook.Capitalized, mixed case is kept as given, and null or
 /// empty gives null.
 /// </summary>
 internal static string? PlanName(string? plan)=>string.IsNullOrEmpty(plan)?null:plan==plan.ToLowerInvariant()?AgentBook.Capitalized(plan):plan;
 /// <summary>
 /// SharedWith is compared item by item with ordinal comparison, so distinct lists with equal
 /// contents still match.
 /// </summary>
 public bool Equals(ProviderAccountFacts? other)=>other is not null&&Runtime==other.Runtime&&object.Equals(Email,other.Email)&&Plan==other.Plan&&LocalModel==other.LocalModel&&WeekMissing==other.WeekMissing&&SignedIn==other.SignedIn&&Stale==other.Stale&&System.Nullable.Equals(CollectedAt,other.CollectedAt)&&SharedWith.SequenceEqual(other.SharedWith,System.StringComparer.Ordinal)&&Tokens==other.Tokens&&Error==other.Error;
 /// <summary>
 /// Hashing only SharedWith.Count stays consistent with Equals, since equal sequences have equal
 /// counts.
 /// </summary>
 public override int GetHashCode()
 {var hash=new System.HashCode();hash.Add(Runtime,System.StringComparer.Ordinal);hash.Add(Email);hash.Add(Plan,System.StringComparer.Ordinal);hash.Add(LocalModel);hash.Add(WeekMissing);hash.Add(SignedIn);hash.Add(Stale);hash.Add(CollectedAt);hash.Add(SharedWith.Count);hash.Add(Tokens);hash.Add(Error,System.StringComparer.Ordinal);return hash.ToHashCode();}
}
