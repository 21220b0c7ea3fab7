/*
 * Validates model account saves and deletes locally, then posts them to the team accounts route
 * through an IModelAccountsCalls and checks that any returned receipt belongs to this very
 * request. SaveAsync runs ValidatedSave, which branches on the kind (null for a provider account,
 * key, or server) and builds a normalized SaveAccountAsk. DeleteAsync checks the base hash and
 * account id itself. Both send a request id, generated when none is given, and turn a
 * generation-changed HubException into the GenerationChanged answer instead of a throw. A receipt
 * that fails IsReceiptValid throws InvalidResponse, while an answer without a value is returned
 * unchanged.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;

namespace Valberix.Owner.Agents;

/// <summary>
/// The model accounts entry of team: add, change, delete. Three kinds.
/// A key account is a seller with a bws:// key reference, no custom
/// address, and a model when the seller sells several makers.
/// A model server account is provider own at an address. A provider
/// account has no model, address, or key. A known provider or address
/// uses canonical validation and writes the canonical address.
/// Callers provide a render snapshot base. A changed base is typed
/// GenerationChanged and malformed input cannot post.
/// </summary>
public sealed partial class ModelAccountsClient
{
    public const string Route = "ui/team/accounts";
    /// <summary>
    /// Names the write in InvalidResponse errors, reading "POST /ui/team/accounts".
    /// </summary>
    private const string WriteName = "POST /" + Route;

    private readonly IModelAccountsCalls calls;

    public ModelAccountsClient(IModelAccountsCalls calls)
    {
        this.calls = calls ?? throw new ArgumentNullException(nameof(calls));
    }

    public ModelAccountsClient(OwnerStore store)
        : this(new StoreModelAccountsCalls(store))
    {
    }

    /// <summary>
    /// A null id fails instead of reaching the regex, so the three shape checks answer false rather
    /// than throw.
    /// </summary>
    public static bool IsAccountId(string? id)
        => id != null && AccountIdShape().IsMatch(id);

    public static bool IsProviderTag(string? provider)
        => provider != null && ProviderTagShape().IsMatch(provider);

    public static bool IsModelName(string? model)
        => model != null && ModelNameShape().IsMatch(model);

    public async Task<OwnerAnswer<ModelAccountReceipt>> SaveAsync(
        string baseSha256,
        string accountId,
        ModelAccountWrite entry,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // Checked first because ValidatedSave reads entry members without its own null test.
        ArgumentNullException.ThrowIfNull(entry);
        // Every validation failure throws ArgumentException here, before anything is posted, so
        // malformed input never reaches the server.
        var ask = ValidatedSave(baseSha256, accountId, entry);
        // This id goes out with the post, and IsReceiptValid requires the receipt to echo it back.
        var id = requestId ?? Guid.NewGuid();
        OwnerAnswer<ModelAccountReceipt> answer;
        try
        {
            answer = await calls.PostAsync(Route, ask, ModelAccountsJson.Default.SaveAccountAsk,
                ModelAccountsJson.Default.ModelAccountReceipt, id, cancel).ConfigureAwait(false);
        }
        catch (HubException e) when (e.IsGenerationChanged)
        {
            // A stale base hash comes back as a value rather than an exception; any other
            // HubException propagates to the caller.
            return OwnerAnswer<ModelAccountReceipt>.GenerationChanged;
        }
        var receipt = answer.Value;
        // Only a present receipt is checked. The request id is compared in its "D" form ignoring
        // case, so an uppercase echo still matches. expectedDeleted false rejects a save receipt
        // that reports a deletion.
        if (receipt != null && !IsReceiptValid(receipt, id, accountId, expectedDeleted: false))
        {
            throw HubException.InvalidResponse(WriteName,
                "the answer is not the account save receipt of this request");
        }
        return answer;
    }

    public async Task<OwnerAnswer<ModelAccountReceipt>> DeleteAsync(
        string baseSha256,
        string accountId,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // These are the same two checks ValidatedSave makes; a delete carries no provider, title
        // or kind, so nothing else is validated.
        if (baseSha256 == null || !ShaShape().IsMatch(baseSha256))
        {
            throw new ArgumentException("base_sha256 must be 64 lowercase hex characters", nameof(baseSha256));
        }
        if (!IsAccountId(accountId))
        {
            throw new ArgumentException("account must be 2 to 31 characters a-z 0-9 - starting with a letter", nameof(accountId));
        }
        var id = requestId ?? Guid.NewGuid();
        OwnerAnswer<ModelAccountReceipt> answer;
        try
        {
            // The Delete flag is always true on this path.
            answer = await calls.PostAsync(Route, new DeleteAccountAsk(baseSha256, accountId, Delete: true),
                ModelAccountsJson.Default.DeleteAccountAsk, ModelAccountsJson.Default.ModelAccountReceipt,
                id, cancel).ConfigureAwait(false);
        }
        catch (HubException e) when (e.IsGenerationChanged)
        {
            return OwnerAnswer<ModelAccountReceipt>.GenerationChanged;
        }
        var receipt = answer.Value;
        // A delete receipt must report Deleted true, otherwise it is treated as a reply to some
        // other write.
        if (receipt != null && !IsReceiptValid(receipt, id, accountId, expectedDeleted: true))
        {
            throw HubException.InvalidResponse(WriteName,
                "the answer is not the account delete receipt of this request");
        }
        return answer;
    }

    /// <summary>
    /// Checks the shared fields, then takes one branch per kind. Each branch builds a fresh
    /// SaveAccountAsk with the fields foreign to that kind forced to null, so stray values are
    /// never posted.
    /// </summary>
    private static SaveAccountAsk ValidatedSave(
        string baseSha256, string accountId, ModelAccountWrite entry)
    {
        if (baseSha256 == null || !ShaShape().IsMatch(baseSha256))
        {
            throw new ArgumentException("base_sha256 must be 64 lowercase hex characters", nameof(baseSha256));
        }
        if (!IsAccountId(accountId))
        {
            throw new ArgumentException("account must be 2 to 31 characters a-z 0-9 - starting with a letter", nameof(accountId));
        }
        if (!IsProviderTag(entry.Provider))
        {
            throw new ArgumentException("provider must be 1 to 30 characters a-z 0-9 -", nameof(entry));
        }
        // Length counts UTF-16 chars. Any char that FoundationText.IsNewline flags, anywhere in
        // the title, refuses it.
        if (entry.Title == null
            || entry.Title.Length > 60
            || entry.Title.Any(FoundationText.IsNewline))
        {
            throw new ArgumentException("title must be one line of at most 60 characters", nameof(entry));
        }
        // A provider account holds only a provider and a title. A secret, address or model given
        // with a null kind is refused, not silently dropped.
        if (entry.Kind == null)
        {
            if (entry.Secret != null || entry.Address != null || entry.Model != null)
            {
                throw new ArgumentException("secret, address and model are only for an account with a kind", nameof(entry));
            }
            return new SaveAccountAsk(baseSha256, accountId, entry.Provider, entry.Title,
                Kind: null, Secret: null, Address: null, Model: null);
        }
        if (entry.Kind == "key")
        {
            // Of returns null for an unknown tag, and Own is the model server provider, so neither
            // can hold a key account.
            var known = ModelProviders.Of(entry.Provider);
            if (known == null || known == ModelProvider.Own)
            {
                throw new ArgumentException("a key account must use a known key provider", nameof(entry));
            }
            if (entry.Address != null)
            {
                throw new ArgumentException("only a model server account has an address", nameof(entry));
            }
            // The secret must be a vault reference, so a raw key never goes into the request.
            if (!VaultIds.IsReference(entry.Secret))
            {
                throw new ArgumentException("a key account requires a bws://<uuid> secret reference", nameof(entry));
            }
            // A seller flagged by SellsManyMakers must name a model; any other key seller may
            // leave the model null.
            if (ModelProviderCatalog.SellsManyMakers(known.Value) && entry.Model == null)
            {
                throw new ArgumentException("a seller of several makers requires a model", nameof(entry));
            }
            if (entry.Model != null)
            {
                // When given, the model must carry the seller's catalog prefix if the catalog
                // defines one.
                ValidateModel(entry.Model, ModelProviderCatalog.Prefix(known.Value), nameof(entry));
            }
            return new SaveAccountAsk(baseSha256, accountId, entry.Provider, entry.Title,
                Kind: "key", Secret: entry.Secret, Address: null, Model: entry.Model);
        }
        if (entry.Kind == "server")
        {
            // The comparison is ordinal against the raw tag of Own, so a differently cased tag is
            // refused.
            if (entry.Provider != ModelProviders.Raw(ModelProvider.Own))
            {
                throw new ArgumentException("the provider of a model server must be \"own\"", nameof(entry));
            }
            if (entry.Address == null)
            {
                throw new ArgumentException("a model server account requires an address", nameof(entry));
            }
            // Check yields a canonical address. That canonical form, not the caller's text, is
            // both posted and used for the loopback test below.
            var checkedAddress = ModelServerAddress.Check(entry.Address);
            if (!checkedAddress.IsSuccess || checkedAddress.Address is not { } canonicalAddress)
            {
                throw new ArgumentException(checkedAddress.Refusal?.Words ?? "invalid model server address",
                    nameof(entry));
            }
            // With a secret, any accepted address is allowed. Without one, the host must be
            // loopback.
            if (entry.Secret != null)
            {
                if (!VaultIds.IsReference(entry.Secret))
                {
                    throw new ArgumentException("secret must be a bws://<uuid> reference", nameof(entry));
                }
            }
            else
            {
                // A null host counts as not loopback, so an address whose host cannot be read is
                // refused.
                var host = ModelServerAddress.Host(canonicalAddress);
                if (host == null || !ModelServerAddress.IsLoopback(host))
                {
                    throw new ArgumentException("a model server without a key must be on a loopback address", nameof(entry));
                }
            }
            if (entry.Model != null)
            {
                ValidateModel(entry.Model, ModelProviderCatalog.Prefix(ModelProvider.Own), nameof(entry));
            }
            return new SaveAccountAsk(baseSha256, accountId, entry.Provider, entry.Title,
                Kind: "server", Secret: entry.Secret, Address: canonicalAddress, Model: entry.Model);
        }
        // Kind is compared ordinally, so any other string, including "Key" or "SERVER", ends up
        // here.
        throw new ArgumentException("kind must be \"key\", \"server\", or null", nameof(entry));
    }

    /// <summary>
    /// Runs the shape check first, then the prefix rule, which needs "prefix/" plus at least one
    /// more char. For example, with prefix "ab", "ab/x" passes, while "ab/" fails because its
    /// length 3 is not over 3, and "ab-x" fails the StartsWith test. A null prefix skips the prefix
    /// rule.
    /// </summary>
    private static void ValidateModel(string model, string? prefix, string paramName)
    {
        if (!IsModelName(model))
        {
            throw new ArgumentException(
                "model must be 1 to 120 characters of A-Z a-z 0-9 . _ : / - [ ]", paramName);
        }
        if (prefix != null && (!model.StartsWith(prefix + "/", StringComparison.Ordinal) || model.Length <= prefix.Length + 1))
        {
            throw new ArgumentException("model must start with " + prefix + "/ followed by a model name", paramName);
        }
    }

    /// <summary>
    /// A reply with another request id than the sent one, or a shape
    /// outside the contract, is not the answer of this write.
    /// </summary>
    private static bool IsReceiptValid(
        ModelAccountReceipt receipt, Guid requestId, string accountId, bool expectedDeleted)
        => receipt.Ok
           && string.Equals(receipt.RequestId, requestId.ToString("D"), StringComparison.OrdinalIgnoreCase)
           && string.Equals(receipt.Account, accountId, StringComparison.Ordinal)
           && receipt.Deleted == expectedDeleted
           && receipt.Sha256 != null && ShaShape().IsMatch(receipt.Sha256)
           && receipt.Revision != null && RevisionShape().IsMatch(receipt.Revision);

    /// <summary>
    /// The \A and \z anchors cover the whole string, and unlike $, \z does not accept a trailing
    /// newline. Only lowercase hex passes, so an uppercase digest from a caller or in a receipt
    /// fails.
    /// </summary>
    [GeneratedRegex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ShaShape();

    /// <summary>
    /// A receipt revision must be exactly 40 lowercase hex chars, the length of a SHA-1 hex digest.
    /// </summary>
    [GeneratedRegex(@"\A[a-f0-9]{40}\z", RegexOptions.CultureInvariant)]
    private static partial Regex RevisionShape();

    /// <summary>
    /// The account-id shape of the JSON Schema: pattern ^[a-z][a-z0-9-]{1,30}$,
    /// that is 2 to 31 characters, first a-z.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9-]{1,30}\z", RegexOptions.CultureInvariant)]
    private static partial Regex AccountIdShape();

    /// <summary>
    /// Unlike an account id, a provider tag may be a single char and may start with a digit or a
    /// hyphen.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9-]{1,30}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ProviderTagShape();

    /// <summary>
    /// The model name of the backend contract: 1 to 120 characters
    /// A-Z a-z 0-9 . _ : / - [ ]. It may contain a slash prefix.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9._:/\[\]-]{1,120}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ModelNameShape();
}
