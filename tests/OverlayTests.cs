/*
 * Checks the overlay through host.Gui(), which returns each drawn control as a text line with its
 * rectangle, and through ClickOn, which clicks the middle of the first line holding some text.
 * Opening the building window shows the exchange panel with its mode buttons and close box. F6 and
 * F7 toggle the market and chart panels, and only one of them is shown at a time. Tests read
 * titles, prices, ranking order and candle colours from the lines, then click to switch modes, set
 * navigation or close panels. HostTest resets the overlay's static visibility and cache before
 * each test.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace StockExchange.Tests
{
    public class OverlayTests : HostTest
    {
        /// <summary>
        /// Matches the tail of a 22 by 22 rectangle, the size of the close boxes, so ClickOn lands
        /// on one.
        /// </summary>
        private const string CloseBox = ", 22, 22) ";
        private const string MarketTitle = "Photon Stock Exchange · Market";
        private const string ChartTitle = "Photon Exchange · Chart";

        private string OpenPanel()
        {
            // Only an active window makes the building panel draw.
            host.Window.active = true;
            return host.Gui();
        }

        [Fact]
        public void ModeSwitch_RefundsTheBuffersAndChangesTheMode()
        {
            // Unpowered, so the click's own frame converts nothing before the refund.
            host.Network.consumerRatio = 0;
            // Buy mode leaves 5 sails buffered as input and 2 coins as output. Switching to sell
            // empties both into the player's package.
            host.Exchange.fluidInputCount = 5;
            host.Exchange.productOutputCount = 2;
            ClickOn(OpenPanel(), "Sell coins (coins->sails)");
            Assert.Equal(1u, host.Exchange.seed);
            Assert.Equal(0, host.Exchange.fluidInputCount);
            Assert.Equal(0, host.Exchange.productOutputCount);
            Assert.Equal(5, GameMain.mainPlayer.package[1501]);
            Assert.Equal(2, GameMain.mainPlayer.package[6008]);
        }

        [Fact]
        public void ClickOnTheCurrentMode_KeepsTheBuffers()
        {
            host.Network.consumerRatio = 0;
            host.Exchange.fluidInputCount = 5;
            // The marked current mode leaves seed 2 and its buffer alone, and nothing is refunded.
            ClickOn(OpenPanel(), "> Buy coins (sails->coins) <");
            Assert.Equal(2u, host.Exchange.seed);
            Assert.Equal(5, host.Exchange.fluidInputCount);
            Assert.Empty(GameMain.mainPlayer.package);
        }

        [Fact]
        public void BuildingPanel_ShowsTheExchange_AndItsCloseBoxShutsTheWindow()
        {
            // No panel is drawn while the window is inactive.
            Assert.DoesNotContain("Photon Stock Exchange #1", host.Gui());
            // A ratio of 0.05 is low enough for the status to read No power.
            host.Network.consumerRatio = 0.05;
            string gui = OpenPanel();
            Assert.Contains("Photon Stock Exchange #1 · Kepler", gui);
            Assert.Contains("Status: No power    Mode: Buy coins (sails -> coins)", gui);
            Assert.Contains($"After tax: buy {BuyCost} sails = 1 coin", gui);
            Assert.Contains("Photons: 1 coins = 1 photon", gui);
            Assert.Contains("Buffered: input 0  |  output 0", gui);

            // The close box shuts the window, and the panel disappears with it.
            ClickOn(gui, CloseBox);
            Assert.False(host.Window.active);
            Assert.DoesNotContain("Photon Stock Exchange #1", host.Gui());
        }

        [Fact]
        public void MarketPanel_ShownByItsKey_HiddenByEscapeOrItsCloseBox()
        {
            // F7 first, so the next check shows that opening the market hides the chart.
            host.Key(KeyCode.F7);
            host.Key(KeyCode.F6);
            string gui = host.Gui();
            Assert.Contains(MarketTitle, gui);
            Assert.DoesNotContain(ChartTitle, gui);
            Assert.Contains("Current system: Kepler", gui);
            Assert.Contains($"After tax  buy {BuyCost} sails = 1 coin", gui);

            // Escape hides the market panel.
            host.Key(KeyCode.Escape);
            Assert.DoesNotContain(MarketTitle, host.Gui());

            host.Key(KeyCode.F6);
            ClickOn(host.Gui(), CloseBox);
            Assert.DoesNotContain(MarketTitle, host.Gui());
        }

        [Fact]
        public void Ranking_KeepsSixCheapestAndSixDearestInOrder()
        {
            host.Key(KeyCode.F6);
            string[] lines = host.Gui().Split('\n');
            int dearestAt = System.Array.FindIndex(lines, l => l.Contains("Dearest systems"));
            // Price labels end with the rectangle's bracket and a price with two decimals. There
            // must be twelve: six under the cheapest list and six under the dearest.
            string[] prices = lines.Where(l => l.StartsWith("Label") && System.Text.RegularExpressions.Regex.IsMatch(l, @"\) \d+\.\d\d$"))
                .Select(l => l.Substring(l.LastIndexOf(' ') + 1)).ToArray();
            Assert.Equal(12, prices.Length);
            // The seventh price comes after the Dearest heading, so the second six belong to that
            // list.
            Assert.True(System.Array.FindIndex(lines, l => l.EndsWith(prices[6])) > dearestAt);

            double[] all = GameMain.galaxy.stars.Select(s => PriceService.GetPrice(s)).OrderBy(p => p).ToArray();
            // Cheapest come in ascending order and dearest in descending order, formatted with the
            // current culture as the panel does.
            string[] expected = all.Take(6).Concat(all.Reverse().Take(6))
                .Select(p => p.ToString("0.00", CultureInfo.CurrentCulture)).ToArray();
            Assert.Equal(expected, prices);
        }

        [Fact]
        public void Navigation_ClickOnARankedSystemSetsTheMarker_ASecondClickClearsIt()
        {
            host.Key(KeyCode.F6);
            StarData cheapest = GameMain.galaxy.stars.OrderBy(s => PriceService.GetPrice(s)).First();
            // "1. " is the first ranked entry, the cheapest system. Clicking it sets the indicator
            // to its astroId, and clicking it again resets the indicator to 0.
            ClickOn(host.Gui(), "1. ");
            Assert.Equal(cheapest.astroId, GameMain.mainPlayer.navigation.indicatorAstroId);
            ClickOn(host.Gui(), "1. ");
            Assert.Equal(0, GameMain.mainPlayer.navigation.indicatorAstroId);
        }

        [Fact]
        public void Chart_Shows36CandlesOfTheLocalPrice()
        {
            host.Key(KeyCode.F6);
            host.Key(KeyCode.F7);
            string gui = host.Gui();
            Assert.DoesNotContain(MarketTitle, gui);
            Assert.Contains(ChartTitle + " · Kepler", gui);
            // Each candle is a wick and a body, red for a rise and green for a fall.
            Assert.Equal(72, gui.Split('\n').Count(l => l.Contains("RGBA(0.95, 0.30, 0.28") || l.Contains("RGBA(0.30, 0.85, 0.45")));
            // The footer shows the local price now and the bar length.
            Assert.Contains($"Now {PriceService.GetPrice(GameMain.localStar):0.00} | 10 min/bar", gui);
        }

        [Fact]
        public void Language_ChineseForZhCnAndZhTw_ElseEnglish()
        {
            OpenPanel();
            // Both 2052 and 1028 give the Chinese title. 1041 falls back to English.
            Localization.CurrentLanguageLCID = 2052;
            Assert.Contains("光子证券交易所 #1", host.Gui());
            Localization.CurrentLanguageLCID = 1028;
            Assert.Contains("光子证券交易所 #1", host.Gui());
            Localization.CurrentLanguageLCID = 1041;
            Assert.Contains("Photon Stock Exchange #1", host.Gui());
        }
    }
}
