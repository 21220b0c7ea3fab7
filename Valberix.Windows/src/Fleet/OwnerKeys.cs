using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Valberix.Core;
using Valberix.Setup.RootJobs;

namespace Valberix.Windows.Fleet;

/// <summary>
/// The owner's key of a fleet this machine holds, one item for it in this machine's data store. When this machine's TPM will not make the key (it is too old to make the P-256 key it is asked for, or there is none), the fleet gets a software key made here instead, and <see cref="TpmCodes"/> and <see cref="SoftwareBecause"/> say why.
/// </summary>
internal sealed partial class OwnerKeys : IOwnerKeyStore
{
    /// <summary>An owner's-key item, held: how its key is gone.</summary>
    internal const int NoSuchKey = unchecked((int)0x80090016);

    /// <summary>An owner's-key item, held: the provider of its way of keeping is not done yet.</summary>
    internal const int DeviceNotReady = unchecked((int)0x80090030);

    [DllImport("tbs.dll", EntryPoint = "Tbsi_GetDeviceInfo")]
    private static extern uint Tbsi_GetDeviceInfo(uint size, [Out] byte[] info);

    /// <summary>A TPM of the 1.2 generation has no key in it that this program can give as a P-256 signing key.</summary>
    internal const uint Tpm12 = 1;

    /// <summary>The provider's codes for having no P-256 signing key to give: the key is made in software.</summary>
    internal static readonly IReadOnlyDictionary<int, string> NoProvider = new Dictionary<int, string>
    {
        [unchecked((int)0xC0000225)] = "STATUS_NOT_FOUND",
        [unchecked((int)0x8009001E)] = "NTE_PROV_DLL_NOT_FOUND",
    };

    /// <summary>The TPM Base Services' codes for there being no TPM to use: the key is made in software.</summary>
    internal static readonly IReadOnlyDictionary<int, string> NoTpm = new Dictionary<int, string>
    {
        [unchecked((int)0x8028400F)] = "TBS_E_TPM_NOT_FOUND",
        [unchecked((int)0x80284010)] = "TBS_E_SERVICE_DISABLED",
    };

    /// <summary>
    /// The locks are static, so two instances working on the same fleet still take turns. There is
    /// one entry for each valid fleet id seen, and entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.Ordinal);

    private readonly ISecretBox              box;
    private readonly string                  provider;
    private readonly Func<string, CngKeyCreationParameters, CngKey> create;
    private readonly Func<(int Code, uint Version)>          tbs;

    /// <summary>
    /// The create and tbs parameters stand in for CngKey.Create and the TPM Base Services call. The
    /// defaults make a P-256 key in the named provider.
    /// </summary>
    public OwnerKeys(ISecretBox box, string provider = "Microsoft Platform Crypto Provider", Func<string, CngKeyCreationParameters, CngKey>? create = null, Func<(int Code, uint Version)>? tbs = null)
    {
        this.box      = box;
        this.provider = provider;
        this.create   = create ?? ((name, parameters) => CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters));
        this.tbs      = tbs    ?? TbsCode;
    }

    /// <summary>Why this machine's TPM did not make the key: the provider's hresult, the TPM Base Services' code and the version of its device.</summary>
    public (int Cng, int Tbs, uint Version)? TpmCodes { get; private set; }

    /// <summary>The code for which the key was made in software: the provider's (<see cref="NoProvider"/>, or a 1.2 TPM's <see cref="Tpm12"/> case) or the TPM Base Services' (<see cref="NoTpm"/>), zero where the platform has no CNG; none when the TPM made the key.</summary>
    public int? SoftwareBecause { get; private set; }

    /// <summary>The name that the key is kept under at this machine: `owner-key/&lt;the fleet's id&gt;`.</summary>
    public static string Name(string fleet)
    {
        // \A and \z match exactly sixteen lowercase hex digits, so a trailing newline or an
        // uppercase id is rejected.
        if (!FleetId().IsMatch(fleet)) throw new ArgumentException("not a fleet's id", nameof(fleet));
        return "owner-key/" + fleet;
    }

    /// <summary>The item's value, decoded: what it holds and the key it gives. <see cref="OwnerKeyState.None"/> when the item does not hold a value of the name.</summary>
    public OwnerKeyLookup Key(string fleet)
    {
        var name = Name(fleet);
        lock (Locks.GetOrAdd(fleet, _ => new object()))
        {
            byte[]? raw;
            try
            {
                raw = box.Read(name);
            }
            catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
            {
                // A value that cannot be read is Unavailable, not None, so callers do not treat it
                // as room for a new key.
                return new(OwnerKeyState.Unavailable, Code: exception.HResult, Why: "the box's value does not open");
            }
            if (raw is null) return new(OwnerKeyState.None);
            try
            {
                // Parse returns null for any value that is not exactly the three lines that Record
                // writes.
                if (Parse(raw) is not { } record) return new(OwnerKeyState.Unavailable, Why: "the box's value is not an owner key's");
                try { return record.Kind == InTpm ? OpenTpm(record.Held, record.Public) : OpenSoftware(record.Held, record.Public); }
                finally { CryptographicOperations.ZeroMemory(record.Held); }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(raw);
            }
        }
    }

    /// <summary>This machine's key of the fleet, made and kept. An existing value is not replaced: the call throws.
    /// When this machine's TPM will not make a key, one is made in software: the TPM's reasons on <see cref="TpmCodes"/>, and <see cref="SoftwareBecause"/> says why.</summary>
    public IOwnerKey Make(string fleet)
    {
        var name = Name(fleet);
        lock (Locks.GetOrAdd(fleet, _ => new object()))
        {
            bool held;
            try
            {
                var raw = box.Read(name);
                held = raw is not null;
                if (raw is not null) CryptographicOperations.ZeroMemory(raw);
            }
            catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
            {
                // A value that cannot be read counts as held, so Make never writes over a key that
                // is kept but cannot be opened now.
                held = true;
            }
            if (held) throw new InvalidOperationException("this PC holds a value for the owner key of this fleet: no new key is made");
            // These are instance state, so they are cleared first. Otherwise an earlier fleet's
            // reasons would stay on a TPM-made key.
            SoftwareBecause = null;
            TpmCodes        = null;
            // The random suffix gives each attempt a new name, e.g. "Valberix owner key
            // 0123456789abcdef 1a2b3c4d". A key left behind by an earlier attempt then cannot
            // clash with this one.
            var tpmName = "Valberix owner key " + fleet + " " + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            CngKey? made = null;
            try
            {
                made = create(tpmName, new CngKeyCreationParameters
                {
                    Provider            = new CngProvider(provider),
                    KeyUsage            = CngKeyUsages.Signing,
                    ExportPolicy        = CngExportPolicies.None,
                    UIPolicy            = new CngUIPolicy(CngUIProtectionLevels.None),
                });
            }
            catch (CryptographicException exception)
            {
                // TpmCodes is recorded even when the failure is rethrown, so the caller can see
                // it.
                var (tbsCode, version) = tbs();
                TpmCodes = (exception.HResult, tbsCode, version);
                SoftwareBecause = GivesNoKey(exception.HResult, tbsCode, version);
                // Only the failures that GivesNoKey lists fall back to software. Any other
                // provider error ends Make.
                if (SoftwareBecause is null) throw;
            }
            catch (PlatformNotSupportedException)
            {
                // Zero means there is no CNG at all, and there are no TPM codes.
                SoftwareBecause = 0;
            }
            IOwnerKey result;
            byte[] value;
            if (made is not null)
            {
                TpmOwnerKey? key = null;
                try
                {
                    key    = new(made);
                    value  = Record(InTpm, Encoding.UTF8.GetBytes(tpmName), key.PublicKey);
                    result = key;
                }
                catch
                {
                    key?.Dispose();
                    // Delete reopens the key by name, so a key whose record could not be built
                    // does not stay in the TPM.
                    Delete(tpmName);
                    made.Dispose();
                    throw;
                }
            }
            else
            {
                using var software = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                var parameters = software.ExportParameters(true);
                // 32 bytes of D encode to 44 Base64 characters, one of them padding.
                var encoded    = new byte[Base64.GetMaxEncodedToUtf8Length(32)];
                try
                {
                    var point = Point(parameters);
                    var key   = SoftwareOwnerKey.Import(parameters.D!, point);
                    if (Base64.EncodeToUtf8(parameters.D!, encoded, out _, out var length, true) != OperationStatus.Done)
                    {
                        key.Dispose();
                        throw new CryptographicException("the software key was not written");
                    }
                    value  = Record(InSoftware, encoded.AsSpan(..length).ToArray(), point);
                    result = key;
                }
                finally
                {
                    // D is cleared on both paths. On success SoftwareOwnerKey already holds what
                    // it needs.
                    CryptographicOperations.ZeroMemory(parameters.D!);
                    CryptographicOperations.ZeroMemory(encoded);
                }
            }
            bool written;
            try
            {
                // The record is written only if no value exists. A false result means another
                // writer got there first.
                written = box.WriteNew(name, value);
            }
            catch
            {
                // On any failure to keep the record, the key just made is undone, so no TPM key is
                // left without an item.
                Unkeep(result);
                throw;
            }
            finally
            {
                // The value holds the TPM name or the private key, so it is cleared whether or not
                // it was written.
                CryptographicOperations.ZeroMemory(value);
            }
            if (!written)
            {
                Unkeep(result);
                throw new InvalidOperationException("another start made the owner key of this fleet first: this one keeps none");
            }
            return result;
        }
    }

    /// <summary>This held one's way of deleting the key that it holds in the TPM — none for a software one, which is forgotten with the item that keeps it.</summary>
    private void Unkeep(IOwnerKey made)
    {
        // A software key lives only in the item, so disposing it is enough.
        if (made is TpmOwnerKey key) Delete(key.Name);
        (made as IDisposable)?.Dispose();
    }

    /// <summary>The key's item (`owner-key/&lt;the fleet's id&gt;`): forgotten at this machine, the TPM key with it when the item keeps one there.</summary>
    public void Remove(string fleet)
    {
        var name = Name(fleet);
        lock (Locks.GetOrAdd(fleet, _ => new object()))
        {
            (string Kind, byte[] Held, string Public)? held = null;
            try
            {
                var raw = box.Read(name);
                if (raw is not null)
                {
                    // A value that fails to read or parse is still removed, but its TPM key cannot
                    // be found and stays in the TPM.
                    held = Parse(raw);
                    CryptographicOperations.ZeroMemory(raw);
                }
            }
            catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
            {
            }
            try
            {
                // The item goes first. Delete ignores its own failures, so a TPM that is gone or
                // cleared does not keep the item alive.
                box.Remove(name);
                if (held is { Kind: InTpm } record) Delete(Encoding.UTF8.GetString(record.Held));
            }
            finally
            {
                if (held is not null) CryptographicOperations.ZeroMemory(held.Value.Held);
            }
        }
    }

    /// <summary>The two coordinates of a P-256 public key in <see cref="ECParameters.Q"/> in the one shape that this program keeps and sends: the first byte a 4, then the 32 bytes of the X coordinate, the 32 bytes of the Y coordinate, in Base64.</summary>
    internal static string Point(ECParameters parameters)
    {
        // 1 + 32 + 32 = 65 bytes, which encode to 88 Base64 characters. A coordinate longer than
        // 32 bytes throws on CopyTo.
        var value = new byte[65];
        value[0] = 4;
        parameters.Q.X!.CopyTo(value, 1);
        parameters.Q.Y!.CopyTo(value, 33);
        return Convert.ToBase64String(value);
    }

    /// <summary>Opens the TPM's key of the held name and checks its public half against the one the item holds.</summary>
    private OwnerKeyLookup OpenTpm(byte[] held, string publicKey)
    {
        var name = Encoding.UTF8.GetString(held);
        CngKey? key = null;
        try
        {
            // Silent stops the provider from showing any prompt.
            key = CngKey.Open(name, new CngProvider(provider), CngKeyOpenOptions.Silent);
        }
        catch (CryptographicException exception) when (exception.HResult == NoSuchKey)
        {
            // This is the only case reported as Gone: the provider says the name is unknown.
            return new(OwnerKeyState.Gone, Code: exception.HResult, Why: "the provider says that it has no key of the name that the box holds");
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
        {
            return new(OwnerKeyState.Unavailable, Code: exception.HResult, Why: "the TPM does not give the key now");
        }
        var tpm = new TpmOwnerKey(key);
        try
        {
            // Reading PublicKey can itself fail when the TPM does not answer, hence the catch that
            // follows.
            if (tpm.PublicKey == publicKey) return new(OwnerKeyState.Held, tpm);
        }
        catch (CryptographicException exception)
        {
            tpm.Dispose();
            return new(OwnerKeyState.Unavailable, Code: exception.HResult, Why: "the TPM does not give the key now");
        }
        // A key with a different public half is left in the TPM untouched, and the state stays
        // Unavailable, not Gone.
        tpm.Dispose();
        return new(OwnerKeyState.Unavailable, Why: "the TPM's key of that name has another public half than the box holds");
    }

    private static OwnerKeyLookup OpenSoftware(byte[] held, string publicKey)
    {
        // For 44 characters this buffer is 33 bytes, so count must be checked to be exactly 32.
        var encoded = new byte[Base64.GetMaxDecodedFromUtf8Length(held.Length)];
        try
        {
            if (Base64.DecodeFromUtf8(held, encoded, out _, out var count) != OperationStatus.Done || count != 32) return new(OwnerKeyState.Unavailable, Why: "the box's value is not an owner key's");
            var key = SoftwareOwnerKey.Import(encoded.AsSpan(0, 32), publicKey);
            if (key.PublicKey == publicKey) return new(OwnerKeyState.Held, key);
            key.Dispose();
            return new(OwnerKeyState.Unavailable, Why: "the box's software key has another public half than the box holds");
        }
        catch (CryptographicException exception)
        {
            return new(OwnerKeyState.Unavailable, Code: exception.HResult, Why: "the box's value is not an owner key's");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encoded);
        }
    }

    /// <summary>The value as the item holds it: the kind of the key, the way of keeping it (the TPM's name of its key in UTF-8, or the software key in Base64), and the public key, one to a line, the kind first. The held bytes are cleared.</summary>
    private static byte[] Record(string kind, byte[] held, string publicKey)
    {
        // The result is "kind\nheld\npublic\n", e.g. "tpm\nValberix owner key …\n<88 chars>\n".
        // Held must not contain a newline. Hex names and Base64 never do.
        try
        {
            var head = Encoding.UTF8.GetBytes(kind + "\n");
            var foot = Encoding.UTF8.GetBytes("\n" + publicKey + "\n");
            var value = new byte[head.Length + held.Length + foot.Length];
            head.CopyTo(value, 0);
            held.CopyTo(value, head.Length);
            foot.CopyTo(value, head.Length + held.Length);
            return value;
        }
        finally
        {
            // The caller's held array is always cleared, even when copying fails.
            CryptographicOperations.ZeroMemory(held);
        }
    }

    private static (string Kind, byte[] Held, string Public)? Parse(byte[] raw)
    {
        var value = raw.AsSpan();
        var kind = value.IndexOf((byte)'\n');
        if (kind < 0) return null;
        var rest = value[(kind + 1)..];
        var end = rest.IndexOf((byte)'\n');
        // An empty held line is rejected.
        if (end <= 0) return null;
        var after = rest[(end + 1)..];
        var tail = after.IndexOf((byte)'\n');
        // The public key line must end in the one final newline, with no other byte after it.
        if (tail < 0 || tail != after.Length - 1) return null;
        var first = Encoding.UTF8.GetString(value[..kind]);
        var second = Encoding.UTF8.GetString(after[..tail]);
        // The kind must be one of the two known names, and the public key must be one that
        // P256.Point accepts.
        if ((first != InTpm && first != InSoftware) || P256.Point(second) is null) return null;
        return (first, rest[..end].ToArray(), second);
    }

    private const string InTpm      = "tpm";
    private const string InSoftware = "software";

    private void Delete(string tpmName)
    {
        try
        {
            using var key = CngKey.Open(tpmName, new CngProvider(provider), CngKeyOpenOptions.Silent);
            key.Delete();
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
        {
        }
    }

    /// <summary>This machine's TPM Base Services' code, with the version of its TPM device.</summary>
    private static (int Code, uint Version) TbsCode()
    {
        var info = new byte[16];
        try
        {
            var result = Tbsi_GetDeviceInfo(16, info);
            // The version is read from bytes 4 to 7 of the device info, and only when the call
            // returned zero. Otherwise it is zero.
            return ((int)result, result == 0 ? BitConverter.ToUInt32(info, 4) : 0);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // A missing tbs.dll or entry point is reported as TBS_E_TPM_NOT_FOUND, so GivesNoKey
            // treats it as having no TPM.
            return (unchecked((int)0x8028400F), 0);
        }
    }

    /// <summary>The code for which the key is made in software, or none when the provider's failure is not one of those: the provider's code when it has no P-256 key to give, the TPM Base Services' when there is no TPM to use, the provider's when the TPM is of version 1.2.</summary>
    internal static int? GivesNoKey(int cng, int tbs, uint version)
    {
        // The checks run in order. For example, cng DeviceNotReady with tbs TBS_E_TPM_NOT_FOUND
        // returns the TBS code. A working TBS reporting version 1 returns the provider's code.
        if (NoProvider.ContainsKey(cng)) return cng;
        if (cng == DeviceNotReady && NoTpm.ContainsKey(tbs)) return tbs;
        if (tbs == 0 && version == Tpm12) return cng;
        return null;
    }

    [GeneratedRegex(@"\A[0-9a-f]{16}\z", RegexOptions.CultureInvariant)]
    private static partial Regex FleetId();

    OwnerKeyLook IOwnerKeyStore.Look(string fleet)
    {
        // Unavailable maps to NotDone, so the caller sees that the key may come back.
        var look = Key(fleet);
        return look.State switch
        {
            OwnerKeyState.Held        => new(OwnerKeyFound.Held, look.Key),
            OwnerKeyState.None        => new(OwnerKeyFound.None),
            OwnerKeyState.Gone        => new(OwnerKeyFound.Gone, Code: look.Code, Why: look.Why),
            _                         => new(OwnerKeyFound.NotNow, Code: look.Code, Why: look.Why),
        };
    }
}
