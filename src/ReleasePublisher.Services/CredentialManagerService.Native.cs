using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ReleasePublisher.Services;

public sealed partial class CredentialManagerService
{
    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a false return happened.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    /// <summary>Windows' CREDENTIALW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        /// <summary>
        /// With sequential layout, the field order and types must mirror CREDENTIALW exactly.
        /// Reordering or retyping any field misaligns the native read.
        /// </summary>
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public FILETIME LastWritten;
        public uint CredentialBlobSize;
        /// <summary>
        /// The secret is passed as a pointer, with its length in bytes in CredentialBlobSize. The
        /// string fields marshal as UTF-16.
        /// </summary>
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }
}
