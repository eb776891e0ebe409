/*
 * Implements a click guard for the plugin's main panel. A ten-second DispatcherTimer is restarted
 * by every mouse move or mouse-up. When it fires, it shows and enables the MissClickGuard element,
 * so the guard comes back after ten seconds without mouse activity. A mouse-up hides and disables
 * the guard again, and hyperlinks in the panel open their address outside the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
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
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Navigation;
using System.Windows.Resources;
using VRage.Game;
using System.Windows.Media.Animation;
using VRage.Library;

namespace Garsadex
{
    public partial class MainControl : UserControl
    {
        /// <summary>
        /// As a DispatcherTimer it ticks on the UI dispatcher and keeps ticking each interval until
        /// stopped, so every tick shows the guard again.
        /// </summary>
        readonly DispatcherTimer m_missClickGuard = new DispatcherTimer();

        public MainControl()
        {
            InitializeComponent();
            m_missClickGuard.Tick += MissClickGuardReActivate;
            m_missClickGuard.Interval = TimeSpan.FromSeconds(10);
            m_missClickGuard.Start();
        }

        private void Econ_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The countdown is restarted before the guard is hidden, so the ten seconds count from
            // this click.
            MissClickActivateDelay();
            if (MissClickGuard.Visibility == Visibility.Visible)
            {
                MissClickGuard.Visibility = Visibility.Hidden;
                MissClickGuard.IsEnabled = false;
            }
        }

        public void MissClickActivateDelay()
        {
            // Stop followed by Start resets the countdown to a full ten-second interval.
            m_missClickGuard.Stop();
            m_missClickGuard.Start();
        }

        private void MissClickGuardReActivate(object s, EventArgs e)
        {
            this.MissClickGuard.Visibility = Visibility.Visible;
            MissClickGuard.IsEnabled = true;
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
            MissClickActivateDelay();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Passes the absolute URI to Process.Start and marks the event handled, so the panel's
            // own navigation does not act on it.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
