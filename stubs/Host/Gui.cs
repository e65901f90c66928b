// A stand-in for the host platform's API, not the platform itself: the Control Center, the
// host's window and menu item types, and the start of an ATM strategy.
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;

namespace NinjaTrader.Gui
{
    public class ControlCenter : Window
    {
        // Menus and items are found by the name that the host's part gave them.
        public DependencyObject FindFirst(string name)
        {
            return LogicalTreeHelper.FindLogicalNode(this, name);
        }
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class NTMenuItem : MenuItem
    {
    }

    public class NTWindow : Window
    {
        // The caption is shown as the window's title.
        public string Caption
        {
            get { return Title; }
            set { Title = value; }
        }
    }
}

namespace NinjaTrader.Gui.NinjaScript
{
    public static class AtmStrategy
    {
        // The stand-in keeps no ATM templates: it submits the entry through its account, and
        // no stop or target is placed for the template.
        public static void StartAtmStrategy(string template, Order entry)
        {
            entry.Account.Submit(new[] { entry });
        }
    }
}
