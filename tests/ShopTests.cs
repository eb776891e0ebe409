/*
 * Checks delivery of web shop orders with !sewa shop against the local web site. Orders are keyed
 * by EShopKey, which Hosts.Start sets to the server's ApiKey. Each test places two orders, 1000
 * cash and 50 gold ingots, after the first Tick.
 */
using Xunit;
using static GarsadexRewards.Tests.Hosts;
using Host = Garsadex.Example.Host;

namespace GarsadexRewards.Tests
{
    public class ShopTests
    {
        private const ulong Alice = 76561198000000001;

        private static Host StartShop(bool enabled)
        {
            var host = Start(cfg =>
            {
                cfg.Enabled = true;
                cfg.EShopEnabled = enabled;
            });
            host.Join(Alice, "Alice");
            host.Tick();
            Site.Order(host.Config.EShopKey, Alice, "KeenVirtualCash", "KeenVirtualCash", 1000);
            Site.Order(host.Config.EShopKey, Alice, "Ingot", "Gold", 50);
            return host;
        }

        [Fact]
        public void SewaShopDeliversAndClaimsTheUnclaimedOrders_ThenFindsNone()
        {
            var host = StartShop(true);
            host.Command(Alice, "!sewa shop");

            // Both orders are expected to be delivered and then claimed on the site, which empties
            // the unclaimed list.
            WaitFor(() => Said(Alice).Contains("Your web shop orders are delivered!"));
            Assert.Equal(1000, host.Balance(host.Player(Alice).Identity.IdentityId));
            Assert.Equal(50, Amount(host.Player(Alice).Character, "Ingot/Gold"));
            WaitFor(() => Site.Unclaimed(host.Config.EShopKey, Alice).Count == 0);

            // The cooldown is set to zero so the second command is not refused as too soon.
            host.Config.CommandSpamCooldownSeconds = 0;
            host.Command(Alice, "!sewa shop");
            WaitFor(() => Said(Alice).Contains("You have no unclaimed web shop orders."));
            // Nothing more is paid, so the balance stays at 1000.
            Assert.Equal(1000, host.Balance(host.Player(Alice).Identity.IdentityId));
        }

        [Fact]
        public void OrdersWhoseClaimFailsAreNotDelivered()
        {
            var host = StartShop(true);
            // This site lists one gold order, but answers the claim post with a server error.
            var site = new ClaimRefusingSite("Ingot Gold 50");
            host.Config.EShopUrl = site.Url;
            host.Command(Alice, "!sewa shop");
            WaitFor(() => site.Refused == 1);
            // Delivery is expected to depend on a successful claim, so the gold never arrives.
            host.WaitForQueue();
            Assert.Equal(0, Amount(host.Player(Alice).Character, "Ingot/Gold"));
            Assert.DoesNotContain("Your web shop orders are delivered!", Said(Alice));
        }

        [Fact]
        public void WithTheShopDisabledNothingIsDelivered()
        {
            var host = StartShop(false);
            host.Command(Alice, "!sewa shop");
            // With the shop disabled, nothing is paid and both orders stay unclaimed on the site.
            host.WaitForQueue();
            Assert.Equal(0, host.Balance(host.Player(Alice).Identity.IdentityId));
            Assert.Equal(2, Site.Unclaimed(host.Config.EShopKey, Alice).Count);
        }
    }
}
