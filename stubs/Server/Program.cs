// Stand-in for the game's server: startup and options.
using System.Text.Json;

namespace Selbevan.Server;

public static class Program
{
    // Options besides ASP.NET Core's own (--urls):
    //   --admin NAME                    that account's Welcome says IsAdmin
    //   --account NAME:PASSWORD[,...]   accounts that exist from the start
    //   --payment-mode MODE             what /api/version reports (default "sandbox")
    //   --published-build N             the build /download/VERSION.txt names for every platform (default 0)
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.PropertyNameCaseInsensitive = true;
        });

        var config = builder.Configuration;
        Accounts.AdminName = config["admin"] ?? "";
        Rest.PaymentMode = config["payment-mode"] ?? "sandbox";
        Rest.PublishedBuild = long.TryParse(config["published-build"], out var build) ? build : 0;
        foreach (var pair in (config["account"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = pair.IndexOf(':');
            if (colon > 0) Accounts.Create(pair[..colon].Trim(), pair[(colon + 1)..], "", false);
        }

        var app = builder.Build();
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        Rest.Map(app);
        AccountPages.Map(app);
        app.Map("/ws", GameSocket.Accept);

        _ = World.Run(app.Lifetime.ApplicationStopping);
        Operator.Run();
        app.Lifetime.ApplicationStopping.Register(GameSocket.Stopping);
        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine("[server] stand-in listening on " + string.Join(", ", app.Urls)));
        app.Run();
    }
}
