/*
 * Binds the card registration page to its injected view model and restores focus in the PIN entry
 * each time the page is shown.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.RegisterCard
{
    public partial class RegisterCardPage : ContentPage
    {
        public RegisterCardPage(RegisterCardViewModel registerCardViewModel)
        {
            InitializeComponent();
            BindingContext = registerCardViewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            RegisterCardViewModel viewModel = (RegisterCardViewModel)BindingContext;
            // Focus comes from the view model's PinCodeIndex, so coming back to the page resumes
            // at the stored position.
            pinCodeEntryView.FocusIndex(viewModel.PinCodeIndex);
        }
    }
}
