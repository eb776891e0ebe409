/*
 * Checks how reward rules are paid. The playtime timer pays playtime rules, and admin commands pay
 * vote or playtime rules at once or count rolls. Items are split between the character and the
 * cargo of a controlled grid. A reward rule checks its chance and reads its type. The command
 * tests read their results right after the command, with no wait.
 */
using System.Linq;
using Garsadex;
using Xunit;
using static GarsadexRewards.Tests.Hosts;
using Host = Garsadex.Example.Host;

namespace GarsadexRewards.Tests
{
    public class RewardTests
    {
        private const ulong Alice = 76561198000000001;

        [Fact]
        public void PlaytimePastThePointTimerPaysTheRules_WhileStandingStillCountsAsAfk()
        {
            var host = Start(cfg =>
            {
                cfg.Enabled = cfg.RewardForPlayTimeEnabled = true;
                cfg.Playtime_PointTimer = 60;
                cfg.RewardRules_PlayTime.Add(Rule("KeenVirtualCash", "KeenVirtualCash", 500));
                cfg.RewardRules_PlayTime.Add(Rule("Ingot", "Gold", 20));
            });
            var player = host.Join(Alice, "Alice");
            host.Tick();
            // Moves the player's stamp back by 120, twice the point timer of 60, so the next
            // update sees enough time passed to pay the rules.
            host.Plugin.ConfigH.TimeStamps[Alice] -= 120;
            host.Tick(3599);

            WaitFor(() => Said(Alice).Contains("You got reward for play time!"));
            Assert.Equal(500, host.Balance(player.Identity.IdentityId));
            Assert.Equal(20, Amount(player.Character, "Ingot/Gold"));
            var time = host.Plugin.ConfigH.TimeCache[Alice];
            // The 120 moved back is expected to count as play time.
            Assert.True(time.playTime >= 120);

            // The same shift again, with no Move in between. This time the 120 is expected as afk
            // time, and play time stays at its earlier value.
            host.Plugin.ConfigH.TimeStamps[Alice] -= 120;
            host.Tick(3600);
            Assert.True(host.Plugin.ConfigH.TimeCache[Alice].afkTime >= 120);
            Assert.Equal(time.playTime, host.Plugin.ConfigH.TimeCache[Alice].playTime);
        }

        [Fact]
        public void RewardadmPaysTheVoteRulesAtOnce()
        {
            var host = Start(cfg =>
            {
                cfg.Enabled = true;
                cfg.RewardRules_Votes.Add(Rule("KeenVirtualCash", "KeenVirtualCash", 100));
                cfg.RewardRules_Votes.Add(Rule("Ingot", "Iron", 10));
            });
            var player = host.Join(Alice, "Alice", admin: true);
            host.Tick();
            // No vote site is asked: both vote rules are expected to be paid before the command
            // returns, so no WaitFor is used.
            host.Command(Alice, "!rewardadm");

            Assert.Equal(100, host.Balance(player.Identity.IdentityId));
            Assert.Equal(10, Amount(player.Character, "Ingot/Iron"));
            Assert.Contains("You got reward for your vote!", Said(Alice));
        }

        [Fact]
        public void RewardtimePaysThePlaytimeRulesAtOnce()
        {
            var host = Start(cfg =>
            {
                cfg.Enabled = true;
                cfg.RewardRules_PlayTime.Add(Rule("Ingot", "Platinum", 5));
                cfg.RewardRules_PlayTime.Add(Rule("Ore", "Ice", 30));
            });
            var player = host.Join(Alice, "Alice", admin: true);
            host.Tick();
            host.Command(Alice, "!rewardtime");

            Assert.Equal(30, Amount(player.Character, "Ore/Ice"));
            Assert.Contains("You got reward for play time!", Said(Alice));
        }

        [Fact]
        public void RewardTestCountsAThousandPlaytimeRollsPerItem()
        {
            var host = Start(cfg =>
            {
                cfg.RewardRules_PlayTime.Add(Rule("Ingot", "Gold", 1));
                // Built with chance 0, and the report below is expected to leave Uranium out.
                cfg.RewardRules_PlayTime.Add(Rule("Ingot", "Uranium", 1, 0));
            });
            host.Join(Alice, "Alice", admin: true);
            host.Tick();
            // The last chat line is the report. The Gold rule, with chance 1 and amount 1, adds up
            // to 1000 over the 1000 rolls.
            host.Command(Alice, "!reward_test");

            var response = Said(Alice).Last();
            Assert.Contains("Gold 1000", response);
            Assert.DoesNotContain("Uranium", response);
        }

        [Fact]
        public void ItemsFillTheCharacter_ThenTheCargoOfTheControlledGrid_OrTheCharacterPastItsCapacityWhenForced()
        {
            var host = Start(cfg => cfg.RewardRules_PlayTime.Add(Rule("Ingot", "Iron", 500)));
            // Capacity 400 against a 500 reward: 400 fit on the character, and the remaining 100
            // go to the cargo of the ship Alice controls.
            var player = host.Join(Alice, "Alice", admin: true, capacity: 400);
            var cargo = host.Ship(Alice);
            host.Tick();
            host.Command(Alice, "!rewardtime");
            Assert.Equal(400, Amount(player.Character, "Ingot/Iron"));
            Assert.Equal(100, Amount(cargo, "Ingot/Iron"));

            // With ForceInvPush, all 500 go onto the character, 400 + 500 = 900, which is past its
            // capacity, and the cargo stays at 100.
            host.Config.ForceInvPush = true;
            host.Command(Alice, "!rewardtime");
            Assert.Equal(900, Amount(player.Character, "Ingot/Iron"));
            Assert.Equal(100, Amount(cargo, "Ingot/Iron"));
        }

        [Fact]
        public void AVoteRuleWithNoTypeOrNoChanceIsSkipped()
        {
            var host = Start(cfg =>
            {
                // This rule has no TargetTypeIdString, and the Silver rule below is built with
                // chance 0.
                cfg.RewardRules_Votes.Add(new PelviNorConfig.RewardRule { TargetSubtypeId = "Gold", Amount = 5, Chance = 1 });
                cfg.RewardRules_Votes.Add(Rule("Ingot", "Silver", 5, 0));
            });
            var player = host.Join(Alice, "Alice", admin: true);
            host.Tick();
            host.Command(Alice, "!rewardadm");

            // Neither rule pays: the inventory stays empty and no thank-you is sent.
            Assert.Empty(player.Character.GetInventory().Items);
            Assert.DoesNotContain("You got reward for your vote!", Said(Alice));
        }

        [Fact]
        public void ARulesChanceStaysWithinZeroExclusiveAndOne_AndItsTypeIsReadWithOrWithoutThePrefix()
        {
            var rule = Rule("Ingot", "Gold", 1, 0.5f);
            // Values outside (0, 1] are ignored. Setting 2 or 0 leaves the earlier 0.5, while 1 is
            // accepted.
            rule.Chance = 2;
            Assert.Equal(0.5f, rule.Chance);
            rule.Chance = 0;
            Assert.Equal(0.5f, rule.Chance);
            rule.Chance = 1;
            Assert.Equal(1f, rule.Chance);

            // The type string gives the same TargetTypeId with or without the MyObjectBuilder_
            // prefix, and an empty one gives null.
            Assert.Equal(Host.Id("Ingot/Gold").TypeId, rule.TargetTypeId);
            Assert.Equal(rule.TargetTypeId, Rule("MyObjectBuilder_Ingot", "Gold", 1).TargetTypeId);
            Assert.Null(Rule("", "Gold", 1).TargetTypeId);
        }
    }
}
