// A stand-in for the host platform's API, not the platform itself: the accounts, orders and
// instruments that the add-on uses. Accounts and instruments come from the host's part; orders
// are only handed on, and no market is simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using NinjaTrader.Data;

namespace NinjaTrader.Cbi
{
    public enum ConnectionStatus
    {
        Connected
    }

    public enum OrderAction
    {
        Buy,
        Sell,
        SellShort,
        BuyToCover
    }

    public enum OrderType
    {
        Market,
        Limit,
        StopMarket,
        MIT
    }

    public enum OrderEntry
    {
        Manual
    }

    public enum TimeInForce
    {
        Day
    }

    public enum OrderState
    {
        Accepted,
        Working,
        PartFilled,
        Filled,
        Cancelled,
        Rejected
    }

    public enum MarketPosition
    {
        Flat,
        Long,
        Short
    }

    public class Connection
    {
        public ConnectionStatus Status { get; set; }
    }

    public class Account
    {
        // The host's part fills this list; readers lock it while they enumerate it.
        public static List<Account> All { get; } = new List<Account>();

        public string Name { get; set; }
        public Connection Connection { get; set; }
        public List<Order> Orders { get; } = new List<Order>();
        public List<Position> Positions { get; } = new List<Position>();

        // The stand-in fills no order, so nothing raises this event.
#pragma warning disable 0067
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
#pragma warning restore 0067
        public event EventHandler<OrderEventArgs> OrderUpdate;
        public event EventHandler<PositionEventArgs> PositionUpdate;

        // The order entry, time in force, good-till date and last argument are taken for the
        // caller's sake; the stand-in keeps no use for them.
        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType orderType, OrderEntry orderEntry, TimeInForce timeInForce, int quantity, double limitPrice, double stopPrice, string oco, string name, DateTime gtd, object customOrder)
        {
            return new Order
            {
                Account = this,
                Instrument = instrument,
                OrderAction = action,
                OrderType = orderType,
                Quantity = quantity,
                LimitPrice = limitPrice,
                StopPrice = stopPrice,
                Oco = oco,
                Name = name
            };
        }

        public void Submit(IEnumerable<Order> orders)
        {
            foreach (Order order in orders)
            {
                order.OrderId = Guid.NewGuid().ToString("N");
                order.OrderState = OrderState.Working;
                order.Time = DateTime.Now;
                Orders.Add(order);
                OrderUpdate?.Invoke(this, new OrderEventArgs(order));
            }
        }

        public void Flatten(IEnumerable<Instrument> instruments)
        {
            foreach (Position position in Positions.Where(p => instruments.Contains(p.Instrument)))
            {
                position.MarketPosition = MarketPosition.Flat;
                position.Quantity = 0;
                PositionUpdate?.Invoke(this, new PositionEventArgs(position, MarketPosition.Flat, 0, 0));
            }
        }
    }

    public class Order
    {
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public OrderAction OrderAction { get; set; }
        public OrderType OrderType { get; set; }
        public OrderState OrderState { get; set; }
        public int Quantity { get; set; }
        public int Filled { get; set; }
        public double AverageFillPrice { get; set; }
        public double LimitPrice { get; set; }
        public double StopPrice { get; set; }
        public string Name { get; set; }
        public string OrderId { get; set; }
        public string Oco { get; set; }
        public DateTime Time { get; set; }
    }

    public class Execution
    {
        public Order Order { get; set; }
        public double Price { get; set; }
        public int Quantity { get; set; }
    }

    public class Position
    {
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public ExecutionEventArgs(Execution execution)
        {
            Execution = execution;
        }

        public Execution Execution { get; private set; }
    }

    public class OrderEventArgs : EventArgs
    {
        public OrderEventArgs(Order order)
        {
            Order = order;
        }

        public Order Order { get; private set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position, MarketPosition marketPosition, int quantity, double averagePrice)
        {
            Position = position;
            MarketPosition = marketPosition;
            Quantity = quantity;
            AveragePrice = averagePrice;
        }

        public Position Position { get; private set; }
        public MarketPosition MarketPosition { get; private set; }
        public int Quantity { get; private set; }
        public double AveragePrice { get; private set; }
    }

    public class MasterInstrument
    {
        public double TickSize { get; set; }
    }

    public class Instrument
    {
        // The instruments that the host's part made known, by full name.
        private static readonly Dictionary<string, Instrument> known = new Dictionary<string, Instrument>();

        // Creating an instrument makes it known to GetInstrument, as the host's part does for
        // each contract that it serves. Its dispatcher is the thread that created it.
        public Instrument(string fullName, double tickSize)
        {
            FullName = fullName;
            MasterInstrument = new MasterInstrument { TickSize = tickSize };
            MarketData = new MarketData();
            Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            lock (known)
                known[fullName] = this;
        }

        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; private set; }
        public MarketData MarketData { get; private set; }
        public Dispatcher Dispatcher { get; private set; }

        // The add-on passes false as the second argument; the stand-in only looks up the
        // instruments already made known and never creates one.
        public static Instrument GetInstrument(string fullName, bool flag)
        {
            Instrument instrument;
            lock (known)
                return known.TryGetValue(fullName, out instrument) ? instrument : null;
        }
    }
}
