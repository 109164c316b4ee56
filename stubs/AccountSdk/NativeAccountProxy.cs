// Stand-in for the native account SDK that AccountProxyEx wraps (a sign-in service that can't be
// had here). No account is ever signed in: what it returns is computed from its input and from
// this machine's name.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ManageClass
{
    public enum AccountType
    {
        Unknown = -1,
        None = 0,
    }

    /// <summary>The native state of one wrapper.</summary>
    public struct AccountProxy
    {
        public byte LoggedOut;
    }

    public static unsafe class NativeAccountProxy
    {
        /// <summary>Broadcast data: these four bytes, the account type, then the machine hash.</summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ACPX");

        public static AccountProxy* CreateInstance()
        {
            var proxy = (AccountProxy*)Marshal.AllocHGlobal(sizeof(AccountProxy));
            proxy->LoggedOut = 0;
            return proxy;
        }

        public static void DestroyInstance(AccountProxy* proxy)
        {
            Marshal.FreeHGlobal((IntPtr)proxy);
        }

        public static void GetNoneAccountHashData(AccountProxy* proxy, uint inLength, byte* outData, uint* outLen)
        {
            Write(MachineHash(), inLength, outData, outLen);
        }

        public static void GetBroadcastData(AccountProxy* proxy, uint inLength, byte* outData, uint* outLen)
        {
            byte[] hash = MachineHash();
            byte[] data = new byte[Magic.Length + 1 + hash.Length];
            Magic.CopyTo(data, 0);
            data[Magic.Length] = (byte)AccountType.None;
            hash.CopyTo(data, Magic.Length + 1);
            Write(data, inLength, outData, outLen);
        }

        public static AccountType ParsePeerAccountTypeByData(AccountProxy* proxy, byte* data, uint len)
        {
            if (data == null || len <= Magic.Length)
                return AccountType.Unknown;
            for (int i = 0; i < Magic.Length; i++)
            {
                if (data[i] != Magic[i])
                    return AccountType.Unknown;
            }
            var type = (AccountType)data[Magic.Length];
            return Enum.IsDefined(typeof(AccountType), type) ? type : AccountType.Unknown;
        }

        public static void Logout(AccountProxy* proxy)
        {
            proxy->LoggedOut = 1;
        }

        public static bool IsReady(AccountProxy* proxy)
        {
            return proxy->LoggedOut == 0;
        }

        private static byte[] MachineHash()
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
        }

        private static void Write(byte[] data, uint inLength, byte* outData, uint* outLen)
        {
            uint n = Math.Min(inLength, (uint)data.Length);
            if (outData == null)
                n = 0;
            Marshal.Copy(data, 0, (IntPtr)outData, (int)n);
            *outLen = n;
        }
    }
}
