/*
 * Owns one native account proxy instance, created with the object, and forwards each call to it
 * through the stored pointer; each forwarding call ends with GC.KeepAlive so the finalizer cannot
 * destroy the instance mid-call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ManageClass
{
    public class AccountProxyEx : IDisposable
    {
        /// <summary>
        /// Created in the field initializer, so the pointer exists before the constructor body
        /// runs.
        /// </summary>
        private unsafe AccountProxy* m_proxy = NativeAccountProxy.CreateInstance();

        public unsafe AccountProxyEx()
        {
        }

        public unsafe void GetBroadcastData(uint inLength, byte* outData, uint* outLen)
        {
            NativeAccountProxy.GetBroadcastData(this.m_proxy, inLength, outData, outLen);
            // Keeps this object reachable until the native call returns, since only the raw
            // pointer is passed.
            GC.KeepAlive(this);
        }

        public unsafe void GetNoneAccountHashData(uint inLength, byte* outData, uint* outLen)
        {
            NativeAccountProxy.GetNoneAccountHashData(this.m_proxy, inLength, outData, outLen);
            GC.KeepAlive(this);
        }

        public unsafe int ParsePeerAccountTypeByData(byte* data, uint len)
        {
            AccountType ntype = NativeAccountProxy.ParsePeerAccountTypeByData(this.m_proxy, data, len);
            GC.KeepAlive(this);
            // The native AccountType is returned as its underlying integer.
            return (int)ntype;
        }

        public unsafe void Logout()
        {
            NativeAccountProxy.Logout(this.m_proxy);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsReady()
        {
            bool flag = NativeAccountProxy.IsReady(this.m_proxy);
            GC.KeepAlive(this);
            return flag;
        }

        /// <summary>
        /// The native instance is destroyed once, by Dispose or else by the finalizer.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (this.m_proxy != null)
            {
                NativeAccountProxy.DestroyInstance(this.m_proxy);
                // Clearing the pointer makes any later Dispose or finalizer run skip the destroy.
                this.m_proxy = null;
            }
        }

        ~AccountProxyEx()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Finalization is skipped since the native instance is already released.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

}
