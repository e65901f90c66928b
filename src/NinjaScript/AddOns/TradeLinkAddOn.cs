using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.AddOns;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Adds a "TradeLink" entry under the Control Center's New menu and opens a TradeLink window
    /// each time it is clicked. Only one menu item is held at a time, so the add and remove paths
    /// must stay paired.
    /// </summary>
    public class TradeLinkAddOn : AddOnBase
    {
        private NTMenuItem menuItem;
        private ControlCenter controlCenter;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name        = "TradeLink";
                Description = "TradeLink local Bridge/Sync control surface.";
            }
        }

        protected override void OnWindowCreated(Window window)
        {
            var cc = window as ControlCenter;
            if (cc == null)
                return;

            controlCenter = cc;
            // The menu tree belongs to the Control Center's UI thread, so the item is built and
            // inserted on that dispatcher instead of on the calling thread.
            controlCenter.Dispatcher.InvokeAsync(() =>
            {
                // Guards against adding a second entry if this callback runs again while an item
                // from an earlier call is still present.
                if (menuItem != null)
                    return;

                // If the New menu cannot be found by this name, no entry is added and nothing else
                // changes.
                var newMenu = controlCenter.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
                if (newMenu == null)
                    return;

                menuItem = new NTMenuItem
                {
                    Header = "TradeLink",
                    Style = Application.Current.TryFindResource("MainMenuItem") as Style
                };
                menuItem.Click += OnMenuClick;
                newMenu.Items.Add(menuItem);
            });
        }

        protected override void OnWindowDestroyed(Window window)
        {
            var destroyedControlCenter = window as ControlCenter;
            // A window that is not a Control Center leaves everything untouched.
            if (destroyedControlCenter == null)
                return;

            // The removal is queued on the dispatcher of the window being destroyed, so it runs
            // after any pending insert queued on that same dispatcher. Only there is it known
            // whether an item was added; when none was, everything is left untouched.
            destroyedControlCenter.Dispatcher.InvokeAsync(() =>
            {
                if (menuItem == null)
                    return;
                var newMenu = destroyedControlCenter.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
                if (newMenu != null)
                    newMenu.Items.Remove(menuItem);

                // Unhooking the handler and clearing the field lets a later Control Center add a
                // fresh entry through the guard in OnWindowCreated.
                menuItem.Click -= OnMenuClick;
                menuItem = null;
                // The stored Control Center is cleared only when it is the window being destroyed,
                // so a reference to a different one is kept.
                if (controlCenter == destroyedControlCenter)
                    controlCenter = null;
            });
        }

        private void OnMenuClick(object sender, RoutedEventArgs e)
        {
            // Each click creates and shows a new, separate window. Earlier windows are not reused
            // or tracked.
            var window = new TradeLinkWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            window.Show();
        }
    }
}
