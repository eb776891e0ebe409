/*
 * Checks the rewards for destroying blocks of an NPC's grids. StartHunt builds one NPC rule with
 * an armor-block drop rule, spawns the NPC's grid and places two players. Each test then destroys
 * armor and checks wallets, inventories and chat. Cash is taken from the NPC's wallet, and the
 * reward goes to the attacker or, with no attacker, to a player within range. Results are awaited
 * with WaitFor or WaitForQueue before they are checked.
 */
using System.Linq;
using Garsadex;
using VRageMath;
using Xunit;
using static GarsadexRewards.Tests.Hosts;
using Host = Garsadex.Example.Host;

namespace GarsadexRewards.Tests
{
    public class NpcTests
    {
        private const ulong Alice = 76561198000000001, Bob = 76561198000000002;
        /// <summary>
        /// The same number is used as the NPC's entity id and as its wallet id in the rule below.
        /// </summary>
        private const long Pirates = 900;
        private const string Armor = "CubeBlock/LargeBlockArmorBlock";

        /// <summary>
        /// Returns a session ready for the hunt: the armor rule pays 300 cash and 5 iron ingots for
        /// each destroyed block within 100 of a player. With twice, a second rule for the same NPC
        /// is added, with no drop rules of its own.
        /// </summary>
        private static Host StartHunt(long npcBalance, bool twice = false)
        {
            var host = Start(cfg =>
            {
                cfg.Enabled = cfg.RewardforDestroyBlocks = true;
                var blocks = new PelviNorConfig.DestroyBlocksRule { TargetCubeBlockTypeIdString = "CubeBlock", TargetCubeBlockSubtypeId = "LargeBlockArmorBlock", MaxDistance = 100, RuleEnabled = true };
                blocks.RewardRules.Add(Rule("KeenVirtualCash", "KeenVirtualCash", 300));
                blocks.RewardRules.Add(Rule("Ingot", "Iron", 5));
                var npc = new PelviNorConfig.DestroyNPC_Rule { NPC_EntityID = Pirates, WalletID = Pirates, RuleName = "Pirates", Enabled = true };
                npc.DropRules.Add(blocks);
                cfg.RewardRules_DestroyNPC.Add(npc);
                if (twice)
                    cfg.RewardRules_DestroyNPC.Add(new PelviNorConfig.DestroyNPC_Rule { NPC_EntityID = Pirates, WalletID = Pirates, RuleName = "Pirates again", Enabled = true });
            });
            // The NPC's grid sits at the origin with three armor blocks, enough for the three
            // destroys in the range test.
            host.Npc(Pirates, "Pirates", npcBalance, new Vector3D(0, 0, 0), Armor, Armor, Armor);
            host.Join(Alice, "Alice");
            // At 50, Alice is inside MaxDistance 100; at 5000, Bob is far outside it.
            host.Move(Alice, new Vector3D(50, 0, 0));
            host.Join(Bob, "Bob");
            host.Move(Bob, new Vector3D(5000, 0, 0));
            // One Tick, so that the first update runs with a session before any block is
            // destroyed.
            host.Tick();
            return host;
        }

        private static int Iron(Host host, ulong steamId) =>
            Amount(host.Player(steamId).Character, "Ingot/Iron");

        [Fact]
        public void ADestroyedNpcBlockRewardsTheAttacker_WithCashOutOfTheNpcsWallet()
        {
            var host = StartHunt(1000);
            host.Destroy(Pirates, Armor, Alice);

            WaitFor(() => Said(Alice).Contains("You got reward for destroy NPC!"));
            // Worked numbers: 300 cash moves out of the NPC's 1000, leaving 700.
            Assert.Equal(300, host.Balance(host.Player(Alice).Identity.IdentityId));
            Assert.Equal(700, host.Balance(Pirates));
            Assert.Equal(5, Iron(host, Alice));
        }

        [Fact]
        public void ASecondRuleForTheSameNpcLeavesTheHuntToTheFirst()
        {
            var host = StartHunt(1000, twice: true);
            // The extra rule has no drop rules, and the first rule is still expected to pay its 5
            // iron.
            host.Destroy(Pirates, Armor, Alice);
            WaitFor(() => Iron(host, Alice) == 5);
        }

        [Fact]
        public void WithNoKnownAttackerTheNearestPlayerInRangeIsRewarded_AndAPlayerTooFarGetsNothing()
        {
            var host = StartHunt(1000);
            // No attacker is given, and Alice, 50 away, is the only player within 100.
            host.Destroy(Pirates, Armor);
            WaitFor(() => Iron(host, Alice) == 5);

            // Neither later destroy should pay anyone. Bob is the attacker but stands 5000 away.
            // After Alice leaves, Bob is the only player online and is still beyond 100.
            host.Destroy(Pirates, Armor, Bob);
            host.Leave(Alice);
            host.Destroy(Pirates, Armor);
            // Nothing here produces a message that could be awaited, so the test waits for the
            // queued work to finish instead.
            host.WaitForQueue();
            Assert.Equal(5, Iron(host, Alice));
            Assert.Equal(0, Iron(host, Bob));
            Assert.Empty(Said(Bob));
        }

        [Fact]
        public void AnNpcShortOfMoneyPaysNoCash()
        {
            // A balance of 100 cannot cover the 300 cash reward.
            var host = StartHunt(100);
            host.Destroy(Pirates, Armor, Alice);

            // The iron is still paid; only the cash is withheld, and the NPC keeps its 100.
            WaitFor(() => Iron(host, Alice) == 5);
            Assert.Equal(0, host.Balance(host.Player(Alice).Identity.IdentityId));
            Assert.Equal(100, host.Balance(Pirates));
        }

        [Fact]
        public void AGridThatAppearsLaterIsHunted()
        {
            var host = StartHunt(1000);
            // A second grid for the same NPC, spawned after the session has started, at (0, 0,
            // 10), with a reactor and one armor block.
            host.Npc(Pirates, "Pirates", 1000, new Vector3D(0, 0, 10), "Reactor/LargeBlockSmallGenerator", Armor);
            // Lets the new grid be taken in before a block is destroyed.
            host.WaitForQueue();
            host.Destroy(Pirates, Armor, Alice);
            WaitFor(() => Iron(host, Alice) == 5);
        }
    }
}
