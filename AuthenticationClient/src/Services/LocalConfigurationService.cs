/*
 * Reads the bundled JSON settings once and answers each setting from the active environment's
 * section, or else from the shared section. The constructor loads the file, then selects the
 * stored environment, falling back to production when the stored name is blank or not in the file.
 * Every property goes through GetSection on each read, so a later SwitchActiveEnvironmentSettings
 * call changes what all of them return. The boolean properties use bool.Parse, so a missing or
 * non-boolean value throws when that property is read.
 */
using Common.Services;
using Microsoft.Extensions.Configuration;

namespace AuthenticationClient.Services
{
    /// <summary>
    /// Settings shipped with the app in Configuration/appsettings.json. Each environment under
    /// LocalConfiguration:Environments may set any key; a key it leaves out is read from
    /// LocalConfiguration itself. At start the environment stored in the preferences is active, or
    /// production when none is stored, as the menu shows it.
    /// </summary>
    public class LocalConfigurationService : ILocalConfigurationService
    {
        private const string ConfigurationFolderName = "Configuration";
        private const string SettingsFileName = "appsettings.json";
        private const string SettingsSectionName = "LocalConfiguration";
        private const string EnvironmentsSectionName = "Environments";

        private readonly IConfigurationSection settings;
        private IConfigurationSection activeEnvironmentSettings;

        public LocalConfigurationService(IPreferencesService preferencesService)
        {
            using Stream configurationStream = GetConfigurationStream();
            // Only the LocalConfiguration section is kept. Build reads the JSON into memory, so
            // the stream can be disposed when the constructor ends.
            this.settings = new ConfigurationBuilder().AddJsonStream(configurationStream).Build().GetSection(SettingsSectionName);

            // The constructor blocks on the async preferences call, since a constructor cannot
            // await.
            string? activeEnvironment = preferencesService.GetActiveEnvironmentAsync().GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(activeEnvironment) || !this.SwitchActiveEnvironmentSettings(activeEnvironment))
            {
                // Production is the fallback for a blank or unknown stored name; the result of
                // this call is not checked.
                this.SwitchActiveEnvironmentSettings(ILocalConfigurationService.EnvironmentNameProduction);
            }
        }

        /// <summary>
        /// The settings file, read from the app's folder. The caller disposes the stream.
        /// </summary>
        public static Stream GetConfigurationStream()
        {
            return File.OpenRead(Path.Combine(AppContext.BaseDirectory, ConfigurationFolderName, SettingsFileName));
        }

        /// <summary>
        /// bool.Parse accepts true or false in any letter case, with surrounding spaces. The empty
        /// string returned for a missing key throws FormatException.
        /// </summary>
        public bool MinimizeOnClose => bool.Parse(this.GetValue(nameof(MinimizeOnClose)));
        public List<string> Pkcs11LibraryPaths => this.GetList(nameof(Pkcs11LibraryPaths));
        public List<string> TokenImplementations => this.GetList(nameof(TokenImplementations));
        public string AuthenticationBaseUrl => this.GetValue(nameof(AuthenticationBaseUrl));
        public string CardMgmtBaseUrl => this.GetValue(nameof(CardMgmtBaseUrl));
        public string RegistrySubKey => this.GetValue(nameof(RegistrySubKey));
        public List<string> ConfigurationSigners => this.GetList(nameof(ConfigurationSigners));
        public string JalvetorTestUrl => this.GetValue(nameof(JalvetorTestUrl));
        public string JalvetorPortalUrl => this.GetValue(nameof(JalvetorPortalUrl));
        public string JalvetorMyPagesUrl => this.GetValue(nameof(JalvetorMyPagesUrl));
        public string JalvetorUserGuideUrl => this.GetValue(nameof(JalvetorUserGuideUrl));
        public string JalvetorLicenseUrl => this.GetValue(nameof(JalvetorLicenseUrl));
        public string JalvetorInfoPinLockedUrl => this.GetValue(nameof(JalvetorInfoPinLockedUrl));
        public bool EnableCardMgmt => bool.Parse(this.GetValue(nameof(EnableCardMgmt)));
        public bool Use64BitCKULong => bool.Parse(this.GetValue(nameof(Use64BitCKULong)));
        public string ExtensionsOverride => this.GetValue(nameof(ExtensionsOverride));
        public bool UseConfigurationFile => bool.Parse(this.GetValue(nameof(UseConfigurationFile)));
        public string ConfigurationName => this.GetValue(nameof(ConfigurationName));

        /// <summary>
        /// An environment missing from the settings leaves the active one unchanged.
        /// </summary>
        public bool SwitchActiveEnvironmentSettings(string environmentName)
        {
            IConfigurationSection environmentSettings = this.settings.GetSection(EnvironmentsSectionName).GetSection(environmentName);
            if (!environmentSettings.Exists())
            {
                // False tells the caller the name was not found; the constructor uses this to fall
                // back to production.
                return false;
            }

            this.activeEnvironmentSettings = environmentSettings;
            return true;
        }

        private IConfigurationSection GetSection(string key)
        {
            IConfigurationSection environmentSection = this.activeEnvironmentSettings.GetSection(key);
            // Exists is true for a key that has a value or children. An environment that sets a
            // list therefore replaces the whole shared list instead of merging items into it.
            return environmentSection.Exists() ? environmentSection : this.settings.GetSection(key);
        }

        private string GetValue(string key)
        {
            return this.GetSection(key).Value ?? string.Empty;
        }

        private List<string> GetList(string key)
        {
            // Each child of the section becomes one list item. A key that holds a plain value
            // instead of an array gives an empty list, and so does a missing key.
            return this.GetSection(key).GetChildren().Select(item => item.Value ?? string.Empty).ToList();
        }
    }
}
