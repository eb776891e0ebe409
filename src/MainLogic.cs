/*
 * Drives the reward logic: a background thread drains MessageQueue and dispatches play-time, vote,
 * block-destruction, grid-added and shop-order messages to their handlers. Play time is tracked
 * per Steam id in ConfigH. Joining resets a timestamp, and each UpdatePerMinute call adds the
 * seconds since that stamp to play or AFK time, depending on whether the player moved. A play-time
 * message is queued once enough play time has built up since the last reward. Leaving clears the
 * stamp and the cached position but keeps the accumulated totals.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Garsadex.Systems;
using Torch.Mod;
using Torch.Mod.Messages;
using Timer = System.Timers.Timer;
using Garsadex;
using NLog;
using Sandbox;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Entities.EnvironmentItems;
using Sandbox.Game.Gui;
using Sandbox.Game.GUI;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Session;
using Torch.Commands;
using Torch.Managers;
using VRage.Game;
using VRage.Game.Components;
using VRage.Game.Definitions.SessionComponents;
using VRage.Game.Entity;
using VRage.Game.Entity.UseObject;
using VRage.Game.ModAPI;
using VRage.Game.ModAPI.Ingame;
using VRageMath;

namespace Garsadex
{
    public class MainLogic
    {
        private Thread m_queueThread;
        private readonly SEWA m_SEWA;
        private readonly HuntNPCLogic m_NPC;
        /// <summary>
        /// Producer-consumer queue: CheckForReward and other callers enqueue, and ProcessMsgQueue
        /// dequeues on its worker thread. Handlers therefore run off the game thread unless they
        /// marshal back, as EntityAdd does.
        /// </summary>
        public ConcurrentQueue<Util.MsgInfo> MessageQueue = new ConcurrentQueue<Util.MsgInfo>();
        public Dictionary<ulong, DateTime> CommandsTimeouts = new Dictionary<ulong, DateTime>();
        public MainLogic()
        {
            m_SEWA = new SEWA();
            // A background thread does not keep the process alive; its loop below has no exit
            // condition.
            m_queueThread = new Thread(ProcessMsgQueue);
            m_queueThread.Priority = ThreadPriority.BelowNormal;
            m_queueThread.IsBackground = true;
            m_queueThread.Start();
            List<IMyPlayer> lstPlayers = new List<IMyPlayer>();
            MyAPIGateway.Multiplayer.Players.GetPlayers(lstPlayers);
            // The join and leave hooks are attached only when a session and its multiplayer
            // manager exist. Players already online are seeded through PlayerJoin below in either
            // case.
            IMultiplayerManagerServer multi = RewardsPlugin.Instance.Torch.CurrentSession?.Managers?.GetManager<IMultiplayerManagerServer>();
            if (multi != null)
            {
                multi.PlayerJoined += PreInitPlayerJoin;
                multi.PlayerLeft += PlayerLeft;
            }

            foreach (IMyPlayer player in lstPlayers) PlayerJoin(player.SteamUserId);

            m_NPC = new HuntNPCLogic();
            // Block-destruction tracking starts only when enabled. The NPC block definitions,
            // which EntityAdd later uses to recognize NPC grids, are built only in this case.
            if (RewardsPlugin.Instance.Config.RewardforDestroyBlocks)
            {
                m_NPC.Start();
                RewardsPlugin.Instance.Config.BuildNpcBlockDefinitions();
            }
        }

        private void ProcessMsgQueue()
        {
            // Waits two seconds, then polls every 17 ms and handles at most one message per pass.
            // The catch logs the error and keeps the loop alive, so one failing message does not
            // stop the worker.
            Thread.Sleep(2000);
            RewardsPlugin.SomeLog("GarsadexRewards ProcessQueue start");
            while (true)
            {
                Thread.Sleep(17);
                try
                {
                    Util.MsgInfo MsgInfo;
                    if (MessageQueue.TryDequeue(out MsgInfo))
                    {
                        switch (MsgInfo.msgtype)
                        {
                            case Util.ItemType.PlayTime:
                                PlayTimeReward(MsgInfo);
                                break;
                            case Util.ItemType.Votes:
                                VoteFromSite(MsgInfo);
                                break;
                            case Util.ItemType.DestroyBlocks:
                                DestroyBlock(MsgInfo);
                                break;
                            case Util.ItemType.EntityAdd:
                                EntityAdd(MsgInfo);
                                break;
                            case Util.ItemType.CheckOrdersFromShop:
                                m_SEWA.CheckOrdersFromShop(MsgInfo);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    RewardsPlugin.SomeLog("GarsadexRewards ProcessQueue catch!" + ex.ToString() + ex.StackTrace);
                }
            }
        }

        private static void PlayTimeReward(Util.MsgInfo MsgInfo)
        {
            if (RewardsPlugin.Instance.Config.RewardForPlayTimeEnabled)
                Util.RewardPlayer(MsgInfo.SteamId, Util.ItemType.PlayTime);
        }

        private void DestroyBlock(Util.MsgInfo MsgInfo)
        {
            if (RewardsPlugin.Instance.Config.RewardforDestroyBlocks)
                m_NPC.RewardAfterDestroyBlock(MsgInfo);
        }

        private void EntityAdd(Util.MsgInfo MsgInfo)
        {
            // The grid inspection and the event hook run on the game thread, not on the queue
            // worker that called this method.
            MyAPIGateway.Utilities.InvokeOnGameThread(() =>
            {
                RewardsPlugin.SomeLog("EntityAdd start." + MsgInfo.grid.EntityId.ToString(), 4);
                MyCubeGrid myCubeGrid = MsgInfo.grid;
                if (myCubeGrid.BigOwners.Count > 0)
                {
                    // Finds the first NPC definition whose key is among the grid's big owners.
                    // With no match, FirstOrDefault yields a default pair whose Key is 0, which
                    // the next check treats as not an NPC grid.
                    var owner = RewardsPlugin.Instance.Config.NpcBlockDefinitions
                        .FirstOrDefault(x => myCubeGrid.BigOwners.Contains(x.Key)).Key;
                    if (owner == 0)
                    {
                        RewardsPlugin.SomeLog("Owner not correct" + myCubeGrid.DisplayName + " owner: " +
                                              myCubeGrid.BigOwners.FirstOrDefault(), 3);
                        return;
                    }

                    // From here on, each block removed from this grid is reported to the NPC
                    // logic.
                    myCubeGrid.OnBlockRemoved += m_NPC.OnBlockRemoved;
                    RewardsPlugin.SomeLog("myCubeGrid.OnFatBlockRemoved += OnFatBlockRemoved hook done ! +  Name" +
                                          myCubeGrid.DisplayName + " owner: " + myCubeGrid.BigOwners.FirstOrDefault(), 4);
                }
            }, "ModAPI");
        }

        private static void VoteFromSite(Util.MsgInfo MsgInfo)
        {
            if (!RewardsPlugin.Instance.Config.RewardForVotesEnabled) return;
            ulong steamid = MsgInfo.SteamId;

            // There are three outcomes. A player who voted and has already claimed gets dictionary
            // message 1. A player who voted but has not claimed is marked claimed, rewarded and
            // sent message 6. A player who has not voted gets message 2.
            if (Util.isUserVoted(steamid))
            {
                if (Util.isUserClaimed(steamid))
                {
                    Util.SendMsg(RewardsPlugin.Instance.Config.SpellDictionary[1].Value, steamid);
                }
                else
                {
                    Util.ClaimUser(steamid);
                    Util.RewardPlayer(steamid, Util.ItemType.Votes);
                    Util.SendMsg(RewardsPlugin.Instance.Config.SpellDictionary[6].Value, steamid);
                }
            }
            else
            {
                Util.SendMsg(RewardsPlugin.Instance.Config.SpellDictionary[2].Value, steamid);
            }
        }

        /// <summary>
        /// Skips bots and accrues time for every other online player. Each call adds whatever time
        /// passed since that player's stamp, so the totals do not depend on exact call spacing.
        /// </summary>
        public void UpdatePerMinute()
        {
            List<IMyPlayer> lstPlayers = new List<IMyPlayer>();
            MyAPIGateway.Multiplayer.Players.GetPlayers(lstPlayers);

            foreach (IMyPlayer player in lstPlayers)
            {
                if (player.IsBot)
                    continue;
                AddTime(player.SteamUserId);
            }
        }

        private double GrabCurrentTime()
        {
            // Seconds since the Unix epoch as a double, taken from the current UTC time.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
            return t.TotalSeconds;
        }

        private void PreInitPlayerJoin(IPlayer player)
        {
            PlayerJoin(player.SteamId);
        }

        private void PlayerJoin(ulong SteamId)
        {
            // CheckForData adds a missing stamp, and the stamp is then reset to now either way.
            // Time spent offline is therefore never counted as elapsed.
            var currentTime = GrabCurrentTime();

            CheckForData(SteamId);
            if (!RewardsPlugin.Instance.ConfigH.TimeStamps.ContainsKey(SteamId))
                RewardsPlugin.Instance.ConfigH.TimeStamps.Add(SteamId, currentTime);
            else
                RewardsPlugin.Instance.ConfigH.TimeStamps[SteamId] = currentTime;
        }

        private void PlayerLeft(IPlayer player)
        {
            // TimeCache is kept on leave, so play, AFK and last-reward totals carry over to the
            // next join; only the per-session stamp and position are removed.
            if (RewardsPlugin.Instance.ConfigH.PosCache.ContainsKey(player.SteamId))
            {
                RewardsPlugin.Instance.ConfigH.PosCache.Remove(player.SteamId);
            }

            if (RewardsPlugin.Instance.ConfigH.TimeStamps.ContainsKey(player.SteamId))
                RewardsPlugin.Instance.ConfigH.TimeStamps.Remove(player.SteamId);
        }

        private void CheckForData(ulong SteamId)
        {
            if (!RewardsPlugin.Instance.ConfigH.TimeCache.ContainsKey(SteamId))
            {
                RewardsPlugin.Instance.ConfigH.TimeCache.Add(SteamId,
                    new Util.TimeInfo {afkTime = 0, lastReward = 0, referrals = 0, playTime = 0});
            }

            if (!RewardsPlugin.Instance.ConfigH.TimeStamps.ContainsKey(SteamId))
                RewardsPlugin.Instance.ConfigH.TimeStamps.Add(SteamId, GrabCurrentTime());
        }

        private void AddTime(ulong SteamId)
        {
            bool isAFK;
            CheckForData(SteamId);

            // Example: a stamp of 1000 and a current time of 1060 give an elapsed time of 60. If
            // the position matches the one cached by the previous call, afkTime grows by 60;
            // otherwise playTime does.
            var elapsed = GrabCurrentTime() - RewardsPlugin.Instance.ConfigH.TimeStamps[SteamId];
            RewardsPlugin.Instance.ConfigH.TimeStamps[SteamId] = GrabCurrentTime();
            // CheckPosition must run before AddPosition, because it compares against the previous
            // call's position. Storing the new position first would make every found player look
            // AFK.
            isAFK = CheckPosition(SteamId);
            AddPosition(SteamId);

            Util.TimeInfo timeInfo;
            if (RewardsPlugin.Instance.ConfigH.TimeCache.TryGetValue(SteamId, out timeInfo))
            {
                if (isAFK)
                {
                    timeInfo.afkTime = timeInfo.afkTime + elapsed;
                    RewardsPlugin.Instance.ConfigH.TimeCache[SteamId] = timeInfo;
                }
                else
                {
                    timeInfo.playTime += elapsed;
                    RewardsPlugin.Instance.ConfigH.TimeCache[SteamId] = timeInfo;
                }
            }

            // Only play time, not AFK time, moves a player toward the next reward.
            if (RewardsPlugin.Instance.Config.RewardForPlayTimeEnabled)
                CheckForReward(SteamId);
        }

        private void AddPosition(ulong SteamId)
        {
            // A player who cannot be found leaves the position cache untouched.
            var player = Sync.Players.TryGetPlayerBySteamId(SteamId);
            if (player == null)
                return;

            if (!RewardsPlugin.Instance.ConfigH.PosCache.ContainsKey(SteamId))
                RewardsPlugin.Instance.ConfigH.PosCache.Add(SteamId, player.GetPosition());
            else
                RewardsPlugin.Instance.ConfigH.PosCache[SteamId] = player.GetPosition();
        }

        /// <summary>
        /// Returns true (AFK) only when the player is found and the cached position equals the
        /// current one exactly. A missing player, or a missing cached position as on the first tick
        /// after joining, counts as active. Any movement at all clears AFK.
        /// </summary>
        private bool CheckPosition(ulong SteamId)
        {
            var player = Sync.Players.TryGetPlayerBySteamId(SteamId);
            if (player == null)
                return false;

            if (RewardsPlugin.Instance.ConfigH.PosCache.ContainsKey(SteamId))
            {
                if (RewardsPlugin.Instance.ConfigH.PosCache[SteamId].Equals(player.GetPosition()))
                    return true;
            }

            return false;
        }

        private void CheckForReward(ulong SteamId)
        {
            try
            {
                RewardsPlugin.SomeLog("Time reward check SteamId = " + SteamId.ToString(), 3);
                // Example: a lastReward of 3600 and a Playtime_PointTimer of 1800 give a
                // rewardtime of 5400, so a playtime of 5430 is due.
                var rewardtime = RewardsPlugin.Instance.ConfigH.TimeCache[SteamId].lastReward +
                                 RewardsPlugin.Instance.Config.Playtime_PointTimer;
                var playtime = RewardsPlugin.Instance.ConfigH.TimeCache[SteamId].playTime;
                var isDue = (playtime >= rewardtime);
                RewardsPlugin.SomeLog("1) lastReward: " + RewardsPlugin.Instance.ConfigH.TimeCache[SteamId].lastReward +
                                      " PointTimer: " + RewardsPlugin.Instance.Config.Playtime_PointTimer +
                                      " time for reward: " + rewardtime + " playtime: " + playtime +
                                      " playtime >= time for reward?= " + isDue + " Name = " +
                                      Sync.Players.TryGetPlayerBySteamId(SteamId).DisplayName
                    , 4);
                if (playtime >= rewardtime)
                {
                    // The reward itself is granted later by the queue worker through
                    // PlayTimeReward. lastReward is set to the actual play time, 5430 in the
                    // example, so the next reward falls due at 7230 and the 30-second overshoot is
                    // not carried over.
                    MessageQueue.Enqueue(new Util.MsgInfo {SteamId = SteamId, msgtype = Util.ItemType.PlayTime});
                    Util.TimeInfo timeInfo;
                    RewardsPlugin.Instance.ConfigH.TimeCache.TryGetValue(SteamId, out timeInfo);
                    timeInfo.lastReward = playtime;
                    RewardsPlugin.Instance.ConfigH.TimeCache[SteamId] = timeInfo;

                    RewardsPlugin.SomeLog("2) lastReward: " + RewardsPlugin.Instance.ConfigH.TimeCache[SteamId]
                        .lastReward + "Name = " +
                                          Sync.Players.TryGetPlayerBySteamId(SteamId).DisplayName, 4);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing cache entry, is logged, and this call ends
                // without queuing a reward.
                RewardsPlugin.SomeLog("Catch in CheckForReward! : ex = " + ex.ToString());
            }
        }

        private string GetPlaytimeClock(double time)
        {
            // Days are folded into hours so the clock does not wrap at 24: 90061 seconds becomes
            // 25:01:01.
            TimeSpan t = TimeSpan.FromSeconds((float) time);
            int days = t.Days; // Grab the rough number of days
            int hours = t.Hours; // Grab the rough number of hours
            hours += days * 24;
            int minutes = t.Minutes;
            int seconds = t.Seconds;
            return string.Format("{0:00}:{1:00}:{2:00}", hours, minutes, seconds);
        }

        /// <summary>
        /// Returns the stored play time plus the seconds since the last stamp, which are not yet
        /// recorded in TimeCache, as a boxed value. Returns null when the player has no record.
        /// </summary>
        private object GetPlayTime(ulong SteamId)
        {
            if (RewardsPlugin.Instance.ConfigH.TimeCache.ContainsKey(SteamId))
            {
                if (RewardsPlugin.Instance.ConfigH.TimeStamps.ContainsKey(SteamId))
                {
                    var elapsed = GrabCurrentTime() - RewardsPlugin.Instance.ConfigH.TimeStamps[SteamId];
                    return RewardsPlugin.Instance.ConfigH.TimeCache[SteamId].playTime + elapsed;
                }

                return RewardsPlugin.Instance.ConfigH.TimeCache[SteamId].playTime;
            }

            return null;
        }

        /// <summary>
        /// Unlike GetPlayTime, this does not add the time since the last stamp. Returns null when
        /// the player has no record.
        /// </summary>
        private object GetAFKTime(ulong playerid)
        {
            if (RewardsPlugin.Instance.ConfigH.TimeCache.ContainsKey(playerid))
                return RewardsPlugin.Instance.ConfigH.TimeCache[playerid].afkTime;
            return null;
        }

        /// <summary>
        /// Returns the referral count from TimeCache, or null when the player has no record.
        /// </summary>
        private object GetReferrals(ulong playerid)
        {
            if (RewardsPlugin.Instance.ConfigH.TimeCache.ContainsKey(playerid))
                return RewardsPlugin.Instance.ConfigH.TimeCache[playerid].referrals;
            return null;
        }
    }
}
