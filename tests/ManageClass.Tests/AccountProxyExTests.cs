/*
 * Checks that one account proxy's broadcast bytes are read by a second proxy as the type None, and
 * that logging out leaves the proxy not ready. The helpers pin managed arrays so the pointer-based
 * calls can write into them and read from them.
 */
using System.Linq;
using ManageClass;
using Xunit;

namespace ManageClass.Tests
{
    public unsafe class AccountProxyExTests
    {
        static byte[] Broadcast(AccountProxyEx proxy, uint size)
        {
            var buffer = new byte[size];
            uint len;
            fixed (byte* p = buffer)
                proxy.GetBroadcastData(size, p, &len);
            // GetBroadcastData reports through len how many bytes it wrote, so only those are kept
            // and the rest of the size-byte buffer is dropped.
            return buffer.Take((int)len).ToArray();
        }

        static int Parse(AccountProxyEx proxy, byte[] data)
        {
            fixed (byte* p = data)
                return proxy.ParsePeerAccountTypeByData(p, (uint)data.Length);
        }

        [Fact]
        public void BroadcastDataParsedBackGivesItsType()
        {
            using (var mine = new AccountProxyEx())
            using (var peer = new AccountProxyEx())
            {
                byte[] data = Broadcast(mine, 256);
                Assert.Equal((int)AccountType.None, Parse(peer, data));
                mine.Logout();
                Assert.False(mine.IsReady());
            }
        }
    }
}
