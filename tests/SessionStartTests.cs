/*
 * Checks what the first Tick with a session does. With the plugin enabled it creates the logic and
 * sets RewardsPlugin.Instance; with the plugin disabled it creates no logic.
 */
using System.Reflection;
using System.Threading;
using Garsadex;
using Xunit;

namespace GarsadexRewards.Tests
{
    public class SessionStartTests
    {
        [Fact]
        public void TheFirstUpdateWithASessionCreatesTheLogic_AndRegistersPlayersOnlineAndJoining()
        {
            var host = Hosts.Start(cfg => cfg.Enabled = true);
            host.Join(1, "Alice");
            host.Tick();
            Assert.NotNull(host.Plugin._logic);
            Assert.Same(host.Plugin, RewardsPlugin.Instance);
            // Reads the private m_queueThread by reflection, so renaming that field breaks this
            // test. A background thread does not keep the process alive.
            var queue = (Thread)typeof(MainLogic).GetField("m_queueThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Plugin._logic);
            Assert.True(queue.IsBackground);

            // Bob joins after the logic exists and is expected in TimeStamps, like Alice, who was
            // online at the first Tick.
            host.Join(2, "Bob");
            Assert.True(host.Plugin.ConfigH.TimeStamps.ContainsKey(1));
            Assert.True(host.Plugin.ConfigH.TimeStamps.ContainsKey(2));
            Assert.True(host.Plugin.ConfigH.TimeCache.ContainsKey(1));
        }

        [Fact]
        public void ADisabledPluginCreatesNoLogic()
        {
            var host = Hosts.Start(cfg => cfg.Enabled = false);
            host.Join(1, "Alice");
            host.Tick();
            Assert.Null(host.Plugin._logic);
        }
    }
}
