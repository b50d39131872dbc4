/*
 * Keeps a single remembered account and password in Windows Credential Manager as a generic
 * credential under one fixed target name. Load reads the entry, validates it and decodes the blob
 * as UTF-16. Save encodes the password and writes it, and Delete removes the entry. Managed and
 * unmanaged copies of the secret bytes are cleared in finally blocks. Any exception becomes null
 * or false instead of propagating.
 */
using System.Runtime.InteropServices;
using NFSU2Launcher.AppLogic;

namespace NFSU2Launcher.UI.Services;

/// <summary>
/// Windows Credential Manager adapter.  Byte buffers holding the secret are zeroed after use.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsCredentialStore : ICredentialStore
{
    /// <summary>
    /// All three operations use this target, so only one account can be remembered at a time, and
    /// each Save replaces the previous entry.
    /// </summary>
    public const string TargetName = "NFSU2Launcher/Account";

    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;
    /// <summary>
    /// At two bytes per UTF-16 code unit, this allows passwords of up to 1,280 code units. Load
    /// rejects larger blobs as well.
    /// </summary>
    private const int MaxBlobBytes = 2560;

    public bool IsAvailable => true;

    public StoredCredential? Load()
    {
        IntPtr credential = IntPtr.Zero;
        try
        {
            // CredRead fails when no entry exists. The native buffer it returns is freed in the
            // finally block only when it was set.
            if (!CredRead(TargetName, CredTypeGeneric, 0, out credential)) return null;
            NativeCredential native = Marshal.PtrToStructure<NativeCredential>(credential);
            string? account = native.UserName;
            // An entry with an empty user name, no blob, or a blob size of 0 or above the limit is
            // treated as absent rather than partly loaded.
            if (string.IsNullOrEmpty(account)
                || native.CredentialBlob == IntPtr.Zero
                || native.CredentialBlobSize is 0 or > MaxBlobBytes)
                return null;

            // The secret is copied into a managed buffer so the native memory can be released by
            // CredFree. The buffer is cleared once decoded.
            byte[] bytes = new byte[native.CredentialBlobSize];
            Marshal.Copy(native.CredentialBlob, bytes, 0, bytes.Length);
            try
            {
                string password = System.Text.Encoding.Unicode.GetString(bytes);
                // An empty decoded password yields null, which matches Save's refusal of empty
                // passwords.
                return password.Length > 0 ? new StoredCredential(account, password) : null;
            }
            finally { Array.Clear(bytes); }
        }
        catch { return null; }
        finally { if (credential != IntPtr.Zero) CredFree(credential); }
    }

    public bool Save(string account, string password)
    {
        // The account must contain non-whitespace characters, but the password is checked only for
        // emptiness, so a whitespace-only password is accepted.
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrEmpty(password)) return false;
        byte[] bytes = System.Text.Encoding.Unicode.GetBytes(password);
        IntPtr blob = IntPtr.Zero;
        try
        {
            if (bytes.Length > MaxBlobBytes) return false;  // Enforced by CredWrite; check early.
            blob = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, blob, bytes.Length);

            NativeCredential credential = new()
            {
                Type = CredTypeGeneric,
                TargetName = TargetName,
                Comment = "NFS Underground 2 launcher: remembered account",
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = account,
            };
            return CredWrite(ref credential, 0);
        }
        catch { return false; }
        finally
        {
            Array.Clear(bytes);
            if (blob != IntPtr.Zero)
            {
                // Overwrites the unmanaged copy with zeros before freeing it.
                Marshal.Copy(new byte[bytes.Length], 0, blob, bytes.Length);
                Marshal.FreeHGlobal(blob);
            }
        }
    }

    public bool Delete()
    {
        // Succeeds when the entry was removed or did not exist. ERROR_NOT_FOUND is readable here
        // because the import sets SetLastError, which makes repeated deletes return true.
        try { return CredDelete(TargetName, CredTypeGeneric, 0) || Marshal.GetLastWin32Error() == ErrorNotFound; }
        catch { return false; }
    }

    /// <summary>
    /// Field order and sequential Unicode layout follow the native CREDENTIALW structure, which
    /// both PtrToStructure and CredWrite depend on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags, Type;
        [MarshalAs(UnmanagedType.LPWStr)] public string? TargetName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist, AttributeCount;
        public IntPtr Attributes;
        [MarshalAs(UnmanagedType.LPWStr)] public string? TargetAlias;
        [MarshalAs(UnmanagedType.LPWStr)] public string? UserName;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);
}

/// <summary>Safe no-op for platforms without a display-mode adapter.</summary>
public sealed class UnavailableDisplayModeProvider : IDisplayModeProvider
{
    /// <summary>
    /// Returns an empty list on every call.
    /// </summary>
    public IReadOnlyList<Resolution> GetResolutions() => Array.Empty<Resolution>();
}
