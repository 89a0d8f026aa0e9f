/*
 * Binds the settings page to its injected view model; appearing adds nothing beyond the base
 * behaviour.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Settings
{
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage(SettingsViewModel settingsPageViewModel)
        {
            InitializeComponent();
            BindingContext = settingsPageViewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
