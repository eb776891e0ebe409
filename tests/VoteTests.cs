/*
 * Checks !reward against the vote API of the local web site, keyed by the server's ApiKey. A fresh
 * vote (state 1) is paid and claimed to state 2. A player with no vote gets a reminder. A failed
 * claim pays nothing. Disabled vote rewards leave the vote untouched.
 */
using Xunit;
using static GarsadexRewards.Tests.Hosts;
using Host = Garsadex.Example.Host;

namespace GarsadexRewards.Tests
{
    public class VoteTests
    {
        private const ulong Alice = 76561198000000001, Bob = 76561198000000002;

        private static Host StartVotes(bool enabled)
        {
            var host = Start(cfg =>
            {
                cfg.Enabled = true;
                cfg.RewardForVotesEnabled = enabled;
                cfg.RewardRules_Votes.Add(Rule("KeenVirtualCash", "KeenVirtualCash", 100));
                cfg.RewardRules_Votes.Add(Rule("Ingot", "Gold", 10));
            });
            host.Join(Alice, "Alice");
            host.Join(Bob, "Bob");
            host.Tick();
            return host;
        }

        [Fact]
        public void AFreshVoteIsPaidClaimedAndThanked_ThenTodaysRewardIsTaken()
        {
            var host = StartVotes(true);
            Site.Vote(host.Config.ApiKey, Alice);
            host.Command(Alice, "!reward");
            // This reply is checked at once, while the payment and thanks below are awaited.
            Assert.Contains("Looking for reward...", Said(Alice));

            WaitFor(() => Said(Alice).Contains("Thanks for the vote!"));
            Assert.Equal(100, host.Balance(host.Player(Alice).Identity.IdentityId));
            Assert.Equal(10, Amount(host.Player(Alice).Character, "Ingot/Gold"));
            // Once paid, the vote is marked as claimed on the site.
            WaitFor(() => Site.VoteState(host.Config.ApiKey, Alice) == 2);

            // The cooldown is set to zero so the second command reaches the site, which now
            // reports the vote as claimed.
            host.Config.CommandSpamCooldownSeconds = 0;
            host.Command(Alice, "!reward");
            WaitFor(() => Said(Alice).Contains("You already get reward today!"));
            Assert.Equal(100, host.Balance(host.Player(Alice).Identity.IdentityId));
        }

        [Fact]
        public void WithoutAVoteThePlayerIsToldToVote_AndASecondCommandInsideTheCooldownIsRefused()
        {
            var host = StartVotes(true);
            host.Command(Bob, "!reward");
            // The second call comes straight after the first and is refused within the cooldown.
            // The first call goes on and finds no vote for Bob.
            host.Command(Bob, "!reward");
            Assert.Contains("Command cooldown!", Said(Bob));
            WaitFor(() => Said(Bob).Contains("You not voted today! Check you vote on site."));
        }

        [Fact]
        public void AVoteWhoseClaimFailsIsNotPaid()
        {
            var host = StartVotes(true);
            // Answers "1" (voted, not claimed) to the check, then a server error to the claim
            // post.
            var site = new ClaimRefusingSite("1");
            host.Config.VoteApiUrl = site.Url;
            host.Command(Alice, "!reward");
            WaitFor(() => site.Refused == 1);
            host.WaitForQueue();
            Assert.Equal(0, host.Balance(host.Player(Alice).Identity.IdentityId));
            Assert.DoesNotContain("Thanks for the vote!", Said(Alice));
        }

        [Fact]
        public void WithVoteRewardsDisabledNothingIsPaid()
        {
            var host = StartVotes(false);
            Site.Vote(host.Config.ApiKey, Alice);
            host.Command(Alice, "!reward");
            host.WaitForQueue();
            Assert.Equal(0, host.Balance(host.Player(Alice).Identity.IdentityId));
            // State 1 means the vote was never claimed, so it is still there for a later claim.
            Assert.Equal(1, Site.VoteState(host.Config.ApiKey, Alice));
        }
    }
}
