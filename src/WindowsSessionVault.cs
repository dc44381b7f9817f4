/*
 * Keeps one remembered session string as a generic Windows credential, read, written and removed
 * through the advapi32 credential functions. ForPlayer returns an instance only in a Windows
 * player build and null elsewhere, so callers must handle having no vault. A missing credential
 * reads as null and deletes quietly. Other failures throw InvalidOperationException with a message
 * that still allows a normal sign-in.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
namespace Valrerex
{
    public sealed class WindowsSessionVault : ISessionVault
    {
        private const string PlayerTarget = "Valrerex/NextGen/session/v1";
        [DllImport("advapi32.dll", EntryPoint = "CredReadW",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWriteW(ref Credential credential, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDeleteW(string target, uint type, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredFree")]
        private static extern void CredFree(IntPtr credential);
        private WindowsSessionVault(string target) => this.target = target;
        private readonly string target;
        public static ISessionVault ForPlayer()
            => Application.platform == RuntimePlatform.WindowsPlayer
                ? new WindowsSessionVault(PlayerTarget) : null;
        private static Exception Unavailable()
            => new InvalidOperationException(
                "Remember me is unavailable on this Windows profile. You can still sign in for this session.");
        public string Read()
        {
            // Type 1 is a generic credential. Error 1168, not found, means nothing is remembered
            // and reads as null; any other failure throws.
            if (!CredReadW(target, 1, 0, out IntPtr credential))
            {
                if (Marshal.GetLastWin32Error() == 1168) return null;
                throw Unavailable();
            }
            byte[] bytes = null;
            try
            {
                var value = Marshal.PtrToStructure<Credential>(credential);
                // An empty blob or one over 2560 bytes is treated as unreadable; the finally block
                // still releases the native copy through CredFree.
                if (value.Size == 0 || value.Size > 2560) throw Unavailable();
                bytes = new byte[(int)value.Size];
                Marshal.Copy(value.Blob, bytes, 0, bytes.Length);
                return Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                // Zeroes the managed copy of the session bytes before they are left to the garbage
                // collector.
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
                CredFree(credential);
            }
        }
        public void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            IntPtr blob = IntPtr.Zero;
            try
            {
                // The same 2560-byte cap as in Read, so anything written can be read back.
                if (bytes.Length > 2560) throw Unavailable();
                blob = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, blob, bytes.Length);
                // Persist 2 keeps the credential on this machine across logons; the unmanaged blob
                // is only lent for the call, so it can be wiped and freed afterwards.
                var credential = new Credential
                {
                    Type = 1, TargetName = target,
                    UserName = "Valrerex remembered session",
                    Size = (uint)bytes.Length, Blob = blob, Persist = 2
                };
                if (!CredWriteW(ref credential, 0)) throw Unavailable();
            }
            finally
            {
                // Order matters: the bytes are zeroed first and then copied over the native
                // buffer, so the buffer is wiped before FreeHGlobal releases it.
                Array.Clear(bytes, 0, bytes.Length);
                if (blob != IntPtr.Zero)
                {
                    Marshal.Copy(bytes, 0, blob, bytes.Length);
                    Marshal.FreeHGlobal(blob);
                }
            }
        }
        public void Delete()
        {
            // Deleting a credential that does not exist (error 1168) is not treated as an error.
            if (!CredDeleteW(target, 1, 0) && Marshal.GetLastWin32Error() != 1168)
                throw Unavailable();
        }
        /// <summary>
        /// Field order follows the native CREDENTIALW layout for sequential marshalling; reordering
        /// the fields breaks CredReadW and CredWriteW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public uint Flags, Type;
            public string TargetName, Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint Size;
            public IntPtr Blob;
            public uint Persist, AttributeCount;
            public IntPtr Attributes;
            public string Alias, UserName;
        }
    }
}
