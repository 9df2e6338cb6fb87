// Stand-in for the phone: starts BrivoZo through MauiProgram.CreateMauiApp() and plays the
// platform's part. Commands come from standard input, one a line; see the README.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace BrivoZo.Phone;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        string name = "Phone", data = null, screen = null;
        var prefs = new List<string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--name": name = args[i + 1]; break;
                case "--data": data = args[i + 1]; break;
                case "--screen": screen = args[i + 1]; break;
                case "--pref": prefs.Add(args[i + 1]); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        data = Directory.CreateDirectory(data ?? Path.Combine(Path.GetTempPath(), "brivozo-" + name)).FullName;

        Essentials.Install(name, data);
        foreach (var pref in prefs)
        {
            int eq = pref.IndexOf('=');
            Preferences.Set(pref.Substring(0, eq), pref.Substring(eq + 1));
        }
        if (screen != null)
            Android.StandIn.Device.ShowPicture(screen);

        var ui = new UiThread();
        DispatcherProvider.SetCurrent(ui);
        var phone = new Phone(ui, data);
        await ui.Invoke(phone.Start);

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!phone.TryAnswer(line))
                    commands.Add(line);
            }
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        foreach (var line in commands.GetConsumingEnumerable())
        {
            var command = line.Trim();
            if (command.Length == 0)
                continue;
            if (command == "quit")
                break;
            Console.WriteLine("> " + command);
            try
            {
                await phone.Run(command);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[phone] " + command + ": " + ex.Message);
            }
            await ui.Invoke(() => { phone.Show(); return Task.CompletedTask; });
        }
        return 0;
    }
}
