// Stand-in for the game's server: the staff console (AdminCommand, AdminComplete), answered from the in-memory state.
using System.Text;
using Priviria.V1;

namespace Selbevan.Server;

public sealed partial class GameSocket
{
    // More completion asks than this within one second are answered rate_limited.
    private const int AdminCompletesPerSecond = 10;

    private static readonly AdminCommandInfo[] AdminCommands = BuildAdminCommands();

    private readonly Queue<DateTimeOffset> adminCompletes = new();

    private static AdminCommandInfo[] BuildAdminCommands()
    {
        var player = AdminArgSpec("player", AdminArgKind.Character);
        return new[]
        {
            AdminCommandSpec("players", "players", 1, "Lists every pilot with level, money and ship.", false),
            AdminCommandSpec("level", "players", 2, "Sets a pilot's level.", false, "level Pilot 5",
                player, AdminArgSpec("level", AdminArgKind.Number)),
            AdminCommandSpec("money", "players", 3, "Sets a pilot's money.", false, "money Pilot 50000",
                player, AdminArgSpec("amount", AdminArgKind.Number)),
            AdminCommandSpec("hull", "ships", 1, "Sets the hull of a pilot's ship, up to its maximum.", false, "hull Pilot 500",
                player, AdminArgSpec("hull", AdminArgKind.Number)),
            AdminCommandSpec("shield", "ships", 3, "Sets the shield of a pilot's ship, up to its maximum.", false, "shield Pilot 50",
                player, AdminArgSpec("shield", AdminArgKind.Number)),
            AdminCommandSpec("give-ship", "ships", 2, "Gives a pilot a ship of the catalogue.", false, "give-ship Pilot hauler",
                player, AdminArgSpec("ship", AdminArgKind.ShipId)),
            AdminCommandSpec("kick", "accounts", 1, "Disconnects a pilot who is online.", true, "kick Pilot spamming",
                AdminArgSpec("player", AdminArgKind.PlayerOnline),
                new AdminArgInfo { Name = "reason", Type = AdminArgKind.Reason, Variadic = true }),
            AdminCommandSpec("temp-password", "accounts", 2, "Replaces an account's password with a one-time code.", true, "temp-password pilot",
                AdminArgSpec("account", AdminArgKind.Account)),
        }.Concat(EventAdminCommands()).ToArray();
    }

    private static AdminCommandInfo AdminCommandSpec(string name, string topic, int order, string description,
        bool destructive, string example = null, params AdminArgInfo[] args)
    {
        var info = new AdminCommandInfo { Name = name, Topic = topic, Order = order, Description = description, MinRole = "game_master", Destructive = destructive };
        if (example != null) info.Examples.Add(example);
        info.Args.Add(args);
        return info;
    }

    private static AdminArgInfo AdminArgSpec(string name, AdminArgKind kind) => new() { Name = name, Type = kind, Required = true };

    /// <summary>The console's topics and commands, for an admin account's Welcome.</summary>
    public static void AddAdminTo(Welcome welcome)
    {
        welcome.AdminTopics.Add(new AdminTopicInfo { Id = "players", Order = 1, NameKey = "adminTopic.players" });
        welcome.AdminTopics.Add(new AdminTopicInfo { Id = "ships", Order = 2, NameKey = "adminTopic.ships" });
        welcome.AdminTopics.Add(new AdminTopicInfo { Id = "accounts", Order = 3, NameKey = "adminTopic.accounts" });
        welcome.AdminTopics.Add(new AdminTopicInfo { Id = "events", Order = 4, NameKey = "adminTopic.events" });
        welcome.AdminCommands.Add(AdminCommands.Select(c => c.Clone()));
    }

    private void AnswerAdminCommand(AdminCommand request)
    {
        Send(new ServerMessage { AdminCommandResult = AdminAnswer(request.Command, request.Args.ToList()) });
    }

    private AdminCommandResult AdminAnswer(string name, List<string> args)
    {
        if (!session.Account.IsAdmin) return AdminRefused("forbidden", "Not allowed.");
        var def = AdminCommands.FirstOrDefault(c => c.Name == name);
        if (def == null) return AdminRefused("unknown_command", "Unknown command: " + name);
        int needed = def.Args.Count(a => a.Required);
        if (args.Count < needed || args.Count > def.Args.Count && !def.Args.Last().Variadic)
            return AdminRefused("usage", "usage: " + name + " " + string.Join(" ", def.Args.Select(a => "<" + a.Name + ">")));
        for (int i = 0; i < def.Args.Count && i < args.Count; i++)
            if (def.Args[i].Type == AdminArgKind.Number && !long.TryParse(args[i], out _))
                return AdminRefused("not_a_number", def.Args[i].Name + " is not a number: " + args[i]);

        if (name == "players") return AdminPlayers();
        if (name == "temp-password") return AdminTempPassword(args[0]);
        if (name == "kick") return AdminKick(args[0], string.Join(" ", args.Skip(1)));
        if (IsEventCommand(name)) return AdminEvents(name, args);

        var target = AdminPilot(args[0]);
        if (target == null) return AdminRefused("player_not_found", "No such pilot: " + args[0]);
        var who = NameOf(target.Account);
        var state = target.State;
        switch (name)
        {
            case "level":
                int level = (int)long.Parse(args[1]);
                if (level < 1 || level > 100) return AdminRefused("out_of_range", "level must be 1 to 100");
                state.Level = level;
                target.StateChanged();
                target.IdentityChanged();
                return AdminDone(who + " is now level " + level + ".");
            case "money":
                long amount = long.Parse(args[1]);
                if (amount < 0) return AdminRefused("out_of_range", "amount must not be negative");
                state.Money = amount;
                target.StateChanged();
                return AdminDone(who + " now has " + amount + " money.");
            case "hull":
                target.Hull = (int)Math.Clamp(long.Parse(args[1]), 0, target.MaxHull);
                return AdminDone(who + "'s hull is now " + target.Hull + " of " + target.MaxHull + ".");
            case "shield":
                target.Shield = (int)Math.Clamp(long.Parse(args[1]), 0, target.MaxShield);
                return AdminDone(who + "'s shield is now " + target.Shield + " of " + target.MaxShield + ".");
            case "give-ship":
                var ship = Sample.ShipType(args[1]);
                if (ship == null) return AdminRefused("ship_not_found", "No such ship: " + args[1]);
                if (state.OwnedShipIds.Contains(ship.Id)) return AdminRefused("already_owned", who + " already owns " + ship.Id + ".");
                state.OwnedShipIds.Add(ship.Id);
                target.StateChanged();
                return AdminDone(who + " now owns " + ship.Id + ".");
        }
        return AdminRefused("unknown_command", "Unknown command: " + name);
    }

    /// <summary>Every pilot the server has seen, as a table and as the same table in text.</summary>
    private static AdminCommandResult AdminPlayers()
    {
        var table = new AdminCommandTable();
        table.Columns.Add(new[] { "name", "level", "money", "ship", "sector", "online" });
        foreach (var account in Accounts.All.OrderBy(a => a.Id))
        {
            var p = World.PilotOf(account);
            if (p == null) continue;
            var row = new AdminTableRow();
            row.Cells.Add(new[] { NameOf(account), p.State.Level.ToString(), p.State.Money.ToString(), p.State.ActiveShipId, p.Sector, p.Online > 0 ? "yes" : "no" });
            table.Rows.Add(row);
        }
        table.Caption = table.Rows.Count + " pilots";
        var text = new StringBuilder();
        foreach (var line in new[] { table.Columns.ToList() }.Concat(table.Rows.Select(r => r.Cells.ToList())))
        {
            if (text.Length > 0) text.Append('\n');
            text.Append(string.Join("  ", line.Select(c => c.PadRight(12))).TrimEnd());
        }
        return new AdminCommandResult { Ok = true, Message = text.ToString(), Table = table };
    }

    private static AdminCommandResult AdminTempPassword(string username)
    {
        var account = Accounts.Find(username);
        if (account == null) return AdminRefused("account_not_found", "No such account: " + username);
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var pick = System.Security.Cryptography.RandomNumberGenerator.GetBytes(10);
        var code = new string(pick.Take(5).Select(b => letters[b % letters.Length]).ToArray()) + "-"
                   + new string(pick.Skip(5).Select(b => letters[b % letters.Length]).ToArray());
        account.Password = code;
        return new AdminCommandResult { Ok = true, Message = "Temporary password for " + account.Username + ": " + code, Code = "temp_password" };
    }

    private static AdminCommandResult AdminKick(string name, string reason)
    {
        var target = AdminPilot(name);
        if (target == null || target.Online == 0) return AdminRefused("player_offline", "Not online: " + name);
        Kick(s => s.Account == target.Account, 4003, reason);
        return AdminDone(NameOf(target.Account) + " was disconnected" + (reason.Length > 0 ? " (" + reason + ")." : "."));
    }

    private static Pilot AdminPilot(string name)
    {
        var account = Accounts.All.FirstOrDefault(a => string.Equals(NameOf(a), name, StringComparison.OrdinalIgnoreCase))
                      ?? Accounts.Find(name);
        return account == null ? null : World.PilotOf(account);
    }

    private static AdminCommandResult AdminDone(string message) => new() { Ok = true, Message = message };

    private static AdminCommandResult AdminRefused(string code, string message) => new() { Ok = false, Code = code, Message = message };

    /// <summary>Values for the argument at arg_index that start with the prefix.</summary>
    private void AnswerAdminComplete(AdminComplete request)
    {
        var answer = new AdminCompleteResult { Seq = request.Seq };
        var now = DateTimeOffset.UtcNow;
        while (adminCompletes.Count > 0 && now - adminCompletes.Peek() > TimeSpan.FromSeconds(1)) adminCompletes.Dequeue();
        adminCompletes.Enqueue(now);
        var def = AdminCommands.FirstOrDefault(c => c.Name == request.Command);
        if (!session.Account.IsAdmin) answer.Code = "forbidden";
        else if (adminCompletes.Count > AdminCompletesPerSecond) answer.Code = "rate_limited";
        else if (def != null && request.ArgIndex < def.Args.Count)
        {
            var prefix = request.Prefix ?? "";
            foreach (var (value, label) in AdminValues(def.Args[(int)request.ArgIndex].Type))
                if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && answer.Suggestions.Count < 20)
                    answer.Suggestions.Add(new Priviria.V1.AdminSuggestion { Value = value, Label = label });
        }
        Send(new ServerMessage { AdminCompleteResult = answer });
    }

    private static IEnumerable<(string, string)> AdminValues(AdminArgKind kind)
    {
        switch (kind)
        {
            case AdminArgKind.Character:
            case AdminArgKind.PlayerOnline:
                foreach (var account in Accounts.All.OrderBy(a => a.Id))
                {
                    var p = World.PilotOf(account);
                    if (p != null && (kind == AdminArgKind.Character || p.Online > 0))
                        yield return (NameOf(account), "level " + p.State.Level);
                }
                break;
            case AdminArgKind.Account:
                foreach (var account in Accounts.All.OrderBy(a => a.Id)) yield return (account.Username, "");
                break;
            case AdminArgKind.SectorId:
                yield return (Sample.SectorId, "");
                yield return ("frontier", "");
                break;
            case AdminArgKind.ShipId:
                foreach (var ship in Sample.Catalogue.Ships) yield return (ship.Id, "level " + ship.MinLevel);
                break;
        }
    }
}
