namespace Selbevan.Client
{
    /// <summary>Who asks the player to pay: a checkout page in the browser, or the platform store.</summary>
    public enum PurchaseChannel
    {
        Web,
        Store,
    }

    /// <summary>Where the purchase dialog stands; Idle when nothing is going on.</summary>
    public enum PurchasePhase
    {
        Idle,
        /// <summary>Asking the server for a checkout page.</summary>
        Starting,
        /// <summary>The checkout page is open; waiting for the server to show the credit.</summary>
        AwaitingConfirmation,
        /// <summary>The store's own purchase dialog is up.</summary>
        StoreDialog,
        /// <summary>A store receipt is with the server.</summary>
        Verifying,
        /// <summary>The store holds the purchase for approval, for example by a parent.</summary>
        Deferred,
        Credited,
        Failed,
    }

    /// <summary>How the store's purchase dialog ended.</summary>
    public enum StoreOutcomeKind
    {
        Purchased,
        Cancelled,
        Deferred,
        Error,
    }
}
