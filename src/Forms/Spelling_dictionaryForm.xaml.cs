/*
 * Window over the config's spelling dictionary, which is supplied as DataContext; closing it
 * refreshes the config model first.
 */
using System.Windows;

namespace Garsadex
{
    /// <summary>
    /// Interaction logic for Spelling_dictionaryForm.xaml
    /// </summary>
    public partial class Spelling_dictionaryForm : Window
    {
        public Spelling_dictionaryForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Casts DataContext, which the caller must set to a config before the window is closed.
        /// </summary>
        public PelviNorConfig Config => (PelviNorConfig) DataContext;

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            Config.RefreshModel();
            Close();
        }
    }
}
