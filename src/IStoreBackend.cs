using System;
using System.Collections.Generic;

namespace Selbevan.Client
{
    /// <summary>
    /// A platform store as Purchases drives it. Answers come through callbacks; nothing a store
    /// reports is credited before the server has verified the receipt.
    /// </summary>
    public interface IStoreBackend
    {
        /// <summary>"apple", "google" or "microsoft".</summary>
        string Provider { get; }
        /// <summary>Whether a store is there to sell at all.</summary>
        bool Available { get; }
        /// <summary>Loads the products for these SKUs; true when the store knows them.</summary>
        void Load(IReadOnlyList<string> skus, Action<bool> done);
        /// <summary>The store's price text for a loaded SKU, empty when it has none.</summary>
        string LocalizedPrice(string sku);
        void Purchase(string sku, Action<StoreOutcome> done);
        /// <summary>Transactions the store still holds unfinished; null when it could not tell.</summary>
        void Unfinished(Action<IReadOnlyList<StoreTransaction>> done);
        /// <summary>Tells the store the server has dealt with the transaction.</summary>
        void Finish(StoreTransaction transaction);
    }
}
