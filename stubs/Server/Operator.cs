// Stand-in for the game's server: the operator's console, one command a line on standard input.
namespace Selbevan.Server;

public static class Operator
{
    //   close NAME CODE [REASON]   closes that account's game sockets with the close code and reason
    //   down SECONDS               the game service stops for that long (sockets break, new ones get 503)
    public static void Run()
    {
        var thread = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) Obey(line.Trim());
        }) { IsBackground = true };
        thread.Start();
    }

    private static void Obey(string line)
    {
        var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        lock (World.Gate)
        {
            if (words[0] == "close" && words.Length >= 3 && int.TryParse(words[2], out var code))
            {
                var account = Accounts.Find(words[1]);
                if (account == null) { Console.WriteLine("[server] no account " + words[1]); return; }
                GameSocket.Kick(s => s.Account == account, code, words.Length > 3 ? words[3] : "");
            }
            else if (words[0] == "down" && words.Length == 2 && int.TryParse(words[1], out var seconds))
                GameSocket.GoDown(seconds);
            else
            {
                Console.WriteLine("[server] commands: close NAME CODE [REASON], down SECONDS");
                return;
            }
        }
        Console.WriteLine("[server] done: " + line);
    }
}
