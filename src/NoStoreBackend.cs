/*
 * Implements IStoreBackend as a store that is never available and answers each callback at once.
 * Loading reports failure, prices are empty, a purchase ends in an Error outcome, and no
 * unfinished transactions come back. A null callback is skipped.
 */
using System;
using System.Collections.Generic;

namespace Selbevan.Client
{
    /// <summary>The store backend of a build without a store: no store available, nothing sold.</summary>
    public sealed class NoStoreBackend : IStoreBackend
    {
        public NoStoreBackend(string provider)
        {
            // A null provider becomes empty, so Provider is never null.
            Provider = provider ?? "";
        }

        public string Provider { get; }
        public bool Available => false;

        public void Load(IReadOnlyList<string> skus, Action<bool> done) => done?.Invoke(false);

        public string LocalizedPrice(string sku) => "";

        public void Purchase(string sku, Action<StoreOutcome> done) =>
            done?.Invoke(new StoreOutcome { Kind = StoreOutcomeKind.Error });

        public void Unfinished(Action<IReadOnlyList<StoreTransaction>> done) =>
            done?.Invoke(Array.Empty<StoreTransaction>());

        public void Finish(StoreTransaction transaction) { }
    }
}
