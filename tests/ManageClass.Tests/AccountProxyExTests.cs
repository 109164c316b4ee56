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
            }
        }

        [Fact]
        public void EmptyOrForeignDataGivesUnknown()
        {
            using (var proxy = new AccountProxyEx())
            {
                Assert.Equal((int)AccountType.Unknown, Parse(proxy, new byte[0]));
                Assert.Equal((int)AccountType.Unknown, Parse(proxy, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
                byte[] data = Broadcast(proxy, 256);
                data[4] = 77;
                Assert.Equal((int)AccountType.Unknown, Parse(proxy, data));
            }
        }

        [Fact]
        public void AShortBufferIsNotOverrun()
        {
            using (var proxy = new AccountProxyEx())
            {
                var buffer = Enumerable.Repeat((byte)0xEE, 16).ToArray();
                uint len;
                fixed (byte* p = buffer)
                    proxy.GetNoneAccountHashData(8, p, &len);
                Assert.Equal(8u, len);
                Assert.All(buffer.Skip(8), b => Assert.Equal(0xEE, b));

                uint fullLen;
                var full = new byte[64];
                fixed (byte* p = full)
                    proxy.GetNoneAccountHashData(64, p, &fullLen);
                Assert.True(fullLen > 8);
                Assert.Equal(full.Take(8), buffer.Take(8));
            }
        }

        [Fact]
        public void IsReadyTurnsFalseAfterLogout()
        {
            using (var proxy = new AccountProxyEx())
            using (var other = new AccountProxyEx())
            {
                Assert.True(proxy.IsReady());
                proxy.Logout();
                Assert.False(proxy.IsReady());
                Assert.True(other.IsReady());
            }
        }
    }
}
