// Stand-in for the phone's platform: the Essentials services MAUI leaves unimplemented on plain
// net10.0, set through MAUI's internal setters.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace BrivoZo.Phone;

public static class Essentials
{
    public static void Install(string name, string dataDir)
    {
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataDir, "preferences.json")));
        Set(typeof(FileSystem), "SetCurrent", new PhoneFileSystem(dataDir));
        Set(typeof(DeviceInfo), "SetCurrent", new PhoneDeviceInfo(name));
        Set(typeof(Connectivity), "SetCurrent", new PhoneConnectivity());
    }

    static void Set(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, new[] { implementation });
}

/// <summary>
/// Preferences kept in one JSON file, as text values.
/// </summary>
sealed class FilePreferences : IPreferences
{
    readonly string _path;
    readonly Dictionary<string, string> _values;

    public FilePreferences(string path)
    {
        _path = path;
        _values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new();
    }

    public bool ContainsKey(string key, string sharedName = null) => _values.ContainsKey(key);
    public void Remove(string key, string sharedName = null) { _values.Remove(key); Save(); }
    public void Clear(string sharedName = null) { _values.Clear(); Save(); }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        _values[key] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        Save();
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null) =>
        _values.TryGetValue(key, out var text) ? (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture) : defaultValue;

    void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(_values));
}

sealed class PhoneFileSystem : IFileSystem
{
    public PhoneFileSystem(string dataDir)
    {
        AppDataDirectory = dataDir;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
    }

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(filename));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(filename));
}

sealed class PhoneDeviceInfo : IDeviceInfo
{
    public PhoneDeviceInfo(string name) { Name = name; }

    public string Model => "Pixel 8";
    public string Manufacturer => "Google";
    public string Name { get; }
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Physical;
}

sealed class PhoneConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => new[] { ConnectionProfile.WiFi };
    public NetworkAccess NetworkAccess => NetworkAccess.Internet;
    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
}
