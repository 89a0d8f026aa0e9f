// Stands in for the macOS side of MAUI Essentials (Microsoft.Maui.Essentials on Apple targets), which plain net10.0
// lacks: preferences kept in a JSON file (NSUserDefaults on macOS), the app's name and version, the device, the
// network, a browser and a launcher (Finder) that record and log the addresses they are asked to open, and the main
// thread.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace MacCatalyst;

internal static class Essentials
{
    /// <summary>
    /// Puts the implementations in place through Essentials' internal hooks, before anything reads VersionTracking.
    /// </summary>
    internal static void Install(MainLoop loop, Assembly appAssembly)
    {
        var appInfo = new AppInfoStandIn(appAssembly);
        var preferencesFile = Environment.GetEnvironmentVariable("JALVETOR_PREFERENCES_FILE") is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appInfo.PackageName, "preferences.json");

        SetHook(typeof(Preferences), "SetDefault", new PreferencesStandIn(preferencesFile));
        SetHook(typeof(AppInfo), "SetCurrent", appInfo);
        SetHook(typeof(DeviceInfo), "SetCurrent", new DeviceInfoStandIn());
        SetHook(typeof(Connectivity), "SetCurrent", MacHost.Connectivity);
        SetHook(typeof(Browser), "SetDefault", MacHost.Browser);
        SetHook(typeof(Launcher), "SetDefault", MacHost.Launcher);
        SetHook(typeof(MainThread), "SetCustomImplementation", () => !loop.IsDispatchRequired, (Action<Action>)(action => loop.Dispatch(action)));
    }

    private static void SetHook(Type type, string name, params object[] arguments) =>
        type.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, arguments);
}

internal sealed class PreferencesStandIn : IPreferences
{
    private readonly string file;
    private readonly Dictionary<string, Dictionary<string, string>> containers;

    public PreferencesStandIn(string file)
    {
        this.file = file;
        containers = File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))!
            : new();
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (containers)
        {
            return Container(sharedName).ContainsKey(key);
        }
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (containers)
        {
            Container(sharedName).Remove(key);
            Save();
        }
    }

    public void Clear(string? sharedName = null)
    {
        lock (containers)
        {
            Container(sharedName).Clear();
            Save();
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (containers)
        {
            if (value is null)
            {
                Container(sharedName).Remove(key);
            }
            else
            {
                Container(sharedName)[key] = value switch
                {
                    DateTime dateTime => dateTime.ToBinary().ToString(CultureInfo.InvariantCulture),
                    DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("O", CultureInfo.InvariantCulture),
                    _ => Convert.ToString(value, CultureInfo.InvariantCulture)!
                };
            }

            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        string? text;
        lock (containers)
        {
            if (!Container(sharedName).TryGetValue(key, out text))
            {
                return defaultValue;
            }
        }

        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (type == typeof(DateTime))
        {
            return (T)(object)DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture));
        }

        if (type == typeof(DateTimeOffset))
        {
            return (T)(object)DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
        }

        return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    private Dictionary<string, string> Container(string? sharedName)
    {
        sharedName ??= string.Empty;
        if (!containers.TryGetValue(sharedName, out var container))
        {
            containers[sharedName] = container = new();
        }

        return container;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.WriteAllText(file, JsonSerializer.Serialize(containers));
    }
}

/// <summary>
/// The app's bundle name and versions come from its assembly: Title, InformationalVersion (without the source
/// revision) as the display version, FileVersion as the build.
/// </summary>
internal sealed class AppInfoStandIn : IAppInfo
{
    public AppInfoStandIn(Assembly appAssembly)
    {
        var assemblyName = appAssembly.GetName();
        PackageName = assemblyName.Name!;
        Name = appAssembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? PackageName;
        VersionString = appAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? assemblyName.Version!.ToString();
        Version = System.Version.TryParse(VersionString, out var version) ? version : assemblyName.Version!;
        BuildString = appAssembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? assemblyName.Version!.ToString();
    }

    public string PackageName { get; }

    public string Name { get; }

    public string VersionString { get; }

    public Version Version { get; }

    public string BuildString { get; }

    public AppTheme RequestedTheme => AppTheme.Unspecified;

    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;

    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    public void ShowSettingsUI()
    {
    }
}

/// <summary>
/// A Mac Catalyst desktop on this machine: its hardware model and vendor as the firmware names them.
/// </summary>
internal sealed class DeviceInfoStandIn : IDeviceInfo
{
    public string Model { get; } = ReadFirst("/sys/class/dmi/id/product_name", "/proc/device-tree/model") ?? System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();

    public string Manufacturer { get; } = ReadFirst("/sys/class/dmi/id/sys_vendor") ?? string.Empty;

    public string Name => Environment.MachineName;

    public string VersionString => Version.ToString();

    public Version Version => Environment.OSVersion.Version;

    public DevicePlatform Platform => DevicePlatform.MacCatalyst;

    public DeviceIdiom Idiom => DeviceIdiom.Desktop;

    public DeviceType DeviceType => DeviceType.Physical;

    private static string? ReadFirst(params string[] files) =>
        files.Where(File.Exists).Select(f => File.ReadAllText(f).Trim('\0', ' ', '\n')).FirstOrDefault(t => t.Length > 0);
}

/// <summary>
/// The network as MacHost.NetworkAccess sets it (Internet unless a test takes it away).
/// </summary>
internal sealed class ConnectivityStandIn : IConnectivity
{
    private NetworkAccess networkAccess = NetworkAccess.Internet;

    public IEnumerable<ConnectionProfile> ConnectionProfiles =>
        networkAccess == NetworkAccess.None ? Array.Empty<ConnectionProfile>() : new[] { ConnectionProfile.Ethernet };

    public NetworkAccess NetworkAccess
    {
        get => networkAccess;
        set
        {
            networkAccess = value;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(value, ConnectionProfiles));
        }
    }

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
}

/// <summary>
/// Opens nothing: records each address and writes "Browser.OpenAsync &lt;url&gt;" to the console.
/// </summary>
internal sealed class BrowserStandIn : IBrowser
{
    public List<Uri> OpenedUrls { get; } = new();

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        lock (OpenedUrls)
        {
            OpenedUrls.Add(uri);
        }

        Console.WriteLine($"Browser.OpenAsync {uri}");
        return Task.FromResult(true);
    }
}

/// <summary>
/// Opens nothing: records each address (a folder or file to show in Finder) and writes "Launcher.OpenAsync &lt;url&gt;"
/// to the console.
/// </summary>
internal sealed class LauncherStandIn : ILauncher
{
    public List<Uri> OpenedUrls { get; } = new();

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        lock (OpenedUrls)
        {
            OpenedUrls.Add(uri);
        }

        Console.WriteLine($"Launcher.OpenAsync {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File!.FullPath));

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}
