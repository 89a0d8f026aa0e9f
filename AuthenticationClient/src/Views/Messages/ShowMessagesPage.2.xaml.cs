/*
 * Binds a MAUI page to its injected view model and starts loading messages each time the page
 * appears.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Messages
{
    public partial class ShowMessagesPage : ContentPage
    {
        public ShowMessagesPage(ShowMessagesViewModel showMessagesViewModel)
        {
            InitializeComponent();
            BindingContext = showMessagesViewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ShowMessagesViewModel viewModel = (ShowMessagesViewModel)BindingContext;
            // The returned task is discarded, so appearing does not wait for loading to finish.
            _ = viewModel.ShowMessages();
        }
    }
}
