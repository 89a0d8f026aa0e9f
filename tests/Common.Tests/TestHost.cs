/*
 * Replaces the platform services that MAUI Essentials reads on a device with fixed in-process
 * versions, and supplies test versions of the app's configuration and signing card. Install uses
 * reflection to call non-public static setters on Preferences, AppInfo and DeviceInfo, and sets
 * PlatformHelper.Current directly. A static flag makes any later call do nothing.
 * TestLocalConfiguration is filled through init properties. Each TestCard makes its own RSA key
 * and self-signed certificate, and signs with SHA-256 and PKCS#1 v1.5.
 */
using System.Formats.Asn1;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common.Helpers;
using Common.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Common.Tests;

/// <summary>
/// Puts in place what MAUI Essentials and the app provide on a device: an in-memory preferences
/// store, app and device info, and the platform helper. Installed once, before anything reads them.
/// </summary>
public static class TestHost
{
    /// <summary>
    /// This one instance becomes the default behind the static Preferences API, so values the app
    /// stores land here, and ServerFixture.ResetAsync clears it.
    /// </summary>
    public static readonly MemoryPreferences Preferences = new();
    private static bool installed;

    public static void Install()
    {
        if (installed)
            return;
        // GetMethod returns null if MAUI has no non-public static method of this name, and the
        // null-forgiving Invoke then throws NullReferenceException.
        SetInternal(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", Preferences);
        SetInternal(typeof(AppInfo), "SetCurrent", new TestAppInfo());
        SetInternal(typeof(DeviceInfo), "SetCurrent", new TestDeviceInfo());
        PlatformHelper.Current = new TestPlatformHelper();
        installed = true;
    }

    private static void SetInternal(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    /// <summary>
    /// sharedName is ignored, so every shared name reads and writes one dictionary.
    /// </summary>
    public sealed class MemoryPreferences : IPreferences
    {
        private readonly Dictionary<string, object?> values = new();

        public bool ContainsKey(string key, string? sharedName) => values.ContainsKey(key);

        public void Remove(string key, string? sharedName) => values.Remove(key);

        public void Clear(string? sharedName) => values.Clear();

        public void Set<T>(string key, T value, string? sharedName) => values[key] = value;

        /// <summary>
        /// The stored object is cast to T, so reading a key with a different type than it was
        /// stored with throws InvalidCastException.
        /// </summary>
        public T Get<T>(string key, T defaultValue, string? sharedName) =>
            values.TryGetValue(key, out var value) ? (T)value! : defaultValue;
    }

    private sealed class TestAppInfo : IAppInfo
    {
        public string PackageName => "se.jalvetor.tests";
        public string Name => "Common.Tests";
        public string VersionString => "1.0.0";
        public Version Version => new(1, 0, 0);
        public string BuildString => "1";
        public AppTheme RequestedTheme => AppTheme.Unspecified;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        public void ShowSettingsUI() { }
    }

    private sealed class TestDeviceInfo : IDeviceInfo
    {
        public string Model => "Test Model";
        public string Manufacturer => "Test";
        public string Name => "test";
        public string VersionString => "15.0";
        public Version Version => new(15, 0);
        /// <summary>
        /// Platform and version match TestPlatformHelper's OSName "MacCatalyst" and OSVersion
        /// "15.0".
        /// </summary>
        public DevicePlatform Platform => DevicePlatform.MacCatalyst;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    private sealed class TestPlatformHelper : IPlatformHelper
    {
        public string OSName => "MacCatalyst";
        public string OSVersion => "15.0";
    }
}

/// <summary>The app's settings for one environment, pointing at the server stand-in.</summary>
public sealed class TestLocalConfiguration : ILocalConfigurationService
{
    public bool MinimizeOnClose { get; init; }
    /// <summary>
    /// Lists default to empty and strings to "", so an unset property is never null.
    /// </summary>
    public List<string> Pkcs11LibraryPaths { get; init; } = [];
    public List<string> TokenImplementations { get; init; } = [];
    public string AuthenticationBaseUrl { get; init; } = "";
    public string CardMgmtBaseUrl { get; init; } = "";
    public string RegistrySubKey { get; init; } = "";
    public List<string> ConfigurationSigners { get; init; } = [];
    public string JalvetorTestUrl { get; init; } = "";
    public string JalvetorPortalUrl { get; init; } = "";
    public string JalvetorMyPagesUrl { get; init; } = "";
    public string JalvetorUserGuideUrl { get; init; } = "";
    public string JalvetorLicenseUrl { get; init; } = "";
    public string JalvetorInfoPinLockedUrl { get; init; } = "";
    public bool EnableCardMgmt { get; init; }
    public bool Use64BitCKULong { get; init; }
    public string ExtensionsOverride { get; init; } = "";
    public bool UseConfigurationFile { get; init; }
    public string ConfigurationName { get; init; } = "";

    /// <summary>
    /// Returns false for any name and changes no property.
    /// </summary>
    public bool SwitchActiveEnvironmentSettings(string environmentName) => false;
}

/// <summary>A card: an RSA key with its certificate, signing as the card does (SHA-256, PKCS#1).</summary>
public sealed class TestCard : ISignatureHelper
{
    /// <summary>
    /// Each card gets its own 2048-bit key, and signing and verifying both use it directly rather
    /// than going through the certificate.
    /// </summary>
    private readonly RSA key = RSA.Create(2048);

    public X509Certificate2 Certificate { get; }

    public TestCard(int validDays = 365)
    {
        var name = new X500DistinguishedNameBuilder();
        name.AddCountryOrRegion("SE");
        name.AddOrganizationName("Jalvetor Test Org");
        name.Add("2.5.4.5", "197001011234", UniversalTagNumber.PrintableString);
        name.AddCommonName("Anna Andersson");
        var request = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var now = DateTimeOffset.UtcNow;
        // Validity runs from ten days before now to validDays after now: with 365 that is now−10 d
        // to now+365 d. A value of −1 gives an already expired certificate, and anything below −10
        // puts the end before the start, which CreateSelfSigned rejects with an ArgumentException.
        Certificate = request.CreateSelfSigned(now.AddDays(-10), now.AddDays(validDays));
    }

    /// <summary>
    /// X509Certificate2.Thumbprint is uppercase hex of the SHA-1 hash, and is lowercased here.
    /// </summary>
    public string Thumbprint => Certificate.Thumbprint.ToLowerInvariant();

    /// <summary>
    /// Signing is synchronous and the result is wrapped in a completed task, so it is never null.
    /// </summary>
    public Task<byte[]?> SignAsync(byte[] signData) =>
        Task.FromResult<byte[]?>(key.SignData(signData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    /// <summary>
    /// Uses the same key as SignAsync, so only signatures made by this card verify.
    /// </summary>
    public bool Verify(byte[] signedData, byte[] signature) =>
        key.VerifyData(signedData, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
}
