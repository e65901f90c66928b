/*
 * Checks through reflection that each public static string property of Resource returns non-empty
 * text, and that one property keeps its exact name and message.
 */
using System.Linq;
using System.Reflection;
using NinjaTrader.Custom;
using Xunit;

namespace TradeLink.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void EveryStringHasTextAndKeysKeepTheirSpelling()
        {
            // GetValue(null) reads each static value, and the names of empty ones are collected so
            // a failure lists them all at once.
            var missing = typeof(Resource).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string))
                .Where(p => string.IsNullOrEmpty((string)p.GetValue(null)))
                .Select(p => p.Name)
                .ToList();

            Assert.Empty(missing);
            Assert.Equal("ZigZigHighBar Offset must be greater than or equal to zero.", Resource.ZigZigHighBarBarsAgoGreaterEqual);
        }
    }
}
