/*
 * Edits the DestroyNPC reward rules of the shared PelviNorConfig in a dialog. Add and Remove
 * change the RewardRules_DestroyNPC collection directly, and the edit button on each row opens the
 * block list editor for that row's rule. Okay removes incomplete rules, refreshes the model and
 * closes the window.
 */
using Sandbox.ModAPI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Torch.Collections;

namespace Garsadex
{
    public partial class NPC_ListConfigs : Window
    {
        public NPC_ListConfigs()
        {
            this.InitializeComponent();
        }

        public PelviNorConfig Config => (PelviNorConfig)DataContext;

        private void btn_editRules_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The button sits inside a list row, so the row's container is found first and its
            // rule is made the selected item before editing.
            var item = (ListBoxItem)List.ContainerFromElement((Button)sender);
            List.SelectedItem = item.Content;
            if (List.SelectedItem is PelviNorConfig.DestroyNPC_Rule rule)
            {
                var f = new NPC_DestroyBlocksList(Config, rule) { Owner = GetWindow(this), DataContext = this.DataContext, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                f.ShowDialog();
            }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender == OkayButton)
            {
                // Drops any rule whose WalletID or NPC_EntityID is 0 or whose RuleName is blank,
                // so rules that were added but never filled in are discarded. Closing the window
                // any other way skips this step.
                Config.RewardRules_DestroyNPC.RemoveWhere(x => x.WalletID == 0 || x.NPC_EntityID == 0 || string.IsNullOrWhiteSpace(x.RuleName));
                Config.RefreshModel();
                Close();
                return;
            }
            if (sender == AddButton)
                Config.RewardRules_DestroyNPC.Add(new PelviNorConfig.DestroyNPC_Rule());

            if (sender == RemoveButton)
                if (List.SelectedItem is PelviNorConfig.DestroyNPC_Rule rule)
                    Config.RewardRules_DestroyNPC.Remove(rule);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
