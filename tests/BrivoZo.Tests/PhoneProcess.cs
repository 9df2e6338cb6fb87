extern alias ServiceStandIn;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Service = ServiceStandIn::BrivoZo.Server.ServiceStandIn;

namespace BrivoZo.Tests;

/// <summary>
/// The web service stand-in on a free loopback port.
/// </summary>
public sealed class ServiceHost : IAsyncLifetime
{
    public Service Service { get; private set; }
    public string Url { get; private set; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        string root = "http://127.0.0.1:" + FreePort();
        Service = await Service.StartAsync("--urls", root, "--MinimalVersion=", "--Memo=Maintenance on Sunday");
        Url = root + Service.PATH;
    }

    public async Task DisposeAsync() => await Service.DisposeAsync();
}

/// <summary>
/// One phone: the phone stand-in started as its README says, driven through its standard input
/// and read from its output.
/// </summary>
public sealed class PhoneProcess : IDisposable
{
    readonly Process _process;
    readonly List<string> _lines = new();
    int _cursor;

    // The phone runs from its own build output, beside this one, with its own dependencies.
    static readonly string PhoneDll = Path.Combine(
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "BrivoZo.Tests"), Path.Combine("stubs", "Phone")), "BrivoZo.Phone.dll");

    public string Data { get; }
    public string Name { get; }

    /// <param name="locale">The phone's language and region, e.g. de_DE.UTF-8; else the machine's.</param>
    public PhoneProcess(string name, string serviceUrl, string data = null, string locale = null, params string[] options)
    {
        Name = name;
        Data = data ?? Directory.CreateTempSubdirectory("brivozo-" + name).FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        if (locale != null)
            start.Environment["LC_ALL"] = locale;
        foreach (var arg in new[] { PhoneDll, "--name", name, "--data", Data, "--pref", "ServiceUrl=" + serviceUrl }.Concat(options))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start);
        _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
    }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>
    /// Waits for an output line, after the last one waited for, that holds the text; returns it.
    /// </summary>
    public string WaitFor(string text, int seconds = 30)
    {
        int index = Find(_cursor, text, seconds);
        _cursor = index + 1;
        lock (_lines) return _lines[index];
    }

    int Find(int from, string text, int seconds)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            lock (_lines)
            {
                int index = _lines.FindIndex(from, l => l.Contains(text));
                if (index >= 0)
                    return index;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException($"{Name} did not print \"{text}\" in {seconds} s:\n" + Output);
    }

    /// <summary>
    /// Asks for the screen until it shows the text; returns that screen.
    /// </summary>
    public string WaitForScreen(string text, int seconds = 30)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            string screen = Screen();
            if (screen.Contains(text))
                return screen;
            Thread.Sleep(500);
        }
        throw new TimeoutException($"{Name}'s screen did not show \"{text}\" in {seconds} s:\n" + Output);
    }

    /// <summary>
    /// What the screen shows now; the lines waited for stay as they were.
    /// </summary>
    public string Screen()
    {
        int from;
        lock (_lines) from = _lines.Count;
        Send("show");
        int last = Find(Find(from, "> show", 30), "== end", 30);
        lock (_lines)
        {
            int first = _lines.FindLastIndex(last, l => l.StartsWith("== ") && l != "== end");
            return string.Join("\n", _lines.Skip(first).Take(last - first + 1));
        }
    }

    /// <summary>
    /// Taps Start and reads the ID the Connect page shows.
    /// </summary>
    public string StartAndReadId()
    {
        WaitFor("== WelcomePage");
        Send("tap Start");
        string entry = WaitFor("entry [Local BrivoZo ID]");
        return Regex.Match(entry, @"\] (.*)$").Groups[1].Value.Replace(" ", "");
    }

    public string Output
    {
        get { lock (_lines) return string.Join("\n", _lines); }
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            try { Send("quit"); } catch (IOException) { }
            if (!_process.WaitForExit(3000))
                _process.Kill(true);
        }
        _process.Dispose();
    }
}
