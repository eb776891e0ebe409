/*
 * Chat commands for the rewards plugin. The player commands reward and sewa shop share one
 * per-Steam-ID cooldown map on the plugin's logic object, so calling either one starts the wait
 * for both. They do no work themselves and only queue a request for the logic object. Admin
 * commands call the reward routines directly, or read and change wallets through KeenEcoAdapter.
 * Those commands take either a raw wallet id or a Steam ID that is resolved to an identity id.
 */
using NLog;
using Sandbox.Game.Entities;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using System;
using Torch.API;
using Torch.API.Plugins;
using Torch.Commands;
using Torch.Commands.Permissions;

namespace Garsadex.Commands
{
    /// <summary>
    /// Torch finds each command method through its Command attribute. Context gives the calling
    /// player and the channel used for replies.
    /// </summary>
    public class Commands : CommandModule
    {
        [Command("reward", "Give reward if you voted today.")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.None)]
        public void reward()
        {
            // If the plugin's logic object does not exist yet, the command returns without
            // replying, so nothing is queued before then.
            if (RewardsPlugin.Instance._logic == null) { return; }
            ulong SID = Context.Player.SteamUserId;

            // Cooldown check. Suppose the cooldown is 30 and the last accepted call was 12 s ago:
            // 12 < 30, so the player gets the configured message at index 0 and the method returns
            // before the timestamp is refreshed. The wait therefore still counts from the earlier
            // accepted call.
            if (RewardsPlugin.Instance._logic.CommandsTimeouts.TryGetValue(SID, out var timeoutTime))
            {
                var SpamTimeSpan = (DateTime.Now - timeoutTime);
                if (SpamTimeSpan.TotalSeconds < RewardsPlugin.Instance.Config.CommandSpamCooldownSeconds)
                { 
                    Util.SendMsg(RewardsPlugin.Instance.Config.SpellDictionary[0].Value, SID); return;      
                }
            }

            // This point is reached only on first use or once the cooldown has passed. The current
            // time is stored by updating the existing entry or adding a new one.
            if (RewardsPlugin.Instance._logic.CommandsTimeouts.TryGetValue(SID, out _))
            {
                RewardsPlugin.Instance._logic.CommandsTimeouts[SID] = DateTime.Now;
            }
            else
            {
                RewardsPlugin.Instance._logic.CommandsTimeouts.Add(SID, DateTime.Now);
            }

            // The reward is not given here. A Votes request is queued for the logic object to
            // handle later, so the reply below only says that the lookup has started.
            RewardsPlugin.Instance._logic.MessageQueue.Enqueue(new Util.MsgInfo() { SteamId = SID, msgtype = Util.ItemType.Votes });

            Context.Respond("Looking for reward...");
        }

        [Command("rewardadm", "[ADMIN]Gives vote reward. Endless use without cooldown.")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.Admin)]
        public void rewardadm()
        {
            Context.Respond("Test vote reward admin ");
            // Calls the reward routine directly, bypassing both the queue and the cooldown map.
            Util.RewardPlayer(Context.Player.SteamUserId, Util.ItemType.Votes);
        }

        [Command("rewardtime", "[ADMIN]Gives time reward. Endless use without cooldown.")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.Admin)]
        public void rewardadmtime()
        {
            Context.Respond("Test time reward admin ");
            Util.RewardPlayer(Context.Player.SteamUserId, Util.ItemType.PlayTime);
        }

        [Command("reward_test", "[ADMIN] test")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.Admin)]
        public void reward_test()
        {
            Context.Respond("Test time reward admin ");
            // Sends the text returned by Util.TestReward as a second reply.
            Context.Respond(Util.TestReward());
        }

        [Command("sewa shop", "Check web shop for unclaimed orders. (Deliver order to you).")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.None)]
        public void cshop()
        {
            if (RewardsPlugin.Instance._logic == null) { return; }
            ulong SID = Context.Player.SteamUserId;

            // Same gate and cooldown as reward, using the same timestamp map.
            if (RewardsPlugin.Instance._logic.CommandsTimeouts.TryGetValue(SID, out var timeoutTime))
            {
                var SpamTimeSpan = (DateTime.Now - timeoutTime);
                if (SpamTimeSpan.TotalSeconds < RewardsPlugin.Instance.Config.CommandSpamCooldownSeconds)
                {
                    Util.SendMsg(RewardsPlugin.Instance.Config.SpellDictionary[0].Value, SID); return;
                }
            }

            if (RewardsPlugin.Instance._logic.CommandsTimeouts.TryGetValue(SID, out _))
            {
                RewardsPlugin.Instance._logic.CommandsTimeouts[SID] = DateTime.Now;
            }
            else
            {
                RewardsPlugin.Instance._logic.CommandsTimeouts.Add(SID, DateTime.Now);
            }

            // Queues a shop-order check. Unlike reward, this command sends no confirmation reply.
            RewardsPlugin.Instance._logic.MessageQueue.Enqueue(new Util.MsgInfo() { SteamId = SID, msgtype = Util.ItemType.CheckOrdersFromShop });
        }

        [Command("checkbalance", "Checks wallet balance. Needed EntityID(WalletID).")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.Admin)]
        public void checkbalance(long WalletID)
        {
            // The argument is used as the wallet id as given, with no lookup.
            Context.Respond("Wallet balance: " + KeenEcoAdapter.GetBalance(WalletID));

        }
        [Command("checkbalanceplayer", "Transfers money. From one wallet to another.")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.Admin)]
        public void checkbalanceplayer(ulong SteamID)
        {

            // Resolves the Steam ID to an identity id, which is then used as the wallet id. A
            // result of 0 means no identity was found.
            long PlayerWID = MySession.Static.Players.TryGetIdentityId(SteamID);
            if (PlayerWID == 0) { Context.Respond("Player not found"); return; }
            Context.Respond("Wallet balance: " + KeenEcoAdapter.GetBalance(PlayerWID));

        }
        [Command("addmoney", "Adds money to player/faction wallet. Needed EntityID (WalletID).")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.Admin)]
        public void addmoney(long WalletID, long amount)
        {

            // The amount goes straight to ChangeWalletBalance, so a negative amount takes money
            // away. The boolean result chooses the reply.
            if (KeenEcoAdapter.ChangeWalletBalance(WalletID, amount))
            {
                Context.Respond("Money add success, new balance: " + KeenEcoAdapter.GetBalance(WalletID));
            }
            else
            {
                Context.Respond("Money add failed. Wrong WalletID ?");
            }

        }
        [Command("addmoneyplayer", "Adds money to player. Needed SteamID.")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.Admin)]
        public void addmoneyplayer(ulong SteamId, long amount)
        {

            long PlayerWID = MySession.Static.Players.TryGetIdentityId(SteamId);
            if (PlayerWID == 0) { Context.Respond("Player not found"); return; }
            if (KeenEcoAdapter.ChangeWalletBalance(PlayerWID, amount))
            {
                Context.Respond("Money add success, new balance: " + KeenEcoAdapter.GetBalance(PlayerWID));
            }
            else
            {
                Context.Respond("Money add failed. Wrong WalletID ?");
            }

        }
        [Command("transfermoney", "TransferMoney. From one wallet to another.")]
        [Permission(VRage.Game.ModAPI.MyPromoteLevel.Admin)]
        public void transfermoney(long FromWallet, long ToWallet, long amount)
        {
            var FromWamout = KeenEcoAdapter.GetBalance(FromWallet);
            var ToWamout = KeenEcoAdapter.GetBalance(ToWallet);
            // Funds are checked first. The source is then debited before the target is credited.
            if (KeenEcoAdapter.CanPay(FromWallet, amount))
            {
                if (KeenEcoAdapter.ChangeWalletBalance(FromWallet, -amount))
                {
                    if (KeenEcoAdapter.ChangeWalletBalance(ToWallet, amount))
                    {
                        Context.Respond("Money transfer success.");
                    }
                    else
                    {
                        // The credit failed after the debit succeeded, so the amount is added back
                        // to the source wallet to undo the debit.
                        KeenEcoAdapter.ChangeWalletBalance(FromWallet, amount);
                        Context.Respond("Money transfer failed. Wrong WalletIDs ?");
                    }
                }
                else
                {
                    Context.Respond("Money transfer failed. Wrong WalletIDs ?");
                }

            }
            else
            {
                Context.Respond("Money transfer failed. Not enough money or wrong WalletID ?");
            }
        }
    }
}
