/*
 * Verifies a file's Authenticode signature through WinVerifyTrust, then requires that the signing
 * certificate has the expected SHA-256 hash. WinVerifyTrustFile marshals the file info into
 * unmanaged memory and runs a verify action followed by a close action on the same data. It frees
 * that memory whatever the outcome.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NorvoLio.UpdateSecurity;

/// <summary>
/// Checks a downloaded installer with WinVerifyTrust, then pins the signing certificate by its
/// SHA-256.
/// </summary>
public static class AuthenticodeSignature
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static void Verify(string path, string expectedSignerSha256)
    {
        // Any nonzero result throws before the signer is read, whether the file is unsigned, the
        // signature is broken, or a chain or revocation check failed.
        if (WinVerifyTrustFile(path) != 0)
        {
            throw new InvalidDataException("更新ファイルの署名を検証できません。");
        }

        // The signer of the signature that WinVerifyTrust has just checked; no loader replaces this call.
#pragma warning disable SYSLIB0057
        using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
        // The pin comparison ignores case, so the expected hash matches in either upper or lower
        // hex.
        if (!string.Equals(signer.GetCertHashString(HashAlgorithmName.SHA256), expectedSignerSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("更新ファイルの署名者が一致しません。");
        }
    }

    private static int WinVerifyTrustFile(string path)
    {
        // The Size fields tell the API how large each structure is as marshalled here.
        var fileInfo = new WintrustFileInfo
        {
            Size = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            FilePath = path
        };
        // The file info must sit in unmanaged memory, because WintrustData holds only a pointer to
        // it.
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, filePointer, false);
            var data = new WintrustData
            {
                Size = (uint)Marshal.SizeOf<WintrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                RevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = filePointer,
                StateAction = 1 // WTD_STATEACTION_VERIFY
            };
            var action = GenericVerifyV2;
            var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // The verify call leaves state in StateData, which the close action releases. The
            // first result is the one returned, because only it reports the verification.
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return result;
        }
        finally
        {
            // DestroyStructure frees the path string that StructureToPtr marshalled, before the
            // block itself is freed.
            Marshal.DestroyStructure<WintrustFileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WintrustData data);

    /// <summary>
    /// Field order and types follow the native layout, so these fields must not be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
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
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }
}
