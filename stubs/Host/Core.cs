// A stand-in for the host platform's API, not the platform itself: its global values.
using System;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        // The good-till date of an order that never expires.
        public static DateTime MaxDate
        {
            get { return DateTime.MaxValue; }
        }
    }
}
