// Stand-in for the store SDK; it answers unpaid: nothing available, every purchase refused.
using System;
using System.Collections.Generic;

namespace Selbevan.Client
{
    public sealed class MicrosoftStoreBackend : IStoreBackend
    {
        /// <summary>Asks the server for a collections ticket; answers the ticket and the publisher user id.</summary>
        public Action<Action<string, string>> Ticket { get; set; }

        public string Provider => "microsoft";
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
