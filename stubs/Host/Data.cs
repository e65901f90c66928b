// A stand-in for the host platform's API, not the platform itself: an instrument's market data.
// The stand-in has no feed: prices are there only where the host's part puts them.
using System;

namespace NinjaTrader.Data
{
    public enum MarketDataType
    {
        Bid,
        Ask,
        Last
    }

    public class MarketDataEventArgs : EventArgs
    {
        public MarketDataEventArgs(MarketDataType marketDataType, double price, DateTime time)
        {
            MarketDataType = marketDataType;
            Price = price;
            Time = time;
        }

        public MarketDataType MarketDataType { get; private set; }
        public double Price { get; private set; }
        public DateTime Time { get; private set; }
    }

    public class MarketData
    {
        // The latest quote of each type, null until the host's part has one.
        public MarketDataEventArgs Bid { get; set; }
        public MarketDataEventArgs Ask { get; set; }
        public MarketDataEventArgs Last { get; set; }

        // Raised only by a feed, which the stand-in does not have.
#pragma warning disable 0067
        public event EventHandler<MarketDataEventArgs> Update;
#pragma warning restore 0067
    }
}
