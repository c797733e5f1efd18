/*
 * Draws an in-game IMGUI overlay with three panels: a ranking of star prices, a candlestick chart
 * of the local star's price, and a trading panel for the fractionator window the game has open,
 * when ExchangeLogic treats that fractionator as an exchange. Each OnGUI pass clears the static
 * hit-test lists and close-button flags, then refills them while drawing. Update later tests mouse
 * clicks against those lists, so clicks are judged against the layout last drawn on screen. The
 * star rankings are cached per price epoch, and the styles and textures are built lazily on first
 * use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StockExchange
{
    internal class MarketOverlay : MonoBehaviour
    {
        /// <summary>
        /// The star lists and their price lists run in parallel, index for index. Each holds at
        /// most six stars for cachedEpoch, in ascending or descending price order, and InsertSorted
        /// keeps each pair in step.
        /// </summary>
        private static readonly List<StarData> cheapest = new List<StarData>();
        private static readonly List<StarData> dearest = new List<StarData>();
        private static readonly List<double> cheapestPrice = new List<double>();
        private static readonly List<double> dearestPrice = new List<double>();
        /// <summary>
        /// These are parallel lists of mode-button rectangles and the modes they select.
        /// DrawModeButton appends to them during OnGUI, and HandleClicks reads them in Update.
        /// </summary>
        private static readonly List<Rect> exchangeButtonRects = new List<Rect>();
        private static readonly List<TradeMode> exchangeButtonModes = new List<TradeMode>();
        /// <summary>
        /// These are parallel lists of clickable star-name rectangles and their stars, filled by
        /// DrawRanking only while the market panel is drawn.
        /// </summary>
        private static readonly List<Rect> marketStarRects = new List<Rect>();
        private static readonly List<StarData> marketStarTargets = new List<StarData>();
        /// <summary>
        /// Starts at long.MinValue to mean no cache yet. The empty-list check in RefreshMarketCache
        /// also forces the first rebuild.
        /// </summary>
        private static long cachedEpoch = long.MinValue;
        /// <summary>
        /// The toggle keys keep these two flags from both being true. The exchange panel has no
        /// flag of its own; it follows the game's fractionator window.
        /// </summary>
        private static bool marketVisible;
        private static bool chartVisible;
        /// <summary>
        /// Set before any style is built, so the body of EnsureStyles runs at most once.
        /// </summary>
        private static bool stylesReady;
        /// <summary>
        /// Stays null if font creation throws, and every style then keeps the skin's font.
        /// </summary>
        private static Font cjkFont;
        private static GUIStyle panelStyle;
        private static GUIStyle titleStyle;
        private static GUIStyle textStyle;
        private static GUIStyle hintStyle;
        private static GUIStyle buttonStyle;
        private static GUIStyle goldStyle;
        private static GUIStyle closeStyle;
        private static GUIStyle closeLabelStyle;
        private static Texture2D closeTex;
        private static GUIStyle rowStyle;
        /// <summary>
        /// These rectangles are in GUI coordinates, with the origin at the top left. Each has* flag
        /// records whether that close button was drawn in the last OnGUI pass.
        /// </summary>
        private static Rect marketCloseRect;
        private static Rect chartCloseRect;
        private static Rect exchangeCloseRect;
        private static bool hasMarketClose;
        private static bool hasChartClose;
        private static bool hasExchangeClose;
        /// <summary>
        /// A shared 1x1 white texture that DrawRect tints through GUI.color.
        /// </summary>
        private static Texture2D whiteTex;

        /// <summary>
        /// Steps run in this order: tick the exchanges if a game is loaded, resolve clicks, then
        /// read the toggle keys. Any exception is logged instead of leaving the method.
        /// </summary>
        private void Update()
        {
            try
            {
                if (GameMain.data != null)
                    ExchangeLogic.TickAll();

                // Runs before the key toggles, so a click is tested against the panels as they
                // were last drawn.
                HandleClicks();

                // Turning one panel on by its key turns the other off, so after these two steps at
                // most one of market and chart is visible, even when both keys fire in the same
                // frame.
                if (Plugin.ToggleMarketKey != null && Plugin.ToggleMarketKey.keyValue)
                {
                    marketVisible = !marketVisible;
                    if (marketVisible) chartVisible = false;
                }
                if (Plugin.ToggleChartKey != null && Plugin.ToggleChartKey.keyValue)
                {
                    chartVisible = !chartVisible;
                    if (chartVisible) marketVisible = false;
                }
                // Escape only closes these two panels. It does not affect the exchange panel.
                if (marketVisible && Input.GetKeyDown(KeyCode.Escape)) marketVisible = false;
                if (chartVisible && Input.GetKeyDown(KeyCode.Escape)) chartVisible = false;
            }
            catch (Exception ex)
            {
                Plugin.LogError("overlay input failed", ex);
            }
        }

        /// <summary>
        /// Unity may call OnGUI several times per frame, once per GUI event. Because the lists are
        /// cleared on each call, they always reflect the most recent pass.
        /// </summary>
        private void OnGUI()
        {
            try
            {
                EnsureStyles();
                // Reset before drawing so that a panel not drawn in this pass leaves no clickable
                // area behind.
                hasMarketClose = false;
                hasChartClose = false;
                hasExchangeClose = false;
                exchangeButtonRects.Clear();
                exchangeButtonModes.Clear();
                marketStarRects.Clear();
                marketStarTargets.Clear();
                // The market panel is drawn first. DrawOpenExchangePanel reads marketVisible to
                // place itself below it.
                if (marketVisible) DrawMarketPanel();
                if (chartVisible) DrawChartPanel();
                DrawOpenExchangePanel();
            }
            catch (Exception ex)
            {
                Plugin.LogError("overlay gui failed", ex);
            }
        }

        /// <summary>
        /// Converts the mouse from screen space (origin at bottom left) to GUI space by flipping y.
        /// It then tests the close buttons, the mode buttons and the star names in that order, and
        /// the first hit returns. For example, with Screen.height 1080 and mouse y 1050, the GUI y
        /// is 30, which falls inside the market close rectangle at 26..48 when x is between 546 and
        /// 568.
        /// </summary>
        private static void HandleClicks()
        {
            if (!Input.GetMouseButtonDown(0)) return;
            Vector2 p = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (hasMarketClose && marketCloseRect.Contains(p))
            {
                marketVisible = false;
                return;
            }
            if (hasChartClose && chartCloseRect.Contains(p))
            {
                chartVisible = false;
                return;
            }
            // This shuts the game's window. The overlay panel then disappears because
            // GetOpenFractionatorWindow returns null on the next pass.
            if (hasExchangeClose && exchangeCloseRect.Contains(p))
            {
                UIGame ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                if (ui != null) ui.ShutFractionatorWindow();
                return;
            }
            // The window is fetched again and checked to still be an exchange before SetMode,
            // because it may have changed since the rectangles were recorded.
            for (int i = 0; i < exchangeButtonRects.Count; i++)
            {
                if (!exchangeButtonRects[i].Contains(p)) continue;
                UIFractionatorWindow window = GetOpenFractionatorWindow();
                if (window == null) return;
                FractionatorComponent exch;
                if (!ExchangeLogic.TryGetExchange(window.factorySystem, window.fractionatorId, out exch)) return;
                Plugin.LogInfo("[ui] click mode button " + exchangeButtonModes[i]);
                ExchangeLogic.SetMode(window.factorySystem, window.fractionatorId, exchangeButtonModes[i], GameMain.mainPlayer);
                return;
            }
            // Star names count only while the market panel is open. The bound checks both lists.
            if (marketVisible)
                for (int i = 0; i < marketStarRects.Count && i < marketStarTargets.Count; i++)
                    if (marketStarRects[i].Contains(p))
                    {
                        ToggleNavigation(marketStarTargets[i]);
                        return;
                    }
        }

        /// <summary>
        /// Sets the player's indicator to the star's astroId, or clears it to 0 if it already
        /// points there, so a second click removes the marker. Non-positive ids and missing player
        /// or navigation are ignored.
        /// </summary>
        private static void ToggleNavigation(StarData star)
        {
            try
            {
                Player player = GameMain.mainPlayer;
                if (player == null || player.navigation == null || star == null) return;
                int id = star.astroId;
                if (id <= 0) return;
                player.navigation.indicatorAstroId = player.navigation.indicatorAstroId == id ? 0 : id;
                Plugin.LogInfo("navigate star " + star.displayName + " -> " + id);
            }
            catch (Exception ex)
            {
                Plugin.LogError("toggle navigation failed", ex);
            }
        }

        /// <summary>
        /// The ranking cache is refreshed on every draw but only rebuilds when the epoch changes.
        /// Change is the percentage against the previous epoch: a price of 1.10 after 1.00 shows
        /// +10.0. It shows 0 when the previous price is at or below 0.0001, which avoids dividing
        /// by a near-zero value.
        /// </summary>
        private void DrawMarketPanel()
        {
            RefreshMarketCache();
            StarData local = GameMain.localStar;
            if (local == null) return;

            long epoch = PriceService.GetEpoch();
            double price = PriceService.GetPriceAt(local, epoch);
            double prevPrice = PriceService.GetPriceAt(local, epoch - 1);
            double change = prevPrice > 0.0001 ? (price - prevPrice) / prevPrice * 100.0 : 0.0;
            double tax = Plugin.TaxRate.Value;
            int buyNet;
            double sellNet;
            // buyNet is the whole number of sails per coin and sellNet is the sails received per
            // coin, both derived from price by PriceService.
            PriceService.GetQuotes(price, out buyNet, out sellNet);

            // The panel spans y 16..398. DrawOpenExchangePanel starts at y 404 when this panel is
            // open, so the two do not overlap.
            GUI.Box(new Rect(16, 16, 560, 382), GUIContent.none, panelStyle);
            GUI.Label(new Rect(32, 24, 500, 24), L10N.T("光子证券交易所 · 行情", "Photon Stock Exchange · Market"), titleStyle);
            DrawCloseButton(546, 26, out marketCloseRect, out hasMarketClose);

            float y = 54;
            GUI.Label(new Rect(32, y, 528, 20), string.Format(L10N.T("当前星系：{0}", "Current system: {0}"), ShortName(local)), textStyle);
            y += 21;
            GUI.Label(new Rect(32, y, 528, 20), string.Format(L10N.T("基准价 1 币 = {0:0.00} 帆 ({1:+0.0;-0.0;0.0}%)", "Base price 1 coin = {0:0.00} sails ({1:+0.0;-0.0;0.0}%)"), price, change), textStyle);
            y += 21;
            GUI.Label(new Rect(32, y, 528, 20), string.Format(L10N.T("税后 买币 {0} 帆 = 1 币 ｜ 卖币 1 币 = {1:0.000} 帆", "After tax  buy {0} sails = 1 coin  |  sell 1 coin = {1:0.000} sails"), buyNet, sellNet), goldStyle);
            y += 21;
            GUI.Label(new Rect(32, y, 528, 20), L10N.T("兑换光子 1 币 = 1 光子（不计税）", "Photon exchange: 1 coin = 1 photon (tax free)"), goldStyle);
            y += 22;
            GUI.Label(new Rect(32, y, 528, 18), string.Format(L10N.T("第 {0} 期 ｜ 每 {1} 分钟刷新 ｜ 税率 {2:0.0}%", "Epoch {0}  |  refresh every {1} min  |  tax {2:0.0}%"), epoch, Plugin.PricePeriodMinutes.Value, tax * 100.0), hintStyle);
            y += 26;

            GUI.Label(new Rect(32, y, 528, 18), L10N.T("最便宜星系（适合买入能量币，然后运到贵星系卖出）", "Cheapest systems (buy coins here, sell elsewhere)"), hintStyle);
            y += 22;
            // Each ranking has three rows of 22 px (66 px). Advancing by 78 leaves a gap before
            // the next caption.
            DrawRanking(16, y, 560, cheapest, cheapestPrice);
            y += 78;
            GUI.Label(new Rect(32, y, 528, 18), L10N.T("最贵星系（适合卖出能量币）", "Dearest systems (sell coins here)"), hintStyle);
            y += 22;
            DrawRanking(16, y, 560, dearest, dearestPrice);

            GUI.Label(new Rect(32, 372, 528, 18), L10N.T("点击星系名称可在星图上添加/取消导航线", "Click a system name to toggle its navigation marker"), hintStyle);
        }

        /// <summary>
        /// Lays out up to six entries in two columns of three, with column i/3 and row i%3. For
        /// example, with w 560 the column width is 260, and entry i=4 goes to column 1, row 1 at
        /// x+278, ty+22. Each name rectangle is recorded with its star in the same order, for
        /// HandleClicks.
        /// </summary>
        private static void DrawRanking(float x, float ty, float w, List<StarData> stars, List<double> prices)
        {
            float colWidth = (w - 40f) * 0.5f;
            for (int i = 0; i < stars.Count && i < 6; i++)
            {
                int col = i / 3;
                int row = i % 3;
                float rx = x + 18f + col * colWidth;
                float ry = ty + row * 22f;
                GUI.Label(new Rect(rx, ry, colWidth - 8f, 22), string.Format("{0}. {1}", i + 1, ShortName(stars[i])), rowStyle);
                GUI.Label(new Rect(rx + colWidth - 92f, ry, 60, 22), prices[i].ToString("0.00"), textStyle);
                marketStarRects.Add(new Rect(rx, ry, colWidth - 8f, 22));
                marketStarTargets.Add(stars[i]);
            }
        }

        /// <summary>
        /// The panel is right-aligned, with left = Screen.width - 388 and width 372, leaving a 16
        /// px margin to the screen edge. It shows 36 bars, one per epoch, ending with the current
        /// one.
        /// </summary>
        private void DrawChartPanel()
        {
            StarData local = GameMain.localStar;
            if (local == null) return;

            float left = Screen.width - 16 - 356 - 16;
            GUI.Box(new Rect(left, 16, 372, 236), GUIContent.none, panelStyle);
            GUI.Label(new Rect(left + 14, 24, 312, 22), L10N.T("光子证券交易所 · K 线 · ", "Photon Exchange · Chart · ") + ShortName(local), titleStyle);
            DrawCloseButton(left + 372 - 30, 25, out chartCloseRect, out hasChartClose);

            long epoch = PriceService.GetEpoch();
            // Evaluated at the whole epoch value, so this equals the open of the last bar.
            double nowPrice = PriceService.GetPriceAtContinuous(local, epoch);

            // 36 bars; each = one pricing period.
            const int barCount = 36;
            double[] open = new double[barCount];
            double[] close = new double[barCount];
            double[] high = new double[barCount];
            double[] low = new double[barCount];
            double minP = double.MaxValue;
            double maxP = double.MinValue;
            for (int b = 0; b < barCount; b++)
            {
                // Bar b starts at epoch - (35 - b): b=0 is 35 epochs back and b=35 is the current
                // epoch.
                double start = epoch - (barCount - 1 - b);
                open[b] = PriceService.GetPriceAtContinuous(local, start);
                // Sampled at +0.999 so the close stays inside the same period rather than landing
                // on the next bar's open.
                close[b] = PriceService.GetPriceAtContinuous(local, start + 0.999);
                high[b] = Math.Max(open[b], close[b]);
                low[b] = Math.Min(open[b], close[b]);
                // High and low come from the open, the close and seven samples at each eighth of
                // the period.
                for (int s = 1; s < 8; s++)
                {
                    double v = PriceService.GetPriceAtContinuous(local, start + s / 8.0);
                    if (v > high[b]) high[b] = v;
                    if (v < low[b]) low[b] = v;
                }
                if (low[b] < minP) minP = low[b];
                if (high[b] > maxP) maxP = high[b];
            }
            // Pads the range by 8% of its width, at least 0.02, on both sides, so a flat series
            // still has a nonzero range. For example, a min of 1.00 and max of 1.50 give a span of
            // 0.04, and the plot covers 0.96..1.54.
            double span = Math.Max(0.02, (maxP - minP) * 0.08);
            minP -= span;
            maxP += span;

            // Plot area: 36 bars wide (~8.8px each), 144px tall.
            float plotX = left + 40;
            float plotY = 72;
            Color gridColor = new Color(1f, 1f, 1f, 0.08f);
            // Draws four grid lines at 0, 48, 96 and 144 px, labelled from maxP at the top down to
            // minP at the bottom.
            for (int g = 0; g <= 3; g++)
            {
                float gy = plotY + 144f * g / 3f;
                DrawRect(new Rect(plotX, gy, 316f, 1f), gridColor);
                double gp = maxP - (maxP - minP) * g / 3.0;
                GUI.Label(new Rect(left + 4, gy - 8, 34, 16), gp.ToString("0.00"), hintStyle);
            }

            // 316/36 gives about 8.78 px per bar, and the body is about 4.83 px wide, never less
            // than 3.
            float barWidth = 316f / barCount;
            float bodyWidth = Math.Max(3f, barWidth * 0.55f);
            for (int i = 0; i < barCount; i++)
            {
                float cx = plotX + i * barWidth + barWidth * 0.5f;
                // A bar whose close is at or above its open is drawn red, otherwise green,
                // matching the legend below.
                bool up = close[i] >= open[i];
                Color c = up ? new Color(0.95f, 0.3f, 0.28f) : new Color(0.3f, 0.85f, 0.45f);

                // Wick (high..low)
                float wickTop = PriceToY(high[i], minP, maxP, plotY, 144f);
                float wickBot = PriceToY(low[i], minP, maxP, plotY, 144f);
                // The wick is at least 1 px tall so that a flat bar stays visible.
                DrawRect(new Rect(cx - 0.5f, wickTop, 1.5f, Math.Max(1f, wickBot - wickTop)), c);

                // Body (open..close)
                float bodyTop = PriceToY(open[i], minP, maxP, plotY, 144f);
                float bodyBot = PriceToY(close[i], minP, maxP, plotY, 144f);
                float bodyTopY = Math.Min(bodyTop, bodyBot);
                // A higher price maps to a smaller y, so the top of the body is the smaller of the
                // two values. The body is at least 1.5 px tall.
                float bodyHeight = Math.Max(1.5f, Math.Abs(bodyBot - bodyTop));
                DrawRect(new Rect(cx - bodyWidth * 0.5f, bodyTopY, bodyWidth, bodyHeight), c);
            }

            // "Now" price line
            float nowY = PriceToY(nowPrice, minP, maxP, plotY, 144f);
            DrawRect(new Rect(plotX, nowY, 316f, 1f), new Color(1f, 0.85f, 0.3f, 0.55f));

            // The minutes shown are clamped to at least 1.
            GUI.Label(new Rect(left + 14, 226, 344, 18), string.Format(L10N.T("现价 {0:0.00} ｜ 每格 {1} 分钟 ｜ 红涨绿跌 ｜ 共 {2} 格", "Now {0:0.00} | {1} min/bar | red up, green down | {2} bars"), nowPrice, Math.Max(1, Plugin.PricePeriodMinutes.Value), barCount), hintStyle);
        }

        /// <summary>
        /// Maps price linearly so that min lands at the bottom (py + plotH) and max at the top
        /// (py). A near-zero range returns the vertical middle. For example, with min 1, max 2,
        /// price 1.25, py 72 and height 144, t is 0.25 and y is 72 + 108 = 180.
        /// </summary>
        private static float PriceToY(double price, double min, double max, float py, float plotH)
        {
            if (max - min < 0.000000001) return py + plotH * 0.5f;
            double t = (price - min) / (max - min);
            return (float)(py + plotH * (1.0 - t));
        }

        /// <summary>
        /// Drawn only while the game's fractionator window is open on an exchange. Prices use the
        /// star of that fractionator's planet, not GameMain.localStar. The mode buttons it draws
        /// are recorded for HandleClicks.
        /// </summary>
        private void DrawOpenExchangePanel()
        {
            UIFractionatorWindow window = GetOpenFractionatorWindow();
            if (window == null) return;
            FractionatorComponent exch;
            if (!ExchangeLogic.TryGetExchange(window.factorySystem, window.fractionatorId, out exch)) return;

            FactorySystem factory = window.factorySystem;
            StarData star = factory.planet != null ? factory.planet.star : null;
            if (star == null) return;
            int index = window.fractionatorId;
            int mode = ExchangeLogic.GetMode(in exch);
            double price = PriceService.GetPrice(star);
            int buyNet;
            double sellNet;
            PriceService.GetQuotes(price, out buyNet, out sellNet);
            // Clamped so the photon cost shown is never below 1 coin.
            int photonCost = Math.Max(1, Plugin.PhotonCoinCost.Value);
            int input = exch.fluidInputCount;
            int output = exch.productOutputCount;
            float pwr = ExchangeLogic.GetPowerRatio(factory, in exch);
            // A power ratio of 0.1 or less reads as no power, below 0.99 as low, and otherwise as
            // powered. For example, 0.5 shows Low power.
            string powerText = pwr <= 0.1f ? L10N.T("未供电", "No power") : pwr < 0.99f ? L10N.T("电力不足", "Low power") : L10N.T("已通电", "Powered");

            float x = 16;
            // Placed just below the market panel, which ends at y 398, when that panel is open.
            float y0 = marketVisible ? 404 : 16;
            GUI.Box(new Rect(x, y0, 620, 344), GUIContent.none, panelStyle);
            float textX = x + 14;
            float y = y0 + 8;
            GUI.Label(new Rect(textX, y, 556, 24), string.Format(L10N.T("光子证券交易所 #{0} · {1}", "Photon Stock Exchange #{0} · {1}"), index, ShortName(star)), titleStyle);
            DrawCloseButton(x + 620f - 34f, y0 + 8, out exchangeCloseRect, out hasExchangeClose);
            y += 30;
            GUI.Label(new Rect(textX, y, 590, 24), string.Format(L10N.T("状态：{0}    模式：{1}", "Status: {0}    Mode: {1}"), powerText, ExchangeLogic.ModeName(mode)), goldStyle);
            y += 27;
            GUI.Label(new Rect(textX, y, 590, 22), string.Format(L10N.T("基准价：1 能量币 = {0:0.00} 太阳帆", "Base price: 1 coin = {0:0.00} sails"), price), textStyle);
            y += 26;
            GUI.Label(new Rect(textX, y, 590, 22), string.Format(L10N.T("税后：买币 {0} 帆 = 1 币", "After tax: buy {0} sails = 1 coin"), buyNet), textStyle);
            y += 26;
            GUI.Label(new Rect(textX, y, 590, 22), string.Format(L10N.T("税后：卖币 1 币 = {0:0.000} 帆", "After tax: sell 1 coin = {0:0.000} sails"), sellNet), textStyle);
            y += 26;
            GUI.Label(new Rect(textX, y, 590, 22), string.Format(L10N.T("兑换光子：{0} 能量币 = 1 光子（不计税）", "Photons: {0} coins = 1 photon (tax free)"), photonCost), textStyle);
            y += 26;
            GUI.Label(new Rect(textX, y, 590, 22), string.Format(L10N.T("仓内：输入 {0} 件 ｜ 产出 {1} 件", "Buffered: input {0}  |  output {1}"), input, output), hintStyle);
            y += 30;
            GUI.Label(new Rect(textX, y, 590, 22), L10N.T("切换模式（仓内物品会退还给你）：", "Switch mode (buffered items are refunded to you):"), hintStyle);
            y += 26;
            DrawModeButton(new Rect(textX, y, 168, 28), L10N.T("卖出币（币→帆）", "Sell coins (coins->sails)"), TradeMode.SellSails, mode);
            DrawModeButton(new Rect(textX + 176, y, 168, 28), L10N.T("买入币（帆→币）", "Buy coins (sails->coins)"), TradeMode.BuySails, mode);
            DrawModeButton(new Rect(textX + 352, y, 196, 28), L10N.T("兑换光子（币→光子）", "Buy photons (coins->photons)"), TradeMode.BuyPhotons, mode);
            y += 34;
            GUI.Label(new Rect(textX, y, 590, 22), L10N.T("两侧传送带进货，中间传送带出货（无延迟）。", "Side belts = input, middle belt = output (no delay)."), hintStyle);
        }

        /// <summary>
        /// The click is not acted on here. HandleClicks later finds it in the recorded rectangle
        /// and calls SetMode. The current mode is marked with &gt; &lt; when its int value equals
        /// the enum value.
        /// </summary>
        private static void DrawModeButton(Rect rect, string label, TradeMode target, int currentMode)
        {
            string text = (int)target == currentMode ? "> " + label + " <" : label;
            GUI.Button(rect, text, buttonStyle);
            exchangeButtonRects.Add(rect);
            exchangeButtonModes.Add(target);
        }

        /// <summary>
        /// Returns null unless the window is active with a positive fractionatorId and a factory.
        /// Any exception while reading the UI also yields null.
        /// </summary>
        private static UIFractionatorWindow GetOpenFractionatorWindow()
        {
            try
            {
                UIGame ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                if (ui == null) return null;
                UIFractionatorWindow window = ui.fractionatorWindow;
                if (window == null || !window.active || window.fractionatorId <= 0 || window.factorySystem == null) return null;
                return window;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Falls back from displayName to name to "#" plus the index, then truncates to six
        /// characters. For example, "Alpha Centauri" becomes "Alpha ".
        /// </summary>
        private static string ShortName(StarData star)
        {
            if (star == null) return "?";
            string name = star.displayName;
            if (string.IsNullOrEmpty(name)) name = star.name;
            if (string.IsNullOrEmpty(name)) return "#" + star.index;
            return name.Length <= 6 ? name : name.Substring(0, 6);
        }

        /// <summary>
        /// Rebuilds when the epoch changes or the list is empty. A missing galaxy leaves the lists
        /// empty, so the rebuild is attempted again on the next call. Every star is offered to both
        /// rankings using the same price.
        /// </summary>
        private static void RefreshMarketCache()
        {
            long epoch = PriceService.GetEpoch();
            if (epoch == cachedEpoch && cheapest.Count > 0) return;
            cachedEpoch = epoch;
            cheapest.Clear();
            dearest.Clear();
            cheapestPrice.Clear();
            dearestPrice.Clear();
            GalaxyData galaxy = GameMain.galaxy;
            if (galaxy == null || galaxy.stars == null) return;
            int count = galaxy.starCount;
            for (int i = 0; i < count; i++)
            {
                StarData star = galaxy.stars[i];
                if (star == null) continue;
                double p = PriceService.GetPriceAt(star, epoch);
                InsertSorted(star, p, cheapest, cheapestPrice, true);
                InsertSorted(star, p, dearest, dearestPrice, false);
            }
        }

        /// <summary>
        /// Places the new entry before the first price it strictly beats, so ties keep the earlier
        /// star ahead. Positions at six or beyond are dropped, and the list is trimmed back to six.
        /// For example, with ascending prices [1,2,3,4,5,6], the price 2.5 is inserted at position
        /// 2 and the 6 is removed.
        /// </summary>
        private static void InsertSorted(StarData star, double price, List<StarData> stars, List<double> prices, bool ascending)
        {
            int pos = prices.Count;
            int max = 6;
            for (int i = 0; i < prices.Count; i++)
            {
                if (ascending ? price < prices[i] : price > prices[i])
                {
                    pos = i;
                    break;
                }
            }
            if (pos >= max) return;
            prices.Insert(pos, price);
            stars.Insert(pos, star);
            if (prices.Count > max)
            {
                prices.RemoveAt(prices.Count - 1);
                stars.RemoveAt(stars.Count - 1);
            }
        }

        /// <summary>
        /// Draws a 22x22 box with the 12x12 cross inset by 5 px, and hands the rectangle back so
        /// HandleClicks can hit-test it. The cross texture is built once and reused.
        /// </summary>
        private static void DrawCloseButton(float x, float y, out Rect rect, out bool has)
        {
            rect = new Rect(x, y, 22, 22);
            has = true;
            GUI.Box(rect, GUIContent.none, closeStyle);
            if (closeTex == null) closeTex = MakeCloseTexture();
            GUI.DrawTexture(new Rect(rect.x + 5, rect.y + 5, 12, 12), closeTex);
        }

        /// <summary>
        /// Builds two diagonals, each 3 px thick (|px - y| &lt;= 1 and its mirror), and clears the
        /// 2x2 corners. For example, pixel (0,0) lies on a diagonal but is cleared as a corner,
        /// which trims the line ends.
        /// </summary>
        private static Texture2D MakeCloseTexture()
        {
            Texture2D t = new Texture2D(12, 12, TextureFormat.RGBA32, false);
            Color clear = new Color(1f, 1f, 1f, 0f);
            Color cross = new Color(1f, 0.38f, 0.33f, 1f);
            for (int y = 0; y < 12; y++)
                for (int px = 0; px < 12; px++)
                {
                    bool d1 = Mathf.Abs(px - y) <= 1;
                    bool d2 = Mathf.Abs(px - (11 - y)) <= 1;
                    bool inCorner = (px < 2 && y < 2) || (px < 2 && y > 9) || (px > 9 && y < 2) || (px > 9 && y > 9);
                    t.SetPixel(px, y, (d1 || d2) && !inCorner ? cross : clear);
                }
            t.Apply();
            return t;
        }

        /// <summary>
        /// Tints the shared white pixel through GUI.color, then restores the previous colour so
        /// later GUI calls are not tinted.
        /// </summary>
        private static void DrawRect(Rect rect, Color color)
        {
            if (whiteTex == null)
            {
                whiteTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                whiteTex.SetPixel(0, 0, Color.white);
                whiteTex.Apply();
            }
            Color prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, whiteTex);
            GUI.color = prev;
        }

        /// <summary>
        /// Creates a new texture on each call, so it is only called from the one-time style setup.
        /// </summary>
        private static Texture2D MakeTex(Color color)
        {
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Reads GUI.skin, which Unity only allows inside OnGUI, so it is called from there. The
        /// font is requested from a list of OS font names, and the styles' own fontSize settings
        /// override its size of 14.
        /// </summary>
        private static void EnsureStyles()
        {
            if (stylesReady) return;
            stylesReady = true;
            try
            {
                cjkFont = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "Noto Sans CJK SC", "Arial Unicode MS" }, 14);
            }
            catch
            {
                cjkFont = null;
            }
            panelStyle = new GUIStyle(GUI.skin.box);
            panelStyle.normal.background = MakeTex(new Color(0.04f, 0.05f, 0.07f, 0.90f));
            titleStyle = MakeLabel(15, FontStyle.Bold, new Color(1f, 0.85f, 0.3f));
            goldStyle = MakeLabel(13, FontStyle.Bold, new Color(1f, 0.78f, 0.25f));
            textStyle = MakeLabel(12, FontStyle.Normal, Color.white);
            hintStyle = MakeLabel(11, FontStyle.Normal, new Color(0.72f, 0.78f, 0.84f));
            rowStyle = MakeLabel(12, FontStyle.Normal, new Color(0.95f, 0.92f, 0.85f));
            buttonStyle = new GUIStyle(GUI.skin.button);
            buttonStyle.fontSize = 12;
            buttonStyle.alignment = TextAnchor.MiddleCenter;
            buttonStyle.wordWrap = false;
            if (cjkFont != null) buttonStyle.font = cjkFont;
            closeStyle = new GUIStyle(GUI.skin.button);
            closeStyle.fontSize = 15;
            closeStyle.fontStyle = FontStyle.Bold;
            closeStyle.alignment = TextAnchor.MiddleCenter;
            closeStyle.padding = new RectOffset(0, 0, 0, 0);
            closeStyle.border = new RectOffset(0, 0, 0, 0);
            closeStyle.normal.textColor = new Color(1f, 0.42f, 0.38f);
            closeStyle.hover.textColor = new Color(1f, 0.25f, 0.2f);
            closeStyle.active.textColor = new Color(1f, 0.2f, 0.15f);
            if (cjkFont != null) closeStyle.font = cjkFont;
            closeLabelStyle = new GUIStyle(GUI.skin.label);
            closeLabelStyle.fontSize = 16;
            closeLabelStyle.fontStyle = FontStyle.Bold;
            closeLabelStyle.alignment = TextAnchor.MiddleCenter;
            closeLabelStyle.padding = new RectOffset(0, 0, 0, 0);
            closeLabelStyle.wordWrap = false;
            closeLabelStyle.normal.textColor = new Color(1f, 0.42f, 0.38f);
            if (cjkFont != null) closeLabelStyle.font = cjkFont;
        }

        /// <summary>
        /// Builds a non-wrapping copy of the skin's label style with the given size, weight and
        /// colour, using cjkFont when it exists.
        /// </summary>
        private static GUIStyle MakeLabel(int size, FontStyle style, Color color)
        {
            GUIStyle s = new GUIStyle(GUI.skin.label);
            s.fontSize = size;
            s.fontStyle = style;
            s.wordWrap = false;
            s.normal.textColor = color;
            if (cjkFont != null) s.font = cjkFont;
            return s;
        }
    }
}
