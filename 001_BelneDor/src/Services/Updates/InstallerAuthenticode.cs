/*
 * Checks an installer file's Authenticode signature with the Windows WinVerifyTrust call and
 * reports a status, the raw native result and, when the signature verifies, the SHA-256 hash of
 * the signing certificate. Verify resolves the path, rejects reparse points, requires the file to
 * exist, and copies the file and trust descriptors into unmanaged memory before the native call. A
 * verify call opens native state that is closed by a second call in the finally block, which also
 * frees both allocations. A no-signature result maps to NotSigned and any other nonzero result to
 * Invalid. A zero result leads to reading the signer certificate. On non-Windows systems the
 * method throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Updates;

/// <summary>
/// PublisherSha256 is non-null only when Status is Valid.
/// </summary>
public sealed record AuthenticodeInstallerResult(
    AuthenticodeInstallerStatus Status,
    string? PublisherSha256,
    int NativeStatus);

public sealed class WindowsAuthenticodeInstallerVerifier : IAuthenticodeInstallerVerifier
{
    private const int TrustENoSignature = unchecked((int)0x800B0100);
    /// <summary>
    /// A verify call leaves state open in StateData, and a second call with the close action
    /// releases it.
    /// </summary>
    private const uint StateActionVerify = 0x00000001;
    private const uint StateActionClose = 0x00000002;

    // WINTRUST_ACTION_GENERIC_VERIFY_V2
    private static readonly Guid GenericVerifyV2 = new(
        0x00AAC56B,
        0xCD44,
        0x11D0,
        0x8C,
        0xC2,
        0x00,
        0xC0,
        0x4F,
        0xC2,
        0x95,
        0xEE);

    /// <summary>
    /// Field order and types must match the native structure because it is marshalled sequentially.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    public AuthenticodeInstallerResult Verify(string installerPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Authenticode verification requires Windows.");
        }

        var fullPath = Path.GetFullPath(installerPath);
        LibraryPathPolicy.RejectExistingReparsePoints(fullPath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The installer was not found.", fullPath);
        }

        var fileInfo = new WinTrustFileInfo
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>()
        };
        // Starts zeroed so that the finally block finds StateData empty if anything throws before
        // the verify call.
        var data = new WinTrustData();
        var pathPointer = IntPtr.Zero;
        var filePointer = IntPtr.Zero;
        int nativeStatus;
        try
        {
            pathPointer = Marshal.StringToCoTaskMemUni(fullPath);
            fileInfo.FilePath = pathPointer;
            // The unmanaged copy holds a pointer to the path buffer, so both allocations must stay
            // alive until the close call has run.
            filePointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, filePointer, false);

            data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = /*WTD_UI_NONE*/ 2,
                RevocationChecks = /*WTD_REVOKE_WHOLECHAIN*/ 1,
                UnionChoice = /*WTD_CHOICE_FILE*/ 1,
                FileInfo = filePointer,
                StateAction = StateActionVerify,
                ProviderFlags = /*WTD_REVOCATION_CHECK_CHAIN|WTD_NO_POLICY_USAGE_FLAG*/ 0x00000040 | 0x00000004,
                UiContext = /*WTD_UICONTEXT_EXECUTE*/ 0
            };
            // The struct is passed by ref so that the native side can write StateData back for the
            // close call.
            nativeStatus = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
        }
        finally
        {
            // The close call is skipped when no state was opened, for example when the first
            // allocation fails.
            if (data.StateData != IntPtr.Zero)
            {
                data.StateAction = StateActionClose;
                _ = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            }
            if (filePointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(filePointer);
            }
            if (pathPointer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pathPointer);
            }
        }

        // For example, a file with no signature returns NotSigned, and a revoked or tampered one
        // returns Invalid; neither result gets a publisher hash.
        if (nativeStatus == TrustENoSignature)
        {
            return new AuthenticodeInstallerResult(AuthenticodeInstallerStatus.NotSigned, null, nativeStatus);
        }
        if (nativeStatus != 0)
        {
            return new AuthenticodeInstallerResult(AuthenticodeInstallerStatus.Invalid, null, nativeStatus);
        }

        try
        {
            // Reached only when the native result is zero.
            using var unsignedCertificate = X509Certificate.CreateFromSignedFile(fullPath);
            using var certificate = new X509Certificate2(unsignedCertificate);
            // Lowercase hex, so SecureInstallerHandoff can compare it ordinally with a pin written
            // in the same form.
            var publisher = certificate.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant();
            return new AuthenticodeInstallerResult(AuthenticodeInstallerStatus.Valid, publisher, nativeStatus);
        }
        catch (CryptographicException)
        {
            // Keeps the zero native status, so callers can tell this failure apart from a native
            // rejection.
            return new AuthenticodeInstallerResult(AuthenticodeInstallerStatus.Invalid, null, nativeStatus);
        }
    }
}
