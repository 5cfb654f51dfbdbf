namespace Selbevan.Client
{
    /// <summary>The answer of the store's purchase dialog; a purchase carries its transaction.</summary>
    public sealed class StoreOutcome
    {
        public StoreOutcomeKind Kind;
        public StoreTransaction Transaction;
    }
}
