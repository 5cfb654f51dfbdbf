using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Selbevan.Tests;

// Starts the server stand-in and the game (through the player) as the README does, and drives the
// game with the player's typed commands.
public static class Repo
{
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, ".ci"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("repository root not found");
    }

    public static string Dll(string project, string name) =>
        Path.Combine(Root, "stubs", project, "bin", "Debug", "net10.0", name + ".dll");

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "selbevan-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

// A running program whose output is collected as it comes.
public class RunningProgram : IDisposable
{
    protected readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    protected RunningProgram(string dll, IEnumerable<string> args, string dataDir)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(dll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        if (dataDir != null) info.Environment["SELBEVAN_DATA"] = dataDir;
        process = Process.Start(info);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public int WaitExit(int seconds)
    {
        if (!process.WaitForExit(seconds * 1000)) throw new TimeoutException("still running:\n" + Output);
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}

public sealed class Server : RunningProgram
{
    public readonly string Url;

    Server(string url, string[] options) : base(Repo.Dll("Server", "Server"), new[] { "--urls", url }.Concat(options), null) { Url = url; }

    // Options as the stand-in takes them, e.g. "--account", "pilot:secret123".
    public static Server Start(params string[] options)
    {
        var server = new Server("http://127.0.0.1:" + Repo.FreePort(), options);
        using var http = new HttpClient();
        for (int i = 0; i < 150; i++)
        {
            try { if (http.GetAsync(server.Url + "/api/version").Result.IsSuccessStatusCode) return server; }
            catch (AggregateException) { }
            Thread.Sleep(200);
        }
        server.Dispose();
        throw new TimeoutException("the server stand-in did not start");
    }

    // A line for the stand-in's operator console (close NAME CODE [REASON], down SECONDS).
    public void Command(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }
}

public sealed class Game : RunningProgram
{
    public readonly string DataDir;

    Game(string dataDir, IEnumerable<string> flags) : base(Repo.Dll("Player", "Player"), flags, dataDir) { DataDir = dataDir; }

    // The game with its own data folder (PlayerPrefs, caches); a second start on the same folder
    // is the same installation started again.
    public static Game Start(string serverUrl, string dataDir = null, params string[] flags) =>
        new Game(dataDir ?? Repo.TempDir(), new[] { "-server", serverUrl }.Concat(flags));

    public void Send(params string[] commands)
    {
        foreach (var command in commands) process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    // Waits until a `show` prints a line that holds every one of the words; returns that screen.
    public string ShowUntil(int seconds, params string[] words) => ShowWithout(seconds, Array.Empty<string>(), words);

    // Like ShowUntil, and the screen must hold none of the gone words.
    public string ShowWithout(int seconds, string[] gone, params string[] words)
    {
        var clock = Stopwatch.StartNew();
        string screen = "";
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            int mark = Output.Length;
            Send("show");
            Thread.Sleep(700);
            screen = Output.Substring(mark);
            if (words.All(screen.Contains) && !gone.Any(screen.Contains)) return screen;
        }
        throw new TimeoutException("not shown: " + string.Join(", ", words) + (gone.Length > 0 ? " without " + string.Join(", ", gone) : "")
            + "\n--- last screen ---\n" + screen + "\n--- output ---\n" + Output);
    }

    // From the title screen to the HUD with an account that the server knows.
    public void LogIn(string user, string password)
    {
        ShowUntil(30, "auth.login");
        Send("click ui.privacy.save", "type auth.username " + user, "type auth.password " + password, "click auth.login");
    }
}

// A server on this machine for the tests that run the game's code in this process: each request
// is answered as it comes.
abstract class LocalServer : IDisposable
{
    public readonly string Url = "http://127.0.0.1:" + Repo.FreePort();
    readonly HttpListener listener = new HttpListener();

    protected LocalServer()
    {
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Serve();
    }

    async Task Serve()
    {
        try
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                _ = Answer(context);
            }
        }
        catch (Exception) { }
    }

    protected abstract Task Answer(HttpListenerContext context);

    // The ticket that the session asks for before it opens its socket.
    protected static async Task Ticket(HttpListenerResponse response)
    {
        var body = Encoding.UTF8.GetBytes("{\"ticket\":\"t1\"}");
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(body);
    }

    public void Dispose() => listener.Close();
}

// Tests that run the game's code in this process share the engine stand-in's one frame loop, clock
// and PlayerPrefs: they run in this collection, one at a time.
[CollectionDefinition("engine", DisableParallelization = true)]
public class EngineCollection { }
