namespace Selbevan.Client
{
    /// <summary>A purchase as the store reports it; the receipt is only a request until the server verifies it.</summary>
    public sealed class StoreTransaction
    {
        /// <summary>The store's SKU.</summary>
        public string ProductId = "";
        /// <summary>Empty when the store gives none; the receipt then identifies the purchase.</summary>
        public string TransactionId = "";
        public string Receipt = "";
    }
}
