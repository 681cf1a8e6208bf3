using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ReleasePublisher.Services;

public sealed partial class CredentialManagerService
{
    /// <summary>
    /// A generic credential persisted at local-machine scope survives logoff and stays with this
    /// user on this machine.
    /// </summary>
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;
    private const string TargetPrefix = "ReleasePublisher.SFTP";
    /// <summary>Legacy target prefix from before the rename.
    /// Read fall-back only; new writes always use TargetPrefix.
    /// </summary>
    private const string LegacyTargetPrefix = "SYRETIAProductions.ProgramPublisher.SFTP";

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, int reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);

    public void SavePassword(string host, int port, string username, string password)
    {
        WritePassword(Target(TargetPrefix, host, port, username), username, password);
    }

    /// <summary>
    /// Reads the password for an SFTP host. Tries the current Release Publisher
    /// target first, then falls back to the legacy target so
    /// users who upgraded in place don't get bounced to "credential missing".
    /// When the legacy entry hits, we transparently migrate it to the new
    /// target so subsequent reads are fast.
    /// </summary>
    public string? ReadPassword(string host, int port, string username)
    {
        string newTarget = Target(TargetPrefix, host, port, username);
        string? password = ReadPasswordTarget(newTarget);
        if (password is not null)
            return password;

        string oldTarget = Target(LegacyTargetPrefix, host, port, username);
        string? legacy = ReadPasswordTarget(oldTarget);
        if (legacy is null)
            return null;

        // This copies the legacy password under the new target so later reads hit it first. The
        // legacy entry is not deleted.
        try { WritePassword(newTarget, username, legacy); }
        catch { /* migration is best-effort; legacy entry still gives us the password */ }
        return legacy;
    }

    private static void WritePassword(string target, string username, string password)
    {
        var secretBytes = Encoding.Unicode.GetBytes(password);
        IntPtr blob = Marshal.AllocCoTaskMem(secretBytes.Length);
        try
        {
            Marshal.Copy(secretBytes, 0, blob, secretBytes.Length);
            var credential = new NativeCredential
            {
                Type = CredTypeGeneric,
                TargetName = target,
                CredentialBlobSize = (uint)secretBytes.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = username
            };

            if (!CredWrite(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeCoTaskMem(blob);
        }
    }

    /// <summary>
    /// Returns null when no credential exists, and "" when one exists with an empty blob.
    /// </summary>
    private static string? ReadPasswordTarget(string target)
    {
        if (!CredRead(target, CredTypeGeneric, 0, out IntPtr ptr))
            return null;

        try
        {
            var credential = Marshal.PtrToStructure<NativeCredential>(ptr);
            return credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0
                ? ""
                : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally
        {
            CredFree(ptr);
        }
    }

    /// <summary>
    /// Host is trimmed and lowercased, but username only trimmed, so a username that differs in
    /// case is a separate credential. For example: prefix:example.com:22:bob.
    /// </summary>
    private static string Target(string prefix, string host, int port, string username)
        => $"{prefix}:{host.Trim().ToLowerInvariant()}:{port}:{username.Trim()}";
}
