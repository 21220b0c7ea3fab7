/*
 * Checks Authenticode signatures through Windows' WinVerifyTrust and judges an unpacked build by
 * them. Refusal takes the running executable's own signature as the reference, passes the
 * candidate app's signature to PublisherPolicy, then signs off each other Valberix exe or dll in
 * the build the same way, stopping at the first refusal. SignedBy checks an already open file by
 * its handle. The private Authenticode class makes the native calls: it verifies with revocation
 * checks, retries without them only when revocation itself could not be checked, and copies the
 * leaf and root certificates out before it closes the WinTrust state.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Valberix.Install;

/// <summary>Windows' Authenticode check of a file, and the publisher's refusal of a build built on it.
/// Off Windows no signature is found valid, so every rule that rests on one refuses.</summary>
public static class Publisher
{
    /// <summary>The file's signature when Windows (WinVerifyTrust) finds it valid; otherwise null.</summary>
    public static VerifiedSignature? ValidSignature(string exePath) =>
        OperatingSystem.IsWindows() ? Authenticode.Verify(Path.GetFullPath(exePath), IntPtr.Zero) : null;

    /// <summary>Meets the signature of an unpacked build's app against the running build's own, then
    /// every other file of the program's own (Valberix*.exe, Valberix*.dll) in the build the same way.
    /// Null when all pass; <paramref name="checkedFiles"/> counts the files met against the reference.</summary>
    public static string? Refusal(string unpackedFolder, VerifiedSignature candidate, out int checkedFiles)
    {
        // The out count must be set before any return, so an early refusal still reports how far
        // the check went.
        checkedFiles = 0;
        using VerifiedSignature? running = Environment.ProcessPath is { } self ? ValidSignature(self) : null;
        // Without a valid signature on the running build there is no reference to compare with, so
        // every candidate is refused.
        if (running is null)
        {
            return "cannot be verified because this build carries no signature that Windows finds valid";
        }
        // The candidate app counts as the first file checked; an app with two more Valberix dlls
        // that all pass ends with 3.
        checkedFiles++;
        if (PublisherPolicy.RefusalReason(candidate, running) is { } refusal)
        {
            return refusal;
        }
        string app = Path.GetFullPath(Path.Combine(unpackedFolder, InstallFolder.AppName));
        // Subfolders are searched too, so a Valberix dll nested anywhere in the build is held to
        // the same publisher.
        foreach (string file in Directory.EnumerateFiles(unpackedFolder, "Valberix*", SearchOption.AllDirectories))
        {
            // Only exe and dll files are checked, and the app itself is skipped because its
            // signature was already met as the candidate; both paths are full and compared
            // case-insensitively, as Windows names are.
            if (!(file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                || string.Equals(Path.GetFullPath(file), app, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string name = Path.GetRelativePath(unpackedFolder, file);
            using VerifiedSignature? signature = ValidSignature(file);
            // The count includes the failing file, so a refusal tells how many files were reached.
            checkedFiles++;
            if (signature is null)
            {
                return $"its {name} carries no signature that Windows finds valid";
            }
            if (PublisherPolicy.RefusalReason(signature, running) is { } fileRefusal)
            {
                return $"its {name} {fileRefusal}";
            }
        }
        return null;
    }

    /// <summary>Whether the open file carries a signature Windows finds valid, whose leaf names
    /// exactly this organisation and country (<see cref="PublisherPolicy.Names"/>).</summary>
    public static bool SignedBy(Stream file, string organisation, string country)
    {
        // Only a FileStream carries the OS handle that Verify needs.
        if (file is not FileStream held)
        {
            throw new ArgumentException("A signature is checked on an open file.", nameof(file));
        }
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        // The held handle is checked, so the file cannot be swapped under its name.
        using VerifiedSignature? signature = Authenticode.Verify(held.Name, held.SafeFileHandle.DangerousGetHandle());
        return signature is not null && PublisherPolicy.Names(signature.Leaf, organisation, country);
    }

    [SupportedOSPlatform("windows")]
    private static class Authenticode
    {
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint UiNone = 2, RevokeNone = 0, RevokeWholeChain = 1, ChoiceFile = 1;
        private const uint StateVerify = 1, StateClose = 2, RevocationCheckNone = 0x10, RevocationCheckChain = 0x40;
        private const int RevocationFailure = unchecked((int)0x800B010E), RevocationOffline = unchecked((int)0x80092013),
            NoRevocationCheck = unchecked((int)0x80092012);

        /// <summary>Verifies with whole-chain revocation; where revocation could not be checked at all
        /// (offline), once more without it, and then says so. A revoked or invalid one is null.</summary>
        public static VerifiedSignature? Verify(string path, IntPtr handle)
        {
            // Verification first checks revocation across the whole chain.
            VerifiedSignature? signature = Verify(path, handle, revocation: true, out int result);
            // Only the three results meaning revocation could not be checked lead to a retry; any
            // other failure stays null, and a retry's signature records that revocation was not
            // checked.
            if (result is RevocationFailure or RevocationOffline or NoRevocationCheck)
            {
                signature = Verify(path, handle, revocation: false, out _);
            }
            return signature;
        }

        private static VerifiedSignature? Verify(string path, IntPtr handle, bool revocation, out int result)
        {
            // The path is handed to native code as an unmanaged UTF-16 string and freed in finally
            // whatever happens.
            IntPtr name = Marshal.StringToHGlobalUni(path);
            IntPtr fileInfo = IntPtr.Zero;
            var data = new WintrustData();
            Guid action = GenericVerifyV2;
            try
            {
                var file = new WintrustFileInfo
                {
                    Size = (uint)Marshal.SizeOf<WintrustFileInfo>(), FilePath = name, File = handle,
                };
                // fileInfo stays zero until allocated, so finally frees it only when it exists.
                fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
                // The block is freshly allocated, so there is no old structure to release first.
                Marshal.StructureToPtr(file, fileInfo, false);
                data = new WintrustData
                {
                    Size = (uint)Marshal.SizeOf<WintrustData>(),
                    UiChoice = UiNone,
                    RevocationChecks = revocation ? RevokeWholeChain : RevokeNone,
                    UnionChoice = ChoiceFile,
                    File = fileInfo,
                    StateAction = StateVerify,
                    ProviderFlags = revocation ? RevocationCheckChain : RevocationCheckNone,
                };
                result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                // Read runs before finally closes the state, because the signer and chain it reads
                // live inside that state.
                return result == 0 ? Read(data.StateData, revocation) : null;
            }
            finally
            {
                // A StateVerify call leaves provider state open whether or not it trusted the
                // file; a second call with StateClose releases it.
                if (data.StateData != IntPtr.Zero)
                {
                    data.StateAction = StateClose;
                    WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                }
                if (fileInfo != IntPtr.Zero) Marshal.FreeHGlobal(fileInfo);
                Marshal.FreeHGlobal(name);
            }
        }

        // The first signer's chain, copied out before the state is closed, and its timestamp.
        private static VerifiedSignature? Read(IntPtr state, bool revocation)
        {
            IntPtr provider = WTHelperProvDataFromStateData(state);
            // Asks for the first signer (index 0), not a countersigner.
            IntPtr signerPointer = provider == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            if (signerPointer == IntPtr.Zero) return null;
            var signer = Marshal.PtrToStructure<ProviderSigner>(signerPointer);
            if (signer.ChainContext == IntPtr.Zero) return null;
            // A timestamp counts only when there is a countersigner and the first one carries no
            // error.
            bool timestamp = signer.CounterSigners > 0
                && Marshal.PtrToStructure<ProviderSigner>(signer.CounterSignersArray).Error == 0;
            // The chain is disposed when Read returns, which is why the certificates are loaded
            // again from their raw bytes.
            using var chain = new X509Chain(signer.ChainContext);
            int length = chain.ChainElements.Count;
            if (length == 0) return null;
            // Element 0 is the leaf and the last element is the root.
            X509Certificate2 leaf = X509CertificateLoader.LoadCertificate(chain.ChainElements[0].Certificate.RawData);
            X509Certificate2 root = X509CertificateLoader.LoadCertificate(chain.ChainElements[length - 1].Certificate.RawData);
            return new VerifiedSignature(leaf, root, length, revocation, timestamp);
        }

        /// <summary>
        /// ExactSpelling makes the import bind the name as written, without looking for A or W
        /// variants.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WintrustData data);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain(
            IntPtr provider, uint signerIndex, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

        // WINTRUST_FILE_INFO
        [StructLayout(LayoutKind.Sequential)]
        private struct WintrustFileInfo
        {
            /// <summary>
            /// Field order and sizes must match the native structure; Size is set from the
            /// marshalled size so WinTrust can tell which layout it got.
            /// </summary>
            public uint Size;
            public IntPtr FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        // WINTRUST_DATA
        [StructLayout(LayoutKind.Sequential)]
        private struct WintrustData
        {
            public uint Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr File;
            public uint StateAction;
            /// <summary>
            /// WinVerifyTrust writes the state handle here on StateVerify, and the close call must
            /// pass it back.
            /// </summary>
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        // CRYPT_PROVIDER_SGNR
        [StructLayout(LayoutKind.Sequential)]
        private struct ProviderSigner
        {
            public uint Size;
            public uint VerifyAsOfLow;
            public uint VerifyAsOfHigh;
            public uint CertChainCount;
            public IntPtr CertChain;
            public uint SignerType;
            public IntPtr Signer;
            public uint Error;
            public uint CounterSigners;
            /// <summary>
            /// Points to an array of the same signer structure; only its first element is read.
            /// </summary>
            public IntPtr CounterSignersArray;
            public IntPtr ChainContext;
        }
    }
}
