using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using NFSU2Launcher.AppLogic.Updates;

namespace NFSU2Launcher.UI.Services.Updates;

/// <summary>
/// Windows WinTrust (WinVerifyTrust) Authenticode digital-signature verifier.
///
/// <para>Verifies the file's Authenticode signature with the WinTrust generic-verify action
/// (GUID {00AAC56B-CD44-11d0-8CC2-00C04FC295EE}) and then extracts the signer certificate's
/// SubjectPublicKeyInfo to compute its SHA-256 key fingerprint, which the shared policy
/// then compares against the configured allowed-key list.</para>
/// </summary>
/// <remarks>
/// Only exercised on Windows hosts; all cross-platform logic lives in the shared
/// <see cref="CandidateSignatureValidator"/> and its <see cref="IAuthenticodeVerifier"/> contract.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
{
    /// <summary>Disable any UI ("WTD_UI_NONE") so verification can never prompt the user.</summary>
    private const uint WTD_UI_NONE = 2;

    /// <summary>Skip all revocation checking ("WTD_REVOKE_NONE").</summary>
    private const uint WTD_REVOKE_NONE = 0;

    /// <summary>Trust a file chosen by path ("WTD_CHOICE_FILE").</summary>
    private const uint WTD_CHOICE_FILE = 1;

    /// <summary>Start a verification state ("WTD_STATEACTION_VERIFY").</summary>
    private const uint WTD_STATEACTION_VERIFY = 0x00000001;

    /// <summary>Release a verification state ("WTD_STATEACTION_CLOSE").</summary>
    private const uint WTD_STATEACTION_CLOSE = 0x00000002;

    /// <summary>Disable OCSP / CRL revocation checks ("WTD_REVOCATION_CHECK_NONE").</summary>
    private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;

    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2 {00AAC56B-CD44-11d0-8CC2-00C04FC295EE}, the standard action
    /// used for Authenticode verification via WinVerifyTrust.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// WINTRUST_DATA structure required by WinVerifyTrust, marshalled with its native sequential layout.
    /// </summary>
    /// <remarks>
    /// The pointer fields are declared as IntPtr to preserve their native width.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        /// <summary>Size, in bytes, of this structure (the mandatory cbStruct header field).</summary>
        public uint cbStruct;

        /// <summary>Policy callback data; unused (null).</summary>
        public IntPtr pPolicyCallbackData;

        /// <summary>SIP client data; unused (null).</summary>
        public IntPtr pSIPClientData;

        /// <summary>UI level — set to <see cref="WTD_UI_NONE"/> to ensure no prompts.</summary>
        public uint dwUIChoice;

        /// <summary>Revocation checking behaviour — <see cref="WTD_REVOKE_NONE"/> disables it.</summary>
        public uint fdwRevocationChecks;

        /// <summary>Which member of the union is populated — <see cref="WTD_CHOICE_FILE"/> for path-based verification.</summary>
        public uint dwUnionChoice;

        /// <summary>Pointer to the populated union member (here a <see cref="WinTrustFileInfo"/>).</summary>
        public IntPtr pFile;

        /// <summary>Verification state action — VERIFY on begin, CLOSE on cleanup.</summary>
        public uint dwStateAction;

        /// <summary>State handle created by WinVerifyTrust (VERIFY) and released by WinVerifyTrust (CLOSE).</summary>
        public IntPtr hWVTStateData;

        /// <summary>URL reference; unused for file-based verification.</summary>
        public IntPtr pwszURLReference;

        /// <summary>Provider/flag bits (e.g. <see cref="WTD_REVOCATION_CHECK_NONE"/>).</summary>
        public uint dwProvFlags;

        /// <summary>UI context; unused.</summary>
        public uint dwUIContext;

        /// <summary>Signature settings; unused.</summary>
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// WINTRUST_FILE_INFO structure for path-based verification, marshalled with its native sequential layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        /// <summary>Size, in bytes, of this structure (the mandatory cbStruct header field).</summary>
        public uint cbStruct;

        /// <summary>NUL-terminated Unicode path to the file whose signature is being verified.</summary>
        public IntPtr pcwszFilePath;

        /// <summary>Open read handle to the same file.</summary>
        public IntPtr hFile;

        /// <summary>Known-subject pointer; unused.</summary>
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Native WinTrust entry point.  Returns 0 (ERROR_SUCCESS) for a trusted signature and a
    /// Win32 / TRUST_E_* error code on any failure.
    /// </summary>
    /// <param name="hwnd">Parent window handle.</param>
    /// <param name="action">The trust action GUID (see <see cref="GenericVerifyV2"/>).</param>
    /// <param name="data">By-ref WINTRUST_DATA structure describing the file and requested verification.</param>
    [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid action,
        ref WinTrustData data);

    /// <summary>
    /// Verifies the digital signature at <paramref name="path"/> and extracts the signer
    /// certificate's public-key fingerprint on success.
    /// </summary>
    /// <remarks>
    /// Steps:
    /// 1. Open a read-only FileStream on the file.
    /// 2. Marshal a WINTRUST_FILE_INFO (cbStruct, Unicode path pointer, file handle) into
    ///    unmanaged memory, and build a WINTRUST_DATA whose dwUnionChoice is WTD_CHOICE_FILE with
    ///    state-action VERIFY, no UI and no revocation checks.
    /// 3. Invoke WinVerifyTrust with the generic-verify action GUID; 0 indicates the signature validated.
    /// 4. On success, load the signer certificate from the file and compute the SHA-256 of its
    ///    SubjectPublicKeyInfo bytes, reported as lowercase hex.
    /// 5. Always close the verification state and free all unmanaged allocations.
    /// </remarks>
    public AuthenticodeResult Verify(string path)
    {
        // Hold a read handle for the duration of the check; WinTrust is given the same handle.
        using FileStream hold = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);

        // Both buffers are allocated before the try so the finally frees exactly what was
        // allocated; the path must stay valid until the CLOSE call.
        IntPtr filePath = Marshal.StringToCoTaskMemUni(path);
        // WinTrustData.pFile needs a native pointer, so the file info is copied into unmanaged
        // memory.
        IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());

        try
        {
            // The handle belongs to the stream held above, which outlives every WinVerifyTrust
            // call here.
            WinTrustFileInfo fileInfo = new()
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = filePath,
                hFile = hold.SafeFileHandle.DangerousGetHandle(),
            };
            // fDeleteOld is false because the buffer is freshly allocated and holds no previous
            // structure.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);

            // Unset pointer fields stay zero, which WinVerifyTrust reads as not supplied.
            WinTrustData data = new()
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE,
            };

            // Zero means the signature validated; any other value is a failure code.
            int status;
            try
            {
                // INVALID_HANDLE_VALUE as the window means no interactive window is used.
                status = WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
            }
            finally
            {
                // CLOSE runs even if the VERIFY call throws, releasing the state held in
                // hWVTStateData.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
            }

            // Failure carries the status as eight hex digits, for example 0x800B0100.
            if (status != 0)
            {
                return new AuthenticodeResult(
                    OsTrusted: false,
                    SignerPublicKeySha256: null,
                    Detail: $"WinVerifyTrust 0x{status:X8}");
            }

            // Read the signer certificate for public-key extraction.
            using X509Certificate2 cert = new(X509Certificate.CreateFromSignedFile(path));
            // The fingerprint covers only SubjectPublicKeyInfo, so a renewed certificate with the
            // same key gives the same 64-character lowercase hex value.
            string fingerprint = Convert
                .ToHexString(System.Security.Cryptography.SHA256
                    .HashData(cert.PublicKey.ExportSubjectPublicKeyInfo()))
                .ToLowerInvariant();
            return new AuthenticodeResult(OsTrusted: true, SignerPublicKeySha256: fingerprint, Detail: null);
        }
        finally
        {
            // Freed in the finally so every return and exception path releases both native
            // buffers.
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeCoTaskMem(filePath);
        }
    }
}
