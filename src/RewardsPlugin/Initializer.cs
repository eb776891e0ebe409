/*
 * Torch plugin entry point. Init loads or creates the persisted PelviNorConfig, builds the
 * in-memory PelviNorConfig_HighLoad caches and seeds the default chat texts. The first Update that
 * finds a game session runs Initialize once, which binds the WPF panel and, if the config is
 * enabled, creates MainLogic. After that, every 3600th Update call made while enabled drives
 * MainLogic.UpdatePerMinute, and SomeLog sends messages to NLog, filtered by the configured
 * LogLevel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Sandbox;
using Sandbox.ModAPI;
using Sandbox.ModAPI.Ingame;
using Sandbox.ModAPI.Interfaces;
using Sandbox.ModAPI.Interfaces.Terminal;
using Sandbox.Definitions;
using Sandbox.Engine;
using Sandbox.Engine.Physics;
using Sandbox.Engine.Multiplayer;
using SpaceEngineers.Game.ModAPI;
using VRage.Game.ModAPI.Ingame.Utilities;
using VRage.Game.SessionComponents;
using VRage.ObjectBuilders;
using VRage.Game.ModAPI;
using VRage.Game;
using VRage.ModAPI;
using VRage.Utils;
using VRage.Serialization;
using VRageMath;
using NLog;
using static Garsadex.Util;
using Torch;
using Torch.API;
using Torch.API.Plugins;

namespace Garsadex
{
    public class RewardsPlugin : TorchPluginBase, IWpfPlugin
    {
        public readonly static NLog.Logger Log = LogManager.GetLogger("GarsadexRewards");

        public MainLogic _logic;
        public ITorchBase Torch;
        public PelviNorConfig Config => _config?.Data;
        public PelviNorConfig_HighLoad ConfigH { get; private set; }
        public static RewardsPlugin Instance { get; private set; }
        private UserControl _control;
        /// <summary>
        /// Set by the TabEcon constructor; it stays null if that tab was never built, which
        /// InitializeControl allows for.
        /// </summary>
        public static TabEcon tabecon;

        public global::Torch.Persistent<PelviNorConfig> _config;

        /// <summary>
        /// Creates the main panel once, on first request, bound to whatever Config holds at that
        /// moment; InitializeControl rebinds it later.
        /// </summary>
        public UserControl GetControl() => _control ?? (_control = new MainControl { DataContext = Config });

        private bool _init;

        [Obfuscation(Exclude = false, ApplyToMembers = false)]
        public override void Init(ITorchBase torch)
        {
            base.Init(torch);
            Instance = this;
            Torch = torch;
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            Log.Warn("Init PelviNor");

            bool isConfigMissing = false;

            // Checked before Load so the seeding below can tell a missing config file from an
            // existing one.
            if (File.Exists(Path.Combine(StoragePath, "GarsadexRewards.cfg")) == false)
                isConfigMissing = true;

            _config = global::Torch.Persistent<PelviNorConfig>.Load(Path.Combine(StoragePath, "GarsadexRewards.cfg"));

            // The HighLoad object is not loaded from disk here, so its three caches start empty on
            // every Init.
            ConfigH = new PelviNorConfig_HighLoad();

            ConfigH.PosCache = new Dictionary<ulong, Vector3D>();
            ConfigH.TimeCache = new Dictionary<ulong, TimeInfo>();
            ConfigH.TimeStamps = new Dictionary<ulong, double>();

            // The save happens before the spelling dictionary check, so entries seeded below stay
            // only in memory until the config is saved again.
            _config.Save();

            if (_config.Data.SpellDictionary == null)
                _config.Data.SpellDictionary = new List<PelviNorConfig.Translate>();

            // Reseeds when the file was missing or holds fewer than 10 entries. The list is
            // cleared first, so a config with, say, 7 custom entries loses them and ends up with
            // exactly the 10 defaults.
            if (isConfigMissing || _config.Data.SpellDictionary.Count < 10)
            {
                _config.Data.SpellDictionary.Clear();

                _config.Data.SpellDictionary.Add(new PelviNorConfig.Translate() { Key = "Command cooldown!", Value = "Command cooldown!" });
                _config.Data.SpellDictionary.Add(new PelviNorConfig.Translate() { Key = "You already get reward today!", Value = "You already get reward today!" });
                _config.Data.SpellDictionary.Add(new PelviNorConfig.Translate() { Key = "You not voted today! Check you vote on site.", Value = "You not voted today! Check you vote on site." });
                _config.Data.SpellDictionary.Add(new PelviNorConfig.Translate() { Key = "You got reward for play time!", Value = "You got reward for play time!" });
                _config.Data.SpellDictionary.Add(new PelviNorConfig.Translate() { Key = "You got reward for your vote!", Value = "You got reward for your vote!" });
                _config.Data.SpellDictionary.Add(new PelviNorConfig.Translate() { Key = "{0} credits added to your wallet!", Value = "{0} credits added to your wallet!" });

                _config.Data.SpellDictionary.Add(new PelviNorConfig.Translate() { Key = "Thanks for the vote!", Value = "Thanks for the vote!" });
                _config.Data.SpellDictionary.Add(new PelviNorConfig.Translate() { Key = "You got reward for Destroy NPC!", Value = "You got reward for destroy NPC!" });
                _config.Data.SpellDictionary.Add(new PelviNorConfig.Translate() { Key = "Your web shop orders are delivered!", Value = "Your web shop orders are delivered!" });
                _config.Data.SpellDictionary.Add(new PelviNorConfig.Translate() { Key = "You have no unclaimed web shop orders.", Value = "You have no unclaimed web shop orders." });
            }
        }

        private void Initialize()
        {
            Instance = this;
            // Set first so Update does not call Initialize again, even if a later step throws.
            _init = true;
            if (!Torch.Config.NoGui)
                InitializeControl();

            // Enabled is read only here. If it is false now, _logic stays null and the per-minute
            // call in Update does nothing, even after Enabled is later switched on.
            if (_config.Data.Enabled)
            {
                Log.Warn($"GarsadexRewards initialize start");
                _logic = new MainLogic();
                Log.Warn($"GarsadexRewards initialized");
            }
            else
                Log.Warn($"GarsadexRewards disabled");
        }

        private void InitializeControl()
        {
            // Runs on the panel's own dispatcher, and is skipped entirely when GetControl was
            // never called.
            _control?.Dispatcher.Invoke(() =>
            {
                _control.IsEnabled = true;
                _control.DataContext = Config;
            });
            tabecon?.Refresh();
        }

        private uint _updateCounter;

        [Obfuscation(Exclude = false, ApplyToMembers = false)]
        public override void Update()
        {
            // Nothing happens until a game session exists, so initialization waits for the world
            // to load.
            if (MyAPIGateway.Session == null) return;

            if (_init == false)
                Initialize();

            if (Instance?.Config?.Enabled ?? false)
            {
                // The counter advances only while Config.Enabled is true, so a disabled period
                // pauses the interval rather than resetting it.
                _updateCounter++;
                if (_updateCounter == 3600) //60sec
                {
                    _updateCounter = 0;
                    // Fires once per 3600 enabled calls, after which the count restarts from zero.
                    _logic?.UpdatePerMinute();
                }
            }
        }

        public static void SomeLog(string msg, int lvl = 0)
        {
            // Messages above the configured LogLevel are dropped; for example, with LogLevel 2 a
            // level 3 call returns here. Levels outside 0 to 4 that pass this check match no case
            // and log nothing.
            if (lvl > Instance.Config.LogLevel) return;
            switch (lvl)
            {
                case 0:
                    Log.Error(msg);
                    break;
                case 1:
                    Log.Error(msg);
                    break;
                case 2:
                    Log.Warn(msg);
                    break;
                case 3:
                    Log.Info(msg);
                    // With LogColorful on, the message is written a second time at Warn level.
                    if (Instance.Config.LogColorful) Log.Warn(msg);
                    break;
                case 4:
                    Log.Info(msg);
                    if (Instance.Config.LogColorful) Log.Warn(msg);
                    break;
            }
        }
    }

}
