// Stand-in for Sandbox, the game layer of Space Engineers: only the types and members that
// src/ uses. Players, identities, characters, grids, blocks and their owners make a small
// world; the banking system keeps a balance per wallet; inventories hold items up to a
// capacity; definitions are found by type and subtype. Not the game itself.
using System;
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using VRage;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.Game.ModAPI.Interfaces;
using VRageMath;

namespace Sandbox.Game
{
    /// <summary>Items by definition; Capacity bounds the total amount, except for a forced push.</summary>
    public class MyInventory : IMyInventory
    {
        private readonly Dictionary<MyDefinitionId, MyFixedPoint> m_items = new Dictionary<MyDefinitionId, MyFixedPoint>();

        public MyInventory(MyFixedPoint capacity)
        {
            Capacity = capacity;
        }

        public MyFixedPoint Capacity { get; }

        public IReadOnlyDictionary<MyDefinitionId, MyFixedPoint> Items
        {
            get { lock (m_items) return new Dictionary<MyDefinitionId, MyFixedPoint>(m_items); }
        }

        public MyFixedPoint GetItemAmount(MyDefinitionId id)
        {
            lock (m_items) return m_items.TryGetValue(id, out var amount) ? amount : 0;
        }

        public MyFixedPoint ComputeAmountThatFits(MyDefinitionId id)
        {
            lock (m_items)
            {
                MyFixedPoint used = 0;
                foreach (var amount in m_items.Values) used += amount;
                return used < Capacity ? Capacity - used : 0;
            }
        }

        public bool CanItemsBeAdded(MyFixedPoint amount, MyDefinitionId id) => amount <= ComputeAmountThatFits(id);

        public void AddItems(MyFixedPoint amount, MyObjectBuilder_PhysicalObject item)
        {
            if (CanItemsBeAdded(amount, item.GetId()))
                AddItemsInternal(amount, item, null, -1, false, -1, 0);
        }

        private void AddItemsInternal(MyFixedPoint amount, MyObjectBuilder_PhysicalObject item, uint? itemId, int index, bool stack, int a, int b)
        {
            if (amount == 0) return;
            var id = item is MyObjectBuilder_BlockItem block ? block.BlockDefId : item.GetId();
            lock (m_items) m_items[id] = GetItemAmount(id) + amount;
        }

        public void Refresh()
        {
        }
    }
}

namespace Sandbox.Definitions
{
    public class MyDefinitionManager
    {
        public static MyDefinitionManager Static { get; set; }

        public readonly List<MyDefinitionBase> Definitions = new List<MyDefinitionBase>();

        public IEnumerable<MyDefinitionBase> GetAllDefinitions() => Definitions;

        public bool TryGetDefinition<T>(MyDefinitionId id, out T definition) where T : MyDefinitionBase
        {
            definition = Definitions.OfType<T>().FirstOrDefault(d => d.Id == id);
            return definition != null;
        }

        /// <summary>The block that a component stands for; the stand-in's components stand for none.</summary>
        public MyCubeBlockDefinition TryGetComponentBlockDefinition(MyDefinitionId id) => null;
    }

    public class MyCubeBlockDefinition : MyDefinitionBase
    {
    }

    public class MyPhysicalItemDefinition : MyDefinitionBase
    {
        public bool CanSpawnFromScreen { get; set; } = true;
    }
}

namespace Sandbox.Common.ObjectBuilders.Definitions
{
    public class MyObjectBuilder_GasContainerObject : MyObjectBuilder_PhysicalObject
    {
        public float GasLevel;
    }
}

namespace Sandbox.Game.GameSystems.BankingAndCurrency
{
    public struct MyAccountInfo
    {
        public long OwnerIdentifier;
        public long Balance;
    }

    /// <summary>A balance per wallet; a change that would leave it below zero is refused.</summary>
    public class MyBankingSystem
    {
        public static MyBankingSystem Static { get; set; }

        private readonly Dictionary<long, MyAccountInfo> m_accounts = new Dictionary<long, MyAccountInfo>();

        public void CreateAccount(long ownerIdentifier, long balance)
        {
            lock (m_accounts) m_accounts[ownerIdentifier] = new MyAccountInfo { OwnerIdentifier = ownerIdentifier, Balance = balance };
        }

        public bool TryGetAccountInfo(long ownerIdentifier, out MyAccountInfo account)
        {
            lock (m_accounts) return m_accounts.TryGetValue(ownerIdentifier, out account);
        }

        public static bool ChangeBalance(long ownerIdentifier, long amount)
        {
            lock (Static.m_accounts)
            {
                if (!Static.m_accounts.TryGetValue(ownerIdentifier, out var account) || account.Balance + amount < 0)
                    return false;
                account.Balance += amount;
                Static.m_accounts[ownerIdentifier] = account;
                return true;
            }
        }
    }
}

namespace Sandbox.Game.World
{
    public class MySession : IMySession
    {
        public static MySession Static { get; set; }

        public MyPlayerCollection Players { get; } = new MyPlayerCollection();
    }

    public class MyIdentity
    {
        public MyIdentity(long identityId, string displayName)
        {
            IdentityId = identityId;
            DisplayName = displayName;
        }

        public long IdentityId { get; }
        public string DisplayName { get; }
        public MyCharacter Character { get; set; }
    }

    public class MyNetworkClient
    {
        public ulong SteamUserId { get; set; }
    }

    public class MyEntityController
    {
        public IMyControllableEntity ControlledEntity { get; set; }
    }

    public class MyPlayer : IMyPlayer
    {
        public struct PlayerId
        {
            public ulong SteamId;
            public int SerialId;
        }

        public MyPlayer(ulong steamId, MyIdentity identity)
        {
            Id = new PlayerId { SteamId = steamId };
            Identity = identity;
            Client = new MyNetworkClient { SteamUserId = steamId };
            Controller = new MyEntityController { ControlledEntity = identity.Character };
        }

        public PlayerId Id { get; }
        public MyIdentity Identity { get; }
        public MyNetworkClient Client { get; }
        public MyEntityController Controller { get; }
        public MyCharacter Character => Identity.Character;
        public string DisplayName => Identity.DisplayName;
        public ulong SteamUserId => Id.SteamId;
        /// <summary>
        /// This is always false in the stub, while the game reports true for bot players.
        /// </summary>
        public bool IsBot => false;

        public Vector3D GetPosition() => Controller.ControlledEntity.Entity.PositionComp.GetPosition();
    }
}

namespace Sandbox.Game.Multiplayer
{
    public static class Sync
    {
        public static MyPlayerCollection Players => MySession.Static.Players;
    }

    /// <summary>Identities (players' and NPCs'), the players known to the world, and those online.</summary>
    public class MyPlayerCollection : IMyPlayerCollection
    {
        public readonly List<MyIdentity> Identities = new List<MyIdentity>();
        public readonly List<MyPlayer> Players = new List<MyPlayer>();
        public readonly List<MyPlayer> Online = new List<MyPlayer>();

        public ICollection<MyIdentity> GetAllIdentities() => Identities.ToList();
        public ICollection<MyPlayer> GetOnlinePlayers() => Online.ToList();

        public MyIdentity TryGetIdentity(long identityId) => Identities.Find(i => i.IdentityId == identityId);

        public long TryGetIdentityId(ulong steamId, int serialId = 0) =>
            Players.Find(p => p.Id.SteamId == steamId)?.Identity.IdentityId ?? 0;

        public ulong TryGetSteamId(long identityId) =>
            Players.Find(p => p.Identity.IdentityId == identityId)?.Id.SteamId ?? 0;

        public MyPlayer TryGetPlayerBySteamId(ulong steamId, int serialId = 0) =>
            Online.ToList().Find(p => p.Id.SteamId == steamId);

        public bool TryGetPlayerId(long identityId, out MyPlayer.PlayerId result)
        {
            var player = Players.Find(p => p.Identity.IdentityId == identityId);
            result = player?.Id ?? default(MyPlayer.PlayerId);
            return player != null;
        }

        public void GetPlayers(List<IMyPlayer> players) => players.AddRange(Online.ToList());
    }
}

namespace Sandbox.Game.Entities
{
    public static class MyEntities
    {
        private static readonly Dictionary<long, MyEntity> s_entities = new Dictionary<long, MyEntity>();

        public static event Action<MyEntity> OnEntityAdd;

        public static ICollection<MyEntity> GetEntities()
        {
            lock (s_entities) return s_entities.Values.ToList();
        }

        public static MyEntity GetEntityById(long entityId)
        {
            lock (s_entities) return s_entities.TryGetValue(entityId, out var entity) ? entity : null;
        }

        public static void Add(MyEntity entity)
        {
            lock (s_entities) s_entities[entity.EntityId] = entity;
            OnEntityAdd?.Invoke(entity);
        }

        internal static void Clear()
        {
            lock (s_entities) s_entities.Clear();
            OnEntityAdd = null;
        }
    }

    public class MyCubeGrid : MyEntity, IMyCubeGrid
    {
        public List<long> BigOwners { get; } = new List<long>();
        public List<MySlimBlock> Blocks { get; } = new List<MySlimBlock>();

        public event Action<MySlimBlock> OnBlockRemoved;

        public void AddBlock(MySlimBlock block)
        {
            block.CubeGrid = this;
            if (block.FatBlock != null) block.FatBlock.CubeGrid = this;
            Blocks.Add(block);
        }

        public void RemoveBlock(MySlimBlock block)
        {
            Blocks.Remove(block);
            OnBlockRemoved?.Invoke(block);
        }
    }

    public class MyCubeBlock : MyEntity, IMyTerminalBlock
    {
        public MyCubeGrid CubeGrid { get; set; }
        IMyCubeGrid IMyCubeBlock.CubeGrid => CubeGrid;
        public long OwnerId { get; set; }

        public MyRelationsBetweenPlayerAndBlock GetUserRelationToOwner(long identityId)
        {
            // In this stub any owner other than the identity counts as an enemy. The game also
            // considers factions and share settings and can answer FactionShare, Neutral or
            // Friends.
            if (OwnerId == 0) return MyRelationsBetweenPlayerAndBlock.NoOwnership;
            return OwnerId == identityId ? MyRelationsBetweenPlayerAndBlock.Owner : MyRelationsBetweenPlayerAndBlock.Enemies;
        }
    }

    public class MyCargoContainer : MyCubeBlock, IMyCargoContainer
    {
    }

    public class MyCockpit : MyCubeBlock, IMyControllableEntity
    {
        public MyEntity Entity => this;
    }
}

namespace Sandbox.Game.Entities.Cube
{
    public class MySlimBlock : IMySlimBlock
    {
        public long m_lastAttackerId;

        public long OwnerId { get; set; }
        public long BuiltBy { get; set; }
        public MyCubeGrid CubeGrid { get; set; }
        IMyCubeGrid IMySlimBlock.CubeGrid => CubeGrid;
        public MyDefinitionBase BlockDefinition { get; set; }
        public Vector3D WorldPosition { get; set; }
        public MyCubeBlock FatBlock { get; set; }
    }
}

namespace Sandbox.Game.Entities.Character
{
    public class MyCharacter : MyEntity, IMyControllableEntity
    {
        public string DisplayNameText => DisplayName;
        public MyEntity Entity => this;
    }
}

namespace Sandbox.ModAPI
{
    public interface IMyTerminalBlock : IMyCubeBlock
    {
    }

    public interface IMyCargoContainer : IMyTerminalBlock
    {
    }

    public interface IMyGridTerminalSystem
    {
        void GetBlocksOfType<T>(List<IMyTerminalBlock> blocks) where T : class;
    }

    public interface IMyMultiplayer
    {
        IMyPlayerCollection Players { get; }
    }

    public interface IMyUtilities
    {
        void InvokeOnGameThread(Action action, string invokerName);
    }

    public interface IMyTerminalActionsHelper
    {
        IMyGridTerminalSystem GetTerminalSystemForGrid(IMyCubeGrid grid);
    }

    public static class MyAPIGateway
    {
        public static IMySession Session { get; set; }
        public static IMyMultiplayer Multiplayer { get; } = new GameApi();
        public static IMyUtilities Utilities { get; } = new GameApi();
        public static IMyTerminalActionsHelper TerminalActionsHelper { get; } = new GameApi();

        /// <summary>The game's side of the mod API; the stand-in runs an invoked action at once.</summary>
        private class GameApi : IMyMultiplayer, IMyUtilities, IMyTerminalActionsHelper
        {
            public IMyPlayerCollection Players => MySession.Static.Players;

            public void InvokeOnGameThread(Action action, string invokerName) => action();

            public IMyGridTerminalSystem GetTerminalSystemForGrid(IMyCubeGrid grid) => new TerminalSystem((MyCubeGrid)grid);
        }

        private class TerminalSystem : IMyGridTerminalSystem
        {
            private readonly MyCubeGrid m_grid;

            public TerminalSystem(MyCubeGrid grid)
            {
                m_grid = grid;
            }

            public void GetBlocksOfType<T>(List<IMyTerminalBlock> blocks) where T : class =>
                blocks.AddRange(m_grid.Blocks.Select(b => b.FatBlock).OfType<T>().OfType<IMyTerminalBlock>());
        }
    }
}

// Namespaces that src/ names in a using and of which it uses no type.
namespace Sandbox.ModAPI.Ingame { public class SandboxModApiIngameMarker { } }
namespace Sandbox.ModAPI.Interfaces { public class SandboxModApiInterfacesMarker { } }
namespace Sandbox.ModAPI.Interfaces.Terminal { public class SandboxModApiInterfacesTerminalMarker { } }
namespace Sandbox.Engine { public class SandboxEngineMarker { } }
namespace Sandbox.Engine.Physics { public class SandboxEnginePhysicsMarker { } }
namespace Sandbox.Engine.Multiplayer { public class SandboxEngineMultiplayerMarker { } }
namespace Sandbox.Engine.Platform { public class SandboxEnginePlatformMarker { } }
namespace Sandbox.Common.ObjectBuilders { public class SandboxCommonObjectBuildersMarker { } }
namespace Sandbox.Game.Entities.Inventory { public class SandboxGameEntitiesInventoryMarker { } }
namespace Sandbox.Game.Entities.EnvironmentItems { public class SandboxGameEntitiesEnvironmentItemsMarker { } }
namespace Sandbox.Game.Gui { public class SandboxGameGuiMarker { } }
namespace Sandbox.Game.GUI { public class SandboxGameGUIMarker { } }
namespace SpaceEngineers.Game.ModAPI { public class SpaceEngineersGameModApiMarker { } }
