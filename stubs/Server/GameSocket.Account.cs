// Stand-in for the game's server: the pilot's rename in play (ShopAction RenamePilot) and its price quote.
using Priviria.V1;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    public const string RenameService = "pilot_rename";
    public const long RenamePrice = 5000;

    /// <summary>The pilot_rename quote in the state: free while the first name choice is open, else its price in money.</summary>
    public static void QuoteRename(PlayerState state, Account account)
    {
        var quote = state.ServiceQuotes.FirstOrDefault(q => q.Service == RenameService);
        if (quote == null) state.ServiceQuotes.Add(quote = new ServiceQuote { Service = RenameService });
        quote.Free = account.NameChoicePending;
        quote.Prices.Clear();
        if (!quote.Free) quote.Prices.Add(new Price { Currency = Currency.Money, Amount = RenamePrice });
    }

    private ShopResult RenamePilot(ShopAction action)
    {
        var account = session.Account;
        var result = new ShopResult { Kind = action.Kind };
        var name = (action.NewName ?? "").Trim();
        if (name.Length < 3 || name.Length > 20) { result.Reason = "invalid_name"; return result; }
        if (Accounts.All.Any(o => o != account && (string.Equals(o.DisplayName, name, StringComparison.OrdinalIgnoreCase)
                                                   || string.Equals(o.Username, name, StringComparison.OrdinalIgnoreCase))))
        {
            result.Reason = "name_taken";
            return result;
        }
        var state = pilot.State;
        long price = account.NameChoicePending ? 0 : RenamePrice;
        if (!Spend(result, Currency.Money, price)) return result;
        account.DisplayName = name;
        account.NameChoicePending = false;
        QuoteRename(state, account);
        pilot.StateChanged();
        pilot.IdentityChanged();
        return result;
    }
}
