/*
 * Lets a user place market entries on GC or MGC futures from a connected NinjaTrader account and
 * reports each step of the trade to an HTTP bridge as hand-built JSON. A one-second timer
 * refreshes the account list and the market-data subscription, posts a status payload, then polls
 * the bridge for commands; a close_position command is acted on. Account execution, order and
 * position events drive the trade: a full entry fill either submits an OCO stop and target bracket
 * or, in ATM mode, reads the template's working orders, then reports the fill. A protective exit
 * fill or a flat position reports the close, and a bracket leg lost early triggers a flatten. The
 * active* fields set in SubmitEntry are shared by every handler, and an empty activeRecordId keeps
 * most handlers idle until an entry is made or after ResetSync. Network calls run on thread-pool
 * tasks, while WPF controls are touched only through the window's dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.AddOns;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// A NinjaTrader window that holds one active trade record at a time; order, execution and
    /// position events from every account are filtered down to that record's account and
    /// instrument.
    /// </summary>
    public class TradeLinkWindow : NTWindow
    {
        /// <summary>
        /// Sent to the bridge as the "version" field of every status payload.
        /// </summary>
        private const string AddOnVersion = "3.0.16";

        /// <summary>
        /// The whole window background switches between these two brushes to show whether the last
        /// status post to the bridge succeeded.
        /// </summary>
        private static readonly Brush ConnectedBackground = Brushes.ForestGreen;
        private static readonly Brush DisconnectedBackground = Brushes.Firebrick;
        /// <summary>
        /// White text is applied to every control so it stays readable on both the green and the
        /// red background.
        /// </summary>
        private static readonly Brush VisibleTextBrush = Brushes.White;

        /// <summary>
        /// Runs on the window's dispatcher, so OnTimer may touch controls directly; it is started
        /// in OnLoaded and stopped in OnClosed.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer timer;
        /// <summary>
        /// Fixed for the life of the window, it is "nt_" plus the first 12 hex digits of a new
        /// GUID, and identifies this window in status posts, events and command polling.
        /// </summary>
        private readonly string clientId;

        private ComboBox accountBox;
        private ComboBox modeBox;
        private TextBox urlBox;
        private TextBox instrumentBox;
        private TextBox contractsBox;
        private TextBox atmBox;
        private TextBox stopBox;
        private TextBox targetBox;
        private CheckBox requireMitBox;
        private TextBlock statusText;
        private TextBlock marketText;
        private ScrollViewer mainViewer;
        private Grid mainGrid;

        /// <summary>
        /// Set by SubmitEntry, or by ClosePosition when still null; ResetSync does not clear these
        /// two, so IsFlat and the event filters keep using the last ones.
        /// </summary>
        private Account activeAccount;
        private Instrument activeInstrument;
        /// <summary>
        /// "rec_" plus 16 hex digits, made fresh for each entry; while it is empty the execution
        /// and position handlers ignore incoming events.
        /// </summary>
        private string activeRecordId;
        /// <summary>
        /// These name fields are captured at submit time, so payloads and order matching keep
        /// describing the same trade even if the user edits the boxes afterwards.
        /// </summary>
        private string activeEntryMode;
        private string activeAccountName;
        private string activeInstrumentFullName;
        private string activeAtmTemplate;
        private int activeStopTicks;
        private int activeTargetTicks;
        /// <summary>
        /// MessageBox.Show inside SubmitEntry runs a nested message loop, so this flag keeps a
        /// second click from starting another entry while the first is still being handled.
        /// </summary>
        private bool isBusy;
        /// <summary>
        /// Blocks a nested FlattenForProtection call while one is running; it is reset in a finally
        /// block.
        /// </summary>
        private bool isFlatteningForProtection;
        /// <summary>
        /// True from a tick-bracket entry submission until the bracket attempt or an entry reject
        /// or cancel; ResetSync refuses to run while it is set.
        /// </summary>
        private bool activeEntryProtectionPending;
        /// <summary>
        /// Once set, OnPositionUpdate sends no further position_flat for the record; a protective
        /// exit fill also sets it, so a bracket exit is not reported twice.
        /// </summary>
        private bool activeFlatEventSent;
        /// <summary>
        /// Limits each record to one entry_filled event, since fills arrive through both the
        /// execution and the order update paths.
        /// </summary>
        private bool activeEntryFillEventSent;
        private bool activeRequireMitTarget;
        private int activeRequestedQuantity;
        /// <summary>
        /// Holds the largest filled quantity seen so far, so an out-of-order event with a smaller
        /// count does not lower it.
        /// </summary>
        private int activeEntryFilledQuantity;
        private double activeEntryAveragePrice;
        /// <summary>
        /// Snapshot of the latest exit execution, attached to a position_flat payload when it is no
        /// more than 15 seconds old; the quantity accumulates across executions.
        /// </summary>
        private double lastNtExitPrice;
        private int lastNtExitQuantity;
        private DateTime lastNtExitAt = DateTime.MinValue;
        /// <summary>
        /// The entry order is matched by reference first and by its id once NinjaTrader has
        /// assigned one.
        /// </summary>
        private Order activeEntryOrder;
        private string activeEntryOrderId;
        /// <summary>
        /// OCO ids of brackets submitted for the current record; a reject or cancel on one of these
        /// counts as lost protection unless the id is also in completedOcoIds.
        /// </summary>
        private readonly HashSet<string> protectedOcoIds = new HashSet<string>();
        /// <summary>
        /// Brackets that finished on purpose, through a protective fill, a user close or a
        /// protection flatten, so the cancels those cause do not trigger another flatten.
        /// </summary>
        private readonly HashSet<string> completedOcoIds = new HashSet<string>();
        /// <summary>
        /// These maps are cleared only by ResetSync, so an exit from a bracket placed for an
        /// earlier record still reports that earlier record id.
        /// </summary>
        private readonly Dictionary<string, string> ocoRecordIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> orderRecordIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last URL read from the box on the UI thread; CleanBridgeUrl falls back to it when called
        /// from another thread.
        /// </summary>
        private string bridgeUrlSnapshot = "http://127.0.0.1:5000";
        /// <summary>
        /// Instrument whose MarketData.Update event currently has OnMarketData attached, or null
        /// when nothing is subscribed.
        /// </summary>
        private Instrument marketInstrument;
        /// <summary>
        /// A value of zero means no price yet; these fields are written from the instrument's
        /// dispatcher and read from the UI thread, hence the lock.
        /// </summary>
        private double latestBid;
        private double latestAsk;
        private double latestLast;
        private DateTime latestMarketTime = DateTime.MinValue;
        private readonly object marketDataLock = new object();

        /// <summary>
        /// Builds the controls and hooks the window events; the timer is created here but does not
        /// start until Loaded, after the accounts and instrument are set up.
        /// </summary>
        public TradeLinkWindow()
        {
            Caption = "TradeLink";
            Width = 760;
            Height = 620;
            MinWidth = 680;
            MinHeight = 540;
            clientId = "nt_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            Content = BuildContent();
            Loaded += OnLoaded;
            Closed += OnClosed;
            // Unhandled exceptions on this dispatcher are shown in the status line and marked
            // handled rather than ending the dispatcher loop.
            Dispatcher.UnhandledException += OnDispatcherUnhandledException;
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += OnTimer;
        }

        /// <summary>
        /// Lays out label and control pairs in a two-column grid; returns the scroll viewer, which
        /// becomes the window content.
        /// </summary>
        private UIElement BuildContent()
        {
            mainViewer = new ScrollViewer { Background = DisconnectedBackground };
            // The background is set on both the viewer and the grid so the connection colour fills
            // the margin and any scrolled area.
            mainGrid = new Grid { Margin = new Thickness(16), Background = DisconnectedBackground };
            mainViewer.Content = mainGrid;
            // Rows are assigned in order by the row++ counter below, so inserting a row shifts
            // every later one; 15 auto rows are defined for them.
            for (int i = 0; i < 15; i++)
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            int row = 0;
            // AddRow returns the control typed as UIElement, so the cast recovers the TextBlock
            // kept for SetStatus.
            statusText = AddRow(mainGrid, row++, "Bridge status", new TextBlock { Text = "Connection Offline", Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap, Foreground = VisibleTextBrush }) as TextBlock;
            urlBox = AddTextRow(mainGrid, row++, "Bridge URL", "http://127.0.0.1:5000");
            accountBox = AddComboRow(mainGrid, row++, "Account");
            instrumentBox = AddTextRow(mainGrid, row++, "Instrument", "GC 06-26");
            var instrumentActionPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            var validateButton = new Button { Content = "Check instrument", Margin = new Thickness(0, 0, 8, 0), MinWidth = 130 };
            // Passing true makes a failed check pop up a warning and a good one report the full
            // instrument name in the status line.
            validateButton.Click += (s, e) => ValidateSelectedInstrument(true);
            marketText = new TextBlock { Text = "Price unavailable", Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap, Foreground = VisibleTextBrush };
            instrumentActionPanel.Children.Add(validateButton);
            instrumentActionPanel.Children.Add(marketText);
            AddRow(mainGrid, row++, "Market data", instrumentActionPanel);
            contractsBox = AddTextRow(mainGrid, row++, "Contracts", "1");
            modeBox = AddComboRow(mainGrid, row++, "Entry mode");
            // These item strings are compared literally in SubmitEntry, HandleEntryFill and
            // OnExecutionUpdate, so renaming one means changing those comparisons too.
            modeBox.Items.Add("Tick bracket (OCO)");
            modeBox.Items.Add("ATM template");
            modeBox.SelectedIndex = 0;
            atmBox = AddTextRow(mainGrid, row++, "ATM template (optional)", "");
            stopBox = AddTextRow(mainGrid, row++, "Stop ticks", "20");
            targetBox = AddTextRow(mainGrid, row++, "Target ticks", "40");
            // Read once per entry into activeRequireMitTarget; it picks the bracket's target order
            // type and, in ATM mode, requires the template's target to be MIT.
            requireMitBox = new CheckBox { Content = "Use MIT target order", IsChecked = true, Margin = new Thickness(4), Foreground = VisibleTextBrush };
            AddRow(mainGrid, row++, "Target type", requireMitBox);

            var buttonsPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            var buyButton = new Button { Content = "Submit Buy", Margin = new Thickness(0, 0, 8, 0), MinWidth = 110 };
            var sellButton = new Button { Content = "Submit Sell", Margin = new Thickness(0, 0, 8, 0), MinWidth = 110 };
            var closeButton = new Button { Content = "Close Position", Margin = new Thickness(0, 0, 8, 0), MinWidth = 120 };
            var resetButton = new Button { Content = "Reset Sync", MinWidth = 110 };
            buyButton.Click += (s, e) => SubmitEntry("BUY");
            sellButton.Click += (s, e) => SubmitEntry("SELL");
            closeButton.Click += (s, e) => ClosePosition();
            resetButton.Click += (s, e) => ResetSync();
            buttonsPanel.Children.Add(buyButton);
            buttonsPanel.Children.Add(sellButton);
            buttonsPanel.Children.Add(closeButton);
            buttonsPanel.Children.Add(resetButton);
            AddRow(mainGrid, row++, "Actions", buttonsPanel);

            // The note appears in the last row the counter assigns.
            var note = new TextBlock { Text = "Supported instruments: GC and MGC contract names. Tick bracket mode submits a market entry, then immediately submits OCO Stop Loss and Profit Target orders from the fill price. If protection cannot be submitted or is rejected/cancelled before completion, the add-on attempts to flatten the instrument immediately. ATM template mode ignores the tick boxes and uses the saved NinjaTrader ATM template values.", Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap, Foreground = VisibleTextBrush };
            AddRow(mainGrid, row++, "Warning", note);
            return mainViewer;
        }

        /// <summary>
        /// The text box gets the white-on-transparent look before AddRow applies the same colours
        /// again.
        /// </summary>
        private TextBox AddTextRow(Grid grid, int row, string label, string value)
        {
            var box = new TextBox { Text = value, Margin = new Thickness(4), Foreground = VisibleTextBrush, Background = Brushes.Transparent, BorderBrush = VisibleTextBrush, CaretBrush = VisibleTextBrush };
            AddRow(grid, row, label, box);
            return box;
        }

        private ComboBox AddComboRow(Grid grid, int row, string label)
        {
            var box = new ComboBox { Margin = new Thickness(4), MinHeight = 26, Foreground = VisibleTextBrush, Background = Brushes.Transparent, BorderBrush = VisibleTextBrush };
            AddRow(grid, row, label, box);
            return box;
        }

        /// <summary>
        /// Places the label in column 0 and the control in column 1 of the given row, and returns
        /// the control so callers can keep a typed reference.
        /// </summary>
        private UIElement AddRow(Grid grid, int row, string label, UIElement control)
        {
            var text = new TextBlock { Text = label, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center, Foreground = VisibleTextBrush };
            ApplyReadableColours(control);
            Grid.SetRow(text, row);
            Grid.SetColumn(text, 0);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            grid.Children.Add(text);
            grid.Children.Add(control);
            return control;
        }

        /// <summary>
        /// The first matching control type wins and returns; a Panel is walked recursively, so
        /// buttons and text blocks nested in the action panels get the same colours. Types not
        /// listed, and null children, are left unchanged.
        /// </summary>
        private static void ApplyReadableColours(UIElement element)
        {
            var block = element as TextBlock;
            if (block != null)
            {
                block.Foreground = VisibleTextBrush;
                return;
            }
            var box = element as TextBox;
            if (box != null)
            {
                box.Foreground = VisibleTextBrush;
                box.Background = Brushes.Transparent;
                box.BorderBrush = VisibleTextBrush;
                box.CaretBrush = VisibleTextBrush;
                return;
            }
            var combo = element as ComboBox;
            if (combo != null)
            {
                combo.Foreground = VisibleTextBrush;
                combo.Background = Brushes.Transparent;
                combo.BorderBrush = VisibleTextBrush;
                return;
            }
            var check = element as CheckBox;
            if (check != null)
            {
                check.Foreground = VisibleTextBrush;
                return;
            }
            var button = element as Button;
            if (button != null)
            {
                button.Foreground = VisibleTextBrush;
                button.Background = Brushes.Transparent;
                button.BorderBrush = VisibleTextBrush;
                return;
            }
            var panel = element as Panel;
            if (panel != null)
            {
                foreach (var child in panel.Children)
                    ApplyReadableColours(child as UIElement);
            }
        }

        /// <summary>
        /// May be called from any thread; off the UI thread it re-posts itself to the dispatcher
        /// and returns right away.
        /// </summary>
        private void UpdateConnectionState(bool connected, string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdateConnectionState(connected, message)));
                return;
            }
            var background = connected ? ConnectedBackground : DisconnectedBackground;
            if (mainViewer != null)
                mainViewer.Background = background;
            if (mainGrid != null)
                mainGrid.Background = background;
            SetStatus(message);
        }

        /// <summary>
        /// Fills the account list before hooking account events and subscribing to market data,
        /// then announces this client to the bridge without waiting for the reply, and starts the
        /// timer last.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Account events are hooked on the accounts listed in Account.All at this point.
            RefreshAccounts();
            RegisterAccountEvents();
            ValidateSelectedInstrument(false);
            PostJsonAsync("/api/nt/register", BuildStatusPayload());
            timer.Start();
        }

        /// <summary>
        /// Stops polling first so no tick runs while the market-data and account handlers are being
        /// detached.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            timer.Stop();
            Dispatcher.UnhandledException -= OnDispatcherUnhandledException;
            UnsubscribeMarketData();
            UnregisterAccountEvents();
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            SetStatus("Unhandled AddOn error: " + ExceptionMessage(e.Exception));
            e.Handled = true;
        }

        /// <summary>
        /// Once a second: the account list, market-data subscription and price text are refreshed
        /// before the status post, so that post carries current values.
        /// </summary>
        private void OnTimer(object sender, EventArgs e)
        {
            RefreshAccounts();
            EnsureMarketDataSubscription();
            UpdateMarketText();
            // The returned task is not awaited, so the tick ends while the HTTP calls continue in
            // the background.
            SendStatusAndPoll();
        }

        /// <summary>
        /// The status post sets the window colour; commands are fetched only when that post
        /// succeeded, and processed only when the fetch did too.
        /// </summary>
        private async System.Threading.Tasks.Task SendStatusAndPoll()
        {
            PostResult result = await PostJsonAsync("/api/nt/status", BuildStatusPayload());
            UpdateConnectionState(result.Ok, result.Ok ? "Connection OK" : "Connection Offline: " + result.Error);

            if (result.Ok)
            {
                PostResult commandResult = await GetAsync("/api/nt/commands?client_id=" + Uri.EscapeDataString(clientId));
                if (commandResult.Ok)
                {
                    await ProcessCommands(commandResult.ResponseText);
                }
            }
        }

        /// <summary>
        /// Reads a close_position command from the raw poll response, acts on it, and posts an
        /// acknowledgement to the command's ack route.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessCommands(string responseText)
        {
            // A cheap substring test skips the regex work when no close command can be present.
            if (string.IsNullOrWhiteSpace(responseText) || responseText.IndexOf("close_position", StringComparison.OrdinalIgnoreCase) < 0)
                return;

            // Each key is taken from its first occurrence in the whole response text, so one
            // command is handled per poll.
            string commandId = ExtractJsonString(responseText, "command_id");
            string commandType = ExtractJsonString(responseText, "command_type");
            string commandRecordId = ExtractJsonString(responseText, "record_id");
            if (!string.Equals(commandType, "close_position", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(commandId))
                return;

            var ack = new Dictionary<string, object>();
            // A close command that names another record, or that comes while the position is
            // already flat, is acknowledged as refused instead of being left unanswered behind a
            // modal warning. A command with no record id closes whatever is active.
            bool flat = IsFlat();
            if (flat || (!string.IsNullOrWhiteSpace(commandRecordId) && !string.Equals(commandRecordId, activeRecordId, StringComparison.OrdinalIgnoreCase)))
            {
                ack["ok"] = false;
                ack["message"] = flat ? "Close command ignored because the position is already flat." : "Close command ignored because it did not match the active TradeLink record.";
                ack["active_record_id"] = activeRecordId;
                await PostJsonAsync("/api/nt/commands/" + Uri.EscapeDataString(commandId) + "/ack", ack);
                return;
            }

            // ClosePosition flattens the stored account and instrument; the ack that follows
            // reports the active record id at this moment.
            ClosePosition();
            ack["ok"] = true;
            ack["message"] = "NT close submitted from bridge command.";
            ack["record_id"] = activeRecordId;
            await PostJsonAsync("/api/nt/commands/" + Uri.EscapeDataString(commandId) + "/ack", ack);
        }

        /// <summary>
        /// Pulls the first string value for a key out of JSON text with a regex instead of a
        /// parser. Non-string values do not match and give an empty string.
        /// </summary>
        private static string ExtractJsonString(string text, string key)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(key))
                return string.Empty;
            // The value group accepts backslash escapes or any non-quote character, so an escaped
            // quote does not end the value.
            string pattern = "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\"(?<v>(?:\\\\.|[^\"])*)\"";
            var match = System.Text.RegularExpressions.Regex.Match(text, pattern);
            if (!match.Success)
                return string.Empty;
            // Only \" and \\ are unescaped, applied in that order; for the text
            // {"command_id":"a\"b"} the result is a"b.
            return match.Groups["v"].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Called on the UI thread, so it refreshes the URL snapshot first for the background
        /// handlers that read it later.
        /// </summary>
        private Dictionary<string, object> BuildStatusPayload()
        {
            bridgeUrlSnapshot = CleanBridgeUrl();
            // The market block is sent whole as nt_market and also copied field by field into the
            // nt_bid through nt_market_time entries.
            var market = BuildMarketPayload();
            return new Dictionary<string, object>
            {
                { "client_id", clientId },
                { "label", "TradeLink AddOn" },
                { "version", AddOnVersion },
                { "account", SelectedAccountName() },
                { "account_connected", IsActiveAccount(SelectedAccount()) },
                { "instrument", instrumentBox.Text.Trim() },
                { "nt_market", market },
                { "nt_bid", market.ContainsKey("bid") ? market["bid"] : null },
                { "nt_ask", market.ContainsKey("ask") ? market["ask"] : null },
                { "nt_last", market.ContainsKey("last") ? market["last"] : null },
                { "nt_mid", market.ContainsKey("mid") ? market["mid"] : null },
                { "nt_market_time", market.ContainsKey("time") ? market["time"] : null },
                { "status", "active" }
            };
        }

        /// <summary>
        /// Rebuilds the account combo from connected accounts, sorted by name, keeping the current
        /// choice when it is still listed.
        /// </summary>
        private void RefreshAccounts()
        {
            // The list is left alone while the user has it open, so the timer does not reset the
            // choice being made.
            if (accountBox.IsDropDownOpen)
                return;
            // Read before the clear below, since clearing the items drops the selection.
            string current = SelectedAccountName();
            accountBox.Items.Clear();

            // Account.All is locked while enumerating so the collection is not changed during the
            // loop.
            lock (Account.All)
            {
                foreach (Account account in Account.All.Where(IsActiveAccount).OrderBy(a => a.Name))
                    accountBox.Items.Add(account.Name);
            }

            // Fallback order: the previous choice, then an account named Sim101, then the first
            // listed account; an empty list leaves nothing selected.
            if (!string.IsNullOrEmpty(current) && accountBox.Items.Contains(current))
                accountBox.SelectedItem = current;
            else if (accountBox.Items.Contains("Sim101"))
                accountBox.SelectedItem = "Sim101";
            else if (accountBox.Items.Count > 0)
                accountBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Any exception while reading the connection is treated as not connected.
        /// </summary>
        private static bool IsActiveAccount(Account account)
        {
            try
            {
                return account != null && account.Connection != null && account.Connection.Status == ConnectionStatus.Connected;
            }
            catch
            {
                return false;
            }
        }

        private string SelectedAccountName()
        {
            return accountBox.SelectedItem == null ? string.Empty : accountBox.SelectedItem.ToString();
        }

        /// <summary>
        /// Returns null when the chosen account has disconnected since the list was last refreshed,
        /// which SubmitEntry reports as no active account.
        /// </summary>
        private Account SelectedAccount()
        {
            string name = SelectedAccountName();
            lock (Account.All)
                return Account.All.FirstOrDefault(account => string.Equals(account.Name, name, StringComparison.OrdinalIgnoreCase) && IsActiveAccount(account));
        }

        /// <summary>
        /// Looks the typed name up as a NinjaTrader instrument; a blank box or a lookup exception
        /// gives null.
        /// </summary>
        private Instrument SelectedInstrument()
        {
            string fullName = instrumentBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(fullName))
                return null;
            try { return Instrument.GetInstrument(fullName, false); } catch { return null; }
        }

        /// <summary>
        /// Returns the first space-separated word in upper case; for " mgc  ABC " the words are
        /// "mgc" and "ABC", so the result is "MGC".
        /// </summary>
        private static string ExtractRoot(string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
                return string.Empty;
            string[] parts = fullName.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? string.Empty : parts[0].ToUpperInvariant();
        }

        /// <summary>
        /// The check uses the root alone, so any contract of these two roots that the lookup
        /// resolves is accepted.
        /// </summary>
        private static bool IsSupportedInstrumentName(string fullName)
        {
            string root = ExtractRoot(fullName);
            return root == "GC" || root == "MGC";
        }

        /// <summary>
        /// Used by the Check instrument button with showMessage true and at load with false; a
        /// valid instrument also starts market data for it.
        /// </summary>
        private bool ValidateSelectedInstrument(bool showMessage)
        {
            Instrument instrument = SelectedInstrument();
            if (instrument == null || !IsSupportedInstrumentName(instrument.FullName))
            {
                if (showMessage) Warn("Unsupported instrument. Select a GC or MGC contract.");
                UpdateMarketText();
                return false;
            }
            EnsureMarketDataSubscription();
            UpdateMarketText();
            if (showMessage) SetStatus("Instrument OK: " + instrument.FullName);
            return true;
        }

        /// <summary>
        /// Keeps market data attached to the instrument in the box: it is dropped for a blank or
        /// unsupported entry, kept when the full name is unchanged, and otherwise swapped.
        /// </summary>
        private void EnsureMarketDataSubscription()
        {
            Instrument desired = SelectedInstrument();
            if (desired == null || !IsSupportedInstrumentName(desired.FullName))
            {
                UnsubscribeMarketData();
                return;
            }

            // Comparing full names avoids re-subscribing on every timer tick, which would clear
            // the stored prices each second.
            if (marketInstrument != null && string.Equals(marketInstrument.FullName, desired.FullName, StringComparison.OrdinalIgnoreCase))
                return;

            // The old subscription is dropped first, which also resets the stored prices so values
            // from the previous contract are not shown under the new one.
            UnsubscribeMarketData();
            marketInstrument = desired;
            try
            {
                if (!marketInstrument.Dispatcher.HasShutdownStarted)
                {
                    // The market-data handler is attached on the instrument's own dispatcher,
                    // where NinjaTrader expects market-data subscriptions to be made. The
                    // instrument is copied to a local, as the field may change before this runs.
                    var subscribed = marketInstrument;
                    marketInstrument.Dispatcher.InvokeAsync(delegate
                    {
                        subscribed.MarketData.Update += OnMarketData;
                    });
                }
                // Immediate snapshot so bridge status does not show null right after the instrument changes.
                SnapshotMarketData();
            }
            catch
            {
                // A missing data subscription should not block order entry.
            }
        }

        /// <summary>
        /// Detaches the handler on the instrument's dispatcher, then forgets the instrument and
        /// zeroes the prices.
        /// </summary>
        private void UnsubscribeMarketData()
        {
            if (marketInstrument == null)
                return;
            try
            {
                // The local keeps the instrument for the queued delegate, since the field is set
                // to null below before that delegate runs.
                var old = marketInstrument;
                if (!old.Dispatcher.HasShutdownStarted)
                {
                    old.Dispatcher.InvokeAsync(delegate
                    {
                        old.MarketData.Update -= OnMarketData;
                    });
                }
            }
            catch
            {
                // Ignore unsubscribe failures during NT shutdown/window close.
            }
            marketInstrument = null;
            lock (marketDataLock)
            {
                latestBid = 0;
                latestAsk = 0;
                latestLast = 0;
                latestMarketTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Stores the newest bid, ask or last price; any other data type updates only the time
        /// stamp.
        /// </summary>
        private void OnMarketData(object sender, MarketDataEventArgs e)
        {
            if (e == null)
                return;
            lock (marketDataLock)
            {
                if (e.MarketDataType == MarketDataType.Bid)
                    latestBid = e.Price;
                else if (e.MarketDataType == MarketDataType.Ask)
                    latestAsk = e.Price;
                else if (e.MarketDataType == MarketDataType.Last)
                    latestLast = e.Price;
                // The time is taken from every update, including types whose price is not stored.
                latestMarketTime = e.Time;
            }
            // This runs on the instrument's thread, so the text refresh is queued onto the
            // window's dispatcher.
            Dispatcher.BeginInvoke(new Action(UpdateMarketText));
        }

        /// <summary>
        /// Copies the instrument's current bid, ask and last into the stored fields; prices of zero
        /// or less are skipped so an earlier value is kept.
        /// </summary>
        private void SnapshotMarketData()
        {
            if (marketInstrument == null)
                return;
            try
            {
                lock (marketDataLock)
                {
                    if (marketInstrument.MarketData.Bid != null && marketInstrument.MarketData.Bid.Price > 0)
                        latestBid = marketInstrument.MarketData.Bid.Price;
                    if (marketInstrument.MarketData.Ask != null && marketInstrument.MarketData.Ask.Price > 0)
                        latestAsk = marketInstrument.MarketData.Ask.Price;
                    if (marketInstrument.MarketData.Last != null && marketInstrument.MarketData.Last.Price > 0)
                    {
                        latestLast = marketInstrument.MarketData.Last.Price;
                        // The time stamp is refreshed from the last trade alone, not from bid or
                        // ask.
                        latestMarketTime = marketInstrument.MarketData.Last.Time;
                    }
                }
            }
            catch
            {
                // Keep the add-on alive even if a data type is unavailable for a contract.
            }
        }

        /// <summary>
        /// Shows rounded prices for the subscribed instrument, or a price-unavailable line when
        /// bid, ask and last are all zero.
        /// </summary>
        private void UpdateMarketText()
        {
            if (marketText == null)
                return;
            SnapshotMarketData();
            double bid;
            double ask;
            double last;
            DateTime time;
            // The values are copied under the lock and formatted outside it, so the handler on the
            // instrument's thread is not blocked by the formatting.
            lock (marketDataLock)
            {
                bid = latestBid;
                ask = latestAsk;
                last = latestLast;
                time = latestMarketTime;
            }
            string instrument = marketInstrument == null ? instrumentBox.Text.Trim() : marketInstrument.FullName;
            if (bid <= 0 && ask <= 0 && last <= 0)
            {
                marketText.Text = string.IsNullOrWhiteSpace(instrument) ? "Price unavailable" : instrument + ": price unavailable";
                return;
            }
            // Without a subscribed instrument the tick size falls back to 0.1.
            double tick = marketInstrument == null || marketInstrument.MasterInstrument == null ? 0.1 : marketInstrument.MasterInstrument.TickSize;
            if (bid > 0) bid = NormalizeToTick(bid, tick);
            if (ask > 0) ask = NormalizeToTick(ask, tick);
            if (last > 0) last = NormalizeToTick(last, tick);
            // Mid is the rounded midpoint when both bid and ask exist, else last, else the larger
            // of bid and ask. With tick 0.1, bid 2345.0 and ask 2345.3 give 2345.15, which is
            // 23451.5 ticks, rounded away from zero to 23452, so mid is 2345.2.
            double mid = bid > 0 && ask > 0 ? NormalizeToTick((bid + ask) / 2, tick) : (last > 0 ? last : NormalizeToTick(Math.Max(bid, ask), tick));
            // One decimal place is printed regardless of tick size.
            marketText.Text = string.Format(CultureInfo.InvariantCulture, "{0}: last {1:0.0}, bid {2:0.0}, ask {3:0.0}, mid {4:0.0}", instrument, last, bid, ask, mid);
            if (time != DateTime.MinValue)
                marketText.Text += " @ " + time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same price derivation as UpdateMarketText, but for the bridge: prices of zero become
        /// null and the time becomes an ISO 8601 round-trip string, or empty when no time is known.
        /// </summary>
        private Dictionary<string, object> BuildMarketPayload()
        {
            // Checking the subscription here lets the status post follow an instrument change even
            // before the next timer tick.
            EnsureMarketDataSubscription();
            SnapshotMarketData();
            double bid;
            double ask;
            double last;
            DateTime time;
            lock (marketDataLock)
            {
                bid = latestBid;
                ask = latestAsk;
                last = latestLast;
                time = latestMarketTime;
            }
            double tick = marketInstrument == null || marketInstrument.MasterInstrument == null ? 0.1 : marketInstrument.MasterInstrument.TickSize;
            if (bid > 0) bid = NormalizeToTick(bid, tick);
            if (ask > 0) ask = NormalizeToTick(ask, tick);
            if (last > 0) last = NormalizeToTick(last, tick);
            double mid = bid > 0 && ask > 0 ? NormalizeToTick((bid + ask) / 2, tick) : (last > 0 ? last : NormalizeToTick(Math.Max(bid, ask), tick));
            string instrument = marketInstrument == null ? instrumentBox.Text.Trim() : marketInstrument.FullName;
            return new Dictionary<string, object>
            {
                { "instrument", instrument },
                { "root", ExtractRoot(instrument) },
                { "bid", bid > 0 ? (object)bid : null },
                { "ask", ask > 0 ? (object)ask : null },
                { "last", last > 0 ? (object)last : null },
                { "mid", mid > 0 ? (object)mid : null },
                { "time", time == DateTime.MinValue ? "" : time.ToString("o", CultureInfo.InvariantCulture) }
            };
        }

        /// <summary>
        /// Validates the form, starts a fresh record, then submits a market entry either as a plain
        /// order awaiting a bracket or through an ATM template.
        /// </summary>
        private void SubmitEntry(string side)
        {
            // isBusy is reset in the finally block, so every early return below re-enables the
            // buttons' effect.
            if (isBusy)
                return;

            isBusy = true;
            try
            {
                activeAccount = SelectedAccount();
                activeInstrument = SelectedInstrument();
                if (activeAccount == null)
                {
                    Warn("Select an active connected account.");
                    return;
                }
                if (activeInstrument == null || !IsSupportedInstrumentName(activeInstrument.FullName))
                {
                    Warn("Unsupported instrument. Select a GC or MGC contract.");
                    return;
                }

                int qty;
                if (!int.TryParse(contractsBox.Text.Trim(), out qty) || qty <= 0)
                {
                    Warn("Contracts must be greater than zero.");
                    return;
                }
                int stopTicks;
                // Stop and target ticks are checked in both modes, though ATM mode does not use
                // them.
                if (!int.TryParse(stopBox.Text.Trim(), out stopTicks) || stopTicks <= 0)
                {
                    Warn("Stop ticks must be greater than zero.");
                    return;
                }
                int targetTicks;
                if (!int.TryParse(targetBox.Text.Trim(), out targetTicks) || targetTicks <= 0)
                {
                    Warn("Target ticks must be greater than zero.");
                    return;
                }

                // The ATM template name and the confirmation are asked for before anything is
                // stored, so an empty name or Cancel leaves the previous record as it was.
                string requestedMode = modeBox.SelectedItem == null ? "Tick bracket (OCO)" : modeBox.SelectedItem.ToString();
                if (requestedMode == "ATM template")
                {
                    if (string.IsNullOrWhiteSpace(atmBox.Text))
                    {
                        Warn("Select an ATM template name.");
                        return;
                    }
                    MessageBoxResult atmResult = MessageBox.Show("ATM template mode uses the saved NinjaTrader ATM template values. The Stop ticks and Target ticks boxes in this window will not override that template. Continue?", "TradeLink ATM template", MessageBoxButton.OKCancel, MessageBoxImage.Information);
                    if (atmResult != MessageBoxResult.OK)
                        return;
                }

                // From here the previous record's state is overwritten; the checks above return
                // before this point, so a failed validation leaves that state untouched.
                activeStopTicks = stopTicks;
                activeTargetTicks = targetTicks;
                activeRequestedQuantity = qty;
                activeEntryFilledQuantity = 0;
                activeEntryAveragePrice = 0;
                lastNtExitPrice = 0;
                lastNtExitQuantity = 0;
                lastNtExitAt = DateTime.MinValue;
                // The new id starts a record the event handlers will accept; the OCO and order id
                // maps are not cleared, so exits from older brackets can still be matched to their
                // own records.
                activeRecordId = "rec_" + Guid.NewGuid().ToString("N").Substring(0, 16);
                activeFlatEventSent = false;
                activeEntryFillEventSent = false;
                activeEntryOrder = null;
                activeEntryOrderId = string.Empty;
                bridgeUrlSnapshot = CleanBridgeUrl();
                protectedOcoIds.Clear();
                completedOcoIds.Clear();
                activeEntryMode = requestedMode;
                activeAccountName = activeAccount == null ? string.Empty : activeAccount.Name;
                activeInstrumentFullName = activeInstrument == null ? instrumentBox.Text.Trim() : activeInstrument.FullName;
                activeAtmTemplate = atmBox.Text.Trim();
                activeRequireMitTarget = requireMitBox.IsChecked == true;

                // A sell entry uses SellShort, so it opens a short position.
                OrderAction action = side == "BUY" ? OrderAction.Buy : OrderAction.SellShort;
                // The order is created here and submitted at the end of the chosen mode branch.
                Order order = activeAccount.CreateOrder(activeInstrument, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, qty, 0, 0, string.Empty, "Entry", Globals.MaxDate, null);
                // Captured before submission; RememberOrderRecord skips an order without an id, so
                // if none is assigned yet the id is mapped later, when order updates call
                // CaptureEntryOrder again.
                CaptureEntryOrder(order);

                // In ATM mode no OCO bracket is built here, so no protection is pending; the
                // template's stop and target are read after the fill.
                if (requestedMode == "ATM template")
                {
                    activeEntryProtectionPending = false;
                    // The order is handed to StartAtmStrategy with the template name as typed in
                    // the box.
                    AtmStrategy.StartAtmStrategy(activeAtmTemplate, order);
                    PostJsonAsync("/api/nt/events", BuildEntryPayload("entry_submitted", side, qty, 0, 0, 0, "ATM template", null));
                    SetStatus("ATM entry submitted");
                    return;
                }

                // Set just before Submit, so a fill that arrives during submission already sees
                // protection as pending.
                activeEntryProtectionPending = true;
                activeAccount.Submit(new[] { order });
                // The target type in this event is the one the bracket will use, MIT or Limit.
                PostJsonAsync("/api/nt/events", BuildEntryPayload("entry_submitted", side, qty, 0, 0, 0, activeRequireMitTarget ? "MIT" : "Limit", null));
                SetStatus("Entry submitted; waiting for fill to place OCO bracket");
            }
            catch (Exception ex)
            {
                // A failure clears the pending flag so ResetSync is not blocked; the new record id
                // and counters set above stay in place.
                activeEntryProtectionPending = false;
                Warn("Submit error: " + ExceptionMessage(ex));
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Flattens the active instrument on the active account, used both by the Close Position
        /// button and by bridge close commands.
        /// </summary>
        private void ClosePosition()
        {
            // When no entry was made in this window, the selected account and instrument become
            // the active ones, so later flat checks and payloads use them.
            activeAccount = activeAccount ?? SelectedAccount();
            activeInstrument = activeInstrument ?? SelectedInstrument();
            if (activeAccount == null || activeInstrument == null)
            {
                Warn("Select an active connected account and instrument.");
                return;
            }

            try
            {
                activeAccountName = activeAccount == null ? string.Empty : activeAccount.Name;
                activeInstrumentFullName = activeInstrument == null ? instrumentBox.Text.Trim() : activeInstrument.FullName;
                activeAtmTemplate = atmBox.Text.Trim();
                // Matches the account's position by instrument full name, ignoring case.
                Position position = activeAccount.Positions.FirstOrDefault(p => p.Instrument != null && string.Equals(p.Instrument.FullName, activeInstrument.FullName, StringComparison.OrdinalIgnoreCase));
                if (position == null || position.MarketPosition == MarketPosition.Flat)
                {
                    Warn("Position is already flat.");
                    return;
                }
                // The exit snapshot is cleared so the position_flat event carries only executions
                // from this close.
                lastNtExitPrice = 0;
                lastNtExitQuantity = 0;
                lastNtExitAt = DateTime.MinValue;
                activeFlatEventSent = false;
                // The flat flag is cleared before flattening so the next flat position update
                // sends the close event. The brackets count as complete, so the flatten's cancels
                // of their legs are not read as lost protection.
                completedOcoIds.UnionWith(protectedOcoIds);
                // Flatten acts on the whole instrument position in the account, whatever orders
                // opened it.
                activeAccount.Flatten(new[] { activeInstrument });
                SetStatus("Close submitted; waiting for NT flat confirmation before closing matching TradeLink hedges");
            }
            catch (Exception ex)
            {
                Warn("Close error: " + ExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Clears the active record and every tracking set and map, so the next fill or flat event
        /// is not tied to the old trade. Refused while protection is pending or the position is
        /// open.
        /// </summary>
        private void ResetSync()
        {
            if (activeEntryProtectionPending)
            {
                Warn("Cannot reset sync while an entry is waiting for protective stop/target submission.");
                return;
            }
            // IsFlat reports true when no account or instrument is active, so a window that never
            // traded can always reset.
            if (!IsFlat())
            {
                Warn("Cannot reset sync while the selected instrument is not flat. Close or flatten first.");
                return;
            }
            // activeAccount and activeInstrument are kept, which lets later flat checks still look
            // at the same position.
            activeRecordId = string.Empty;
            activeEntryMode = string.Empty;
            activeAccountName = string.Empty;
            activeInstrumentFullName = string.Empty;
            activeAtmTemplate = string.Empty;
            activeEntryOrder = null;
            activeEntryOrderId = string.Empty;
            activeRequestedQuantity = 0;
            activeEntryFilledQuantity = 0;
            activeEntryAveragePrice = 0;
            lastNtExitPrice = 0;
            lastNtExitQuantity = 0;
            lastNtExitAt = DateTime.MinValue;
            activeEntryFillEventSent = false;
            activeFlatEventSent = false;
            protectedOcoIds.Clear();
            completedOcoIds.Clear();
            ocoRecordIds.Clear();
            orderRecordIds.Clear();
            SetStatus("Sync reset");
        }

        /// <summary>
        /// The same handlers go on every account, so each handler filters events down to the active
        /// account and instrument itself.
        /// </summary>
        private void RegisterAccountEvents()
        {
            lock (Account.All)
            {
                foreach (Account account in Account.All)
                {
                    account.ExecutionUpdate += OnExecutionUpdate;
                    account.OrderUpdate += OnOrderUpdate;
                    account.PositionUpdate += OnPositionUpdate;
                }
            }
        }

        private void UnregisterAccountEvents()
        {
            lock (Account.All)
            {
                foreach (Account account in Account.All)
                {
                    account.ExecutionUpdate -= OnExecutionUpdate;
                    account.OrderUpdate -= OnOrderUpdate;
                    account.PositionUpdate -= OnPositionUpdate;
                }
            }
        }

        /// <summary>
        /// Sends one position_flat event per record once NinjaTrader reports the active instrument
        /// flat on the active account.
        /// </summary>
        private void OnPositionUpdate(object sender, PositionEventArgs e)
        {
            try
            {
                // With no active record, or after a flat or exit event was already sent, updates
                // are ignored.
                if (e == null || e.Position == null || e.Position.Instrument == null || string.IsNullOrEmpty(activeRecordId) || activeFlatEventSent)
                    return;

                // Sync should not claim under-filled live brackets or unrelated NinjaTrader activity.
                // Only send a close event after NinjaTrader confirms the selected instrument is flat.
                if (activeInstrument != null && !string.Equals(e.Position.Instrument.FullName, activeInstrument.FullName, StringComparison.OrdinalIgnoreCase))
                    return;
                // Every account's updates reach this handler, so another account going flat on
                // the same instrument is not taken for the active record's close.
                var account = sender as Account;
                if (activeAccount != null && account != null && !string.Equals(account.Name, activeAccount.Name, StringComparison.OrdinalIgnoreCase))
                    return;
                // Either a Flat market position or a zero quantity counts as flat.
                if (!(e.MarketPosition == MarketPosition.Flat || e.Quantity == 0))
                    return;

                // Set before posting so a second flat update arriving meanwhile is skipped.
                activeFlatEventSent = true;
                // The entry price slot carries the event's average price, and side and quantity
                // are left empty and zero.
                var payload = BuildEntryPayload("position_flat", "", 0, e.AveragePrice, 0, 0, "position_update");
                payload["close_scope"] = "all_matching";
                payload["closed_by"] = "nt_position_update";
                payload["nt_close_reason"] = "nt_position_update";
                AppendLastExitSnapshot(payload);
                PostJsonAsync("/api/nt/events", payload);
                SetStatus("Position flat; Sync event sent for all matching records");
            }
            catch
            {
                // Never allow NT event handling to crash.
            }
        }

        /// <summary>
        /// Routes executions: executions of the active entry order feed the fill logic, all other
        /// executions are recorded as possible exits for the next flat event.
        /// </summary>
        private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            try
            {
                if (e == null || e.Execution == null || e.Execution.Order == null || string.IsNullOrEmpty(activeRecordId))
                    return;

                Order order = e.Execution.Order;
                // Executions for other orders go to the exit snapshot, which filters them by
                // account, instrument and name.
                if (!IsActiveEntryOrder(order))
                {
                    CaptureExitExecution(order, e.Execution);
                    return;
                }

                // Refreshing the entry order here records its id once NinjaTrader has assigned
                // one.
                CaptureEntryOrder(order);

                if (activeInstrument != null && order.Instrument != null && !string.Equals(order.Instrument.FullName, activeInstrument.FullName, StringComparison.OrdinalIgnoreCase))
                    return;

                // Executions on an order that reports neither Filled nor PartFilled are ignored.
                if (order.OrderState != OrderState.Filled && order.OrderState != OrderState.PartFilled)
                    return;

                // NinjaTrader can emit multiple fills before the full quantity is complete.
                // Do not hedge/exit-route a partial fill as though the full TradeLink fill happened.
                int eventQuantity = e.Execution.Quantity > 0 ? e.Execution.Quantity : order.Quantity;
                // The execution's own price is a fallback; HandleEntryFill prefers the order's
                // average fill price.
                HandleEntryFill(order, e.Execution.Price, eventQuantity, "execution_update");
            }
            catch (Exception ex)
            {
                SetStatus("Event error: " + ExceptionMessage(ex));
                // Fail closed. If the entry's protective bracket cannot be confirmed,
                // flattening is safer than leaving unmanaged exposure in Sync.
                // ATM mode intentionally does not create/protect an OCO bracket in this script;
                // flattening here would defeat market entries that are protected by the selected ATM template.
                if (!string.Equals(activeEntryMode, "ATM template", StringComparison.OrdinalIgnoreCase))
                    FlattenForProtection("Execution event error before protective bracket confirmation: " + ExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Decides when an entry counts as fully filled, then either reports the ATM stop and
        /// target or submits the tick bracket, and sends entry_filled once.
        /// </summary>
        private void HandleEntryFill(Order order, double fillPrice, int fillQuantity, string source)
        {
            if (activeEntryFillEventSent)
                return;
            if (order == null)
            {
                SetStatus("Entry fill seen but the order was unavailable from " + source);
                return;
            }

            // The requested size prefers the quantity typed at submit, then the order's quantity,
            // then this event's quantity.
            int requested = activeRequestedQuantity > 0 ? activeRequestedQuantity : (order.Quantity > 0 ? order.Quantity : fillQuantity);
            // The order's cumulative Filled count is preferred over this event's quantity, so
            // several partial executions add up correctly.
            int orderFilled = order.Filled > 0 ? order.Filled : fillQuantity;
            if (orderFilled <= 0)
                orderFilled = fillQuantity > 0 ? fillQuantity : order.Quantity;
            double averageFill = order.AverageFillPrice > 0 ? order.AverageFillPrice : fillPrice;

            // For 3 requested contracts, an event with Filled at 1 records 1 and reports a 1/3
            // partial; a later event with Filled at 3 records 3 and passes the full-fill check.
            activeEntryFilledQuantity = Math.Max(activeEntryFilledQuantity, orderFilled);
            if (averageFill > 0)
                activeEntryAveragePrice = averageFill;

            // A Filled order state counts as full even if the counts disagree.
            bool fullFill = order.OrderState == OrderState.Filled || (requested > 0 && orderFilled >= requested);
            if (!fullFill)
            {
                SetStatus("Partial entry fill " + orderFilled.ToString(CultureInfo.InvariantCulture) + "/" + requested.ToString(CultureInfo.InvariantCulture) + "; waiting for full fill before hedge/protection");
                return;
            }

            int filledQuantity = orderFilled > 0 ? orderFilled : requested;
            double fillPriceForBridge = averageFill > 0 ? averageFill : activeEntryAveragePrice;
            // Without a positive quantity and price, no bracket can be priced and nothing is sent
            // yet.
            if (filledQuantity <= 0 || fillPriceForBridge <= 0)
            {
                SetStatus("Entry fill seen but final fill price/quantity was unavailable from " + source);
                return;
            }

            // ATM mode sends the fill event with the template's working stop and target prices
            // instead of submitting a bracket.
            if (string.Equals(activeEntryMode, "ATM template", StringComparison.OrdinalIgnoreCase))
            {
                double atmStop;
                double atmTarget;
                string atmTargetType;
                bool captured = TryCaptureWorkingStopTarget(out atmStop, out atmTarget, out atmTargetType);
                // With an MIT target required, the ATM path sends no fill event until working MIT
                // target and stop orders are seen. Until both work, OnOrderUpdate retries as each
                // ATM order reports working, since the sent flag is still false.
                if (activeRequireMitTarget && !captured)
                {
                    SetStatus("Entry filled; waiting for the ATM stop and target orders to work");
                    return;
                }
                // A target that is working but not MIT shows a warning, and no fill event is sent.
                if (activeRequireMitTarget && !IsMitName(atmTargetType))
                {
                    Warn("MIT target order is recommended for Sync mode. The selected target order type could not be confirmed as MIT.");
                    return;
                }
                // The sent flag is set just before posting, so a retry from another update path
                // does not send a second event.
                activeEntryFillEventSent = true;
                PostJsonAsync("/api/nt/events", BuildEntryPayload("entry_filled", order.OrderAction == OrderAction.Buy ? "BUY" : "SELL", filledQuantity, fillPriceForBridge, atmStop, atmTarget, atmTargetType, null));
                SetStatus("Full entry fill event sent from " + source);
                return;
            }

            int protectedQuantity;
            double stopPrice;
            double targetPrice;
            string targetType;
            // The bracket is submitted before the fill event; when it fails,
            // SubmitProtectiveBracket has already asked for a flatten and no entry_filled is sent.
            bool protectedBracket = SubmitProtectiveBracket(order, fillPriceForBridge, filledQuantity, out protectedQuantity, out stopPrice, out targetPrice, out targetType);
            if (!protectedBracket)
                return;

            activeEntryFillEventSent = true;
            // The reported quantity is the quantity the bracket protects.
            PostJsonAsync("/api/nt/events", BuildEntryPayload("entry_filled", order.OrderAction == OrderAction.Buy ? "BUY" : "SELL", protectedQuantity, fillPriceForBridge, stopPrice, targetPrice, targetType, null));
            SetStatus("Entry fully filled; record updated from " + source);
        }

        /// <summary>
        /// Records price and quantity of fills on non-entry orders in the active account and
        /// instrument, for AppendLastExitSnapshot to attach to a later flat event.
        /// </summary>
        private void CaptureExitExecution(Order order, Execution execution)
        {
            try
            {
                if (order == null || execution == null || string.IsNullOrWhiteSpace(activeRecordId))
                    return;
                if (!MatchesActiveOrderContext(order))
                    return;
                // Orders named Entry are skipped, since that name marks entry orders throughout
                // this window.
                if (string.Equals(order.Name, "Entry", StringComparison.OrdinalIgnoreCase))
                    return;
                if (order.OrderState != OrderState.Filled && order.OrderState != OrderState.PartFilled)
                    return;

                // The execution price is preferred over the order's average price; with neither,
                // nothing is recorded.
                double exitPrice = execution.Price > 0 ? execution.Price : (order.AverageFillPrice > 0 ? order.AverageFillPrice : 0);
                if (exitPrice <= 0)
                    return;

                double tickSize = activeInstrument == null || activeInstrument.MasterInstrument == null ? 0.1 : activeInstrument.MasterInstrument.TickSize;
                lastNtExitPrice = NormalizeToTick(exitPrice, tickSize);
                // Quantities add up across executions until ClosePosition, SubmitEntry or
                // ResetSync zeroes them, while the price is that of the latest execution.
                lastNtExitQuantity += execution.Quantity > 0 ? execution.Quantity : 0;
                lastNtExitAt = DateTime.UtcNow;
            }
            catch
            {
                // Closing event must not break on snapshot failures.
            }
        }

        /// <summary>
        /// Adds the recent exit price and quantity to a flat payload, under the same key names the
        /// exit_filled event uses.
        /// </summary>
        private void AppendLastExitSnapshot(Dictionary<string, object> payload)
        {
            if (payload == null)
                return;
            if (lastNtExitPrice <= 0)
                return;
            // Executions older than 15 seconds are dropped, for example an exit 20 seconds before
            // the flat update is left out of the payload.
            if (lastNtExitAt != DateTime.MinValue && (DateTime.UtcNow - lastNtExitAt).TotalSeconds > 15)
                return;

            payload["nt_exit_price"] = lastNtExitPrice;
            payload["nt_close_price"] = lastNtExitPrice;
            payload["nt_close_quantity"] = lastNtExitQuantity;
        }

        /// <summary>
        /// Handles order state changes for the active instrument: entry fills and rejects, ATM fill
        /// retries, protective exit fills, and early loss of a bracket leg.
        /// </summary>
        private void OnOrderUpdate(object sender, OrderEventArgs e)
        {
            try
            {
                if (e == null || e.Order == null)
                    return;

                Order order = e.Order;
                // Unlike the execution handler, this runs even when no record is active, so
                // protective orders from earlier records are still seen.
                if (activeInstrument != null && order.Instrument != null && !string.Equals(order.Instrument.FullName, activeInstrument.FullName, StringComparison.OrdinalIgnoreCase))
                    return;

                // Entry orders are handled completely in this branch, which returns before any
                // protective-order checks.
                if (IsActiveEntryOrder(order))
                {
                    CaptureEntryOrder(order);

                    // Fills can also arrive through the order update path. A later execution event for the same
                    // order is ignored by the activeEntryFillEventSent guard in HandleEntryFill.
                    if (order.OrderState == OrderState.Filled || order.OrderState == OrderState.PartFilled)
                    {
                        if (!activeEntryFillEventSent)
                        {
                            double fillPrice = order.AverageFillPrice;
                            // Falls back to the order quantity when the filled count is zero.
                            int filledQuantity = order.Filled > 0 ? order.Filled : order.Quantity;
                            HandleEntryFill(order, fillPrice, filledQuantity, "order_update");
                        }
                    }

                    // A rejected or cancelled entry clears pending protection so ResetSync can
                    // run, and reports the order state as the message.
                    if (order.OrderState == OrderState.Rejected || order.OrderState == OrderState.Cancelled)
                    {
                        activeEntryProtectionPending = false;
                        string message = "Entry " + order.OrderState.ToString();
                        SetStatus(message);
                        PostJsonAsync("/api/nt/events", BuildEntryPayload("entry_rejected", order.OrderAction == OrderAction.Buy ? "BUY" : "SELL", order.Quantity, 0, 0, 0, message, null));
                    }
                    return;
                }

                // An ATM entry fills before the template places its stop and target, so the fill
                // event is retried as each of them reports working.
                if (order.OrderState == OrderState.Working && !activeEntryFillEventSent && activeEntryOrder != null && activeEntryOrder.OrderState == OrderState.Filled && string.Equals(activeEntryMode, "ATM template", StringComparison.OrdinalIgnoreCase))
                    HandleEntryFill(activeEntryOrder, activeEntryOrder.AverageFillPrice, activeEntryOrder.Filled, "order_update");

                // Orders are treated as protective by name alone, StopLoss or ProfitTarget.
                if (!IsProtectiveOrder(order))
                    return;

                // Orders without an OCO id use an empty string, which matches nothing in the OCO
                // sets.
                string oco = order.Oco ?? string.Empty;

                // A filled leg marks its bracket complete, so the sibling leg's OCO cancel does
                // not trigger a flatten.
                if (order.OrderState == OrderState.Filled)
                {
                    if (!string.IsNullOrEmpty(oco))
                        completedOcoIds.Add(oco);

                    // The record is found through the OCO map, then the order id map, then the
                    // active context; with no match no exit event is sent, though the status line
                    // still updates.
                    string recordId = RecordIdForOrder(order, oco);
                    if (!string.IsNullOrEmpty(recordId))
                    {
                        // Marking the flat event as sent stops OnPositionUpdate from reporting
                        // this close a second time.
                        activeFlatEventSent = true;
                        double fillPrice = order.AverageFillPrice > 0 ? order.AverageFillPrice : 0;
                        double tickSize = activeInstrument == null || activeInstrument.MasterInstrument == null ? 0.1 : activeInstrument.MasterInstrument.TickSize;
                        if (fillPrice > 0)
                            fillPrice = NormalizeToTick(fillPrice, tickSize);
                        int filledQuantity = order.Filled > 0 ? order.Filled : order.Quantity;
                        // The record id is passed explicitly, so an exit from an earlier record's
                        // bracket is reported under that earlier record.
                        var exitPayload = BuildEntryPayload("exit_filled", "", filledQuantity, 0, 0, 0, order.Name + " " + order.OrderType.ToString(), recordId);
                        exitPayload["nt_exit_price"] = fillPrice;
                        exitPayload["nt_close_price"] = fillPrice;
                        exitPayload["nt_close_quantity"] = filledQuantity;
                        exitPayload["nt_exit_order_id"] = order.OrderId ?? string.Empty;
                        exitPayload["nt_exit_order_name"] = order.Name ?? string.Empty;
                        exitPayload["nt_close_reason"] = order.Name + " " + order.OrderType.ToString();
                        PostJsonAsync("/api/nt/events", exitPayload);
                    }
                    SetStatus(order.Name + " filled");
                    return;
                }

                // A rejected or cancelled leg of a bracket this record protects, whose OCO has not
                // completed, means the position may be unprotected.
                if (order.OrderState == OrderState.Rejected || order.OrderState == OrderState.Cancelled)
                {
                    if (!string.IsNullOrEmpty(oco) && protectedOcoIds.Contains(oco) && !completedOcoIds.Contains(oco))
                    {
                        // No flatten is sent if the position is already flat.
                        if (!IsFlat())
                            FlattenForProtection(order.Name + " was " + order.OrderState.ToString() + " before its paired OCO exit completed.");
                    }
                    return;
                }
            }
            catch
            {
                // Never allow NT event handling to crash and disconnect the execution path.
            }
        }

        /// <summary>
        /// Prices and submits a stop-market and a target order sharing one OCO id, sized to the
        /// filled quantity; every failure path asks for a flatten and returns false.
        /// </summary>
        private bool SubmitProtectiveBracket(Order entryOrder, double fillPrice, int fillQuantity, out int protectedQuantity, out double stopPrice, out double targetPrice, out string targetType)
        {
            protectedQuantity = 0;
            stopPrice = 0;
            targetPrice = 0;
            targetType = activeRequireMitTarget ? "MIT" : "Limit";
            // Cleared on entry, so every return path below leaves no protection pending.
            activeEntryProtectionPending = false;

            if (activeAccount == null || activeInstrument == null || entryOrder == null)
            {
                FlattenForProtection("Cannot submit protection because account, instrument, or entry order was unavailable.");
                return false;
            }

            // Falls back to the order quantity when the fill quantity is not positive.
            protectedQuantity = fillQuantity > 0 ? fillQuantity : entryOrder.Quantity;
            if (protectedQuantity <= 0)
            {
                FlattenForProtection("Cannot submit protection because the filled quantity was not positive.");
                return false;
            }

            // A tick size of zero or less cannot price the bracket, so the position is flattened
            // instead of left unprotected.
            double tickSize = activeInstrument.MasterInstrument == null ? 0 : activeInstrument.MasterInstrument.TickSize;
            if (tickSize <= 0)
            {
                FlattenForProtection("Cannot submit protection because the instrument tick size could not be determined.");
                return false;
            }

            bool longEntry = entryOrder.OrderAction == OrderAction.Buy;
            double stopDistance = activeStopTicks * tickSize;
            double targetDistance = activeTargetTicks * tickSize;
            // With tick 0.1, 20 stop ticks and 40 target ticks, a long fill at 2350.0 gives stop
            // 2348.0 and target 2354.0, while a short fill at 2350.0 gives stop 2352.0 and target
            // 2346.0.
            stopPrice = NormalizeToTick(longEntry ? fillPrice - stopDistance : fillPrice + stopDistance, tickSize);
            targetPrice = NormalizeToTick(longEntry ? fillPrice + targetDistance : fillPrice - targetDistance, tickSize);
            // A price of zero or less, or a stop equal to the target, is rejected and leads to a
            // flatten.
            if (stopPrice <= 0 || targetPrice <= 0 || stopPrice == targetPrice)
            {
                FlattenForProtection("Calculated protective prices were invalid. Stop: " + stopPrice.ToString(CultureInfo.InvariantCulture) + ", target: " + targetPrice.ToString(CultureInfo.InvariantCulture));
                return false;
            }

            try
            {
                // The OCO id is "tl_" plus 16 hex digits; mapping it to the record lets exits be
                // matched even when the orders have no id yet.
                string ocoId = "tl_" + Guid.NewGuid().ToString("N").Substring(0, 16);
                if (!string.IsNullOrWhiteSpace(activeRecordId))
                    ocoRecordIds[ocoId] = activeRecordId;
                // Exits use Sell for a long and BuyToCover for a short, so they close the position
                // instead of opening an opposite one.
                OrderAction exitAction = longEntry ? OrderAction.Sell : OrderAction.BuyToCover;
                OrderType targetOrderType = activeRequireMitTarget ? OrderType.MIT : OrderType.Limit;

                Order stopOrder = activeAccount.CreateOrder(activeInstrument, exitAction, OrderType.StopMarket, OrderEntry.Manual, TimeInForce.Day, protectedQuantity, 0, stopPrice, ocoId, "StopLoss", Globals.MaxDate, null);
                // An MIT target carries its trigger in the stop price slot with no limit price; a
                // Limit target carries it in the limit price slot.
                double targetLimitPrice = activeRequireMitTarget ? 0 : targetPrice;
                double targetStopPrice = activeRequireMitTarget ? targetPrice : 0;
                Order targetOrder = activeAccount.CreateOrder(activeInstrument, exitAction, targetOrderType, OrderEntry.Manual, TimeInForce.Day, protectedQuantity, targetLimitPrice, targetStopPrice, ocoId, "ProfitTarget", Globals.MaxDate, null);
                // These calls store order ids only when the orders already have them; otherwise
                // the OCO map links the legs to the record.
                RememberOrderRecord(stopOrder, activeRecordId);
                RememberOrderRecord(targetOrder, activeRecordId);
                // Added before Submit, so a reject raised during submission already counts as lost
                // protection.
                protectedOcoIds.Add(ocoId);
                activeAccount.Submit(new[] { stopOrder, targetOrder });
                activeEntryProtectionPending = false;
                SetStatus("Entry filled; protective OCO submitted");
                return true;
            }
            catch (Exception ex)
            {
                activeEntryProtectionPending = false;
                FlattenForProtection("Protective bracket submit failed: " + ExceptionMessage(ex));
                return false;
            }
        }

        /// <summary>
        /// Stores the entry order reference and, once it has an id, the id and its record mapping;
        /// it runs again on each entry update to catch a late id.
        /// </summary>
        private void CaptureEntryOrder(Order order)
        {
            if (order == null)
                return;
            activeEntryOrder = order;
            if (!string.IsNullOrWhiteSpace(order.OrderId))
            {
                activeEntryOrderId = order.OrderId;
                RememberOrderRecord(order, activeRecordId);
            }
        }

        private void RememberOrderRecord(Order order, string recordId)
        {
            if (order == null || string.IsNullOrWhiteSpace(recordId) || string.IsNullOrWhiteSpace(order.OrderId))
                return;
            orderRecordIds[order.OrderId] = recordId;
        }

        /// <summary>
        /// Resolves the record for a protective order: by OCO id first, then by order id, then by
        /// falling back to the active record.
        /// </summary>
        private string RecordIdForOrder(Order order, string oco)
        {
            if (!string.IsNullOrWhiteSpace(oco) && ocoRecordIds.ContainsKey(oco))
                return ocoRecordIds[oco];
            if (order != null && !string.IsNullOrWhiteSpace(order.OrderId) && orderRecordIds.ContainsKey(order.OrderId))
                return orderRecordIds[order.OrderId];
            // An unmapped order falls back to the active record only in its account and
            // instrument, so another window's bracket exit is not reported under this record.
            return MatchesActiveOrderContext(order) ? activeRecordId : string.Empty;
        }

        /// <summary>
        /// Checks that the order's account and instrument match the stored names; a blank stored
        /// name, or a null account or instrument on the order, is not used to reject.
        /// </summary>
        private bool MatchesActiveOrderContext(Order order)
        {
            if (order == null)
                return false;
            if (!string.IsNullOrWhiteSpace(activeAccountName) && order.Account != null && !string.Equals(order.Account.Name, activeAccountName, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrWhiteSpace(activeInstrumentFullName) && order.Instrument != null && !string.Equals(order.Instrument.FullName, activeInstrumentFullName, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// <summary>
        /// An order counts as the active entry by reference, by id, or by the name Entry within the
        /// active account and instrument; with no active record nothing matches.
        /// </summary>
        private bool IsActiveEntryOrder(Order order)
        {
            if (order == null || string.IsNullOrWhiteSpace(activeRecordId))
                return false;
            if (activeEntryOrder != null && object.ReferenceEquals(order, activeEntryOrder))
                return true;
            if (!string.IsNullOrWhiteSpace(activeEntryOrderId) && !string.IsNullOrWhiteSpace(order.OrderId) && string.Equals(order.OrderId, activeEntryOrderId, StringComparison.OrdinalIgnoreCase))
                return true;
            // The name test also catches an order named Entry from another route, such as a second
            // order object that NinjaTrader reports for the same entry.
            if (string.Equals(order.Name, "Entry", StringComparison.OrdinalIgnoreCase) && MatchesActiveOrderContext(order))
                return true;
            return false;
        }

        /// <summary>
        /// Only the two names this window gives its bracket legs count, so orders placed by an ATM
        /// template under other names are not treated as protective.
        /// </summary>
        private static bool IsProtectiveOrder(Order order)
        {
            return order != null && (string.Equals(order.Name, "StopLoss", StringComparison.OrdinalIgnoreCase) || string.Equals(order.Name, "ProfitTarget", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rounds a price to the nearest tick, halves away from zero; for tick 0.25, a price of
        /// 100.13 is 400.52 ticks, rounding to 401, which gives 100.25. A tick size of zero or less
        /// returns the price unchanged.
        /// </summary>
        private static double NormalizeToTick(double price, double tickSize)
        {
            if (tickSize <= 0)
                return price;
            return Math.Round(price / tickSize, 0, MidpointRounding.AwayFromZero) * tickSize;
        }

        /// <summary>
        /// With no active account or instrument this reports flat, so close commands are refused
        /// and ResetSync is allowed.
        /// </summary>
        private bool IsFlat()
        {
            if (activeAccount == null || activeInstrument == null)
                return true;
            Position position = activeAccount.Positions.FirstOrDefault(p => p.Instrument != null && string.Equals(p.Instrument.FullName, activeInstrument.FullName, StringComparison.OrdinalIgnoreCase));
            // A missing position, a Flat market position, or a zero quantity all count as flat.
            return position == null || position.MarketPosition == MarketPosition.Flat || position.Quantity == 0;
        }

        /// <summary>
        /// Flattens the active instrument after a protection failure and tells the bridge; it does
        /// nothing without an active account and instrument.
        /// </summary>
        private void FlattenForProtection(string reason)
        {
            if (isFlatteningForProtection || activeAccount == null || activeInstrument == null)
                return;

            try
            {
                isFlatteningForProtection = true;
                SetStatus(reason + " Flatten submitted.");
                // The flatten cancels the remaining bracket legs; marking the brackets complete
                // keeps those cancels from flattening again.
                completedOcoIds.UnionWith(protectedOcoIds);
                activeAccount.Flatten(new[] { activeInstrument });
                // The bridge gets a protection_failed_flatten_submitted event carrying the reason
                // as its target-type text.
                PostJsonAsync("/api/nt/events", BuildEntryPayload("protection_failed_flatten_submitted", "", 0, 0, 0, 0, reason, null));
            }
            catch (Exception ex)
            {
                SetStatus("Protection failure and flatten failed: " + ExceptionMessage(ex));
            }
            finally
            {
                isFlatteningForProtection = false;
            }
        }

        /// <summary>
        /// Finds the newest working stop-type and target-type orders on the active account and
        /// instrument and returns their prices, used in ATM mode to report the template's bracket.
        /// </summary>
        private bool TryCaptureWorkingStopTarget(out double stopPrice, out double targetPrice, out string targetType)
        {
            stopPrice = 0;
            targetPrice = 0;
            targetType = string.Empty;

            if (activeAccount == null || activeInstrument == null)
                return false;

            // The scan covers every working, accepted or part-filled order on the instrument in
            // the account, not just orders from the template.
            IEnumerable<Order> working = activeAccount.Orders.Where(o =>
                o != null
                && o.Instrument != null
                && string.Equals(o.Instrument.FullName, activeInstrument.FullName, StringComparison.OrdinalIgnoreCase)
                && (o.OrderState == OrderState.Working || o.OrderState == OrderState.Accepted || o.OrderState == OrderState.PartFilled));

            // Order type names are matched as text: any type containing Stop counts as a stop, and
            // the newest by time is taken.
            Order stopOrder = working.Where(o => IsStopName(o.OrderType.ToString())).OrderByDescending(o => o.Time).FirstOrDefault();
            Order targetOrder = working.Where(o => IsTargetName(o.OrderType.ToString())).OrderByDescending(o => o.Time).FirstOrDefault();
            if (stopOrder == null || targetOrder == null)
                return false;

            // A stop without a stop price falls back to its limit price; a target without a limit
            // price falls back to its stop price, which is where an MIT order carries its trigger.
            stopPrice = stopOrder.StopPrice > 0 ? stopOrder.StopPrice : stopOrder.LimitPrice;
            targetPrice = targetOrder.LimitPrice > 0 ? targetOrder.LimitPrice : targetOrder.StopPrice;
            targetType = targetOrder.OrderType.ToString();
            return stopPrice > 0 && targetPrice > 0;
        }

        private static bool IsStopName(string value)
        {
            // StopMarket and StopLimit both match here.
            return value.IndexOf("Stop", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsTargetName(string value)
        {
            // Limit matches only exactly, so StopLimit falls to IsStopName instead.
            return value.Equals("Limit", StringComparison.OrdinalIgnoreCase)
                || IsMitName(value)
                || value.IndexOf("Touched", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsMitName(string value)
        {
            // Accepts either short or full spelling of the market-if-touched type name.
            return value.Equals("MIT", StringComparison.OrdinalIgnoreCase) || value.Equals("MarketIfTouched", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the common event body; record, account, instrument and mode come from the active
        /// fields unless an override record id is passed.
        /// </summary>
        private Dictionary<string, object> BuildEntryPayload(string kind, string side, int quantity, double entry, double stop, double target, string targetType, string recordIdOverride = null)
        {
            string recordId = !string.IsNullOrWhiteSpace(recordIdOverride) ? recordIdOverride : activeRecordId;
            string instrumentFullName = !string.IsNullOrWhiteSpace(activeInstrumentFullName) ? activeInstrumentFullName : (activeInstrument == null ? string.Empty : activeInstrument.FullName);
            string accountName = !string.IsNullOrWhiteSpace(activeAccountName) ? activeAccountName : (activeAccount == null ? string.Empty : activeAccount.Name);
            string entryMode = !string.IsNullOrWhiteSpace(activeEntryMode) ? activeEntryMode : "Tick bracket (OCO)";
            string atmTemplate = activeAtmTemplate ?? string.Empty;
            // Prices are rounded to the instrument's tick, with 0.1 as the fallback; zero prices
            // stay zero.
            double tickSize = activeInstrument == null || activeInstrument.MasterInstrument == null ? 0.1 : activeInstrument.MasterInstrument.TickSize;
            if (entry > 0) entry = NormalizeToTick(entry, tickSize);
            if (stop > 0) stop = NormalizeToTick(stop, tickSize);
            if (target > 0) target = NormalizeToTick(target, tickSize);

            // Each call makes a new event_id, so the same event posted twice still carries
            // distinct ids.
            return new Dictionary<string, object>
            {
                { "event_id", Guid.NewGuid().ToString("N") },
                { "kind", kind },
                { "client_id", clientId },
                { "record_id", recordId },
                { "nt_account", accountName },
                { "nt_instrument_full_name", instrumentFullName },
                { "nt_instrument_root", ExtractRoot(instrumentFullName) },
                { "nt_quantity", quantity },
                { "nt_contracts", quantity },
                { "nt_requested_quantity", activeRequestedQuantity },
                { "nt_filled_quantity", activeEntryFilledQuantity },
                { "nt_side", side },
                { "nt_entry_price", entry },
                { "nt_stop_price", stop },
                { "nt_target_price", target },
                { "nt_stop_ticks", activeStopTicks },
                { "nt_target_ticks", activeTargetTicks },
                { "nt_entry_mode", entryMode },
                { "nt_target_order_type", targetType },
                { "nt_atm_strategy_id", atmTemplate }
            };
        }

        /// <summary>
        /// Returns the bridge base URL without trailing slashes, so appending a route such as
        /// /api/nt/status gives a single slash.
        /// </summary>
        private string CleanBridgeUrl()
        {
            if (Dispatcher.CheckAccess())
            {
                // On the UI thread the box is read and the snapshot refreshed; a blank box gives
                // the default URL.
                bridgeUrlSnapshot = (urlBox == null || string.IsNullOrWhiteSpace(urlBox.Text) ? "http://127.0.0.1:5000" : urlBox.Text.Trim()).TrimEnd('/');
                return bridgeUrlSnapshot;
            }

            // Background NT threads must not touch WPF controls directly.
            return (string.IsNullOrWhiteSpace(bridgeUrlSnapshot) ? "http://127.0.0.1:5000" : bridgeUrlSnapshot).TrimEnd('/');
        }

        /// <summary>
        /// Serialises the payload and reads the URL on the calling thread, then sends the request
        /// on a thread-pool task; most callers discard the returned task.
        /// </summary>
        private async System.Threading.Tasks.Task<PostResult> PostJsonAsync(string route, Dictionary<string, object> payload)
        {
            string body = ToJson(payload);
            string url = CleanBridgeUrl() + route;
            return await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // HttpWebRequest throws WebException for error status codes, so those end in
                    // the catch below with the exception message as the error.
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    byte[] buffer = Encoding.UTF8.GetBytes(body);
                    // The content length is set from the UTF-8 byte count, which can differ from
                    // the string length for non-ASCII text.
                    request.ContentLength = buffer.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(buffer, 0, buffer.Length);
                    }
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        // Success is a status code from 200 to 299; the body is kept for callers
                        // such as the command poll.
                        return new PostResult { Ok = (int)response.StatusCode >= 200 && (int)response.StatusCode < 300, ResponseText = reader.ReadToEnd() };
                    }
                }
                catch (Exception ex)
                {
                    return new PostResult { Ok = false, Error = ex.Message };
                }
            });
        }

        /// <summary>
        /// Same pattern as PostJsonAsync without a body; its result feeds ProcessCommands.
        /// </summary>
        private async System.Threading.Tasks.Task<PostResult> GetAsync(string route)
        {
            string url = CleanBridgeUrl() + route;
            return await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "GET";
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        return new PostResult { Ok = (int)response.StatusCode >= 200 && (int)response.StatusCode < 300, ResponseText = reader.ReadToEnd() };
                    }
                }
                catch (Exception ex)
                {
                    return new PostResult { Ok = false, Error = ex.Message };
                }
            });
        }

        /// <summary>
        /// Outcome of one HTTP call; Error holds the exception message when Ok is false.
        /// </summary>
        private class PostResult
        {
            public bool Ok { get; set; }
            public string ResponseText { get; set; }
            public string Error { get; set; }
        }

        private static string ToJson(Dictionary<string, object> data)
        {
            return JsonObject(data);
        }

        /// <summary>
        /// Writes keys in the dictionary's enumeration order, each escaped with Escape and followed
        /// by the value from JsonValue.
        /// </summary>
        private static string JsonObject(System.Collections.IDictionary data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            bool first = true;
            foreach (DictionaryEntry kv in data)
            {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("\"").Append(Escape(Convert.ToString(kv.Key, CultureInfo.InvariantCulture))).Append("\":");
                sb.Append(JsonValue(kv.Value));
            }
            sb.Append("}");
            return sb.ToString();
        }

        private static string JsonValue(object value)
        {
            if (value == null) return "null";
            // Strings are tested before IEnumerable, since a string is also enumerable and would
            // otherwise become an array of characters.
            if (value is string) return "\"" + Escape((string)value) + "\"";
            if (value is bool) return (bool)value ? "true" : "false";
            // Numbers use the invariant culture so the decimal separator is always a point.
            if (value is int || value is long || value is double || value is decimal || value is float)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            // Nested dictionaries, such as nt_market, become JSON objects; other enumerables
            // become arrays.
            IDictionary d = value as IDictionary;
            if (d != null) return JsonObject(d);
            IEnumerable e = value as IEnumerable;
            if (e != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("[");
                bool first = true;
                foreach (object item in e)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    sb.Append(JsonValue(item));
                }
                sb.Append("]");
                return sb.ToString();
            }
            // Any other type, such as a DateTime, is written as its invariant-culture string in
            // quotes.
            return "\"" + Escape(Convert.ToString(value, CultureInfo.InvariantCulture)) + "\"";
        }

        private static string Escape(string value)
        {
            // Backslashes are escaped before quotes so the added backslashes are not doubled;
            // carriage returns are removed and newlines become spaces.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ");
        }

        private void SetStatus(string text)
        {
            // Returns quietly before BuildContent has created the status block.
            if (statusText == null)
                return;
            // Calls from NinjaTrader event threads are re-posted to the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetStatus(text)));
                return;
            }
            statusText.Foreground = VisibleTextBrush;
            statusText.Text = text ?? string.Empty;
        }

        private static string ExceptionMessage(Exception ex)
        {
            Exception current = ex;
            // Unwraps nested TargetInvocationException layers so the message shown is the inner
            // cause.
            while (current is System.Reflection.TargetInvocationException && current.InnerException != null)
                current = current.InnerException;
            return current == null ? string.Empty : current.Message;
        }

        /// <summary>
        /// Shows the text in the status line and in a modal warning box, switching to the UI thread
        /// first when needed.
        /// </summary>
        private void Warn(string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Warn(text)));
                return;
            }
            SetStatus(text);
            MessageBox.Show(text, "TradeLink", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
