using System.Linq;
using Xunit;
using static GarsadexRewards.Tests.Hosts;

namespace GarsadexRewards.Tests
{
    public class WalletTests
    {
        private const ulong Admin = 76561198000000001, Bob = 76561198000000002;

        private static Garsadex.Example.Host StartWithBob(long balance)
        {
            var host = Start(cfg => { });
            host.Join(Admin, "Admin", admin: true);
            host.Join(Bob, "Bob");
            host.Command(Admin, "!addmoneyplayer " + Bob + " " + balance);
            return host;
        }

        [Fact]
        public void CheckbalanceReadsAWallet()
        {
            var host = StartWithBob(250);
            host.Command(Admin, "!checkbalance " + host.Player(Bob).Identity.IdentityId);
            Assert.Equal("Wallet balance: 250", Said(Admin).Last());
        }

        [Fact]
        public void CheckbalanceplayerReadsAPlayersWallet_OrFindsNoPlayer()
        {
            var host = StartWithBob(250);
            host.Command(Admin, "!checkbalanceplayer " + Bob);
            Assert.Equal("Wallet balance: 250", Said(Admin).Last());
            host.Command(Admin, "!checkbalanceplayer 42");
            Assert.Equal("Player not found", Said(Admin).Last());
        }

        [Fact]
        public void AddmoneyAddsToAWallet_OrFailsOnAnUnknownOne()
        {
            var host = StartWithBob(0);
            long wallet = host.Player(Bob).Identity.IdentityId;
            host.Command(Admin, "!addmoney " + wallet + " 70");
            Assert.Equal("Money add success, new balance: 70", Said(Admin).Last());
            Assert.Equal(70, host.Balance(wallet));
            host.Command(Admin, "!addmoney 424242 70");
            Assert.Equal("Money add failed. Wrong WalletID ?", Said(Admin).Last());
        }

        [Fact]
        public void AddmoneyplayerAddsToAPlayerBySteamId_OrFindsNoPlayer()
        {
            var host = StartWithBob(250);
            Assert.Equal("Money add success, new balance: 250", Said(Admin).Last());
            Assert.Equal(250, host.Balance(host.Player(Bob).Identity.IdentityId));
            host.Command(Admin, "!addmoneyplayer 42 10");
            Assert.Equal("Player not found", Said(Admin).Last());
        }

        [Fact]
        public void TransfermoneyMovesMoneyFromOneWalletToAnother()
        {
            var host = StartWithBob(250);
            long from = host.Player(Bob).Identity.IdentityId, to = host.Player(Admin).Identity.IdentityId;
            host.Command(Admin, "!transfermoney " + from + " " + to + " 100");
            Assert.Equal("Money transfer success.", Said(Admin).Last());
            Assert.Equal(150, host.Balance(from));
            Assert.Equal(100, host.Balance(to));
        }
    }
}
