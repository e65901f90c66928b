// Does the host platform's part that starts the add-on, and no more: it makes known one
// connected account and two contracts, shows a Control Center whose New menu the add-on fills,
// and drives a TradeLinkAddOn through its state and window reports. WPF: runs only on Windows.
using System;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;

namespace ControlCenterExample
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var application = new Application();

            // Sim101 is the account that the window chooses first, and GC 06-26 its default
            // contract. Creating an instrument makes it known to Instrument.GetInstrument.
            Account.All.Add(new Account { Name = "Sim101", Connection = new Connection { Status = ConnectionStatus.Connected } });
            new Instrument("GC 06-26", 0.1);
            new Instrument("MGC 06-26", 0.1);

            // The add-on looks the New menu up by this name.
            var menu = new Menu();
            menu.Items.Add(new NTMenuItem { Name = "ControlCenterMenuItemNew", Header = "New" });
            var controlCenter = new ControlCenter { Title = "Control Center", Content = menu, Width = 480, Height = 240 };

            var addOn = new TradeLinkAddOn();
            addOn.State = State.SetDefaults;
            controlCenter.ContentRendered += (sender, e) => addOn.ReportWindowCreated(controlCenter);
            controlCenter.Closed += (sender, e) => addOn.ReportWindowDestroyed(controlCenter);
            application.Run(controlCenter);
        }
    }
}
