/*
 * Binds the unblock confirmation page to the UnblockPin1ViewModel passed to its constructor and
 * does no extra work on appearing.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Settings
{
    public partial class UnblockPin1ConfirmationPage : ContentPage
    {
        public UnblockPin1ConfirmationPage(UnblockPin1ViewModel unblockPin1ViewModel)
        {
            InitializeComponent();
            BindingContext = unblockPin1ViewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
