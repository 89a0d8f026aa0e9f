using System.Collections.Generic;

namespace Common.Services
{
    /// <summary>
    /// Settings the application reads for the active environment. The properties are read-only and
    /// change only through SwitchActiveEnvironmentSettings.
    /// </summary>
    public interface ILocalConfigurationService
    {
        bool MinimizeOnClose { get; }
        List<string> Pkcs11LibraryPaths { get; }
        List<string> TokenImplementations { get; }
        string AuthenticationBaseUrl { get; }
        string CardMgmtBaseUrl { get; }
        string RegistrySubKey { get; }
        List<string> ConfigurationSigners { get; }
        string JalvetorTestUrl { get; }
        string JalvetorPortalUrl { get; }
        string JalvetorMyPagesUrl { get; }
        string JalvetorUserGuideUrl { get; }
        string JalvetorLicenseUrl { get; }
        string JalvetorInfoPinLockedUrl { get; }
        bool EnableCardMgmt { get; }
        /// <summary>
        /// Flags whether CK_ULONG is treated as a 64-bit value when talking to the PKCS#11
        /// libraries listed above.
        /// </summary>
        bool Use64BitCKULong { get; }
        string ExtensionsOverride { get; }
        bool UseConfigurationFile { get; }
        string ConfigurationName { get; }

        /// <summary>
        /// Canonical lower-case environment names for SwitchActiveEnvironmentSettings. The example
        /// below lower-cases and trims scanned input before matching against them.
        /// </summary>
        static readonly string EnvironmentNameLocal = "local";
        static readonly string EnvironmentNameDevelopment = "development";
        static readonly string EnvironmentNameUitest = "uitest";
        static readonly string EnvironmentNameTest = "test";
        static readonly string EnvironmentNameQa = "qa";
        static readonly string EnvironmentNameProduction = "production";

        /// <summary>
        /// Switch to another environment, example method usage below.
        /// </summary>
        /// <example>
        /// switch (scannedEnvironmentName.ToLower().Trim())
        /// {
        ///     case "local":
        ///         localConfigurationService.SwitchActiveEnvironmentSettings(ILocalConfigurationService.EnvironmentNameLocal);
        ///         return;
        ///     case "development":
        ///         localConfigurationService.SwitchActiveEnvironmentSettings(ILocalConfigurationService.EnvironmentNameDevelopment);
        ///         return;
        ///     case "uitest":
        ///         localConfigurationService.SwitchActiveEnvironmentSettings(ILocalConfigurationService.EnvironmentNameUitest);
        ///         return;
        ///     case "test":
        ///         localConfigurationService.SwitchActiveEnvironmentSettings(ILocalConfigurationService.EnvironmentNameTest);
        ///         return;
        ///     case "qa":
        ///         localConfigurationService.SwitchActiveEnvironmentSettings(ILocalConfigurationService.EnvironmentNameQa);
        ///         return;
        ///     case "production":
        ///         localConfigurationService.SwitchActiveEnvironmentSettings(ILocalConfigurationService.EnvironmentNameProduction);
        ///         return;
        ///     default:
        ///         return;
        /// }
        /// </example>
        /// <param name="environmentName">Name of the environment to switch to, i.e.local, development, test or production.</param>
        /// <returns>Result boolean.</returns>
        bool SwitchActiveEnvironmentSettings(string environmentName);
    }
}
