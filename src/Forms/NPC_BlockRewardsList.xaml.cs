/*
 * Edits the reward rules of one destroy-blocks rule in a dialog. Add appends a blank rule and
 * Remove deletes the selected one. Okay drops incomplete rules, refreshes the config model and
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Garsadex
{
    /// <summary>
    /// Interaction logic for NPC_BlockRewardsList.xaml
    /// </summary>
    public partial class NPC_BlockRewardsList : Window
    {
        /// <summary>
        /// The destroy-blocks rule whose RewardRules collection every button edits in place. It is
        /// held by reference, so Add and Remove change the shared rule even if the window is closed
        /// without Okay.
        /// </summary>
        public PelviNorConfig.DestroyBlocksRule NpcRule;

        public NPC_BlockRewardsList(PelviNorConfig config, 
            PelviNorConfig.DestroyBlocksRule npcrule)
        {
            // The rules collection is bound before and after InitializeComponent, and List gets it
            // as its own DataContext. A caller's object initializer can still replace the window's
            // DataContext afterwards, but List stays bound to these rules.
            this.DataContext = npcrule.RewardRules;
            NpcRule = npcrule;
            Config = config;
            InitializeComponent();
            this.DataContext = npcrule.RewardRules;
            List.DataContext = npcrule.RewardRules;

        }

        public PelviNorConfig Config { get; set; }

        private void ButtonBase_OnClick( object sender, RoutedEventArgs e)
        {
            if (sender == OkayButton)
            {
                // Okay discards rules whose subtype is empty, a single space or null, or whose
                // amount is zero. The | operator evaluates every test rather than stopping at the
                // first true one.
                NpcRule.RewardRules.RemoveWhere(x => x.TargetSubtypeId == "" | 
                                                        x.TargetSubtypeId == " " | 
                                                        x.TargetSubtypeId == null | 
                                                        x.Amount == 0);

                    Config.RefreshModel();
                Close();
            }
            else if (sender == AddButton)
            {
                NpcRule.RewardRules.Add(new PelviNorConfig.RewardRule());
                       // Shows the new rule count in lab1 and logs it next to the list's item
                       // count.
                       this.lab1.Content = NpcRule.RewardRules.Count();
                       RewardsPlugin.Log.Error("NpcRule.RewardRules.Count: " + NpcRule.RewardRules.Count());
                       RewardsPlugin.Log.Error("List.Items: " + List.Items.Count);

                       Config.RefreshModel();
            }
            else if (sender == RemoveButton)
            {
                PelviNorConfig.RewardRule item = List.SelectedItem as PelviNorConfig.RewardRule;
                if (item != null) NpcRule.RewardRules.Remove(item);
            }
        }
    }
}
