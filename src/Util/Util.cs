/*
 * Shared helpers for a reward plugin: they query and mark vote status through a configured HTTP
 * API, roll chance-based reward rules from the config, and deliver the results to an online
 * player. RewardPlayer is the main path. It picks rules for playtime or votes, pays
 * KeenVirtualCash rules through MoneyRewardPlayer, sends a chat notice through SendMsg, resolves
 * the other rules to item definitions and hands each one to AddToInventories. AddToInventories
 * fills the character inventory first and then accessible cargo containers, calling InventoryAdd,
 * which either checks capacity or goes through ForceAddItems. The HTTP client and the lazily
 * fetched chat manager are static and shared by all calls.
 */
using Sandbox.Common.ObjectBuilders.Definitions;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Torch.API.Managers;
using VRage;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.Game.ModAPI.Interfaces;
using VRage.ObjectBuilders;
using VRageMath;
using Sandbox.Game.Multiplayer;

namespace Garsadex
{
    public static class Util
    {
        internal static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// This is cached on the first SendMsg. It stays null while no session provides a chat
        /// manager, so later calls retry the lookup.
        /// </summary>
        private static IChatManagerServer ChatMngr;

        /// <summary>
        /// This is the reason a reward or message is produced. RewardPlayer only selects rules for
        /// PlayTime and Votes, so any other value yields no rewards.
        /// </summary>
        public enum ItemType
        {
            PlayTime,
            Votes,
            DestroyBlocks,
            EntityAdd,
            CheckOrdersFromShop
        }

        public struct MsgInfo
        {
            public ulong SteamId;
            public MyDefinitionId targetblock;
            public Vector3D delblockpos;
            public MyCubeGrid grid;
            public long attackerid;
            public double distance;
            public ItemType msgtype;
            public long npcid;
        }

        public struct TimeInfo
        {
            public double playTime;
            public double afkTime;
            public double lastReward;
            public int referrals;
        }

        /// <summary>
        /// The caller blocks on a synchronous Wait for the API response. A body of "1" or "2"
        /// counts as voted, so a user who has already claimed still counts. The log line parses the
        /// body as an integer, so a non-numeric body throws FormatException before the result is
        /// returned.
        /// </summary>
        public static bool isUserVoted(ulong steamid)
        {
            var response = client.GetStringAsync(RewardsPlugin.Instance.Config.VoteApiUrl + "?object=votes&element=claim&key=" + RewardsPlugin.Instance.Config.ApiKey + "&steamid=" + steamid.ToString());
            response.Wait();
            RewardsPlugin.SomeLog("User Voted = " + ((int.Parse(response.Result)) == 1 | (int.Parse(response.Result) == 2) ? "yes" : "no"), 3);
            return response.Result == "1" | response.Result == "2";
        }
        /// <summary>
        /// This sends the same request as isUserVoted, but only a "2" body counts as claimed, so a
        /// voted but unclaimed "1" returns false.
        /// </summary>
        public static bool isUserClaimed(ulong steamid)
        {
            var response = client.GetStringAsync(RewardsPlugin.Instance.Config.VoteApiUrl + "?object=votes&element=claim&key=" + RewardsPlugin.Instance.Config.ApiKey + "&steamid=" + steamid.ToString());
            response.Wait();
            RewardsPlugin.SomeLog("User claimed = " + ((int.Parse(response.Result)) == 2 ? "yes" : "no"), 3);
            return response.Result == "2";
        }

        /// <summary>
        /// Simulates 1000 rounds of playtime reward rolls and returns one line per rule that hit,
        /// with its subtype and hit count. For example, a rule with Chance 0.1 shows about 100.
        /// Each hit is also logged, so this can write up to 1000 log entries per rule.
        /// </summary>
        internal static string TestReward()
        {
            StringBuilder stringBuilder = new StringBuilder();
            Dictionary<PelviNorConfig.RewardRule, int> dic = new Dictionary<PelviNorConfig.RewardRule, int>();
            if (RewardsPlugin.Instance.Config.RewardRules_PlayTime.Count > 0)
            {
                Random rnd = new Random();
                for (int i = 0; i < 1000; i++)
                {
                    foreach (var item in RewardsPlugin.Instance.Config.RewardRules_PlayTime)
                    {
                        if (rnd.NextDouble() < item.Chance)
                        {
                            if (dic.ContainsKey(item))
                            {
                                dic[item] += 1;
                            }
                            else
                            {
                                dic.Add(item, 1);
                            }
                            RewardsPlugin.SomeLog("PlayTime item received: " + item.TargetTypeIdString + "  " + item.TargetSubtypeId, 2);
                        }
                    }
                }
            }
            // With no rules or no hits, the result is just a newline.
            stringBuilder.AppendLine();
            foreach (KeyValuePair<PelviNorConfig.RewardRule, int> pair in dic)
            {
                stringBuilder.AppendLine(pair.Key.TargetSubtypeId + " " + pair.Value.ToString());
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Marks the user's vote as claimed through the API's post action. The call blocks until
        /// the request completes and the response body is ignored.
        /// </summary>
        public static void ClaimUser(ulong steamid)
        {
            var response = client.GetStringAsync(RewardsPlugin.Instance.Config.VoteApiUrl + "?action=post&object=votes&element=claim&key=" + RewardsPlugin.Instance.Config.ApiKey + "&steamid=" + steamid.ToString());
            response.Wait();
        }

        public static void SendMsg(string msg, ulong SteamId)
        {
            if (ChatMngr == null)
            {
                ChatMngr = RewardsPlugin.Instance.Torch.CurrentSession?.Managers?.GetManager<IChatManagerServer>();
            }
            try
            {
                // Any exception, including the one raised when no manager was found, is swallowed
                // and the message is dropped.
                ChatMngr.SendMessageAsOther("Server", msg, "Blue", SteamId);
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Each rule for the given reason is rolled independently, so a single call can grant
        /// several rewards or none.
        /// </summary>
        public static void RewardPlayer(ulong steamid, ItemType forwhat)
        {
            List<PelviNorConfig.RewardRule> rewards = new List<PelviNorConfig.RewardRule>();
            if (forwhat == ItemType.PlayTime)
            {
                if (RewardsPlugin.Instance.Config.RewardRules_PlayTime.Count > 0)
                {
                    Random rnd = new Random();
                    foreach (var item in RewardsPlugin.Instance.Config.RewardRules_PlayTime)
                    {
                        // The comparison is strict, so Chance 0 never hits and Chance 1 always
                        // hits because NextDouble stays below 1.
                        if (rnd.NextDouble() < item.Chance)
                        {
                            rewards.Add(item);
                            RewardsPlugin.SomeLog("PlayTime item received: " + item.TargetTypeIdString + "  " + item.TargetSubtypeId, 2);
                        }
                    }
                }
            }
            else
            if (forwhat == ItemType.Votes)
            {
                if (RewardsPlugin.Instance.Config.RewardRules_Votes.Count > 0)
                {
                    var rand = new Random();
                    foreach (var item in RewardsPlugin.Instance.Config.RewardRules_Votes)
                    {
                        // Vote rules missing a type or subtype, or with a zero amount or chance,
                        // are skipped before rolling.
                        if (!(item.TargetSubtypeId == "" | item.TargetSubtypeId == " " | item.TargetSubtypeId == null
                            | item.TargetTypeIdString == "" | item.TargetTypeIdString == " " | item.TargetTypeIdString == null
                            | item.Amount == 0 | item.Chance == 0))
                        {
                            var dbl = rand.NextDouble();
                            RewardsPlugin.SomeLog("(DBG rand) rchance = " + dbl.ToString() + "/ichance = " + item.Chance.ToString(), 4);
                            // The comparison is inclusive, so with Chance 0.3 a draw of exactly
                            // 0.3 still wins.
                            if (dbl <= item.Chance)
                            {
                                rewards.Add(item);
                                RewardsPlugin.SomeLog("Vote item received!(" + item.TargetTypeIdString + "/" + item.TargetSubtypeId + ")", 2);
                            }
                        }
                    }
                }
            }
            // If the player is not online, the roll is discarded and no cash or item is granted.
            var player = Sync.Players.GetOnlinePlayers().ToList().Find(x => x.Id.SteamId == steamid);
            if (player == null)
            {
                return;
            }

            // Cash rules are paid before the character check, so a player without a body still
            // receives money.
            var cashRewards = rewards.FindAll(x => x.TargetTypeIdString == "KeenVirtualCash");
            foreach (var item in cashRewards)
            {
                MoneyRewardPlayer(player.Identity.IdentityId, (decimal)item.Amount, steamid);
            }

            // The notice uses SpellDictionary entry 3 for playtime and entry 4 otherwise. It is
            // sent whenever any rule hit, including results that contain only cash.
            if (rewards.Count > 0)
            {
                if (forwhat == ItemType.PlayTime)
                {
                    SendMsg(RewardsPlugin.Instance.Config.SpellDictionary[3].Value, steamid);
                }
                else
                {
                    SendMsg(RewardsPlugin.Instance.Config.SpellDictionary[4].Value, steamid);
                }
            }
            // Cash rules are removed here so that only physical items go through the definition
            // lookup.
            rewards.RemoveAll(x => x.TargetTypeIdString == "KeenVirtualCash");
            MyCharacter Body = player.Character;
            if (Body == null)
            {
                RewardsPlugin.SomeLog("Votes Player has no body. Maybe he are dead." + steamid.ToString(), 4);
                return;
            }
            List<Tuple<MyDefinitionBase, decimal>> realItems = new List<Tuple<MyDefinitionBase, decimal>>();
            foreach (PelviNorConfig.RewardRule rule in rewards)
            {
                MyDefinitionBase commonDefinition = null;

                // TargetTypeId goes through its string form to get an object builder type. A
                // failed parse or an unknown subtype leaves the definition null, and that rule is
                // logged and skipped.
                if (MyObjectBuilderType.TryParse(rule.TargetTypeId.ToString(), out var definitionType))
                {
                    var itemId = new MyDefinitionId(definitionType, rule.TargetSubtypeId);

                    MyDefinitionManager.Static.TryGetDefinition(itemId, out commonDefinition);
                }
                if (commonDefinition == null)
                {
                    RewardsPlugin.SomeLog("Cant find reward item definition: " + rule.TargetTypeIdString + " " + rule.TargetSubtypeId, 1);
                    continue;
                }

                realItems.Add(new Tuple<MyDefinitionBase, decimal>(commonDefinition, (decimal)rule.Amount));
            }
            foreach (Tuple<MyDefinitionBase, decimal> item in realItems)
            {
                RewardsPlugin.SomeLog("AddToInv-" + Body.DisplayNameText + " item: " + item.Item1.Id.SubtypeName + " amount: " + item.Item2.ToString(), 4);
                // Any quantity that AddToInventories reports as not placed is not retried.
                if (RewardsPlugin.Instance.Config.ForceInvPush)
                {
                    AddToInventories(player, item.Item2, item.Item1.Id, true);
                }
                else
                {
                    AddToInventories(player, item.Item2, item.Item1.Id, false);
                }
            }
        }

        /// <summary>
        /// Credits the wallet with the amount truncated to whole units, for example 12.9 becomes
        /// 12. The player is notified only when the balance change succeeds. Without a passed steam
        /// id, the id is looked up from the identity, and a lookup result of 0 suppresses the
        /// message.
        /// </summary>
        public static void MoneyRewardPlayer(long identityID, decimal amount, ulong steamid = 0)
        {
            if (KeenEcoAdapter.ChangeWalletBalance(identityID, (long)amount))
            {
                if (steamid == 0)
                    steamid = Sync.Players.TryGetSteamId(identityID);
                if (steamid != 0)
                    SendMsg(string.Format(RewardsPlugin.Instance.Config.SpellDictionary[5].Value, amount), steamid);
            }
        }

        /// <summary>
        /// Returns the quantity that could not be placed. Cargo containers are gathered only when
        /// the player controls a block, from that block's grid terminal system. Only containers the
        /// player owns, shares through a faction, or that have no owner are included.
        /// </summary>
        public static decimal AddToInventories(MyPlayer collectingPlayer, decimal quantity, MyDefinitionId definitionId, bool forceInvPush)
        {
            MyFixedPoint remaining = (MyFixedPoint)quantity;
            List<MyEntity> Storages = new List<MyEntity>();
            if (collectingPlayer.Controller.ControlledEntity is IMyCubeBlock myCubeBlock)
            {
                IMyGridTerminalSystem terminalSystemForGrid = MyAPIGateway.TerminalActionsHelper.GetTerminalSystemForGrid(myCubeBlock.CubeGrid);
                List<IMyTerminalBlock> list = new List<IMyTerminalBlock>();
                terminalSystemForGrid.GetBlocksOfType<IMyCargoContainer>(list);
                foreach (IMyTerminalBlock item in list)
                {
                    if (item is MyCubeBlock cubeBlock)
                    {
                        MyRelationsBetweenPlayerAndBlock userRelationToOwner = cubeBlock.GetUserRelationToOwner(collectingPlayer.Identity.IdentityId);
                        if (userRelationToOwner == MyRelationsBetweenPlayerAndBlock.FactionShare || userRelationToOwner == MyRelationsBetweenPlayerAndBlock.Owner || userRelationToOwner == MyRelationsBetweenPlayerAndBlock.NoOwnership)
                        {
                            Storages.Add(cubeBlock);
                        }
                    }
                }
            }

            if (remaining > 0)
            {
                MyInventory inventory = collectingPlayer.Character.GetInventory();
                if (inventory != null)
                {
                    MyFixedPoint fits;
                    // With forceInvPush, the whole remaining amount is treated as fitting, so it
                    // goes into the character inventory in one add regardless of capacity.
                    if (!forceInvPush)
                    {
                        fits = inventory.ComputeAmountThatFits(definitionId);
                    }
                    else
                    {
                        fits = remaining;
                    }

                    // If everything fits, it is added at once. Otherwise only the fitting part is
                    // added and subtracted, for example 50 requested with 30 fitting leaves 20 for
                    // the containers. A failed add leaves remaining unchanged.
                    if (remaining <= fits)
                    {
                        if (InventoryAdd(inventory, remaining, definitionId, forceInvPush))
                        {
                            remaining = 0;
                        }
                    }
                    else if (InventoryAdd(inventory, fits, definitionId, forceInvPush))
                    {
                        remaining -= fits;
                    }

                    inventory.Refresh();
                }
            }
            // Containers are filled in the order the terminal system returned them until nothing
            // remains. Here the fit is always computed, even when forcing.
            foreach (MyEntity cont in Storages)
            {
                if (remaining > 0)
                {
                    MyInventory inventory = cont.GetInventory();
                    var fits = inventory.ComputeAmountThatFits(definitionId);
                    if (remaining <= fits)
                    {
                        if (InventoryAdd(inventory, remaining, definitionId, forceInvPush))
                        {
                            remaining = 0;
                        }
                    }
                    else
                    if (InventoryAdd(inventory, fits, definitionId, forceInvPush))
                    {
                        remaining -= fits;
                    }

                    inventory.Refresh();
                }
            }

            return (decimal)remaining;
        }

        /// <summary>
        /// Returns the online player whose controlled entity is closest to basepos, or null if none
        /// qualifies. Both the running best and maxdist are compared with the squared distance, so
        /// a player 10 units away gives 100. On equal distances the first player found is kept.
        /// </summary>
        public static MyPlayer GetNearestPlayer(Vector3D basepos, double maxdist)
        {
            double dist = 99999999;
            MyPlayer thatPlayer = null;
            foreach (MyPlayer player in MySession.Static.Players.GetOnlinePlayers())
            {
                IMyControllableEntity controlledEntity = player.Controller.ControlledEntity;
                if (controlledEntity != null)
                {
                    Vector3D playerTranslation = controlledEntity.Entity.WorldMatrix.Translation;
                    double dist2 = Vector3D.DistanceSquared(basepos, playerTranslation);
                    if (dist2 < dist && dist2 < maxdist)
                    {
                        dist = dist2;
                        thatPlayer = player;
                    }
                }
            }

            return thatPlayer;
        }

        /// <summary>
        /// If the identity has no player, the out value stays default and its SteamId of 0 is
        /// returned.
        /// </summary>
        public static ulong FindAttackerSteamIdByIdentityId(long identityId)
        {
            MySession.Static.Players.TryGetPlayerId(identityId, out var attackerId);
            return attackerId.SteamId;
        }

        /// <summary>
        /// Builds an inventory item builder for the definition, and gas containers are created
        /// full. When forcing, it defers to ForceAddItems. Otherwise it adds items only if the
        /// inventory accepts the whole amount, and returns false without adding anything if not.
        /// </summary>
        public static bool InventoryAdd(IMyInventory inventory, MyFixedPoint amount, MyDefinitionId definitionId, bool forcepush)
        {
            var physicalContent = (MyObjectBuilder_PhysicalObject)MyObjectBuilderSerializer.CreateNewObject(definitionId);
            if (physicalContent is MyObjectBuilder_GasContainerObject gasContainer)
                gasContainer.GasLevel = 1f;
            var item = new MyObjectBuilder_InventoryItem
            {
                Amount = amount,
                PhysicalContent = physicalContent
            };
            if (forcepush == true)
            {
                return ForceAddItems(inventory as MyInventory, amount, item.PhysicalContent, null);
            }
            if (inventory.CanItemsBeAdded(item.Amount, definitionId))
            {
                inventory.AddItems(item.Amount, item.PhysicalContent);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds items by invoking MyInventory's non-public AddItemsInternal through reflection
        /// instead of the public add. Returns false for a zero amount, a null inventory, or an
        /// amount that floors to zero.
        /// </summary>
        public static bool ForceAddItems(MyInventory invtoadd, MyFixedPoint amount, MyObjectBuilder_Base objectBuilder, uint? itemId, int index = -1)
        {
            if (amount == 0)
                return false;
            if (invtoadd == null)
                return false;
            // Builders that are not physical objects are wrapped as a block item of their id.
            // Physical objects whose id resolves to a component block definition are also replaced
            // by a block item for that block.
            if (!(objectBuilder is MyObjectBuilder_PhysicalObject physItem))
            {
                physItem = new MyObjectBuilder_BlockItem();
                (physItem as MyObjectBuilder_BlockItem).BlockDefId = objectBuilder.GetId();
            }
            else
            {
                MyCubeBlockDefinition block = MyDefinitionManager.Static.TryGetComponentBlockDefinition(objectBuilder.GetId());
                if (block != null)
                {
                    physItem = new MyObjectBuilder_BlockItem();
                    (physItem as MyObjectBuilder_BlockItem).BlockDefId = block.Id;
                }
            }
            if (physItem == null)
                return false; // invalid item type

            // The amount is rounded to three decimals and then floored to a whole number, for
            // example 2.7 becomes 2. An amount of 0.4 becomes 0, which then returns false.
            amount = MyFixedPoint.Floor((MyFixedPoint)(Math.Round((double)amount * 1000.0) / 1000.0));
            if (amount == 0)
                return false;

            // The lookup needs the exact seven-parameter signature. If it is not found, an
            // exception is thrown instead of returning false.
            MethodInfo addItemsInternal = typeof(MyInventory).GetMethod("AddItemsInternal",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(MyFixedPoint), typeof(MyObjectBuilder_PhysicalObject), typeof(uint?), typeof(int), typeof(bool), typeof(int), typeof(int) },
                null);
            if (addItemsInternal == null)
                throw new Exception("pizda reflection error");
            // The arguments follow that signature: amount, item, optional item id and slot index,
            // then false, -1 and 0 for the remaining parameters.
            addItemsInternal.Invoke(invtoadd, new object[] { amount, physItem, itemId, index, false, -1, 0 });
            invtoadd.Refresh();
            return true;
        }
    }
}
