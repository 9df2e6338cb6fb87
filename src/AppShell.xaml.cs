namespace BrivoZo;

public partial class AppShell : Shell
{
    public const string AppTitle = "BrivoZo";
    public static string AppVersion = "1.0";

    /// <summary>
    /// This device's BrivoZo ID, set by the Connect page.
    /// </summary>
    public static string HD_ID = "";

    /// <summary>
    /// The minimal version the service asks for; -1 when its answer could not be read.
    /// </summary>
    public static double MinimumAppVersion = 0;
    public static bool AppMustBeUpgraded = false;

    public AppShell()
    {
        InitializeComponent();
    }

    public static void AddToSystemLogs(string text)
    {
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
    }
}
