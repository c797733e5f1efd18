/*
 * Drives the host frame by frame and checks how the exchange turns belt cargo into buffered input,
 * converts it by its seed-selected mode at a taxed, clamped price, and hands products out to the
 * output belt. Each test sets the seed, config, power ratio or buffers first, then reads the
 * belts, the exchange's counters and PriceService. BuyCost and Tax come from the same price and
 * tax the tick uses, so the expectations follow any configured price.
 */
using System;
using Xunit;

namespace StockExchange.Tests
{
    public class ExchangeTests : HostTest
    {
        private const int Sail = 1501, Coin = 6008, Photon = 1208;

        [Fact]
        public void BuyCoins_TakesSailsFromBothInputsAtTheTaxedPrice()
        {
            host.Put(2, Sail, 10);
            host.Put(3, Sail, 5);
            Frames(30);
            // Only whole multiples of BuyCost become coins. If BuyCost were 4, the 15 sails from
            // both belts would give 3 coins and leave 3 sails in the input buffer.
            Assert.Equal(15 / BuyCost, Count(1, Coin));
            Assert.Equal(15 % BuyCost, host.Exchange.fluidInputCount);
        }

        [Fact]
        public void SellCoins_PaysSailsAndCarriesTheFraction()
        {
            // Seed 1 is the sell mode, coins to sails.
            host.Exchange.seed = 1;
            host.Put(2, Coin, 10);
            Frames(30);
            // The payout per coin is counted in thousandths of a sail, floored after tax, then
            // multiplied by ten coins. A price of 4.1234 with tax 0.1 gives 3711 per coin and
            // 37110 in all: 37 sails and 110 left over.
            int milli = 10 * (int)Math.Floor(PriceService.GetPrice(GameMain.localStar) * (1.0 - Tax) * 1000.0);
            Assert.Equal(milli / 1000, Count(1, Sail));
            // The leftover thousandths stay in progress, so they are carried over rather than
            // lost.
            Assert.Equal(milli % 1000, host.Exchange.progress);
        }

        [Fact]
        public void BuyPhotons_OnePhotonPerPhotonCoinCost()
        {
            // Seed 3 trades coins for photons.
            host.Exchange.seed = 3;
            // At 2 coins a photon, 7 coins give 3 photons and 1 coin stays buffered.
            host.Plugin.Config["PhotonCoinCost"].SetSerializedValue("2");
            host.Put(2, Coin, 7);
            Frames(20);
            Assert.Equal(3, Count(1, Photon));
            Assert.Equal(1, host.Exchange.fluidInputCount);
        }

        [Fact]
        public void PowerGate_NoConversionAtOneTenthOrLess_IntakeStillRuns()
        {
            // A ratio of exactly one tenth still counts as unpowered.
            host.Network.consumerRatio = 0.1;
            host.Put(2, Sail, 4);
            Frames(10);
            Assert.Equal(4, host.Exchange.fluidInputCount);
            Assert.Equal(0, host.Exchange.productOutputCount);
            Assert.Equal(0, Count(1, Coin));

            // Either way, one frame must convert. Its coins may still sit in the output buffer or
            // already be on the belt, so the two are summed.
            host.Plugin.Config["RequirePower"].SetSerializedValue("false");
            host.Frame();
            Assert.Equal(4 / BuyCost, host.Exchange.productOutputCount + Count(1, Coin));
        }

        [Fact]
        public void AtMostFourConversionsATick_InBothTradeDirections()
        {
            // A buffer of 100 holds more than four purchases, so a drop of exactly four BuyCosts
            // shows the cap.
            host.Exchange.fluidInputCount = 100;
            host.Frame();
            Assert.Equal(100 - 4 * BuyCost, host.Exchange.fluidInputCount);

            host.Exchange.seed = 1;
            host.Exchange.fluidInputCount = 100;
            host.Frame();
            // Each sale takes one coin, so four sales leave 96.
            Assert.Equal(96, host.Exchange.fluidInputCount);
        }

        [Fact]
        public void OutputBufferStopsAt200_WhileTheOutputBeltIsFull()
        {
            // Only 20 of the 100 sails fit on the output belt, so nothing more leaves the buffer.
            Assert.Equal(20, host.Put(Example.Host.OutputBelt, Sail, 100));
            host.Exchange.fluidInputCount = 5000;
            Frames(80);
            // Conversion halts with the buffer at 200, and input falls by exactly 200 purchases.
            Assert.Equal(200, host.Exchange.productOutputCount);
            Assert.Equal(5000 - 200 * BuyCost, host.Exchange.fluidInputCount);
        }

        [Fact]
        public void BeltCarryingAnotherItem_IsLeftAlone()
        {
            // In buy mode the coins are not taken, so all three stay on the belt.
            host.Put(2, Coin, 3);
            Frames(5);
            Assert.Equal(3, Count(2, Coin));
            Assert.Equal(0, host.Exchange.fluidInputCount);
        }

        [Fact]
        public void UnknownSeed_TradesAsBuyAndIsWrittenBack()
        {
            host.Exchange.seed = 7;
            host.Put(2, Sail, 4);
            Frames(10);
            // An unknown seed is replaced by 2, the buy mode.
            Assert.Equal(2u, host.Exchange.seed);
            Assert.Equal(4 / BuyCost, Count(1, Coin));
        }

        [Fact]
        public void StockFractionator_IsNeverTouched()
        {
            Frames(3);
            // It shares the factory's pool, yet keeps seed 0 and its limits of 40 and 20.
            FractionatorComponent stock = host.Factory.fractionatorPool[Example.Host.StockFractionatorId];
            Assert.Equal(0u, stock.seed);
            Assert.Equal(40, stock.fluidInputMax);
            Assert.Equal(20, stock.productOutputMax);
        }

        [Fact]
        public void OnlyOnePassRunsPerGameTick()
        {
            host.Exchange.fluidInputCount = 100;
            host.Frame();
            // A second Update within the same game tick does nothing, because lastTickedGameTick
            // guards the pass.
            host.PluginObject.SendMessage("Update");
            Assert.Equal(100 - 4 * BuyCost, host.Exchange.fluidInputCount);
        }

        [Fact]
        public void Price_StaysWithinBounds_AndHoldsForAnEpoch()
        {
            StarData star = GameMain.localStar;
            double price = PriceService.GetPrice(star);
            // The price holds through tick 35999. At tick 36000 the epoch becomes 1 and the price
            // changes.
            GameMain.gameTick = 35999;
            Assert.Equal(price, PriceService.GetPrice(star));
            GameMain.gameTick = 36000;
            Assert.Equal(1, PriceService.GetEpoch());
            Assert.NotEqual(price, PriceService.GetPrice(star));

            // The price is clamped. A base of 100 gives the 5.0 ceiling and 0.01 gives the 0.2
            // floor.
            host.Plugin.Config["BasePrice"].SetSerializedValue("100");
            Assert.Equal(5.0, PriceService.GetPrice(star));
            host.Plugin.Config["BasePrice"].SetSerializedValue("0.01");
            Assert.Equal(0.2, PriceService.GetPrice(star));
        }
    }
}
