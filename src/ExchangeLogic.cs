using System;
using UnityEngine;

namespace StockExchange
{
    /// <summary>
    /// Core of the "股市" (exchange): a Fractionator (6009) whose `seed` field selects the
    /// trade mode —
    ///
    ///   seed = 1  SELL coins         feed it 能量币,
    ///                                it yields 太阳帆 at today's price - tax.
    ///   seed = 2  BUY coins          feed it 太阳帆,
    ///                                it yields 能量币 at today's price + tax.
    ///   seed = 3  EXCHANGE photons   feed it 能量币,
    ///                                it yields 光子 at a fixed cost.
    ///
    /// Unknown values (0, 4+) act as BUY coins.
    /// </summary>
    internal static class ExchangeLogic
    {
        // Hard ceilings against unbounded growth if the machine is starved/backed up.
        private const int MaxPendingInput = 20000;
        private const int MaxOutputBuffer = 200;
        private const int MaxConvertPerTick = 4;

        private const int MODE_SELL = 0;
        private const int MODE_BUY = 1;
        private const int MODE_EXCHANGE = 2;

        private const int ITEM_SAIL = 1501;
        private const int ITEM_COIN = 6008;
        private const int ITEM_PHOTON = 1208;

        private const int EXCHANGE_PROTO_ID = 6009;
        private const int RECIPE_ID = 6010;

        private const int MilliquantsPerSail = 1000;
        private const int MaxPendingMilliquants = 100000;

        // ---- instrumentation ----
        internal static long TicksSeen;

        // ===================== mode accessors =====================

        internal static int GetMode(in FractionatorComponent frac)
        {
            // Maps seed 1..3 to modes 0..2: seed 1 is SELL (0), seed 2 is BUY (1), seed 3 is
            // EXCHANGE (2). A seed of 0 gives -1 and a seed of 4 gives 3, and both fall back to
            // BUY.
            int m = (int)frac.seed - 1;
            return (m < 0 || m > 2) ? MODE_BUY : m;   // unknown/legacy → BUY coins
        }

        private static int ModeInputItem(int mode)  => mode == MODE_BUY ? ITEM_SAIL : ITEM_COIN;
        private static int ModeOutputItem(int mode) => mode == MODE_BUY  ? ITEM_COIN
                                                     : mode == MODE_SELL ? ITEM_SAIL
                                                     : ITEM_PHOTON;

        internal static string ModeName(int mode)
        {
            if (mode == MODE_SELL) return L10N.T("卖出能量币（币 → 太阳帆）", "Sell coins (coins -> sails)");
            if (mode == MODE_EXCHANGE) return L10N.T("兑换光子（币 → 光子）", "Buy photons (coins -> photons)");
            return L10N.T("买入能量币（太阳帆 → 币）", "Buy coins (sails -> coins)");
        }

        // ===================== shared helpers =====================

        internal static bool TryGetExchange(FactorySystem fs, int fracId, out FractionatorComponent frac)
        {
            frac = default;
            if (fs == null || fs.factory == null || fs.fractionatorPool == null) return false;
            // Index 0 and any index outside the pool are rejected before the array is read.
            if (fracId <= 0 || fracId >= fs.fractionatorPool.Length) return false;
            ref FractionatorComponent f = ref fs.fractionatorPool[fracId];
            if (f.id != fracId || f.entityId <= 0) return false;
            EntityData[] pool = fs.factory.entityPool;
            // The entity has to be a 6009 machine, so stock fractionators cannot be retargeted.
            if (f.entityId >= pool.Length || pool[f.entityId].protoId != EXCHANGE_PROTO_ID) return false;
            frac = f;
            return true;
        }

        internal static void SetMode(FactorySystem fs, int fracId, TradeMode mode, Player player)
        {
            if (!TryGetExchange(fs, fracId, out FractionatorComponent current)) return;
            // Returning here when the mode does not change keeps the pending input, the output
            // buffer and the progress instead of refunding them.
            if (GetMode(in current) == (int)mode) return;   // no-op: keep the buffers
            ref FractionatorComponent frac = ref fs.fractionatorPool[fracId];
            // The refund has to run before the seed is rewritten, because RefundPending reads the
            // mode from the seed to decide which items go back. After the seed changes, pending
            // input would be refunded as the new mode's item.
            RefundPending(ref frac, player);
            // Stores mode + 1, the inverse of GetMode, so TradeMode values 0..2 must line up with
            // MODE_SELL, MODE_BUY and MODE_EXCHANGE.
            frac.seed = (uint)((int)mode + 1);
            Plugin.LogInfo($"[exchange] mode -> {mode} (frac {fracId})");
        }

        // ===================== tick =====================

        private static long lastTickedGameTick = long.MinValue;

        internal static void TickAll()
        {
            if (!Plugin.Registered) return;
            GameData data = GameMain.data;
            if (data == null || data.factories == null) return;
            long tick = GameMain.gameTick;
            // Only one pass runs per game tick, even if TickAll is called several times in that
            // tick. This keeps a tick from converting or taking in items twice.
            if (tick == lastTickedGameTick) return;
            lastTickedGameTick = tick;
            int n = data.factoryCount;
            if (n > data.factories.Length) n = data.factories.Length;
            for (int i = 0; i < n; i++)
            {
                PlanetFactory factory = data.factories[i];
                if (factory == null || factory.factorySystem == null) continue;
                try
                {
                    TickFactory(factory.factorySystem);
                }
                catch (Exception e)
                {
                    // A failure in one factory is logged, and the loop goes on to the next
                    // factory.
                    Plugin.LogError("TickAll factory failed", e);
                }
            }
        }

        internal static void TickFactory(FactorySystem fs)
        {
            if (!Plugin.Registered || fs == null) return;
            TicksSeen++;
            if (GameMain.data == null || GameMain.history == null) return;
            EnsureRecipeUnlocked();
            PlanetFactory factory = fs.factory;
            if (factory == null) return;
            CargoTraffic traffic = factory.cargoTraffic;
            if (traffic == null) return;
            FractionatorComponent[] fracPool = fs.fractionatorPool;
            if (fracPool == null) return;
            int cursor = fs.fractionatorCursor;
            // Clamps the cursor so a cursor past the pool end cannot index out of range.
            if (cursor > fracPool.Length) cursor = fracPool.Length;
            EntityData[] entityPool = factory.entityPool;
            for (int i = 1; i < cursor; i++)
            {
                ref FractionatorComponent frac = ref fracPool[i];
                // Pool slots whose id differs from their index are free, so they are skipped.
                if (frac.id != i) continue;                 // hole
                int entityId = frac.entityId;
                if (entityId <= 0 || entityId >= entityPool.Length) continue;
                // Other fractionators in the same pool are skipped, so only 6009 machines trade.
                if (entityPool[entityId].protoId != EXCHANGE_PROTO_ID) continue;   // stock fractionator
                try
                {
                    Process(ref frac, fs, traffic);
                }
                catch (Exception e)
                {
                    // swallowed per-machine so one bad container can't kill the loop
                    Plugin.LogError($"trade tick failed (fracId={i})", e);
                }
            }
        }

        /// <summary>
        /// Unlocks the gate recipe (6010): at once when UnlockTechId is 0 or less, otherwise
        /// once that tech is unlocked. The unlock is never taken back.
        /// </summary>
        internal static void EnsureRecipeUnlocked()
        {
            GameHistoryData history = GameMain.history;
            if (history == null) return;
            int gate = Plugin.UnlockTechId.Value;
            if (gate <= 0)
            {
                // With no gate tech, the recipe is unlocked on the first tick.
                if (!history.RecipeUnlocked(RECIPE_ID)) history.UnlockRecipe(RECIPE_ID);
            }
            else if (!history.RecipeUnlocked(RECIPE_ID) && history.TechUnlocked(gate))
            {
                history.UnlockRecipe(RECIPE_ID);
            }
        }

        private static void Process(ref FractionatorComponent frac, FactorySystem fs, CargoTraffic traffic)
        {
            // No throughput cap: keep the machine an unlimited pass-through.
            frac.fluidInputMax = 0;
            frac.productOutputMax = 0;
            frac.fluidOutputMax = 0;

            StarData star = fs.planet?.star;
            if (star == null) return;

            int mode = GetMode(in frac);
            // Writes the normalized seed back, so an unknown seed such as 0 or 7 becomes 2 (BUY).
            // From then on the stored mode matches what the machine does.
            if (frac.seed != (uint)(mode + 1)) frac.seed = (uint)(mode + 1);

            // Today's price folded with the configurable exchange tax.
            double price = PriceService.GetPrice(star);
            double tax = Mathf.Clamp((float)Plugin.TaxRate.Value, 0f, 0.5f);

            // Ports follow the mode: each mode has a fixed input and output item.
            int inputItem = ModeInputItem(mode);

            // ---- intake from the input ports; a belt carrying another item is left alone ----
            if (!frac.isOutput1 && frac.belt1 > 0) IntakeFromBelt(ref frac, traffic, frac.belt1, inputItem);
            // The same input item is accepted on both input ports. An output-flagged port is never
            // pulled from.
            if (!frac.isOutput2 && frac.belt2 > 0) IntakeFromBelt(ref frac, traffic, frac.belt2, inputItem);

            // ---- power gate ----
            float powerRatio = GetPowerRatio(fs, in frac);
            // The machine counts as powered above 10% of the network's supply, or always when
            // RequirePower is off or missing. Intake from belts runs even without power.
            bool powered = Plugin.RequirePower == null || !Plugin.RequirePower.Value || powerRatio > 0.1f;

            // ---- convert under power, then output the ready product in the same tick ----
            if (powered)
            {
                if (mode == MODE_BUY) ConvertBuySails(ref frac, price, tax);        // sails → coins
                else if (mode == MODE_SELL) ConvertSellSails(ref frac, price, tax); // coins → sails
                else ConvertBuyPhotons(ref frac);                                   // coins → photons (fixed)

                // Output runs in the same powered tick as conversion, so a product can leave the
                // machine in the tick it is made.
                OutputToBelt(ref frac, traffic, ModeOutputItem(mode));
            }

            // ---- liveness for the visual spin ----
            frac.isWorking = powered && (frac.fluidInputCount > 0 || frac.productOutputCount > 0 ||
                                         frac.fluidInputInc > 0 || frac.fluidOutputCount > 0 ||
                                         frac.progress > 0);
        }

        // ===================== power =====================

        /// <summary>
        /// Live power ratio 0..1 of the network feeding this machine's consumer.
        /// </summary>
        internal static float GetPowerRatio(FactorySystem fs, in FractionatorComponent frac)
        {
            try
            {
                PlanetFactory factory = fs.factory;
                PowerSystem power = factory?.powerSystem;
                if (power == null) return 0f;
                if (frac.pcId <= 0 || frac.pcId >= power.consumerPool.Length) return 0f;
                int networkId = power.consumerPool[frac.pcId].networkId;
                if (networkId <= 0 || power.netPool == null || networkId >= power.netPool.Length) return 0f;
                PowerNetwork net = power.netPool[networkId];
                return net != null ? (float)net.consumerRatio : 0f;
            }
            catch { return 0f; }
        }

        // ===================== belt I/O (fixed fractionator port) =====================

        /// <summary>
        /// Pull the item sitting on the REAR of an input port's belt, but only if it is the
        /// mode's input item:
        ///   BUY  machine (sell sails):        太阳帆 (1501)
        ///   SELL machine (sell coins):        能量币 (6008)
        ///   EXCHANGE machine (photon minted): 能量币 (6008) — photons are OUTPUT only
        /// </summary>
        private static void IntakeFromBelt(ref FractionatorComponent frac, CargoTraffic traffic, int beltId, int itemId)
        {
            // The cap is checked before the pickup, so one stack can carry the count past 20000.
            if (frac.fluidInputCount >= MaxPendingInput) return;
            if (traffic.GetItemIdAtRear(beltId) != itemId) return;
            // A whole stack is taken at once, and the count grows by the stack size rather than by
            // 1.
            if (traffic.TryPickItemAtRear(beltId, itemId, null, out byte stack, out _) > 0 && stack > 0)
            {
                frac.fluidInputCount += stack;
                frac.fluidInputCargoCount = stack;
                Plugin.LogInfo($"in : +{stack} #{itemId} (pending {frac.fluidInputCount})");
            }
        }

        /// <summary>
        /// 太阳帆 → 能量币. One coin costs ceil(price × (1 + tax)) sails.
        /// </summary>
        private static void ConvertBuySails(ref FractionatorComponent frac, double price, double tax)
        {
            // Rounds up and is at least 1. For example, price 1.3 and tax 0.1 give 1.43, which
            // costs 2 sails per coin. A price that rounds to 0 still costs 1 sail.
            int cost = Math.Max(1, (int)Math.Ceiling(price * (1.0 + tax)));
            int guard = 0;
            while (frac.fluidInputCount >= cost && frac.productOutputCount < MaxOutputBuffer && guard++ < MaxConvertPerTick)
            {
                frac.fluidInputCount -= cost;
                frac.productOutputCount += 1;
                Plugin.LogInfo($"buy: -{cost} sail -> +1 coin (out buffer {frac.productOutputCount})");
            }
        }

        /// <summary>
        /// 能量币 → 太阳帆. Fractional sell price accrues as an integer milliquant
        /// accumulator in frac.progress.
        /// </summary>
        private static void ConvertSellSails(ref FractionatorComponent frac, double price, double tax)
        {
            double sailsPerCoinSold = price * (1.0 - tax);
            // Example: price 1.3 and tax 0.1 give 1.17 sails per coin, which is 1170 milliquants.
            // One coin leaves progress at 1170, which pays out 1 sail and keeps 170.
            int add = (int)Math.Floor(sailsPerCoinSold * MilliquantsPerSail);   // milliquants per coin
            // A positive rate too small to reach one milliquant still adds 1, so selling coins is
            // never a total loss to rounding.
            if (add <= 0 && sailsPerCoinSold > 0.0) add = 1;
            int guard = 0;
            // Takes at most 4 coins per tick, and stops once progress reaches 100000 milliquants,
            // so the accumulator stays bounded while the output is blocked.
            while (frac.fluidInputCount > 0 && frac.progress < MaxPendingMilliquants && guard++ < MaxConvertPerTick)
            {
                frac.fluidInputCount -= 1;
                frac.progress += add;
            }
            // This drain has no per-tick count limit. It stops only when progress falls below 1000
            // or the output buffer reaches 200.
            while (frac.progress >= MilliquantsPerSail && frac.productOutputCount < MaxOutputBuffer)
            {
                frac.progress -= MilliquantsPerSail;
                frac.productOutputCount += 1;
                Plugin.LogInfo($"sell: +1 sail (out buffer {frac.productOutputCount}, milli left {frac.progress})");
            }
        }

        /// <summary>
        /// 能量币 → 光子 (pure sink, no fee). PhotonCoinCost is read live from Plugin.
        /// </summary>
        private static void ConvertBuyPhotons(ref FractionatorComponent frac)
        {
            int cost = Math.Max(1, Plugin.PhotonCoinCost.Value);
            int guard = 0;
            while (frac.fluidInputCount >= cost && frac.productOutputCount < MaxOutputBuffer && guard++ < MaxConvertPerTick)
            {
                frac.fluidInputCount -= cost;
                frac.productOutputCount += 1;
                Plugin.LogInfo($"photon: -{cost} coin -> +1 photon (out buffer {frac.productOutputCount})");
            }
        }

        /// <summary>
        /// Push ONE parked product onto the output belt (belt0). While the belt is full the
        /// product stays in the output buffer.
        /// </summary>
        private static void OutputToBelt(ref FractionatorComponent frac, CargoTraffic traffic, int outputItem)
        {
            int head = frac.belt0;
            if (head <= 0) return;
            if (frac.productOutputCount <= 0) return;

            // Only one item goes out per tick. If the insert fails, the count is kept for a later
            // tick.
            if (traffic.TryInsertItemAtHead(head, outputItem, 1, 0))
                frac.productOutputCount--;
        }

        // ===================== refund =====================

        /// <summary>
        /// Return every in-flight unit to the player, then clear the buffers.
        /// Called on every mode switch.
        /// </summary>
        internal static void RefundPending(ref FractionatorComponent frac, Player player)
        {
            int mode = GetMode(in frac);
            int inCount = frac.fluidInputCount;            // hasn't been converted yet
            int outCount = frac.productOutputCount;        // finished, awaiting port
            // Only whole sails are refunded, so progress 1170 gives back 1. The remainder below
            // 1000 is cleared further down without a refund.
            int partialSails = (mode == MODE_SELL) ? frac.progress / MilliquantsPerSail : 0;
            // fluidInputInc and fluidOutputCount are refunded as coins and sails in every mode.
            // The new mode's logic does not read them.
            int leftoverCoins = frac.fluidInputInc;
            int leftoverSails = frac.fluidOutputCount;

            Plugin.LogInfo($"[refund] frac entity={frac.entityId} mode={mode} in={inCount} out={outCount} prog={frac.progress} oldCoin={leftoverCoins} oldSail={leftoverSails} player={player != null}");
            if (player != null)
            {
                int inItem = ModeInputItem(mode);
                int outItem = ModeOutputItem(mode);
                if (inCount > 0) player.TryAddItemToPackage(inItem, inCount, 0, true, 0, false);
                if (outCount > 0) player.TryAddItemToPackage(outItem, outCount, 0, true, 0, false);
                if (partialSails > 0) player.TryAddItemToPackage(ITEM_SAIL, partialSails, 0, true, 0, false);
                if (leftoverCoins > 0) player.TryAddItemToPackage(ITEM_COIN, leftoverCoins, 0, true, 0, false);
                if (leftoverSails > 0) player.TryAddItemToPackage(ITEM_SAIL, leftoverSails, 0, true, 0, false);
            }

            // Every buffer is zeroed, whether or not a player was there to receive the refund.
            // With a null player the pending items are dropped.
            frac.fluidInputCount = 0;
            frac.fluidInputInc = 0;
            frac.fluidOutputCount = 0;
            frac.fluidOutputInc = 0;
            frac.productOutputCount = 0;
            frac.progress = 0;
        }
    }

    /// <summary>
    /// 价格系统: every client sees the SAME price for a star, which changes over TIME on a
    /// slow deterministic path so the machine can be bought low and sold high.
    ///
    ///   epoch  = gameTick / (3600 * PricePeriodMinutes)
    ///   region = Hash01(star seed/index)   → price level per star
    ///   phase  = Hash01(star seed/index)   → wave start per star
    ///   price  = Base * (1 + spread*(2*region-1)) * (1 + vol*(0.65*sin(0.9t+phase) + 0.35*sin(0.37t+2.1*phase)))
    /// clamped to [0.2, 5].
    /// Nothing is stored or synced: the price is a pure function of (star, tick).
    /// </summary>
    public static class PriceService
    {
        /// <summary>Current price epoch, derived from the game tick.</summary>
        public static long GetEpoch()
        {
            int configured = Math.Max(1, Plugin.PricePeriodMinutes.Value);
            // The period is 3600 ticks times the configured value. A setting of 10 gives 36000
            // ticks per epoch, and a value of 0 or less is treated as 1.
            long period = 3600L * configured;
            return period > 0 ? GameMain.gameTick / period : 0L;
        }

        public static double GetPrice(StarData star) => GetPriceAt(star, GetEpoch());

        /// <summary>
        /// The epoch is a whole number here, so the price moves in steps once per epoch rather than
        /// smoothly.
        /// </summary>
        public static double GetPriceAt(StarData star, long epoch) => GetPriceAtContinuous(star, epoch);

        /// <summary>Continuous-time version of the price curve.</summary>
        public static double GetPriceAtContinuous(StarData star, double epoch)
        {
            if (star == null) return Math.Max(0.1, Plugin.BasePrice.Value);
            double basePrice = Plugin.BasePrice.Value;
            double spread = Plugin.RegionSpread.Value;
            double vol = Plugin.Volatility.Value;
            // Region offset and phase use different mixes of the star's seed and index,
            // both through an avalanche mix.
            double region = Hash01(star.seed, star.index * 31 + 7);
            // region is in [0, 1), so the star's level lies between (1 - spread) and (1 + spread)
            // times the base. For example, spread 0.3 gives 0.7x to 1.3x.
            double offset = 1.0 + spread * (region * 2.0 - 1.0);
            // A different mix from the region hash, so a star's price level and its wave start
            // vary independently. The phase is in [0, 2π).
            double phase = Hash01(star.seed * 17 + 3, star.index * 131 + 11) * Math.PI * 2.0;
            // The weights 0.65 and 0.35 sum to 1, so the wave stays within [-1, 1] and the swing
            // is at most ±vol around the star's level.
            double wave = 0.65 * Math.Sin(epoch * 0.9 + phase) + 0.35 * Math.Sin(epoch * 0.37 + phase * 2.1);
            double price = basePrice * offset * (1.0 + vol * wave);
            // The clamp keeps every price in [0.2, 5] whatever the configured base, spread and
            // volatility.
            if (price < 0.2) price = 0.2;            // floor
            else if (price > 5.0) price = 5.0;       // ceiling
            return price;
        }

        /// <summary>
        /// The two headline quotes for a price: sails paid per coin bought (price × (1+tax),
        /// rounded up) and sails received per coin sold (price × (1-tax)).
        /// </summary>
        public static void GetQuotes(double price, out int sailsPerCoin, out double sailsPerCoinSold)
        {
            // Uses the same 0..0.5 clamp as the tick, so the quotes shown match the trades made.
            double tax = Math.Max(0.0, Math.Min(0.5, Plugin.TaxRate.Value));
            // Same rounding as ConvertBuySails: price 1.3 at tax 0.1 shows 2.
            sailsPerCoin = Math.Max(1, (int)Math.Ceiling(price * (1.0 + tax)));
            // Unlike the trade, this quote is not floored to milliquants. It is the exact rate,
            // and the trade can pay slightly less per coin.
            sailsPerCoinSold = Math.Max(0.0, price * (1.0 - tax));
        }

        // FNV-1a mix of the two inputs + murmur finalizer → 0.0-1.0.
        private static double Hash01(int a, int b)
        {
            ulong h = (1469598103934665603UL ^ unchecked((uint)a)) * 1099511628211UL
                                                              ^ unchecked((uint)b);
            h *= 1099511628211UL;
            // avalanche (murmur finalizer)
            ulong z = (h ^ (h >> 33)) * 0xff51afd7ed558ccdUL;
            ulong w = (z ^ (z >> 33)) * 0xc4ceb9fe1a85ec53UL;
            // Taking the value modulo 1000000 gives 0.000000 to 0.999999, never 1.0.
            return ((w ^ (w >> 33)) % 1000000UL) / 1.0e6;
        }
    }

    /// <summary>
    /// Tiny bilingual strings: Chinese is chosen off the game's own
    /// Localization.CurrentLanguageLCID. The LCID is cached.
    /// </summary>
    internal static class L10N
    {
        private static bool cachedIsChinese;

        public static bool IsChinese
        {
            get
            {
                try
                {
                    int lcid = Localization.CurrentLanguageLCID;
                    // Recomputes only when the language changes. The initial cachedLcid of
                    // int.MinValue forces the first read to compute.
                    if (lcid != cachedLcid)
                    {
                        cachedLcid = lcid;
                        cachedIsChinese = (lcid == 0x0804 || lcid == 0x0404); // zh-CN / zh-TW
                    }
                    return cachedIsChinese;
                }
                catch { return false; }
            }
        }

        public static string T(string cn, string en) => IsChinese ? cn : en;

        private static int cachedLcid = int.MinValue;
    }
}
