using System.Globalization;
using System.Linq;
using System.Reflection;
using StockExchange.Example;
using Xunit;

// The plug-in keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StockExchange.Tests
{
    /// <summary>
    /// Each test starts from a fresh world, loaded and driven by the example's host.
    /// </summary>
    public abstract class HostTest
    {
        protected readonly Host host;

        protected HostTest()
        {
            // State that outlives a load of the plug-in, as it would outlive a game session.
            Reset(typeof(ExchangeLogic), "lastTickedGameTick", long.MinValue);
            Reset(typeof(MarketOverlay), "cachedEpoch", long.MinValue);
            Reset(typeof(MarketOverlay), "marketVisible", false);
            Reset(typeof(MarketOverlay), "chartVisible", false);
            host = new Host();
        }

        private static void Reset(System.Type type, string field, object value)
        {
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }

        protected void Frames(int count)
        {
            for (int i = 0; i < count; i++) host.Frame();
        }

        protected int Count(int belt, int item)
        {
            return host.Traffic.CargoOn(belt).Where(c => c.item == item).Sum(c => c.stack);
        }

        // The tax as the tick folds it in: clamped as a float.
        protected static double Tax => UnityEngine.Mathf.Clamp((float)Plugin.TaxRate.Value, 0f, 0.5f);

        protected static int BuyCost
        {
            get
            {
                PriceService.GetQuotes(PriceService.GetPrice(GameMain.localStar), out int sailsPerCoin, out _);
                return sailsPerCoin;
            }
        }

        /// <summary>Clicks the middle of the first thing drawn whose line holds the given text.</summary>
        protected void ClickOn(string gui, string text)
        {
            string line = gui.Split('\n').First(l => l.Contains(text));
            int open = line.IndexOf('(');
            float[] r = line.Substring(open + 1, line.IndexOf(')') - open - 1).Split(", ")
                .Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            host.Click(r[0] + r[2] / 2, r[1] + r[3] / 2);
        }
    }
}
