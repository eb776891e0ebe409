/*
 * Lists the block drop rules of one NPC rule in a dialog. The user can add, remove and prune them,
 * or open the reward editor for the selected rule. Changes go straight into NPCRule.DropRules,
 * which becomes List's ItemsSource on load. Okay removes rules missing a type, a subtype or a
 * distance before closing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Garsadex
{
    /// <summary>
    /// Interaction logic for NPC_DestroyBlocksList.xaml
    /// </summary>
    public partial class NPC_DestroyBlocksList : Window
    {
        public PelviNorConfig.DestroyNPC_Rule NPCRule { get; set; }
        public PelviNorConfig Config { get; set; }

        public NPC_DestroyBlocksList(PelviNorConfig config,
            PelviNorConfig.DestroyNPC_Rule npcrule)
        {
            this.NPCRule = npcrule;
            this.DataContext = npcrule.DropRules;
            Config = config;
            InitializeComponent();
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender == OkayButton)
            {
                // A rule is dropped when its subtype or type id is null, empty or whitespace, or
                // when its MaxDistance is exactly zero.
                NPCRule.DropRules.RemoveWhere(x => (string.IsNullOrWhiteSpace(x.TargetCubeBlockSubtypeId) ||
                                                   string.IsNullOrWhiteSpace(x.TargetCubeBlockTypeIdString) ||
                                                   string.IsNullOrWhiteSpace(x.TargetCubeBlockSubtypeId) ||
                                                   x.MaxDistance == 0));
                Close();
            }
            else if (sender == AddButton)
            {
                NPCRule.DropRules.Add(new PelviNorConfig.DestroyBlocksRule());
            }
            else if (sender == RemoveButton)
            {
                PelviNorConfig.DestroyBlocksRule item = List.SelectedItem as PelviNorConfig.DestroyBlocksRule;
                if (item != null) NPCRule.DropRules.Remove(item);
            }

        }

        private void btn_editRules_Click(object sender, RoutedEventArgs e)
        {
            PelviNorConfig.DestroyBlocksRule item = List.SelectedItem as PelviNorConfig.DestroyBlocksRule;

            if (item != null)
            {
                // The object initializer runs after the constructor. As a result, the child
                // window's DataContext becomes the config, while its List keeps the selected
                // rule's reward rules.
                var but = new NPC_BlockRewardsList(Config, item) {Owner = GetWindow(this), DataContext = Config, WindowStartupLocation = WindowStartupLocation.CenterOwner};

                // ShowDialog blocks until the reward editor closes. That editor changes the
                // selected item in place.
                but.ShowDialog();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // ItemsSource is bound here rather than in the constructor, so List is filled once the
            // window has loaded.
            List.ItemsSource = NPCRule.DropRules;
        }
    }
}
