/*
 * Checks that Init writes GarsadexRewards.cfg to the storage folder with ten seeded messages, and
 * that a config saved with messages of its own keeps them. The assembly attribute runs all tests
 * one at a time, because they share the static Hosts server and web site.
 */
using System.IO;
using Garsadex;
using Torch;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarsadexRewards.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void InitCreatesTheConfigAndSeedsTheMessages_ButKeepsAConfigsOwnMessages()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var plugin = new RewardsPlugin { StoragePath = dir };
            plugin.Init(new TorchServer());

            Assert.True(File.Exists(Path.Combine(dir, "GarsadexRewards.cfg")));
            Assert.Equal(10, plugin.Config.SpellDictionary.Count);
            Assert.Equal("Command cooldown!", plugin.Config.SpellDictionary[0].Value);

            // After this save the file holds 20 entries: the ten seeded ones, then ten own ones.
            // After Init runs again, exactly ten are expected, starting with "own 0".
            var cfg = Persistent<PelviNorConfig>.Load(Path.Combine(dir, "GarsadexRewards.cfg"));
            for (int i = 0; i < 10; i++)
                cfg.Data.SpellDictionary.Add(new PelviNorConfig.Translate { Key = "k" + i, Value = "own " + i });
            cfg.Save();

            var again = new RewardsPlugin { StoragePath = dir };
            again.Init(new TorchServer());
            Assert.Equal("own 0", again.Config.SpellDictionary[0].Value);
            Assert.Equal(10, again.Config.SpellDictionary.Count);
        }
    }
}
