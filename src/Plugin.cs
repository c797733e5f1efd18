/*
 * BepInEx calls Awake once when it adds this component. Awake keeps the logger, binds the settings
 * into static fields that the rest of the plug-in reads, registers the two key binds and then the
 * exchange's strings, items, model and recipe. Only after that does it add MarketOverlay, so the
 * settings and keys exist before the overlay's own Awake runs. A failed registration is logged and
 * leaves Registered false rather than stopping Awake, so the overlay is added either way.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CommonAPI;
using CommonAPI.Systems;
using UnityEngine;

namespace StockExchange
{
    /// <summary>
    /// Entry point that BepInEx creates: binds the settings, registers the two key binds and the
    /// exchange's content, and puts the overlay, which runs the trade tick, on its own game object.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(CommonAPIPlugin.GUID)]
    [CommonModuleDependency(nameof(ProtoRegistry), nameof(CustomKeyBindSystem))]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "stockexchange.plugin";
        public const string NAME = "StockExchange";
        public const string VERSION = "1.0.0";

        /// <summary>
        /// ITEM_FRACTIONATOR and ITEM_EXCHANGE are the proto ids that the example host gives the
        /// stock fractionator's entity and the exchange's entity.
        /// </summary>
        private const int ITEM_COIN = 6008;
        private const int ITEM_EXCHANGE = 6009;
        private const int ITEM_FRACTIONATOR = 2314;
        private const int RECIPE_ID = 6010;
        private const int EXCHANGE_MODEL_ID = 460;
        // The exchange is built from the stock fractionator's prefab, so the game gives it a
        // FractionatorComponent that ExchangeLogic drives.
        private const string FRACTIONATOR_PREFAB = "Entities/Prefabs/fractionator";

        /// <summary>
        /// Static so other classes can read .Value without a reference to the plug-in; the fields
        /// stay null until Awake has run.
        /// </summary>
        public static ConfigEntry<double> BasePrice;
        public static ConfigEntry<double> RegionSpread;
        public static ConfigEntry<double> Volatility;
        public static ConfigEntry<double> TaxRate;
        public static ConfigEntry<int> PricePeriodMinutes;
        public static ConfigEntry<int> PhotonCoinCost;
        public static ConfigEntry<int> UnlockTechId;
        public static ConfigEntry<bool> RequirePower;

        public static PressKeyBind ToggleMarketKey;
        public static PressKeyBind ToggleChartKey;

        /// <summary>True once the content is registered; the trade tick stays off until then.</summary>
        public static bool Registered { get; private set; }

        /// <summary>
        /// Static so the static helpers can log. It is null before Awake, and the ?. in LogInfo and
        /// LogError then drops the message instead of throwing.
        /// </summary>
        private static ManualLogSource log;

        private void Awake()
        {
            // Kept first so that a failure in any later step can already be logged.
            log = Logger;
            BasePrice = Config.Bind("Market", "BasePrice", 1.0, "Price of 1 coin in sails before the star's offset and the wave");
            RegionSpread = Config.Bind("Market", "RegionSpread", 0.3, "How far a star's price level lies from the base, as a fraction");
            Volatility = Config.Bind("Market", "Volatility", 0.25, "How far the price swings over time, as a fraction");
            TaxRate = Config.Bind("Market", "TaxRate", 0.1, "Tax on buying and selling coins, 0 to 0.5");
            PricePeriodMinutes = Config.Bind("Market", "PricePeriodMinutes", 10, "Game minutes between price changes");
            PhotonCoinCost = Config.Bind("Market", "PhotonCoinCost", 1, "Coins for one critical photon");
            UnlockTechId = Config.Bind("Unlock", "UnlockTechId", 0, "Tech that unlocks the exchange recipe; 0 or less unlocks it at once");
            RequirePower = Config.Bind("Building", "RequirePower", true, "Trade only while the building's network gives it more than 10% power");

            // Each bind is looked up right after it is registered; either field is null if the
            // lookup does not return a PressKeyBind.
            ToggleMarketKey = RegisterPressKey("ToggleStockMarket", KeyCode.F6);
            ToggleChartKey = RegisterPressKey("ToggleStockChart", KeyCode.F7);

            RegisterContent();
            gameObject.AddComponent<MarketOverlay>();
        }

        private static PressKeyBind RegisterPressKey(string name, KeyCode key)
        {
            // The key is registered with no modifier (0), and GetKeyBind reads it back under the
            // same name.
            CustomKeyBindSystem.RegisterKeyBind<PressKeyBind>(new BuiltinKey { name = name, key = new CombineKey((int)key, 0) });
            return CustomKeyBindSystem.GetKeyBind(name) as PressKeyBind;
        }

        private static void RegisterContent()
        {
            // Reset before the attempt so the flag reports only the outcome of this call.
            Registered = false;
            try
            {
                // Strings come first because the items and the recipe refer to them by key; each
                // key carries its Chinese and then its English text.
                ProtoRegistry.RegisterString("SECoinName", "能量币", "Energy coin");
                ProtoRegistry.RegisterString("SECoinDesc", "光子证券交易所的货币，可用太阳帆买入，卖出换回太阳帆，或兑换临界光子。",
                    "The exchange's currency: bought with solar sails, sold for sails, or traded for critical photons.");
                ProtoRegistry.RegisterString("SEExchangeName", "光子证券交易所", "Photon Stock Exchange");
                ProtoRegistry.RegisterString("SEExchangeDesc", "按所在星系的浮动价格交易太阳帆、能量币和临界光子。",
                    "Trades solar sails, energy coins and critical photons at its star system's drifting price.");

                // The last two arguments are the grid index and the stack size: coins stack to
                // 1000 and exchanges to 50.
                ProtoRegistry.RegisterItem(ITEM_COIN, "SECoinName", "SECoinDesc", "Assets/StockExchange/Icons/coin", 1610, 1000);
                ItemProto exchange = ProtoRegistry.RegisterItem(ITEM_EXCHANGE, "SEExchangeName", "SEExchangeDesc", "Assets/StockExchange/Icons/exchange", 2610, 50);
                // Ties the fractionator prefab to the exchange item, so placing an exchange builds
                // a fractionator.
                ProtoRegistry.RegisterModel(EXCHANGE_MODEL_ID, exchange, FRACTIONATOR_PREFAB);
                // One stock fractionator makes one exchange.
                ProtoRegistry.RegisterRecipe(RECIPE_ID, ERecipeType.Assemble, 60, new[] { ITEM_FRACTIONATOR }, new[] { 1 },
                    new[] { ITEM_EXCHANGE }, new[] { 1 }, "SEExchangeDesc");
                // Reached only when every registration succeeded. An exception partway leaves the
                // earlier entries registered but this flag false.
                Registered = true;
            }
            catch (Exception e)
            {
                // The error is swallowed here so that Awake goes on to add the overlay.
                LogError("content registration failed", e);
            }
        }

        internal static void LogInfo(string message)
        {
            log?.LogInfo(message);
        }

        internal static void LogError(string message, Exception e)
        {
            // The exception's ToString, which includes its stack trace, follows the message.
            log?.LogError(message + ": " + e);
        }
    }
}
