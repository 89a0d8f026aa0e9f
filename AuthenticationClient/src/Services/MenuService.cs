/*
 * Builds the page's desktop menu bar (Options and Help) from stored preferences and carries out
 * its commands: toggling debug logging, showing or clearing logs, showing or hiding the
 * environment switcher, and changing the active environment. InitializeMenuAsync must run first,
 * because it stores the page that RefreshMenuAsync clears and refills. The toggle and switch
 * handlers end in RefreshMenuAsync, so labels and check marks follow the new state. An environment
 * switch saves the choice, updates the local configuration, retitles the window and asks the App
 * to reload its client.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.PlatformConfiguration;

namespace AuthenticationClient.Services
{
    public class MenuService : IMenuService
    {
        /// <summary>
        /// Display labels only; which item is checked is decided by comparing against the
        /// ILocalConfigurationService environment names, not against these strings.
        /// </summary>
        private const string EnvironmentTest = "Test";
        private const string EnvironmentQa = "QA";
        private const string EnvironmentProduction = "Prod";
        /// <summary>
        /// Every environment item gets an icon, either the check or the blank one, and only the
        /// chosen environment gets the check.
        /// </summary>
        private const string CheckMarkIconFile = "menu_check_mini.png";
        private const string NoCheckMarkIconFile = "menu_no_check.png";

        private readonly Common.Services.ILocalConfigurationService localConfigurationService;
        private readonly Common.Services.IPreferencesService preferencesService;
        private readonly ILogger logger;

        /// <summary>
        /// Set by InitializeMenuAsync; RefreshMenuAsync reads it without a null check, so it must
        /// not run before initialization.
        /// </summary>
        private ContentPage contentPage;
        /// <summary>
        /// Both values are re-read from preferences on every refresh;
        /// ToggleEnvironmentSwitcherAsync flips the cached flag before saving it.
        /// </summary>
        private bool isEnvironmentSwitcherActive;
        private string chosenEnvironment;

        public MenuService(Common.Services.ILocalConfigurationService localConfigurationService, Common.Services.IPreferencesService preferencesService, ILogger logger)
        {
            logger.LogDebug("MenuService constructor start");

            this.logger = logger;
            this.localConfigurationService = localConfigurationService;
            this.preferencesService = preferencesService;

            logger.LogDebug("MenuService constructor end");
        }

        public async Task InitializeMenuAsync(ContentPage contentPage)
        {
            // The work is queued on the dispatcher; the returned task completes when the menu exists,
            // and errors inside the lambda reach the caller.
            await Application.Current.Dispatcher.DispatchAsync(async () =>
            { 
                logger.LogDebug("MenuService InitializeMenuAsync start");

                // Stored before the refresh because RefreshMenuAsync works on this field rather
                // than on a parameter.
                this.contentPage = contentPage;

                // Display menu
                await RefreshMenuAsync();
                
                logger.LogDebug("MenuService InitializeMenuAsync end");
            });
        }

        /// <summary>
        /// Rebuilds the whole menu bar from scratch each time, so every label and icon reflects the
        /// current preferences and debug state.
        /// </summary>
        public async Task RefreshMenuAsync()
        {
            logger.LogDebug("MenuService RefreshMenuAsync start");

            // Re-read options
            isEnvironmentSwitcherActive = await preferencesService.GetMenuEnvironmentSwitcherStateAsync();
            chosenEnvironment = await preferencesService.GetActiveEnvironmentAsync();

            logger.LogDebug("MenuService chosenEnvironment from Preferences: {environment}", chosenEnvironment);

            // Special case when moving from Version 1 to Version 2 of App
            if (string.IsNullOrWhiteSpace(chosenEnvironment))
            {
                // A blank stored value falls back to Production, so Production gets the check mark
                // and the window title gets no suffix.
                chosenEnvironment = Common.Services.ILocalConfigurationService.EnvironmentNameProduction;
            }

            logger.LogDebug("MenuService chosenEnvironment: {environment}", chosenEnvironment);

            // Clearing first keeps repeated refreshes from stacking duplicate Options and Help
            // menus.
            contentPage.MenuBarItems.Clear();

            logger.LogDebug("MenuService RefreshMenuAsync menu cleared for page {type}", contentPage.GetType());

            // Options > Debugging
            MenuBarItem options = new MenuBarItem { Text = Resources.Languages.App.Menu_Options };

            MenuFlyoutSubItem debugSubMenu = new MenuFlyoutSubItem { Text = Resources.Languages.App.Menu_Options_Debugging };
            // The label names the action a click will take: while debug mode is on it offers
            // deactivation, otherwise activation.
            MenuFlyoutItem debugSubMenuToggleItem = new MenuFlyoutItem { Text = Helpers.LoggerHelper.IsDebugModeEnabled() ? Resources.Languages.App.Menu_Options_DebuggingDeactivate : Resources.Languages.App.Menu_Options_DebuggingActivate, Command = new AsyncRelayCommand(ToggleLoggingDebugModeAsync) };
            debugSubMenu.Add(debugSubMenuToggleItem);
            debugSubMenu.Add(new MenuFlyoutSeparator());
            MenuFlyoutItem debugSubMenuShowLogsItem = new MenuFlyoutItem { Text = Resources.Languages.App.Menu_Options_DebuggingShowLogs, Command = new RelayCommand(ShowLogFiles) };
            debugSubMenu.Add(debugSubMenuShowLogsItem);

            MenuFlyoutItem debugSubMenuClearLogsItem = new MenuFlyoutItem { Text = Resources.Languages.App.Menu_Options_DebuggingClearLogs, Command = new RelayCommand(ClearLogFiles) };
            debugSubMenu.Add(debugSubMenuClearLogsItem);

            options.Add(debugSubMenu);

            logger.LogDebug("MenuService RefreshMenuAsync Debug subitem added");

            // Options > Environment
            if (isEnvironmentSwitcherActive)
            {
                MenuFlyoutSubItem environmentSubMenu = new MenuFlyoutSubItem { Text = Resources.Languages.App.Menu_Options_EnvironmentSwitcher };

                var checkmarkIconImage = ImageSource.FromFile(CheckMarkIconFile);
                var noCheckmarkIconImage = ImageSource.FromFile(NoCheckMarkIconFile);

                // Example: if chosenEnvironment equals EnvironmentNameQa, QA shows the check and
                // Test and Prod show the blank icon. A value matching none of the names leaves all
                // three unchecked.
                MenuFlyoutItem environmentSubMenuItemTest = new MenuFlyoutItem { Text = EnvironmentTest, Command = new AsyncRelayCommand(SwitchEnvironmentTest), IconImageSource = chosenEnvironment == Common.Services.ILocalConfigurationService.EnvironmentNameTest ? checkmarkIconImage : noCheckmarkIconImage };
                environmentSubMenu.Add(environmentSubMenuItemTest);

                MenuFlyoutItem environmentSubMenuItemQa = new MenuFlyoutItem { Text = EnvironmentQa, Command = new AsyncRelayCommand(SwitchEnvironmentQa), IconImageSource = chosenEnvironment == Common.Services.ILocalConfigurationService.EnvironmentNameQa ? checkmarkIconImage : noCheckmarkIconImage };
                environmentSubMenu.Add(environmentSubMenuItemQa);

                MenuFlyoutItem environmentSubMenuItemProduction = new MenuFlyoutItem { Text = EnvironmentProduction, Command = new AsyncRelayCommand(SwitchEnvironmentProduction), IconImageSource = chosenEnvironment == Common.Services.ILocalConfigurationService.EnvironmentNameProduction ? checkmarkIconImage : noCheckmarkIconImage };
                environmentSubMenu.Add(environmentSubMenuItemProduction);

                options.Add(environmentSubMenu);

                logger.LogDebug("MenuService RefreshMenuAsync Environment subitem added");
            }

            options.Add(new MenuFlyoutSeparator());

            MenuFlyoutItem toggleEnvironmentSwitcherMenuItem = new MenuFlyoutItem { Text = isEnvironmentSwitcherActive ? Resources.Languages.App.Menu_Options_DeactivateEnvironmentSwitcher : Resources.Languages.App.Menu_Options_ActivateEnvironmentSwitcher, Command = new AsyncRelayCommand(ToggleEnvironmentSwitcherAsync) };
            options.Add(toggleEnvironmentSwitcherMenuItem);

            contentPage.MenuBarItems.Add(options);

            logger.LogDebug("MenuService RefreshMenuAsync Options menu added");

            // Help
            MenuBarItem help = new MenuBarItem { Text = Resources.Languages.App.Menu_Help };

            MenuFlyoutItem helpItemHowItWorks = new MenuFlyoutItem { Text = Resources.Languages.App.Menu_Help_UserManual, Command = new RelayCommand(DisplayHelp) };
            help.Add(helpItemHowItWorks);

            contentPage.MenuBarItems.Add(help);

            logger.LogDebug("MenuService RefreshMenuAsync Help menu added");

            // Title
            await UpdateAppTitleAsync(chosenEnvironment);
        }

        /// <summary>
        /// The new flag is saved before anything else so the following refresh reads it back.
        /// Turning the switcher off also forces Production, and that path refreshes the menu
        /// itself. Turning it on only refreshes.
        /// </summary>
        private async Task ToggleEnvironmentSwitcherAsync()
        {
            isEnvironmentSwitcherActive = !isEnvironmentSwitcherActive;
            
            await preferencesService.SetMenuEnvironmentSwitcherStateAsync(isEnvironmentSwitcherActive);

            if (!isEnvironmentSwitcherActive)
            {
                await SwitchEnvironmentProduction();
            }
            else
            {
                await RefreshMenuAsync();
            }
        }

        private async Task ToggleLoggingDebugModeAsync()
        {
            // Flips the current state, then saves whatever LoggerHelper reports afterwards, so the
            // stored preference mirrors the actual logging mode.
            Helpers.LoggerHelper.ToggleDebugMode(!Helpers.LoggerHelper.IsDebugModeEnabled());

            await preferencesService.SetDebugginModeEnabledAsync(Helpers.LoggerHelper.IsDebugModeEnabled());

            await RefreshMenuAsync();
        }

        private void DisplayHelp()
        {
            // Queued on the main thread without waiting, so DisplayHelp returns before the browser
            // opens. An invalid URL or a failed open is caught inside the lambda, so the menu
            // command itself does not throw.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await Browser.OpenAsync(new Uri(localConfigurationService.JalvetorUserGuideUrl));
                }
                catch (Exception)
                {
                }
            });
        }

        private async Task SwitchEnvironmentTest()
        {
            await SwitchEnvironmentAsync(Common.Services.ILocalConfigurationService.EnvironmentNameTest);
        }

        private async Task SwitchEnvironmentQa()
        {
            await SwitchEnvironmentAsync(Common.Services.ILocalConfigurationService.EnvironmentNameQa);
        }

        private async Task SwitchEnvironmentProduction()
        {
            await SwitchEnvironmentAsync(Common.Services.ILocalConfigurationService.EnvironmentNameProduction);
        }

        /// <summary>
        /// The order matters: the choice is saved first, so the refresh reads it back and moves the
        /// check mark. The configuration is switched before the title update, which reads
        /// ConfigurationName. The client reload comes last, after the menu and title already show
        /// the new environment.
        /// </summary>
        private async Task SwitchEnvironmentAsync(string environment)
        {
            // Save active environment to Preferences
            await preferencesService.SetActiveEnvironmentAsync(environment);

            // Switch active environment based on configuration
            localConfigurationService.SwitchActiveEnvironmentSettings(environment);

            await UpdateAppTitleAsync(environment);

            await RefreshMenuAsync();

            (Application.Current as App)?.ReloadClient();
        }

        /// <summary>
        /// Production shows just the app name. Any other environment appends the configuration
        /// name, e.g. app "Auth" with ConfigurationName "Test" gives "Auth (Test)".
        /// </summary>
        private async Task UpdateAppTitleAsync(string environment)
        {
            string appTitle = AppInfo.Current.Name;
            if (environment != Common.Services.ILocalConfigurationService.EnvironmentNameProduction)
            {
                appTitle += $" ({localConfigurationService.ConfigurationName})";
            }

            logger.LogDebug("MenuService RefreshMenuAsync updating Title for {configurationName}", localConfigurationService.ConfigurationName);

            await (Application.Current as App)?.SetWindowTitle(appTitle);

            logger.LogDebug("MenuService RefreshMenuAsync Title updated for {configurationName}", localConfigurationService.ConfigurationName);
        }

        private void ShowLogFiles()
        {
            Helpers.LoggerHelper.DisplayLogFileFolder();
        }

        private void ClearLogFiles()
        {
            Helpers.LoggerHelper.ClearLogFile();
        }
    }
}
