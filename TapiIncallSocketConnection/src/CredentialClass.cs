/*
 * Reads, writes and deletes generic credentials in the Windows Credential Manager through the
 * advapi32 Cred functions, keyed by a target name. Strings are marshalled by hand into the
 * NativeCredential layout. Create copies them into COM task memory for CredWrite and frees them
 * afterwards. Load copies the fields out of the buffer that CredRead returns and only then hands
 * that buffer to CredFree. Each failed native call becomes a Win32Exception carrying the last
 * Win32 error, so a missing target makes Load and Delete throw rather than return a default.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace TapiIncallSocketConnection
{
    /// <summary>
    /// Zugriff auf die generischen Anmeldeinformationen der Windows-Anmeldeinformationsverwaltung (advapi32)
    /// </summary>
    public static class CredentialClass
    {
        /// <summary>
        /// CRED_TYPE_GENERIC and CRED_PERSIST_LOCAL_MACHINE: a plain target-name credential that
        /// outlives logoff and reboot for this user on this computer.
        /// </summary>
        private const int CredTypeGeneric = 1;
        private const int CredPersistLocalMachine = 2;

        /// <summary>
        /// Managed copy returned by Load, holding the password as text decoded from the UTF-16
        /// blob.
        /// </summary>
        public struct Credential
        {
            public string UserName;
            public string CredentialBlob;
        }

        /// <summary>
        /// Mirrors the native CREDENTIALW field by field. The order and sizes must stay as they
        /// are, because PtrToStructure and CredWrite read the fields at these offsets, and
        /// LastWritten stands for the 8-byte FILETIME.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public int Flags;
            public int Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public long LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        /// <summary>
        /// SetLastError lets the throw sites pick up the native error code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credentialPtr);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref NativeCredential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern void CredFree(IntPtr buffer);

        public static Credential Load(string target)
        {
            IntPtr credentialPtr;
            if (!CredRead(target, CredTypeGeneric, 0, out credentialPtr))
            {
                // A target that was never saved, or was deleted, lands here, so callers test for a
                // saved credential by catching the exception.
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Anmeldeinformationen nicht gefunden: " + target);
            }
            try
            {
                var native = (NativeCredential)Marshal.PtrToStructure(credentialPtr, typeof(NativeCredential));
                var credential = new Credential();
                credential.UserName = Marshal.PtrToStringUni(native.UserName);
                // The blob is UTF-16 without a terminator, so its byte size halved gives the
                // character count: a 12-byte blob gives 6 characters. A zero size gives an empty
                // string instead of reading the pointer.
                credential.CredentialBlob = native.CredentialBlobSize > 0 ? Marshal.PtrToStringUni(native.CredentialBlob, native.CredentialBlobSize / 2) : string.Empty;
                return credential;
            }
            finally
            {
                // Runs after the strings above are copied into managed memory, so freeing the
                // native buffer cannot affect the returned values.
                CredFree(credentialPtr);
            }
        }

        public static void Create(string target, string userName, string password)
        {
            var native = new NativeCredential();
            native.Type = CredTypeGeneric;
            native.Persist = CredPersistLocalMachine;
            native.TargetName = Marshal.StringToCoTaskMemUni(target);
            native.UserName = Marshal.StringToCoTaskMemUni(userName);
            // Size in bytes of the UTF-16 text, without the terminating null that
            // StringToCoTaskMemUni appends: 6 characters give 12. A null password is stored as an
            // empty one.
            native.CredentialBlobSize = (password ?? string.Empty).Length * 2;
            native.CredentialBlob = Marshal.StringToCoTaskMemUni(password ?? string.Empty);
            try
            {
                // CredWrite creates the credential or replaces one with the same target and type,
                // so saving again overwrites the earlier entry.
                if (!CredWrite(ref native, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Anmeldeinformationen konnten nicht gespeichert werden: " + target);
                }
            }
            finally
            {
                // The finally frees all three strings, whether CredWrite succeeds or throws.
                Marshal.FreeCoTaskMem(native.TargetName);
                Marshal.FreeCoTaskMem(native.UserName);
                Marshal.FreeCoTaskMem(native.CredentialBlob);
            }
        }

        public static void Delete(string target)
        {
            // Throws if nothing is stored under the target.
            if (!CredDelete(target, CredTypeGeneric, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Anmeldeinformationen konnten nicht gelöscht werden: " + target);
            }
        }
    }
}
