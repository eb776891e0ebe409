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
    class HuntNPCLogic
    {
        private FieldInfo m_lastAttackerIdField;

        public void Start()
        {
            hookallgridsatstart();
            HookNewGrids();
        }

        private void hookallgridsatstart()
        {
            //knjigovodstvo ataker ID-a
            m_lastAttackerIdField = typeof(MySlimBlock).GetField("m_lastAttackerId", BindingFlags.Public | BindingFlags.Instance);

            List<long> npcgridslist = new List<long>();
            foreach (var s in RewardsPlugin.Instance.Config.RewardRules_DestroyNPC)
            {
                npcgridslist.Add(s.NPC_EntityID);
            }

            //prvo filtriranje
            var entities = MyEntities.GetEntities().OfType<MyCubeGrid>()
                .Where(x => x.BigOwners.Intersect(npcgridslist).Any() == true);

            foreach (MyCubeGrid e in entities)
            {
                e.OnBlockRemoved += OnBlockRemoved;
            }
        }

        private void HookNewGrids()
        {
            RewardsPlugin.SomeLog("Set hook for new grids.", 4);
            MyEntities.OnEntityAdd += MyEntities_OnEntityAdd;
        }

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
        public void RewardAfterDestroyBlock(Util.MsgInfo MsgInfo)
        {
            MyDefinitionId block = MsgInfo.targetblock;

            RewardsPlugin.SomeLog("(DestroyBlock) block:" + MsgInfo.targetblock.ToString() + block.TypeId.ToString(), 3);
            ulong SteamId = 0;
            var fNPC = RewardsPlugin.Instance.Config.RewardRules_DestroyNPC
                .Where(x => x.NPC_EntityID == MsgInfo.npcid);
            if (!fNPC.Any()) {
                RewardsPlugin.SomeLog("RewardRules_DestroyNPC  not found MsgInfo.npcid = " + MsgInfo.npcid, 3);
                return; }
            var localNPC_Rule = fNPC.First();
            var filteredSubtypes = localNPC_Rule.DropRules
                .Where(x => x.RuleEnabled == true
                && x.TargetCubeBlockTypeId.Value == block.TypeId
                && (x.TargetCubeBlockSubtypeId == block.SubtypeId.String || String.IsNullOrEmpty(x.TargetCubeBlockSubtypeId) == true));

            MyPlayer nearestplayer = null;
            foreach (var f in filteredSubtypes)
            {
                if (MsgInfo.atackerid == -1 && MsgInfo.distance == -1)
                {
                    nearestplayer = Util.GetNearestPlayer(MsgInfo.delblockpos, f.MaxDistance * f.MaxDistance);
                    if (nearestplayer != null)
                    {
                        SteamId = (ulong)nearestplayer.Client.SteamUserId;
                        RewardsPlugin.SomeLog("Player in range = " + SteamId, 3);
                    }
                    else { RewardsPlugin.SomeLog("Result: Player  not found in the distance", 3); }
                }
                else
                {
                    //apply rules
                    if (MsgInfo.distance > (f.MaxDistance * f.MaxDistance)) 
                        {
                        SteamId = 0;
                        RewardsPlugin.SomeLog("Player too far attackerId = " + MsgInfo.atackerid, 3);
                        }
                    else
                        {
                        SteamId = Util.FindAttacerSteamIdByEntId((long)MsgInfo.atackerid);
                        nearestplayer = Sync.Players.TryGetPlayerBySteamId(SteamId);
                        RewardsPlugin.SomeLog("FindAttacker SteamId by EntId  = " + MsgInfo.atackerid + " steamid = " + SteamId, 4);
                        }
                }

                if (SteamId != 0 && nearestplayer != null)
                {
                    if (NpcRewardPlayer(nearestplayer, f, localNPC_Rule))
                    {
                        RewardsPlugin.SomeLog("Reward delivered for destroy TabNPC block: " + f.TargetCubeBlockSubtypeId + " to " + SteamId, 3);
                    }
                }
            }
        }

        public void OnBlockRemoved(IMySlimBlock block)
        {
            RewardsPlugin.SomeLog("OnBlockRemoved", 4);
            long ownerId = block.OwnerId;
            ownerId = ownerId == 0 ? block.CubeGrid.BigOwners.FirstOrDefault() : ownerId;
            ownerId = ownerId == 0 ? block.BuiltBy : ownerId;
            if (ownerId == 0) { RewardsPlugin.SomeLog("block owner not found in (OwnerId,BigOwners,BuildBy): " + ownerId, 4); }

            if (block != null && ownerId != 0 && RewardsPlugin.Instance.Config.NPCList_SpeedBooster.ContainsKey(ownerId))
            {
                MySlimBlock myslimblock = (MySlimBlock)block;
                MyDefinitionId BlockDefineId = block.BlockDefinition.Id;
                if (!RewardsPlugin.Instance.Config.NPCList_SpeedBooster[ownerId].Contains(BlockDefineId)) { RewardsPlugin.SomeLog("return " + BlockDefineId, 4); return; }
                long attackerID = (long)m_lastAttackerIdField.GetValue(myslimblock);
                if (attackerID != 0)
                {
                    var AttaciingEntity = MyEntities.GetEntityById(attackerID);
                    RewardsPlugin.SomeLog("attackerID " + attackerID, 4);
                    Vector3D? blockpos = myslimblock?.WorldPosition;
                    if (AttaciingEntity != null)
                    {
                        var AttackingEntityBlock = AttaciingEntity as IMyCubeBlock;
                        if (AttackingEntityBlock != null)
                        {
                            var playeridentity = Sync.Players.TryGetIdentity(AttackingEntityBlock.OwnerId);
                            Vector3D? ownerPosition = playeridentity?.Character?.PositionComp?.GetPosition();
                            if (blockpos != null && ownerPosition != null)
                            {
                                RewardsPlugin.Instance._logic.MessageQueue.Enqueue(new Util.MsgInfo()
                                {
                                    distance = Vector3D.DistanceSquared((Vector3D)ownerPosition, (Vector3D)blockpos),
                                    targetblock = BlockDefineId,
                                    atackerid = AttackingEntityBlock.OwnerId,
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
                RewardsPlugin.Instance._logic.MessageQueue.Enqueue(new Util.MsgInfo()
                {
                    npcid = ownerId,
                    delblockpos = myslimblock.WorldPosition,
                    distance = -1,
                    targetblock = block.BlockDefinition.Id,
                    atackerid = -1,
                    msgtype = Util.ItemType.DestroyBlocks,
                }); 
                RewardsPlugin.SomeLog("Enqueue ok", 4);
            }

        }

        public static bool NpcRewardPlayer(MyPlayer player, PelviNorConfig.DestroyBlocksRule rule,PelviNorConfig.DestroyNPC_Rule NPCrule)
        {
            List<PelviNorConfig.RewardRule> validreward = new List<PelviNorConfig.RewardRule>();
            Random rand = new Random();
            foreach (PelviNorConfig.RewardRule r in rule.RewardRules)
            {
                if (r.TargetSubtypeId == "" || r.TargetSubtypeId == " " || r.TargetSubtypeId == null)
                { continue; }
                if (r.TargetTypeIdString == "" || r.TargetTypeIdString == " " || r.TargetTypeIdString == null)
                { continue; }
                if (r.Amount == 0) { continue; }
                if (r.Chance == 0) { continue; }

                double rchance = rand.NextDouble();
                RewardsPlugin.SomeLog("(DBG rand) rchance = " + rchance + "/ichance = " + r.Chance, 4);

                if (rchance <= r.Chance)
                {
                    validreward.Add(r);
                    RewardsPlugin.SomeLog("NPC item received!("+r.TargetTypeIdString+"/"+ r.TargetSubtypeId + ")", 3);
                }
            }

            //is there any KeenVirtualCash items that NPC can give  
            var foundnpccash = validreward.FindAll(x => x.TargetTypeIdString == "KeenVirtualCash");
            foreach (var f in foundnpccash)
            {
                long playerNPCSID = NPCrule.WalletID;
                if (KeenEcoAdapter.GetBlance((long)playerNPCSID) - f.Amount > 0) 
                {
                    Util.MoneyRewardPlayer(player.Identity.IdentityId, (decimal)f.Amount,0);
                    Util.MoneyRewardPlayer((long)playerNPCSID, -(decimal)f.Amount, 0);
                } 
                else { RewardsPlugin.SomeLog("У нпс кончились деньги!", 1); }
            }

            if (validreward.Count > 0)//poruka da ste dobili npc stvari
            {
                Util.SendMsg(RewardsPlugin.Instance.Config.SpellDictionary[7].Value,player.Id.SteamId);
            }
            validreward.RemoveAll(x => x.TargetTypeIdString == "KeenVirtualCash");

            var character = player.Character;
            if (character == null) 
            { 
                RewardsPlugin.SomeLog("NPC killer Player has no body. Maybe he are dead." + player.Id.SteamId, 4);
                return false; 
            }

            List<Tuple<MyDefinitionBase, decimal>> defin = new List<Tuple<MyDefinitionBase, decimal>>();
            foreach (var ru in validreward)
            {
                MyDefinitionBase definition = null;
                MyObjectBuilderType tp;
                if (MyObjectBuilderType.TryParse(ru.TargetTypeId.ToString(), out tp))
                {
                    MyDefinitionId red = new MyDefinitionId(tp, ru.TargetSubtypeId);
                    MyDefinitionManager.Static.TryGetDefinition(red, out definition);
                }

                if (definition == null)
                {
                    RewardsPlugin.SomeLog("Cant find reward item definition: " + ru.TargetTypeIdString + " " + ru.TargetSubtypeId, 1);
                    continue;
                }

                defin.Add(new Tuple<MyDefinitionBase, decimal>(definition, (decimal)ru.Amount));
            }
            foreach (var d in defin)
            {
                RewardsPlugin.SomeLog("AddToInv-" + character.Name + " item: " + d.Item1.Id.SubtypeName + " amount: " + d.Item2, 4);
                if (RewardsPlugin.Instance.Config.ForceInvPush) { Util.AddToInventories(player, (decimal)d.Item2, d.Item1.Id, true); }
                else { Util.AddToInventories(player, (decimal)d.Item2, d.Item1.Id, false); }
            }

            return true;
        } //common NPC kill reward

    }
}
