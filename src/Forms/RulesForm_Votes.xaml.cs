/*
 * Edits the vote reward rules of the config supplied as DataContext. Add appends a blank rule and
 * Remove deletes the selected one. Okay prunes rules with an empty, single-space or null subtype
 * or a zero amount, refreshes the model and closes.
 */
using System.Windows;

namespace Garsadex
{
    /// <summary>
    /// Interaction logic for RulesForm_Votes.xaml
    /// </summary>
    public partial class RulesForm_Votes : Window
    {
        public RulesForm_Votes()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Casts DataContext on each access, so the caller must set a config before any button is
        /// pressed.
        /// </summary>
        public PelviNorConfig Config => (PelviNorConfig) DataContext;

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender == OkayButton)
            {
                Config.RewardRules_Votes.RemoveWhere(x => x.TargetSubtypeId == "" | 
                                                          x.TargetSubtypeId == " " | 
                                                          x.TargetSubtypeId == null | 
                                                          x.Amount == 0);
                Config.RefreshModel();
                Close();
            }
            else if (sender == AddButton) Config.RewardRules_Votes.Add(new PelviNorConfig.RewardRule());
            else if (sender == RemoveButton)
            {
                PelviNorConfig.RewardRule item = List.SelectedItem as PelviNorConfig.RewardRule;
                if (item != null) Config.RewardRules_Votes.Remove(item);
            }
        }
    }
}
