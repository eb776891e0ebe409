/*
 * Dialog code for editing the playtime reward rules of the config bound as its DataContext. One
 * click handler adds empty rules, removes the selected rule, or drops incomplete rules, refreshes
 * the model and closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace Garsadex
{
    /// <summary>
    /// Interaction logic for RulesForm_Playtime.xaml
    /// </summary>
    public partial class RulesForm_Playtime : Window
    {
        public RulesForm_Playtime()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The DataContext is cast on every access, so the window must be given a PelviNorConfig
        /// before any button is clicked.
        /// </summary>
        public PelviNorConfig Config => (PelviNorConfig)DataContext;

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender == OkayButton)
            {
                Config.RewardRules_PlayTime.RemoveWhere(x => x.TargetSubtypeId == "" | x.TargetSubtypeId == " " | x.TargetSubtypeId == null | x.Amount == 0);
                Config.RefreshModel();
                Close();
            }

            if (sender == AddButton)
            {
                Config.RewardRules_PlayTime.Add(new PelviNorConfig.RewardRule());
                // The label shows the rule count after each add; removing a rule does not update
                // it.
                lab1.Content = Config.RewardRules_PlayTime.Count;
            }

            if (sender is Button button && button == RemoveButton)
            {
                if (List.SelectedItem is PelviNorConfig.RewardRule rule)
                {
                    Config.RewardRules_PlayTime.Remove(rule);
                }
            }
        }
    }
}
