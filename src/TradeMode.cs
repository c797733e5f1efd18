namespace StockExchange
{
    /// <summary>
    /// The exchange's trade modes. ExchangeLogic stores a mode in the fractionator's seed as mode + 1,
    /// so these values line up with its MODE_SELL, MODE_BUY and MODE_EXCHANGE.
    /// </summary>
    internal enum TradeMode
    {
        SellSails = 0,
        BuySails = 1,
        BuyPhotons = 2
    }
}
