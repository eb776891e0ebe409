/*
 * Checks the admin money commands and the economy tab of the config. StartWithBob gives Bob his
 * balance through !addmoneyplayer. No Tick runs in these tests, so the commands are answered
 * without the first update. Each test reads the last chat line sent to the admin.
 */
using System.Linq;
using Garsadex;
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
            // Takes Bob's steam id, not his wallet id; the wallet commands below take the identity
            // id instead.
            host.Command(Admin, "!addmoneyplayer " + Bob + " " + balance);
            return host;
        }

        [Fact]
        public void CheckbalanceReadsAWallet()
        {
            var host = StartWithBob(250);
            // A player's wallet id here is his identity id.
            host.Command(Admin, "!checkbalance " + host.Player(Bob).Identity.IdentityId);
            Assert.Equal("Wallet balance: 250", Said(Admin).Last());
        }

        [Fact]
        public void CheckbalanceplayerReadsAPlayersWallet_OrFindsNoPlayer()
        {
            var host = StartWithBob(250);
            host.Command(Admin, "!checkbalanceplayer " + Bob);
            Assert.Equal("Wallet balance: 250", Said(Admin).Last());
            // 42 is not the steam id of any joined player.
            host.Command(Admin, "!checkbalanceplayer 42");
            Assert.Equal("Player not found", Said(Admin).Last());
        }

        [Fact]
        public void AddmoneyAddsToAWallet_ZeroesANegativeOne_OrFailsOnAnUnknownOne()
        {
            var host = StartWithBob(0);
            long wallet = host.Player(Bob).Identity.IdentityId;
            host.Command(Admin, "!addmoney " + wallet + " 70");
            Assert.Equal("Money add success, new balance: 70", Said(Admin).Last());
            Assert.Equal(70, host.Balance(wallet));
            // An NPC wallet that starts at -50 and has no blocks. Adding -10 is expected to report
            // a new balance of 0, not -60.
            host.Npc(900, "Pirates", -50, default(VRageMath.Vector3D));
            host.Command(Admin, "!addmoney 900 -10");
            Assert.Equal("Money add success, new balance: 0", Said(Admin).Last());
            // No wallet has this id.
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
        public void TransfermoneyMovesMoneyFromOneWalletToAnother_OrSaysWhyNot()
        {
            var host = StartWithBob(250);
            long from = host.Player(Bob).Identity.IdentityId, to = host.Player(Admin).Identity.IdentityId;
            // Worked numbers: 250 - 100 leaves 150 with Bob, and the admin ends at 100.
            host.Command(Admin, "!transfermoney " + from + " " + to + " 100");
            Assert.Equal("Money transfer success.", Said(Admin).Last());
            Assert.Equal(150, host.Balance(from));
            Assert.Equal(100, host.Balance(to));
            // 1000 is more than the 150 left, so the transfer fails and the balance stays at 150.
            host.Command(Admin, "!transfermoney " + from + " " + to + " 1000");
            Assert.Equal("Money transfer failed. Not enough money or wrong WalletID ?", Said(Admin).Last());
            Assert.Equal(150, host.Balance(from));
        }

        [Fact]
        public void TheEconomyTabLooksUpAPlayerBySteamId_AndFindsNoNickForAnUnknownOne()
        {
            var host = StartWithBob(250);
            var panel = new PelviNorConfig.EconControlPanel();
            // The string is read as nick | steam id | balance. The nick and balance are expected
            // to come from the player with that steam id.
            panel.TargetSteamidString = "Bob | " + Bob + " | 250";
            Assert.Equal("Bob", panel.Nick);
            Assert.Equal("250", panel.Balance);
            // An unknown steam id gives no nick and a balance of "0", whatever nick the string
            // holds.
            panel.TargetSteamidString = "Nobody | 42";
            Assert.Null(panel.Nick);
            Assert.Equal("0", panel.Balance);
        }
    }
}
