// Stand-in for Torch, the Space Engineers server host that loads the plugin: only the
// types and members that src/ uses, plus the small host side (TorchServer) that opens a
// session and keeps what the chat manager sends. Not Torch itself.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Sandbox.Game.Entities;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Sandbox.Definitions;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Session;
using VRage.Game.ModAPI;

namespace Torch
{
    public class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SetValue<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void RefreshModel()
        {
            OnPropertyChanged(string.Empty);
        }
    }

    /// <summary>An XML file of T: loaded, or created as a new T, and saved again whenever T raises PropertyChanged.</summary>
    public class Persistent<T> where T : new()
    {
        public string Path { get; }
        public T Data { get; }

        private Persistent(string path, T data)
        {
            Path = path;
            Data = data;
            if (data is INotifyPropertyChanged npc)
                npc.PropertyChanged += (s, e) => Save();
        }

        public static Persistent<T> Load(string path)
        {
            // A missing file gives a new T without writing anything here. Torch's Persistent.Load
            // saves the new file at once by default.
            T data = new T();
            if (File.Exists(path))
                using (var stream = File.OpenRead(path))
                    data = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            return new Persistent<T>(path, data);
        }

        public void Save()
        {
            lock (this)
                using (var stream = File.Create(Path))
                    new XmlSerializer(typeof(T)).Serialize(stream, Data);
        }
    }

    public abstract class TorchPluginBase
    {
        public string StoragePath { get; set; }

        public virtual void Init(ITorchBase torch)
        {
        }

        public virtual void Update()
        {
        }
    }

    /// <summary>The host: a Torch server whose session holds the chat and multiplayer managers and a fresh world.</summary>
    public class TorchServer : ITorchBase, ITorchSession, IDependencyProvider
    {
        public TorchConfig Config { get; } = new TorchConfig();
        public TorchGameState GameState { get; private set; } = TorchGameState.Unloaded;
        public ITorchSession CurrentSession { get; private set; }
        public IDependencyProvider Managers => this;
        public ChatManagerServer Chat { get; } = new ChatManagerServer();
        public MultiplayerManagerServer Multiplayer { get; } = new MultiplayerManagerServer();

        /// <summary>
        /// Only the chat and multiplayer managers are found in this stub; any other type gives
        /// null.
        /// </summary>
        public T GetManager<T>() where T : class => Chat as T ?? Multiplayer as T;

        /// <summary>Loads a new, empty world and makes it the current session.</summary>
        public void OpenSession()
        {
            MySession.Static = new MySession();
            MyBankingSystem.Static = new MyBankingSystem();
            MyDefinitionManager.Static = new MyDefinitionManager();
            MyEntities.Clear();
            Multiplayer.Clear();
            lock (Chat.Sent) Chat.Sent.Clear();
            MyAPIGateway.Session = MySession.Static;
            CurrentSession = this;
            GameState = TorchGameState.Loaded;
        }
    }

    public class TorchConfig
    {
        public bool NoGui { get; set; }
    }

    /// <summary>Keeps every message it sends, in order.</summary>
    public class ChatManagerServer : IChatManagerServer
    {
        public readonly List<ChatMessage> Sent = new List<ChatMessage>();

        public void SendMessageAsOther(string author, string message, string font, ulong targetSteamId = 0)
        {
            lock (Sent)
                Sent.Add(new ChatMessage { Author = author, Message = message, Font = font, Target = targetSteamId });
        }

        public List<ChatMessage> To(ulong steamId)
        {
            lock (Sent)
                return Sent.FindAll(m => m.Target == steamId);
        }
    }

    public class ChatMessage
    {
        public string Author;
        public string Message;
        public string Font;
        public ulong Target;
    }

    public class MultiplayerManagerServer : IMultiplayerManagerServer
    {
        public event Action<IPlayer> PlayerJoined;
        public event Action<IPlayer> PlayerLeft;

        /// <summary>A player of the world connects: online, then announced.</summary>
        public void Join(MyPlayer player)
        {
            MySession.Static.Players.Online.Add(player);
            PlayerJoined?.Invoke(new Player(player.Id.SteamId, player.DisplayName));
        }

        public void Leave(MyPlayer player)
        {
            MySession.Static.Players.Online.Remove(player);
            PlayerLeft?.Invoke(new Player(player.Id.SteamId, player.DisplayName));
        }

        internal void Clear()
        {
            PlayerJoined = null;
            PlayerLeft = null;
        }
    }

    public class Player : IPlayer
    {
        public Player(ulong steamId, string name)
        {
            SteamId = steamId;
            Name = name;
        }

        public ulong SteamId { get; }
        public string Name { get; }
    }
}

namespace Torch.Collections
{
    /// <summary>A list that XmlSerializer fills.</summary>
    public class MtObservableList<T> : List<T>
    {
        public int RemoveWhere(Predicate<T> match) => RemoveAll(match);
    }
}

namespace Torch.API
{
    public enum TorchGameState
    {
        Unloaded,
        Loaded
    }

    public interface ITorchBase
    {
        TorchConfig Config { get; }
        TorchGameState GameState { get; }
        ITorchSession CurrentSession { get; }
    }

    public interface IPlayer
    {
        ulong SteamId { get; }
        string Name { get; }
    }
}

namespace Torch.API.Session
{
    public interface ITorchSession
    {
        IDependencyProvider Managers { get; }
    }
}

namespace Torch.API.Managers
{
    public interface IDependencyProvider
    {
        T GetManager<T>() where T : class;
    }

    public interface IChatManagerServer
    {
        void SendMessageAsOther(string author, string message, string font, ulong targetSteamId = 0);
    }

    public interface IMultiplayerManagerServer
    {
        event Action<IPlayer> PlayerJoined;
        event Action<IPlayer> PlayerLeft;
    }
}

namespace Torch.API.Plugins
{
    /// <summary>The plugin's WPF tab; the UI host that would call GetControl is not here.</summary>
    public interface IWpfPlugin
    {
    }
}

namespace Torch.Commands
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public CommandAttribute(string name, string description = "")
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
    }

    public class CommandModule
    {
        public CommandContext Context { get; set; }
    }

    /// <summary>A command's caller; a response goes to the player through the chat manager.</summary>
    public class CommandContext
    {
        private readonly ITorchBase m_torch;

        public CommandContext(ITorchBase torch, IMyPlayer player)
        {
            m_torch = torch;
            Player = player;
        }

        public IMyPlayer Player { get; }

        public void Respond(string message)
        {
            // The author and the font are fixed to Server and Blue here, while Torch takes them
            // from the call or its config. Torch also collects the text as a response when there
            // is no player, but this stub needs a player.
            m_torch.CurrentSession?.Managers.GetManager<IChatManagerServer>()?.SendMessageAsOther("Server", message, "Blue", Player.SteamUserId);
        }
    }
}

namespace Torch.Commands.Permissions
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PermissionAttribute : Attribute
    {
        public PermissionAttribute(MyPromoteLevel promoteLevel)
        {
            PromoteLevel = promoteLevel;
        }

        public MyPromoteLevel PromoteLevel { get; }
    }
}

// Namespaces that src/ names in a using and of which it uses no type.
namespace Torch.Session { public class TorchSessionMarker { } }
namespace Torch.Views { public class TorchViewsMarker { } }
namespace Torch.Managers { public class TorchManagersMarker { } }
namespace Torch.Mod { public class TorchModMarker { } }
namespace Torch.Mod.Messages { public class TorchModMessagesMarker { } }
namespace Torch.API.ModAPI { public class TorchApiModApiMarker { } }
