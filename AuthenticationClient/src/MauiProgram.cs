/*
 * Builds the MAUI application. It sets up fonts and control handlers, then loads logging settings
 * from local configuration plus logconfiguration.json and starts Serilog from them. Next it hands
 * a logger to static helpers that are not created by dependency injection, and registers services,
 * view models and pages. Finally it switches the current thread to Swedish culture before building
 * the app.
 */
using System.Globalization;
using AuthenticationClient.Helpers;
using AuthenticationClient.Platforms.MacCatalyst.Handlers;
using AuthenticationClient.Services;
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.RegisterCard;
using AuthenticationClient.Views.Authentication;

using CommunityToolkit.Maui;

using Common.Helpers;
using Tokens.Services;
using Common.Services;
using InputKit.Handlers;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Core;

using AuthenticationClient.Views.Settings;
using AuthenticationClient.Platforms.Services;
using AuthenticationClient.Views.Messages;
using Serilog.Settings.Configuration;
using Common.Models.Api;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace AuthenticationClient;

public static class MauiProgram
{
    private const string SwedishCultureInfo = "sv-SE";

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();

        builder
            .UseMauiCommunityToolkit()
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("OpenSans-Bold.ttf", "OpenSansBold");
            })
            .ConfigureMauiHandlers(handlers =>
            {
                // Mapping Entry to PasswordEntryHandler applies to every Entry in the app, not
                // only password fields.
                handlers.AddInputKitHandlers();
                handlers.AddHandler<Entry, PasswordEntryHandler>();
            });

        // The configuration builder reads the stream during Build. The using declaration keeps the
        // stream open until the method returns.
        using var configStream = LocalConfigurationService.GetConfigurationStream();

        // logconfiguration.json is required, so a missing file throws at Build. Its keys override
        // the same keys from the local stream because it is added later.
        var logConfiguration = new ConfigurationBuilder()
            .AddJsonStream(configStream)
            .AddJsonFile(Path.Combine("Configuration", "logconfiguration.json"), optional: false, reloadOnChange: true)
            .Build();

        builder.Configuration.AddConfiguration(logConfiguration);

        // Initialize Serilog.
        var logger = new LoggerConfiguration()
            .ReadFrom.Configuration(logConfiguration)
            .CreateLogger();

        // Initialize Serilog logger service.
        builder.Logging.AddSerilog(logger);

        // The non-generic ILogger resolves to ILogger<App>, which is what App's constructor
        // receives.
        builder.Services.AddSingleton<ILogger>(serviceProvider => serviceProvider.GetRequiredService<ILogger<App>>());

        // A temporary provider is built to obtain a logger before the app exists. It is a separate
        // container from the one builder.Build returns, so any singleton it creates is a different
        // instance.
        var crossPlatformLoggerService = builder.Services.BuildServiceProvider().GetServices(typeof(ILogger)).FirstOrDefault() as ILogger;
        // These static helpers are not created through dependency injection, so they get the
        // logger assigned directly. A null logger is passed on as null.
        LoggerHelper.Logger = crossPlatformLoggerService;
        InitializeStaticLogging(crossPlatformLoggerService);

        // store platform helper
        Common.Helpers.PlatformHelper.Current = new Platforms.MacCatalyst.Helpers.PlatformHelper();

        crossPlatformLoggerService!.LogDebug("MauiProgram - Adding services to dependecy injection: Start");
        // Services and view models are singletons, so view-model state outlives each page. Pages
        // are transient, and every navigation gets a new one.
        builder.Services.AddSingleton<ISamplePlatformService, SamplePlatformService>();
        builder.Services.AddSingleton<ISampleSharedService, SampleSharedService>();
        builder.Services.AddSingleton<IPreferencesService, PreferencesService>();
        builder.Services.AddSingleton<ILocalConfigurationService, LocalConfigurationService>();
        builder.Services.AddSingleton<IConfigurationService, ConfigurationService>();
        builder.Services.AddSingleton<IEnrollmentService, EnrollmentService>();
        builder.Services.AddSingleton<IAuthenticationService, AuthenticationService>();
        builder.Services.AddSingleton<ITrayService, TrayService>();
        builder.Services.AddSingleton<IHttpClientHelper, HttpClientHelper>();
        builder.Services.AddSingleton<ICardManagementService, CardManagementService>();
        builder.Services.AddSingleton<ICertificateService, CertificateService>();
        builder.Services.AddSingleton<IMenuService, MenuService>();
        crossPlatformLoggerService.LogDebug("MauiProgram - Adding services to dependecy injection: End");

        crossPlatformLoggerService.LogDebug("MauiProgram - Adding viewModels to dependecy injection: Start");
        builder.Services.AddSingleton<SampleViewModel>();
        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddSingleton<RegisterCardViewModel>();
        builder.Services.AddSingleton<AuthenticationViewModel>();
        builder.Services.AddSingleton<SettingsViewModel>();
        builder.Services.AddSingleton<AboutJalvetorViewModel>();
        builder.Services.AddSingleton<ChangePin1ViewModel>();
        builder.Services.AddSingleton<UnblockPin1ViewModel>();
        builder.Services.AddSingleton<ShowMessagesViewModel>();
        builder.Services.AddSingleton<ActiveJalvetorViewModel>();
        crossPlatformLoggerService.LogDebug("MauiProgram - Adding viewModels to dependecy injection: End");

        crossPlatformLoggerService.LogDebug("MauiProgram - Adding pages to dependecy injection: Start");
        builder.Services.AddTransient<SamplePage>();
        builder.Services.AddTransient<MainPage>();
        builder.Services.AddTransient<RegisterCardPage>();
        builder.Services.AddTransient<RegisterCardProcessingPage>();
        builder.Services.AddTransient<AuthenticationPage>();
        builder.Services.AddTransient<AuthenticationProcessingPage>(); 
        builder.Services.AddTransient<SettingsPage>();
        builder.Services.AddTransient<AboutJalvetorPage>();
        builder.Services.AddTransient<ChangePin1Page>();
        builder.Services.AddTransient<ChangePin1ConfirmationPage>();
        builder.Services.AddTransient<UnblockPin1Page>();
        builder.Services.AddTransient<UnblockPin1ConfirmationPage>();
        builder.Services.AddTransient<ShowMessagesPage>();
        builder.Services.AddTransient<ActiveJalvetorPage>();
        crossPlatformLoggerService.LogDebug("MauiProgram - Adding pages to dependecy injection: End");

        // Logged before the override below, so the log shows the device's own UI language.
        crossPlatformLoggerService.LogDebug("MauiProgram - Current language: {languageCode}", Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);

        // Only the current thread's culture and UI culture change.
        // CultureInfo.DefaultThreadCurrentCulture is not set.
        var culture = new CultureInfo(SwedishCultureInfo);
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        crossPlatformLoggerService.LogDebug("MauiProgram - Setting languages to Swedish");
        return builder.Build();
    }

    /// <summary>
    /// Gives each of the four static helper types the same logger instance.
    /// </summary>
    private static void InitializeStaticLogging(ILogger? logger)
    {
        CertHelper.Logger = logger;
        CertificateHelper.Logger = logger;
        JwtHelper.Logger = logger;
        CertificateStatusData.Logger = logger;
    }
}
