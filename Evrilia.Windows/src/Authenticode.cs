using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Evrilia.Windows;

/// <summary>
/// Authenticode checks against the publisher that signed this process.
///
/// WinVerifyTrust validates the file's signature against the machine's trusted roots. The path is passed as an
/// HGlobal unicode string in WINTRUST_FILE_INFO, and StateAction goes from VERIFY to CLOSE because the verify
/// call allocates state that the close call frees.
/// </summary>
public static partial class Authenticode
{
    #region P/Invoke

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct WintrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public WintrustFileInfo* File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct WintrustFileInfo
    {
        public uint Size;
        public nint FilePath;
        public nint File;
        public nint KnownSubject;
    }

    [LibraryImport("wintrust.dll")]
    private static unsafe partial int WinVerifyTrust(nint window, in Guid action, WintrustData* data);

    #endregion P/Invoke

    /// <summary>Does the OS consider this exact file validly signed?</summary>
    public static unsafe bool IsTrusted(string path)
    {
        var p = Marshal.StringToHGlobalUni(path);
        try
        {
            var info = new WintrustFileInfo { Size = (uint)sizeof(WintrustFileInfo), FilePath = p };
            var data = new WintrustData
            {
                Size = (uint)sizeof(WintrustData),
                UiChoice = 2, // WTD_UI_NONE: a background update path must never summon a dialog
                RevocationChecks = 0, // WTD_REVOKE_NONE
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = &info,
                StateAction = 1, // WTD_STATEACTION_VERIFY
                ProvFlags = 0x80, // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            // Any non-zero result, including a missing or unsigned file, counts as untrusted; only
            // zero passes.
            var result = WinVerifyTrust(-1, in GenericVerifyV2, &data);
            // The close call must run after every verify, whatever its result, or the state
            // WinVerifyTrust allocated in StateData leaks.
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(-1, in GenericVerifyV2, &data);
            return result == 0;
        }
        finally
        {
            // The HGlobal path string must outlive both WinVerifyTrust calls, so it is freed only
            // here.
            Marshal.FreeHGlobal(p);
        }
    }

    /// <summary>
    /// The Subject of the leaf certificate <paramref name="path"/> is signed by, or null if it carries none.
    ///
    /// X509Certificate.CreateFromSignedFile reads the embedded signature; the subject is copied out before the
    /// certificate is disposed.
    /// </summary>
    public static string Signer(string path)
    {
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return cert.Subject;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Is <paramref name="path"/> validly signed under the very publisher that signed this process?
    ///
    /// Null means this process carries no signature of its own to compare against, which is a dev build; callers
    /// take that as not-applicable rather than as a verdict.
    /// </summary>
    public static bool? SamePublisherAsSelf(string path)
    {
        // A process with no path, or an unsigned one, yields null here rather than false.
        var me = Environment.ProcessPath is { } p ? Signer(p) : null;
        // The trust check runs first and short-circuits, so an untrusted file never has its signer
        // read. Subjects are compared with ordinal equality, so identical text is required.
        return me == null ? null : IsTrusted(path) && Signer(path) == me;
    }
}
