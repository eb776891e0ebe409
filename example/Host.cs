// The example's host: it does Torch's part for the plugin (Init, a session, Update, chat
// commands dispatched by their [Command] name with the [Permission] level checked) on the
// stand-in Torch without GUI, and acts in the stand-in world: players, ships, NPC grids,
// weapons and destroyed blocks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Garsadex;
using Sandbox.Definitions;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Entities.Cube;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using Sandbox.Game.World;
using Torch;
using Torch.Commands;
using Torch.Commands.Permissions;
using VRage;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ObjectBuilders;
using VRageMath;

namespace Garsadex.Example
{
    public class Host
    {
        /// <summary>The game's content: item and block definitions, as Type/Subtype.</summary>
        public static readonly string[] Items = { "Ingot/Iron", "Ingot/Gold", "Ingot/Silver", "Ingot/Uranium", "Ore/Iron", "Ore/Ice", "Component/SteelPlate", "Component/Computer", "Component/Motor" };
        /// <summary>
        /// OpenSession registers only these names and Items, and Definition throws for any other
        /// name, so Ship, Npc and Destroy need block names written in this Type/Subtype form.
        /// </summary>
        public static readonly string[] Blocks = { "CubeBlock/LargeBlockArmorBlock", "CubeBlock/LargeHeavyBlockArmorBlock", "Reactor/LargeBlockSmallGenerator", "CargoContainer/LargeBlockSmallContainer", "Cockpit/LargeBlockCockpit", "LargeGatlingTurret/LargeGatlingTurret" };

        public readonly TorchServer Server;
        public readonly RewardsPlugin Plugin;
        /// <summary>
        /// Steam IDs that Join was told are admins; Command treats everyone else as level None.
        /// Join only ever adds to this set, so admin status lasts through Leave and a later Join
        /// without the flag.
        /// </summary>
        private readonly HashSet<ulong> m_admins = new HashSet<ulong>();
        /// <summary>
        /// Identity ID for the next new player, counting up from 100. Npc takes its IDs from the
        /// caller, so the caller has to keep NPC IDs apart from these.
        /// </summary>
        private long m_nextIdentity = 100;
        /// <summary>
        /// Counts how many entries of Server.Chat.Sent NewChat has already returned. It relies on
        /// Sent being appended to, so that earlier entries keep their places.
        /// </summary>
        private int m_printed;

        public Host(TorchServer server, string storagePath)
        {
            Server = server;
            // This is set before Init, so the plugin already sees a server without GUI when it
            // starts.
            Server.Config.NoGui = true;
            Plugin = new RewardsPlugin { StoragePath = storagePath };
        }

        public PelviNorConfig Config => Plugin.Config;

        /// <summary>
        /// Turns "Type/Subtype" into a definition ID: "Ingot/Iron" gives type MyObjectBuilder_Ingot
        /// and subtype Iron. A text without a slash gets an empty subtype.
        /// </summary>
        public static MyDefinitionId Id(string typeAndSubtype)
        {
            var parts = typeAndSubtype.Split('/');
            MyObjectBuilderType.TryParse("MyObjectBuilder_" + parts[0], out var type);
            return new MyDefinitionId(type, parts.Length > 1 ? parts[1] : "");
        }

        /// <summary>
        /// Reverses Id: it drops the MyObjectBuilder_ prefix from the type name and joins the
        /// result to the subtype with a slash.
        /// </summary>
        public static string Name(MyDefinitionId id) => id.TypeId.ToString().Replace("MyObjectBuilder_", "") + "/" + id.SubtypeName;

        public void Init() => Plugin.Init(Server);

        public void OpenSession()
        {
            // This call must come before the definitions are added, because Server.OpenSession
            // replaces MyDefinitionManager.Static with a new, empty manager.
            Server.OpenSession();
            foreach (var item in Items)
                MyDefinitionManager.Static.Definitions.Add(new MyPhysicalItemDefinition { Id = Id(item) });
            foreach (var block in Blocks)
                MyDefinitionManager.Static.Definitions.Add(new MyCubeBlockDefinition { Id = Id(block) });
        }

        public void Tick(int updates = 1)
        {
            // Each Plugin.Update call stands for one game update. Program calls Tick once per
            // sixtieth of a second.
            for (int i = 0; i < updates; i++)
                Plugin.Update();
        }

        /// <summary>
        /// Searches every player the world knows, online or not, and returns null when the Steam ID
        /// is unknown. Move, Ship, Show and the other callers then throw, and Program reports the
        /// line as failed.
        /// </summary>
        public MyPlayer Player(ulong steamId) => MySession.Static.Players.Players.Find(p => p.Id.SteamId == steamId);

        /// <summary>A player joins; the first time, with a new identity, a wallet and a character.</summary>
        public MyPlayer Join(ulong steamId, string name, bool admin = false, int capacity = 400)
        {
            var players = MySession.Static.Players;
            var player = Player(steamId);
            // A Steam ID that is already known keeps its player, identity, wallet and inventory,
            // so name and capacity only matter the first time.
            if (player == null)
            {
                var identity = new MyIdentity(m_nextIdentity++, name)
                {
                    Character = new MyCharacter { Name = name, DisplayName = name, Inventory = new MyInventory(capacity) }
                };
                players.Identities.Add(identity);
                // The wallet's ID is the identity ID and it starts at 0, which is why Balance and
                // Show read it by IdentityId.
                MyBankingSystem.Static.CreateAccount(identity.IdentityId, 0);
                player = new MyPlayer(steamId, identity);
                players.Players.Add(player);
            }
            if (admin) m_admins.Add(steamId);
            // Runs on every call, including a rejoin: the player goes into Online again and
            // PlayerJoined is raised again.
            Server.Multiplayer.Join(player);
            return player;
        }

        /// <summary>
        /// Only Online and PlayerLeft are affected. The player stays in Players with its identity
        /// and wallet, so a later Join finds it.
        /// </summary>
        public void Leave(ulong steamId) => Server.Multiplayer.Leave(Player(steamId));

        public void Move(ulong steamId, Vector3D position)
        {
            var player = Player(steamId);
            // The character moves, and so does the block the player controls, if any. The rest of
            // a ship's grid stays where it was.
            player.Character.WorldMatrix.Translation = position;
            if (player.Controller.ControlledEntity is MyCubeBlock block)
                block.WorldMatrix.Translation = position;
        }

        /// <summary>The player's own ship, a cockpit and a cargo container, with the player at its controls.</summary>
        public MyCargoContainer Ship(ulong steamId, int capacity = 1000)
        {
            var player = Player(steamId);
            long owner = player.Identity.IdentityId;
            // Each call builds a new grid. An earlier ship stays in the world, but the player no
            // longer controls it.
            var grid = new MyCubeGrid { DisplayName = player.DisplayName + "'s ship" };
            grid.BigOwners.Add(owner);
            // The cockpit starts at the character's current place.
            var cockpit = new MyCockpit { OwnerId = owner, WorldMatrix = player.Character.WorldMatrix };
            var cargo = new MyCargoContainer { OwnerId = owner, Inventory = new MyInventory(capacity) };
            grid.AddBlock(new MySlimBlock { OwnerId = owner, BuiltBy = owner, FatBlock = cockpit, BlockDefinition = Definition("Cockpit/LargeBlockCockpit") });
            grid.AddBlock(new MySlimBlock { OwnerId = owner, BuiltBy = owner, FatBlock = cargo, BlockDefinition = Definition("CargoContainer/LargeBlockSmallContainer") });
            MyEntities.Add(grid);
            // Taking control of the cockpit is what makes Show list this grid's cargo and makes
            // Move carry the cockpit along.
            player.Controller.ControlledEntity = cockpit;
            return cargo;
        }

        private static MyDefinitionBase Definition(string typeAndSubtype)
        {
            MyDefinitionManager.Static.TryGetDefinition(Id(typeAndSubtype), out MyDefinitionBase definition);
            // Finds a registered definition of any kind and throws for a name that OpenSession did
            // not register. Ship then fails before its grid reaches MyEntities, but Npc has by
            // that point already added the identity and the wallet.
            return definition ?? throw new ArgumentException("No such block: " + typeAndSubtype);
        }

        /// <summary>An NPC identity with a wallet appears, and a grid of the given blocks that it owns.</summary>
        public MyCubeGrid Npc(long identityId, string name, long balance, Vector3D position, params string[] blocks)
        {
            // identityId comes from the caller. CreateAccount replaces any wallet that already has
            // this ID, so the balance is set anew.
            MySession.Static.Players.Identities.Add(new MyIdentity(identityId, name));
            MyBankingSystem.Static.CreateAccount(identityId, balance);
            var grid = new MyCubeGrid { DisplayName = name + "'s grid" };
            grid.WorldMatrix.Translation = position;
            grid.BigOwners.Add(identityId);
            foreach (var block in blocks)
                grid.AddBlock(new MySlimBlock { OwnerId = identityId, BuiltBy = identityId, BlockDefinition = Definition(block), WorldPosition = position });
            MyEntities.Add(grid);
            return grid;
        }

        /// <summary>The first block of that kind on the NPC's grid is destroyed, by a weapon of the attacker, or by nothing known.</summary>
        public void Destroy(long npcId, string block, ulong attackerSteamId = 0)
        {
            var id = Id(block);
            // Throws when no grid owned by that NPC holds such a block. When several do, the last
            // one that GetEntities lists is used.
            var grid = MyEntities.GetEntities().OfType<MyCubeGrid>().Last(g => g.BigOwners.Contains(npcId) && g.Blocks.Any(b => b.BlockDefinition.Id == id));
            var target = grid.Blocks.First(b => b.BlockDefinition.Id == id);
            // An attacker of 0 means no attacker is known, and m_lastAttackerId keeps its earlier
            // value, which is 0 for a block that was never hit.
            if (attackerSteamId != 0)
            {
                var attacker = Player(attackerSteamId);
                // A weapon entity owned by the attacker is placed at the attacker's position, and
                // the block records its entity ID. The attacker can then be traced through
                // MyEntities.GetEntityById and the weapon's OwnerId.
                var weapon = new MyCubeBlock { OwnerId = attacker.Identity.IdentityId, DisplayName = "Gatling turret", WorldMatrix = attacker.Character.WorldMatrix };
                MyEntities.Add(weapon);
                target.m_lastAttackerId = weapon.EntityId;
            }
            // The block leaves Blocks first, and only then is the grid's OnBlockRemoved raised.
            grid.RemoveBlock(target);
        }

        /// <summary>
        /// A wallet that does not exist reads as 0, the same as an empty one.
        /// </summary>
        public long Balance(long walletId) => MyBankingSystem.Static.TryGetAccountInfo(walletId, out var account) ? account.Balance : 0;

        public string Show(ulong steamId)
        {
            var player = Player(steamId);
            // Lists each item as its name followed by its amount, for example "Ingot/Iron 5,
            // Ore/Ice 20".
            string Content(MyInventory inventory) => string.Join(", ", inventory.Items.Select(i => Name(i.Key) + " " + i.Value));
            var text = player.DisplayName + ": wallet " + player.Identity.IdentityId + " balance " + Balance(player.Identity.IdentityId)
                       + "; inventory: " + Content(player.Character.GetInventory());
            // Cargo is shown only while the player sits in a cockpit, and then for every cargo
            // container on that cockpit's grid.
            if (player.Controller.ControlledEntity is MyCockpit cockpit)
                foreach (var cargo in cockpit.CubeGrid.Blocks.Select(b => b.FatBlock).OfType<MyCargoContainer>())
                    text += "; cargo: " + Content(cargo.GetInventory());
            return text;
        }

        /// <summary>A chat command as Torch runs it: the longest [Command] name that the words begin with, the rest as arguments.</summary>
        public void Command(ulong steamId, string text)
        {
            var context = new CommandContext(Server, Player(steamId));
            // The leading ! is optional: "!rewards claim 3" and "rewards claim 3" both give the
            // words rewards, claim and 3.
            var words = text.TrimStart('!').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A command matches when the words of its name are the first words typed. The longest
            // name wins, so for "a b c" a command named "a b" is chosen over one named "a", and c
            // becomes the argument.
            var command = typeof(Garsadex.Commands.Commands).GetMethods()
                .Select(m => (Method: m, Attribute: m.GetCustomAttribute<CommandAttribute>()))
                .Where(c => c.Attribute != null && words.Take(c.Attribute.Name.Split(' ').Length).SequenceEqual(c.Attribute.Name.Split(' ')))
                .OrderByDescending(c => c.Attribute.Name.Length)
                .FirstOrDefault();
            // When nothing matches, FirstOrDefault gives the default tuple, whose Method is null.
            if (command.Method == null)
            {
                context.Respond("Unknown command: " + text);
                return;
            }
            // A method without [Permission] is open to everyone. Only None and Admin are ever
            // granted here, so a command that needs a level above Admin refuses every player.
            var level = command.Method.GetCustomAttribute<PermissionAttribute>()?.PromoteLevel ?? MyPromoteLevel.None;
            if (level > (m_admins.Contains(steamId) ? MyPromoteLevel.Admin : MyPromoteLevel.None))
            {
                context.Respond("You need to be " + level + " to use that command.");
                return;
            }
            var arguments = words.Skip(command.Attribute.Name.Split(' ').Length).ToArray();
            var parameters = command.Method.GetParameters();
            try
            {
                // A wrong number of arguments is answered with the usage line, just like a value
                // that Convert.ChangeType cannot parse or that overflows its type.
                if (arguments.Length != parameters.Length) throw new FormatException();
                var values = parameters.Select((p, i) => Convert.ChangeType(arguments[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                // Each call gets a new Commands module that carries this context. An exception
                // thrown inside the command arrives wrapped in TargetInvocationException, which
                // the filter below does not catch.
                command.Method.Invoke(new Garsadex.Commands.Commands { Context = context }, values);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                // For a command named "x" with a parameter named count, this prints "Usage: !x
                // <count>".
                context.Respond("Usage: !" + command.Attribute.Name + string.Concat(parameters.Select(p => " <" + p.Name + ">")));
            }
        }

        /// <summary>What was said in chat since the last call, one line a message.</summary>
        public IEnumerable<string> NewChat()
        {
            List<ChatMessage> sent;
            // Sent is copied under the same lock that SendMessageAsOther takes when it appends, so
            // a message added from another thread never shows up half-written.
            lock (Server.Chat.Sent) sent = Server.Chat.Sent.Skip(m_printed).ToList();
            m_printed += sent.Count;
            // A target that matches no player, such as 0, is printed as its number. Player is
            // looked up only when the result is enumerated.
            return sent.Select(m => "[" + m.Author + " to " + (Player(m.Target)?.DisplayName ?? m.Target.ToString()) + "] " + m.Message);
        }

        /// <summary>Waits until the plugin's message queue is empty and its last message is handled.</summary>
        public void WaitForQueue()
        {
            // Polls every 20 ms. When _logic is null, there is no queue to wait for.
            while (Plugin._logic != null && !Plugin._logic.MessageQueue.IsEmpty)
                Thread.Sleep(20);
            // An empty queue only means the last message has been taken out. The fixed half second
            // gives its handling time to finish, but nothing checks that it did.
            Thread.Sleep(500);
        }
    }
}
