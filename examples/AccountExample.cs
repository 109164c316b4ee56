/*
 * Console demo of AccountProxyEx. It checks readiness, fetches this host's broadcast data into a
 * pinned buffer and parses that data back as a peer's. It then parses three unrelated bytes, logs
 * out and checks readiness again. The proxy is disposed when the using block ends.
 */
using System;
using ManageClass;

namespace Examples
{
    /// <summary>
    /// A host announcing this PC to a phone: it reads its broadcast data, parses a peer's, logs out.
    /// </summary>
    static unsafe class AccountExample
    {
        public static void Run()
        {
            using (var proxy = new AccountProxyEx())
            {
                Console.WriteLine("host: IsReady " + proxy.IsReady());
                var buffer = new byte[128];
                uint len;
                // fixed pins the buffer while the pointer is in use; len receives the number of
                // bytes actually written, at most 128.
                fixed (byte* p = buffer)
                    proxy.GetBroadcastData((uint)buffer.Length, p, &len);
                // Only the first len bytes are shown, because the rest of the buffer is unused
                // zeros.
                Console.WriteLine("host: broadcast data (" + len + " bytes) " + BitConverter.ToString(buffer, 0, (int)len));
                fixed (byte* p = buffer)
                    Console.WriteLine("host: peer account type " + proxy.ParsePeerAccountTypeByData(p, len));
                // A short array that does not match the host's own data, for comparison with the
                // parse above.
                var foreign = new byte[] { 0x10, 0x20, 0x30 };
                fixed (byte* p = foreign)
                    Console.WriteLine("host: foreign data account type " + proxy.ParsePeerAccountTypeByData(p, (uint)foreign.Length));
                proxy.Logout();
                // The same query as at the start, showing what Logout changes.
                Console.WriteLine("host: IsReady after Logout " + proxy.IsReady());
            }
            Console.WriteLine("host: disposed");
        }
    }
}
