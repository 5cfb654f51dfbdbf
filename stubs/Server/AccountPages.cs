// Stand-in for the game's server: the account web pages the client opens in a browser.
namespace Selbevan.Server;

public static class AccountPages
{
    public static void Map(WebApplication app)
    {
        // The browser carries no game token: the page would ask for a sign-in before it exports anything.
        app.MapGet("/account/export", () =>
            Results.Text("Data export: sign in on this page to download your account data. The server stand-in holds no export.\n"));
        app.MapGet("/account/delete", () =>
            Results.Text("Account deletion: sign in on this page to delete your account. The server stand-in deletes only from the game.\n"));
    }
}
