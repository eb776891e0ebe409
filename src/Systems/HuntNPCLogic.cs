/*
 * Watches grids owned by configured NPC identities and turns their destroyed blocks into rewards
 * for players. Start hooks OnBlockRemoved on matching grids already in the world and subscribes to
 * entity creation. New grids are not hooked here; they are queued as EntityAdd messages.
 * OnBlockRemoved credits the block's last attacker or falls back to proximity, then enqueues a
 * DestroyBlocks message. RewardAfterDestroyBlock later consumes that message, matches the config
 * rules and calls NpcRewardPlayer. NpcRewardPlayer rolls each chance, moves cash between wallets
 * and adds items to the player's inventories. Start must run before any removal is handled,
 * because it sets the reflected field that OnBlockRemoved reads.
 */
using NLog;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Entities.Inventory;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.ModAPI;
using Torch.Commands;
using Torch.Commands.Permissions;
using Torch.Mod.Messages;
using VRage.Game;
using VRage.Game.Definitions;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.Game.ModAPI.Ingame;
using VRage.ModAPI;
using VRage.ObjectBuilder;
using VRage.ObjectBuilders;
using VRage.Utils;
using VRageMath;

namespace Garsadex.Systems
{
    /// <summary>
    /// The reflected attacker field is the only state, shared between start-up and the removal
    /// handler.
    /// </summary>
    class HuntNPCLogic
    {
        /// <summary>
        /// Reflection handle for MySlimBlock's m_lastAttackerId, read in OnBlockRemoved to find the
        /// entity that last damaged the removed block. It stays null until HookAllGridsAtStart
        /// runs.
        /// </summary>
        private FieldInfo m_lastAttackerIdField;

        /// <summary>
        /// Existing grids are hooked first, then the entity-creation event is subscribed.
        /// </summary>
        public void Start()
        {
            HookAllGridsAtStart();
            HookNewGrids();
        }

        /// <summary>
        /// Looks up the attacker field, then hooks every grid whose BigOwners contains at least one
        /// NPC_EntityID from RewardRules_DestroyNPC. A grid where an NPC is only a minor owner is
        /// not hooked.
        /// </summary>
        private void HookAllGridsAtStart()
        {
            //knjigovodstvo ataker ID-a
            m_lastAttackerIdField = typeof(MySlimBlock).GetField("m_lastAttackerId", BindingFlags.Public | BindingFlags.Instance);

            List<long> npcIds = new List<long>();
            foreach (var s in RewardsPlugin.Instance.Config.RewardRules_DestroyNPC)
            {
                npcIds.Add(s.NPC_EntityID);
            }

            //prvo filtriranje
            var entities = MyEntities.GetEntities().OfType<MyCubeGrid>()
                .Where(x => x.BigOwners.Intersect(npcIds).Any() == true);

            foreach (MyCubeGrid e in entities)
            {
                e.OnBlockRemoved += OnBlockRemoved;
            }
        }

        private void HookNewGrids()
        {
            RewardsPlugin.SomeLog("Set hook for new grids.", 4);
            // This handler only enqueues new grids; it never attaches OnBlockRemoved itself.
            MyEntities.OnEntityAdd += MyEntities_OnEntityAdd;
        }

        /// <summary>
        /// Non-grid entities are ignored. A grid is passed on as an EntityAdd message, with no hook
        /// attached at this point.
        /// </summary>
        private void MyEntities_OnEntityAdd(MyEntity obj)
        {
            if (obj is MyCubeGrid)
            {
                RewardsPlugin.SomeLog("MyEntities_OnEntityAdd()!", 4);

                MyCubeGrid entity = (MyCubeGrid)obj;

                RewardsPlugin.Instance._logic.MessageQueue.Enqueue(
                    new Util.MsgInfo()
                    {
                        grid = entity,
                        msgtype = Util.ItemType.EntityAdd
                    }
                    );
            }
        }
        /// <summary>
        /// Handles one DestroyBlocks message. It takes the first DestroyNPC rule whose NPC_EntityID
        /// equals npcid. It then selects every enabled drop rule whose TypeId matches the block and
        /// whose subtype either matches or is empty, with empty acting as a wildcard. Each matching
        /// drop rule is processed on its own, so one block can pay out several times.
        /// </summary>
        public void RewardAfterDestroyBlock(Util.MsgInfo MsgInfo)
        {
            MyDefinitionId block = MsgInfo.targetblock;

            RewardsPlugin.SomeLog("(DestroyBlock) block:" + MsgInfo.targetblock.ToString() + block.TypeId.ToString(), 3);
            ulong SteamId = 0;
            var npcRules = RewardsPlugin.Instance.Config.RewardRules_DestroyNPC
                .Where(x => x.NPC_EntityID == MsgInfo.npcid);
            if (!npcRules.Any()) {
                RewardsPlugin.SomeLog("RewardRules_DestroyNPC  not found MsgInfo.npcid = " + MsgInfo.npcid, 3);
                return; }
            var npcRule = npcRules.First();
            var blockRules = npcRule.DropRules
                .Where(x => x.RuleEnabled == true
                && x.TargetCubeBlockTypeId.Value == block.TypeId
                && (x.TargetCubeBlockSubtypeId == block.SubtypeId.String || String.IsNullOrEmpty(x.TargetCubeBlockSubtypeId) == true));

            MyPlayer rewardedPlayer = null;
            foreach (var blockRule in blockRules)
            {
                // Both values at -1 mark the fallback message from OnBlockRemoved, meaning no
                // attacker is known. In that case the nearest player to delblockpos is chosen,
                // with the limit passed as MaxDistance squared.
                if (MsgInfo.attackerid == -1 && MsgInfo.distance == -1)
                {
                    rewardedPlayer = Util.GetNearestPlayer(MsgInfo.delblockpos, blockRule.MaxDistance * blockRule.MaxDistance);
                    if (rewardedPlayer != null)
                    {
                        SteamId = rewardedPlayer.Client.SteamUserId;
                        RewardsPlugin.SomeLog("Player in range = " + SteamId, 3);
                    }
                    else { RewardsPlugin.SomeLog("Result: Player  not found in the distance", 3); }
                }
                else
                {
                    //apply rules
                    if (MsgInfo.distance > (blockRule.MaxDistance * blockRule.MaxDistance)) 
                        {
                        // The message's distance is already squared, so it is compared with
                        // MaxDistance squared. MaxDistance 100 allows up to 10000, i.e. 100 m. A
                        // player beyond that gets nothing from this rule.
                        SteamId = 0;
                        RewardsPlugin.SomeLog("Player too far attackerId = " + MsgInfo.attackerid, 3);
                        }
                    else
                        {
                        // Maps the attacker's identity id to a Steam ID and then to an online
                        // player. If either lookup fails, the check below skips the reward.
                        SteamId = Util.FindAttackerSteamIdByIdentityId(MsgInfo.attackerid);
                        rewardedPlayer = Sync.Players.TryGetPlayerBySteamId(SteamId);
                        RewardsPlugin.SomeLog("FindAttacker SteamId by EntId  = " + MsgInfo.attackerid + " steamid = " + SteamId, 4);
                        }
                }

                // Both values must be set for a reward. The too-far path clears only SteamId, and
                // a failed nearest-player search leaves rewardedPlayer null, so either case alone
                // blocks the reward.
                if (SteamId != 0 && rewardedPlayer != null)
                {
                    if (NpcRewardPlayer(rewardedPlayer, blockRule, npcRule))
                    {
                        RewardsPlugin.SomeLog("Reward delivered for destroy NPC block: " + blockRule.TargetCubeBlockSubtypeId + " to " + SteamId, 3);
                    }
                }
            }
        }

        /// <summary>
        /// Hooked on NPC grids. The owner is taken from the block's OwnerId, then the grid's first
        /// big owner, then BuiltBy, whichever is first non-zero. Only an owner with an entry in
        /// NpcBlockDefinitions goes further, and only for block definitions listed under that
        /// owner.
        /// </summary>
        public void OnBlockRemoved(IMySlimBlock block)
        {
            RewardsPlugin.SomeLog("OnBlockRemoved", 4);
            long ownerId = block.OwnerId;
            ownerId = ownerId == 0 ? block.CubeGrid.BigOwners.FirstOrDefault() : ownerId;
            ownerId = ownerId == 0 ? block.BuiltBy : ownerId;
            if (ownerId == 0) { RewardsPlugin.SomeLog("block owner not found in (OwnerId,BigOwners,BuildBy): " + ownerId, 4); }

            if (block != null && ownerId != 0 && RewardsPlugin.Instance.Config.NpcBlockDefinitions.ContainsKey(ownerId))
            {
                MySlimBlock myslimblock = (MySlimBlock)block;
                MyDefinitionId BlockDefineId = block.BlockDefinition.Id;
                if (!RewardsPlugin.Instance.Config.NpcBlockDefinitions[ownerId].Contains(BlockDefineId)) { RewardsPlugin.SomeLog("return " + BlockDefineId, 4); return; }
                // Reads the last attacker entity id by reflection. A value of 0 means none was
                // recorded and leads to the nearest-player fallback below.
                long attackerID = (long)m_lastAttackerIdField.GetValue(myslimblock);
                if (attackerID != 0)
                {
                    var AttackingEntity = MyEntities.GetEntityById(attackerID);
                    RewardsPlugin.SomeLog("attackerID " + attackerID, 4);
                    Vector3D? blockpos = myslimblock?.WorldPosition;
                    if (AttackingEntity != null)
                    {
                        // Only an attacking cube block is credited to its owner. Any other
                        // attacking entity falls through to the fallback message.
                        var AttackingEntityBlock = AttackingEntity as IMyCubeBlock;
                        if (AttackingEntityBlock != null)
                        {
                            // The owner identity of the attacking block is the one credited.
                            // Distance is measured from that owner's character, so an owner
                            // without a character also falls through to the fallback.
                            var playeridentity = Sync.Players.TryGetIdentity(AttackingEntityBlock.OwnerId);
                            Vector3D? ownerPosition = playeridentity?.Character?.PositionComp?.GetPosition();
                            if (blockpos != null && ownerPosition != null)
                            {
                                // Enqueues the squared distance with the owner identity as
                                // attackerid. The return skips the fallback message.
                                RewardsPlugin.Instance._logic.MessageQueue.Enqueue(new Util.MsgInfo()
                                {
                                    distance = Vector3D.DistanceSquared((Vector3D)ownerPosition, (Vector3D)blockpos),
                                    targetblock = BlockDefineId,
                                    attackerid = AttackingEntityBlock.OwnerId,
                                    msgtype = Util.ItemType.DestroyBlocks,
                                    npcid = ownerId
                                });
                                return;
                            }
                        }
                        else { RewardsPlugin.SomeLog("cant find attacked block!", 4); }
                    }
                    else { RewardsPlugin.SomeLog("cant find attacked entity!", 4); }
                }
                else
                {
                    RewardsPlugin.SomeLog("attaker not found give reward to the nearest player!", 4);
                }
                // Fallback message: -1 in both attackerid and distance tells
                // RewardAfterDestroyBlock to reward the nearest player to delblockpos instead.
                RewardsPlugin.Instance._logic.MessageQueue.Enqueue(new Util.MsgInfo()
                {
                    npcid = ownerId,
                    delblockpos = myslimblock.WorldPosition,
                    distance = -1,
                    targetblock = block.BlockDefinition.Id,
                    attackerid = -1,
                    msgtype = Util.ItemType.DestroyBlocks,
                }); 
                RewardsPlugin.SomeLog("Enqueue ok", 4);
            }

        }

        /// <summary>
        /// Rolls each reward rule independently and then delivers the winners. It returns false
        /// only when the player has no character, and by then cash has already been moved.
        /// Otherwise it returns true, even when nothing was won.
        /// </summary>
        public static bool NpcRewardPlayer(MyPlayer player, PelviNorConfig.DestroyBlocksRule rule,PelviNorConfig.DestroyNPC_Rule NPCrule)
        {
            List<PelviNorConfig.RewardRule> validreward = new List<PelviNorConfig.RewardRule>();
            Random rand = new Random();
            foreach (PelviNorConfig.RewardRule r in rule.RewardRules)
            {
                // A rule is skipped if its subtype or type string is null, empty or a single
                // space, or if its amount or chance is zero.
                if (r.TargetSubtypeId == "" || r.TargetSubtypeId == " " || r.TargetSubtypeId == null)
                { continue; }
                if (r.TargetTypeIdString == "" || r.TargetTypeIdString == " " || r.TargetTypeIdString == null)
                { continue; }
                if (r.Amount == 0) { continue; }
                if (r.Chance == 0) { continue; }

                // Chance is compared with a uniform draw in [0,1). For Chance 0.25 the rule wins
                // when the draw is at most 0.25, about one time in four. A Chance of 1 or more
                // always wins.
                double rchance = rand.NextDouble();
                RewardsPlugin.SomeLog("(DBG rand) rchance = " + rchance + "/ichance = " + r.Chance, 4);

                if (rchance <= r.Chance)
                {
                    validreward.Add(r);
                    RewardsPlugin.SomeLog("NPC item received!("+r.TargetTypeIdString+"/"+ r.TargetSubtypeId + ")", 3);
                }
            }

            //is there any KeenVirtualCash items that NPC can give  
            var npcCash = validreward.FindAll(x => x.TargetTypeIdString == "KeenVirtualCash");
            // Cash moves from the NPC rule's wallet to the player's identity wallet, but only if
            // the NPC balance would stay above zero. With balance 1000 and Amount 1000 the result
            // is 0, which is not greater than 0, so nothing is paid.
            foreach (var cash in npcCash)
            {
                long npcWalletId = NPCrule.WalletID;
                if (KeenEcoAdapter.GetBalance(npcWalletId) - cash.Amount > 0) 
                {
                    Util.MoneyRewardPlayer(player.Identity.IdentityId, (decimal)cash.Amount,0);
                    Util.MoneyRewardPlayer(npcWalletId, -(decimal)cash.Amount, 0);
                } 
                else { RewardsPlugin.SomeLog("У нпс кончились деньги!", 1); }
            }

            // The configured message at index 7 is sent whenever anything was won, including cash
            // that was not paid out.
            if (validreward.Count > 0)//poruka da ste dobili npc stvari
            {
                Util.SendMsg(RewardsPlugin.Instance.Config.SpellDictionary[7].Value,player.Id.SteamId);
            }
            // Cash entries are removed so that only item rewards reach the definition lookup
            // below.
            validreward.RemoveAll(x => x.TargetTypeIdString == "KeenVirtualCash");

            var character = player.Character;
            if (character == null) 
            { 
                RewardsPlugin.SomeLog("NPC killer Player has no body. Maybe he are dead." + player.Id.SteamId, 4);
                return false; 
            }

            List<Tuple<MyDefinitionBase, decimal>> items = new List<Tuple<MyDefinitionBase, decimal>>();
            foreach (var reward in validreward)
            {
                MyDefinitionBase definition = null;
                MyObjectBuilderType itemType;
                // Builds a definition id from the rule's type and subtype. A rule whose type fails
                // to parse, or whose definition is not found, is logged and skipped without
                // stopping the others.
                if (MyObjectBuilderType.TryParse(reward.TargetTypeId.ToString(), out itemType))
                {
                    MyDefinitionId itemId = new MyDefinitionId(itemType, reward.TargetSubtypeId);
                    MyDefinitionManager.Static.TryGetDefinition(itemId, out definition);
                }

                if (definition == null)
                {
                    RewardsPlugin.SomeLog("Cant find reward item definition: " + reward.TargetTypeIdString + " " + reward.TargetSubtypeId, 1);
                    continue;
                }

                items.Add(new Tuple<MyDefinitionBase, decimal>(definition, (decimal)reward.Amount));
            }
            foreach (var item in items)
            {
                RewardsPlugin.SomeLog("AddToInv-" + character.Name + " item: " + item.Item1.Id.SubtypeName + " amount: " + item.Item2, 4);
                // The ForceInvPush setting decides the last argument passed to AddToInventories.
                if (RewardsPlugin.Instance.Config.ForceInvPush) { Util.AddToInventories(player, item.Item2, item.Item1.Id, true); }
                else { Util.AddToInventories(player, item.Item2, item.Item1.Id, false); }
            }

            return true;
        } //common NPC kill reward

    }
}
