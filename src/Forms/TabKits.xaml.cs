/*
 * Kits tab code-behind that only loads its XAML layout; it defines no handlers, so what the tab
 * shows comes from its markup and the data context it is given.
 */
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
using VRage.ModAPI;
using VRage.Utils;
using VRageMath;

namespace Garsadex
{
    public partial class TabKits : UserControl
    {
        public TabKits()
        {
            InitializeComponent();
        }

        
    }
}
