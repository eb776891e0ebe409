/*
 * Economy tab that manages wallet balances through an EconControlPanel model, which it creates and
 * sets as its own DataContext. The constructor stores the tab in RewardsPlugin.tabecon so the
 * plugin can refresh it once a session starts. A balance check, Enter in the SteamID box and a
 * successful money change each refresh the panel's balance and model and then flash the balance
 * label.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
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
using System.Windows.Resources;

namespace Garsadex
{
    public partial class TabEcon : UserControl
    {
        public PelviNorConfig.EconControlPanel EconControlPanel;

        public TabEcon()
        {
            InitializeComponent();
            this.DataContext = EconControlPanel = new PelviNorConfig.EconControlPanel();
            // This is a static slot, so the most recently constructed tab replaces any earlier
            // one.
            RewardsPlugin.tabecon = this;
        }

        public void Refresh()
        {
            EconControlPanel.RefreshModel();
        }

        private void CheckBalance_Click(object sender, RoutedEventArgs e)
        {
            EconControlPanel.RefreshBalance();
            EconControlPanel.RefreshModel();
            BalanceUpdatedAnim();
        }

        private void btn_addmoney_Click(object sender, RoutedEventArgs e)
        {
            // Returns with no message when both ID boxes are blank. Otherwise the target is taken
            // from EconControlPanel.TargetIdentityId, which must be nonzero.
            if (String.IsNullOrWhiteSpace(combobox_steamid.Text) && string.IsNullOrWhiteSpace(combobox_identityid.Text)) return;
            if (EconControlPanel.TargetIdentityId != 0)
            {
                // The balance is read before the change so the result line can show the expected
                // total. For example, a balance of 500 and an entry of 200 give "new bal:700".
                long currentBalance = KeenEcoAdapter.GetBalance(EconControlPanel.TargetIdentityId);
                // The entry must parse as a long, so text such as "12.5" or "1k" fails and the
                // wallet is not touched.
                if (long.TryParse(textbox_moneycount.Text, out var newBalanceVal))
                {
                    if (KeenEcoAdapter.ChangeWalletBalance(EconControlPanel.TargetIdentityId, newBalanceVal))
                    {
                        textblock_monyaddresult.Text = "Result: Done, new bal:" + (currentBalance + newBalanceVal);
                        EconControlPanel.RefreshBalance();
                        EconControlPanel.RefreshModel();
                        BalanceUpdatedAnim();
                    }
                    else
                        textblock_monyaddresult.Text = "Cant reward wtf oO";
                }
                else
                    textblock_monyaddresult.Text = "Result: Cant parse money count";
            }
            else
                textblock_monyaddresult.Text = "Result: Fail, IdentityID: " + EconControlPanel.TargetIdentityId;
        }

        void BalanceUpdatedAnim()
        {
            // The brush starts black, but the animation overrides that at once: it fades from
            // white to light green over 1200 ms and back, 2400 ms in all. A new brush is built on
            // each call and replaces the label background.
            Color a = Color.FromRgb(255, 255, 255), b = Colors.LightGreen;
            SolidColorBrush brush = new SolidColorBrush();
            brush.Color = Colors.Black;
            var da = new ColorAnimation();
            da.From = a;
            da.To = b;
            da.Duration = new Duration(TimeSpan.FromMilliseconds(1200));
            da.AutoReverse = true;
            brush.BeginAnimation(SolidColorBrush.ColorProperty, da);
            label_bal.Background = brush;
        }

       
        private void Combobox_steamid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                EconControlPanel.RefreshBalance();
                EconControlPanel.RefreshModel();
                BalanceUpdatedAnim();
            }
        }

        private void tab_control_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so selection changes in selectors
            // nested under the element this handler is attached to also call SwitchTab.
            EconControlPanel.SwitchTab();
        }
    }
}
