namespace Selbevan.Client
{
    using Priviria.V1;

    /// <summary>
    /// A price in one currency, for the trade pane: which currency and how much is asked.
    /// </summary>
    public readonly struct PriceTag
    {
        public readonly Currency Currency;
        public readonly long Amount;

        /// <summary>Clamped into the two currencies a price can be in.</summary>
        public PriceTag(Currency currency, long amount)
        {
            // Any currency other than Premium is treated as Credits.
            Currency = currency == Currency.Premium ? Currency.Premium : Currency.Money;
            Amount = amount;
        }

        public bool Premium => Currency == Currency.Premium;
    }

    /// <summary>
    /// One service, as this station offers it, for the trade pane to draw.
    /// </summary>
    public sealed class ServiceOffer
    {
        /// <summary>Usable without any price.</summary>
        public bool Free;

        /// <summary>Doesn't apply right now. Drawn, not hidden.</summary>
        public bool Unavailable;

        /// <summary>
        /// Set by the station data. It has no effect on whether the offer is usable.
        /// </summary>
        public int Grants;

        /// <summary>The ways the service can be paid for. Empty when there's nothing to charge.</summary>
        public PriceTag[] Prices = PriceRules.None;

        /// <summary>
        /// A non-free service with no price can't be used, even when it is available.
        /// </summary>
        public bool Usable => !Unavailable && (Free || Prices.Length > 0);

        /// <summary>Defaults to true.</summary>
        public bool Quoted = true;
    }

    /// <summary>The station's exchange board.</summary>
    public sealed class ExchangeOffer
    {
        public long Rate;
        public long Minimum;
        public long DailyLimit;
        public long UsedToday;
        public bool Enabled;

        /// <summary>What's left of the daily limit; <see cref="long.MaxValue"/> when there's no cap.</summary>
        public long Remaining => DailyLimit > 0 ? System.Math.Max(0, DailyLimit - UsedToday) : long.MaxValue;
    }
}
