/*
 * Decides whether an installer file is signed by one pinned publisher. Verify rejects non-Windows
 * hosts, missing files and blank expectations, asks WinVerifyTrust to validate the Authenticode
 * signature, and only then reads the signer certificate and compares its subject and thumbprint.
 * The result carries the signer subject whenever a certificate was read, even when it did not
 * match.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CharitySync.Services;

internal sealed record WindowsInstallerTrustResult(bool Trusted, string? Publisher = null);

/// <summary>
/// Requires a valid Authenticode signature whose subject and SHA-1 thumbprint match
/// the pinned publisher certificate.
/// </summary>
internal static class WindowsInstallerTrustVerifier
{
    /// <summary>
    /// Action identifier handed to WinVerifyTrust on every signature check.
    /// </summary>
    private static readonly Guid GenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>Verifies an Authenticode-signed Windows installer against the pinned signer.</summary>
    internal static WindowsInstallerTrustResult Verify(
        string path,
        string expectedPublisherSubject,
        string expectedCertificateThumbprint)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path)
            || string.IsNullOrWhiteSpace(expectedPublisherSubject)
            || string.IsNullOrWhiteSpace(expectedCertificateThumbprint))
        {
            return new WindowsInstallerTrustResult(false, null);
        }

        if (!HasValidAuthenticodeSignature(path))
        {
            return new WindowsInstallerTrustResult(false, null);
        }

        // CreateFromSignedFile throws CryptographicException when no signer certificate can be
        // read, which maps to an untrusted result with no publisher.
        try
        {
            using var signedFile = X509Certificate.CreateFromSignedFile(path);
            using var certificate = new X509Certificate2(signedFile);
            return IsExpectedSigner(
                    certificate, expectedPublisherSubject, expectedCertificateThumbprint)
                ? new WindowsInstallerTrustResult(true, certificate.Subject)
                : new WindowsInstallerTrustResult(false, certificate.Subject);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return new WindowsInstallerTrustResult(false, null);
        }
    }

    internal static bool IsExpectedSigner(
        X509Certificate2 certificate,
        string expectedPublisherSubject,
        string expectedCertificateThumbprint)
    {
        // Both thumbprints are reduced to uppercase hex digits before comparing, so "ab:cd 12"
        // becomes ABCD12. A pinned value with no hex digits becomes empty and never matches.
        // Subjects are compared after trimming, ignoring case.
        var expected = NormalizeThumbprint(expectedCertificateThumbprint);
        return !string.IsNullOrWhiteSpace(expected)
            && string.Equals(certificate.Subject.Trim(), expectedPublisherSubject.Trim(),
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                NormalizeThumbprint(certificate.Thumbprint), expected,
                StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeThumbprint(string? value)
        => new((value ?? string.Empty).Where(Uri.IsHexDigit)
            .Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Builds the native trust structures in unmanaged memory and treats a return value of 0 from
    /// WinVerifyTrust as a verified signature. The finally block frees whatever was allocated,
    /// skipping pointers that are still zero.
    /// </summary>
    private static bool HasValidAuthenticodeSignature(string path)
    {
        var filePath = IntPtr.Zero;
        var fileInfo = IntPtr.Zero;
        var trustData = IntPtr.Zero;
        try
        {
            filePath = Marshal.StringToCoTaskMemUni(path);
            var file = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePath
            };
            fileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            // The block is freshly allocated and holds no earlier structure, so nothing is
            // released before copying.
            Marshal.StructureToPtr(file, fileInfo, false);

            // Flag values for the call: no UI prompt, the file member of the union, no state to
            // close afterwards, and the revocation settings named here.
            const uint WTD_UI_NONE = 2;
            const uint WTD_REVOKE_NONE = 0;
            const uint WTD_CHOICE_FILE = 1;
            const uint WTD_STATEACTION_IGNORE = 0;
            const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;
            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = WTD_UI_NONE,
                RevocationChecks = WTD_REVOKE_NONE,
                UnionChoice = WTD_CHOICE_FILE,
                FileInfo = fileInfo,
                StateAction = WTD_STATEACTION_IGNORE,
                ProviderFlags = WTD_REVOCATION_CHECK_NONE
            };
            trustData = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(data, trustData, false);

            return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, trustData) == 0;
        }
        finally
        {
            if (trustData != IntPtr.Zero) Marshal.FreeCoTaskMem(trustData);
            if (fileInfo != IntPtr.Zero) Marshal.FreeCoTaskMem(fileInfo);
            if (filePath != IntPtr.Zero) Marshal.FreeCoTaskMem(filePath);
        }
    }

    /// <summary>
    /// LPStruct marshals the Guid as a pointer to a GUID, which matches the native pointer
    /// parameter.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode,
        ExactSpelling = true)]
    private static extern uint WinVerifyTrust(
        IntPtr windowHandle,
        [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
        IntPtr trustData);

    /// <summary>
    /// Sequential field order and sizes must mirror the native structure, because StructSize is
    /// computed from this layout and the native side reads fields by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        internal uint StructSize;
        internal IntPtr PolicyCallbackData;
        internal IntPtr SipClientData;
        internal uint UiChoice;
        internal uint RevocationChecks;
        internal uint UnionChoice;
        internal IntPtr FileInfo;
        internal uint StateAction;
        internal IntPtr StateData;
        internal IntPtr UrlReference;
        internal uint ProviderFlags;
        internal uint UiContext;
        internal IntPtr SignatureSettings;
    }

    /// <summary>
    /// Same layout rule as WinTrustData; only StructSize and FilePath are filled, and the other
    /// members stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        internal uint StructSize;
        internal IntPtr FilePath;
        internal IntPtr FileHandle;
        internal IntPtr KnownSubject;
    }
}
