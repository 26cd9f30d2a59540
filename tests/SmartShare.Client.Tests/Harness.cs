/*
 * Starts and talks to the processes the tests drive. StartedProcess redirects all three standard
 * streams. An event handler queues output lines, and WaitLine pulls them from that queue while
 * keeping lines not yet taken, so a test can wait for a later line and still find an earlier one.
 * StandInServer runs node with its settings in environment variables and returns once it prints a
 * line containing "siap". ClientApp runs the built client under mono in its own folder and returns
 * after the navigation line. Desktop starts a single Xvfb lazily and answers windows with xdotool,
 * and OtherServerOnTheLan puts a second discovery answer in front of the server's.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartShare.Client.Tests;

// What the README's start command starts: the stand-in server from stubs/server, and the built client
// under mono and Xvfb, its page's messages on standard input and its posts on standard output.
static class Repo
{
    /// <summary>
    /// Walks up from the output directory to the first folder that holds "stubs".
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    // bin/<Configuration>/net10.0/ of this test project: the client is built in the same configuration.
    static readonly string Configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;

    public static readonly string ClientExe = Path.Combine(Root, "src", "SmartShare.Client", "bin", Configuration, "net48", "SmartShare.Client.exe");

    static string FindRoot(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    public static string NewFolder()
    {
        // Eight hex characters of a GUID give each test its own folder.
        string dir = Path.Combine(Path.GetTempPath(), "smartshare-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

class StartedProcess : IDisposable
{
    protected Process Process = null!;
    /// <summary>
    /// Filled from the output event on another thread; _unread and _seen are used only by WaitLine
    /// on the test's thread.
    /// </summary>
    readonly BlockingCollection<string> _incoming = new();
    readonly List<string> _unread = new();
    readonly StringBuilder _seen = new();
    readonly StringBuilder _errors = new();

    protected void Start(ProcessStartInfo psi)
    {
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        Process = Process.Start(psi)!;
        Process.OutputDataReceived += (s, e) => { if (e.Data != null) _incoming.Add(e.Data); };
        Process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_errors) _errors.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public string Errors { get { lock (_errors) return _errors.ToString(); } }

    // The first line not yet taken that matches, in the order written, waiting at most the given seconds.
    public string WaitLine(Func<string, bool> match, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            // Lines already taken in are searched before waiting for more, keeping the order
            // written.
            int i = _unread.FindIndex(l => match(l));
            if (i >= 0)
            {
                string line = _unread[i];
                _unread.RemoveAt(i);
                return line;
            }
            // An exited process with nothing queued fails at once, and the message shows all
            // output seen.
            if (DateTime.UtcNow > deadline || (Process.HasExited && _incoming.Count == 0))
                throw new TimeoutException($"no such line (waited up to {seconds} s). Standard output:\n{_seen}\nStandard error:\n{Errors}");
            // The 200 ms wait bounds how late the deadline is noticed.
            if (_incoming.TryTake(out var next, 200))
            {
                _unread.Add(next);
                _seen.AppendLine(next);
            }
        }
    }

    public void Dispose()
    {
        try
        {
            // Kill(true) ends the whole process tree; an InvalidOperationException from these
            // calls is swallowed.
            Process.Kill(true);
            Process.WaitForExit(5000);
        }
        catch (InvalidOperationException) { }
    }
}

sealed class StandInServer : StartedProcess
{
    public const string ServerId = "SRV-UJI", Pin = "2468", Printer = "Printer Uji";
    /// <summary>
    /// Shared with ClientApp's relay and update URLs and with the update feed's links.
    /// </summary>
    public const int HttpPort = 19852;
    public readonly string PrinterDir = Repo.NewFolder();

    public StandInServer(bool lan = true, string? updateDir = null)
    {
        var psi = new ProcessStartInfo("node", "server.js") { WorkingDirectory = Path.Combine(Repo.Root, "stubs", "server") };
        psi.Environment["SMARTSHARE_SERVER_ID"] = ServerId;
        psi.Environment["SMARTSHARE_PIN"] = Pin;
        psi.Environment["SMARTSHARE_PRINTERS"] = Printer;
        psi.Environment["SMARTSHARE_PRINTER_DIR"] = PrinterDir;
        psi.Environment["SMARTSHARE_HTTP_PORT"] = HttpPort.ToString();
        if (!lan) psi.Environment["SMARTSHARE_LAN"] = "off";
        if (updateDir != null) psi.Environment["SMARTSHARE_UPDATE_DIR"] = updateDir;
        Start(psi);
        WaitLine(l => l.Contains("siap"), 15);
    }
}

sealed class ClientApp : StartedProcess
{
    public readonly string Folder;

    public ClientApp(string? folder = null, Dictionary<string, string>? settings = null)
    {
        Folder = folder ?? Repo.NewFolder();
        var psi = new ProcessStartInfo("mono", $"\"{Repo.ClientExe}\"") { WorkingDirectory = Folder };
        // HOME and TMPDIR inside Folder keep what the client writes there with the test, and a
        // restart in the same folder sees it again.
        psi.Environment["HOME"] = Path.Combine(Folder, "home");
        psi.Environment["TMPDIR"] = Folder;
        psi.Environment["DISPLAY"] = Desktop.Display;
        // stubs/bin comes first, so programs there are found before the system's.
        psi.Environment["PATH"] = Path.Combine(Repo.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["SMARTSHARE_RELAY_URL"] = $"http://127.0.0.1:{StandInServer.HttpPort}";
        psi.Environment["SMARTSHARE_UPDATE_URL"] = $"http://127.0.0.1:{StandInServer.HttpPort}/update/version.json";
        psi.Environment["SMARTSHARE_DISCOVERY_ADDRESS"] = "127.0.0.1";
        // Applied last, so a test's settings replace the defaults above.
        foreach (var (name, value) in settings ?? new()) psi.Environment[name] = value;
        Start(psi);
        NavigateLine = WaitLine(l => l.StartsWith("WebView2 stand-in: Navigate"), 30);
    }

    public string NavigateLine { get; }

    public void Post(object message)
    {
        // One JSON object per line, each line taken by the client as one page message; Flush sends
        // it at once.
        Process.StandardInput.WriteLine(JsonSerializer.Serialize(message));
        Process.StandardInput.Flush();
    }

    /// <summary>
    /// The prefix includes the closing quote, so "connected" matches only that type, and only when
    /// "type" is the first property.
    /// </summary>
    public JsonElement Next(string type, int seconds = 15) =>
        JsonDocument.Parse(WaitLine(l => l.StartsWith("{\"type\":\"" + type + "\""), seconds)).RootElement;
}

// The LAN's broadcast, played on loopback: a look-up sent to 127.0.0.2 is answered first by another server,
// SRV-LAIN, and is passed on to the stand-in, whose answer comes back from 127.0.0.1.
sealed class OtherServerOnTheLan : IDisposable
{
    public const string Address = "127.0.0.2";
    readonly UdpClient _other = new(new IPEndPoint(IPAddress.Parse(Address), 19850));
    readonly UdpClient _passOn = new(new IPEndPoint(IPAddress.Loopback, 0));

    public OtherServerOnTheLan() => Task.Run(async () =>
    {
        while (true)
        {
            var ping = await _other.ReceiveAsync();
            await _other.SendAsync(Encoding.UTF8.GetBytes("SMARTSHARE_DISCOVERY_PONG:SRV-LAIN"), ping.RemoteEndPoint);
            await _passOn.SendAsync(ping.Buffer, new IPEndPoint(IPAddress.Loopback, 19850));
            var pong = await _passOn.ReceiveAsync();
            await _passOn.SendAsync(pong.Buffer, ping.RemoteEndPoint);
        }
    });

    public void Dispose()
    {
        _other.Dispose();
        _passOn.Dispose();
    }
}

// One Xvfb for the whole run, and xdotool to answer the client's dialogs and message boxes.
static class Desktop
{
    /// <summary>
    /// Xvfb starts at the first read of Display, once for the run.
    /// </summary>
    static readonly Lazy<string> _display = new(StartXvfb);
    public static string Display => _display.Value;

    static string StartXvfb()
    {
        // -displayfd 1 makes Xvfb write the display number it chose on standard output, which
        // StartXvfb reads and prefixes with a colon.
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Standard error is drained so its pipe cannot fill.
        xvfb.ErrorDataReceived += (s, e) => { };
        xvfb.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (s, e) => xvfb.Kill();
        return ":" + xvfb.StandardOutput.ReadLine()!.Trim();
    }

    static string Xdotool(params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, UseShellExecute = false };
        // ArgumentList passes each argument as it is, without quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["DISPLAY"] = Display;
        using var p = Process.Start(psi)!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    public static string WaitWindow(string title, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            // The title is anchored at both ends; empty output means no window yet, so the search
            // is repeated every 200 ms.
            string id = Xdotool("search", "--name", "^" + title + "$").Split('\n')[0].Trim();
            if (id.Length > 0) return id;
            Thread.Sleep(200);
        }
        throw new TimeoutException("no window titled " + title);
    }

    // An open or save dialog opens with its file-name field focused.
    public static void AnswerFileDialog(string title, string path)
    {
        WaitWindow(title);
        // A short pause before typing.
        Thread.Sleep(500);
        Xdotool("type", "--delay", "10", path);
        Xdotool("key", "Return");
    }

    public static void CancelFileDialog(string title)
    {
        WaitWindow(title);
        Thread.Sleep(500);
        Xdotool("key", "Escape");
    }

    // Presses the default button of the message box with this title.
    public static void CloseBox(string title)
    {
        // Focus first, so Return goes to that box.
        Xdotool("windowfocus", WaitWindow(title));
        Xdotool("key", "Return");
    }
}
