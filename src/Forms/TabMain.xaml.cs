/*
 * Main settings tab that opens three modal editors, each owned by and centred on this tab's
 * window. Each editor receives the same DataContext, so all three edit the shared PelviNorConfig
 * in place. The vote and playtime rule editors open only while the Torch game state is Loaded and
 * show a message otherwise, while the spelling dictionary editor opens at any time.
 */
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
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;

namespace Garsadex
{
    /// <summary>
    /// Логика взаимодействия для TabMain.xaml
    /// </summary>
    public partial class TabMain : UserControl
    {
        public TabMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null DataContext gives null, and any other object that is not a PelviNorConfig makes
        /// the cast throw.
        /// </summary>
        public PelviNorConfig Config => (PelviNorConfig)DataContext;

        private void RewardsCfg_btn_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            // The check runs before the editor is constructed, so no window is created while the
            // game state is not Loaded.
            if (RewardsPlugin.Instance.Torch.GameState != Torch.API.TorchGameState.Loaded)
            {
                MessageBox.Show("Please run server for get all items definitions from the game and mods.", "Oops", MessageBoxButton.OK);
                return;
            }
            var f = new RulesForm_Votes() { Owner = Window.GetWindow(this), DataContext = DataContext, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner };
            f.ShowDialog();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            if (RewardsPlugin.Instance.Torch.GameState != Torch.API.TorchGameState.Loaded)
            {
                MessageBox.Show("Please run server for get all items definitions from the game and mods.", "Oops", MessageBoxButton.OK);
                return;
            }
            var f = new RulesForm_Playtime() { Owner = Window.GetWindow(this), DataContext = DataContext, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner };
            f.ShowDialog();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the two rule editors, this one has no game-state check.
            var f = new Spelling_dictionaryForm() { Owner = Window.GetWindow(this), DataContext = DataContext, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner };
            f.ShowDialog();
        }
    }
}
