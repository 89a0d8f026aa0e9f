/*
 * Binds ChangePin1Page to its injected view model and restores focus in the current PIN entry each
 * time the page is shown.
 */
using AuthenticationClient.Controls;
using AuthenticationClient.Helpers;
using AuthenticationClient.ViewModels;
using Microsoft.Maui.Controls.Shapes;

namespace AuthenticationClient.Views.Settings
{
    public partial class ChangePin1Page : ContentPage
    {
        public ChangePin1Page(ChangePin1ViewModel changePin1ViewModel)
        {
            InitializeComponent();

            BindingContext = changePin1ViewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ChangePin1ViewModel viewModel = (ChangePin1ViewModel)BindingContext;
            // CurrentPinCodeIndex is read from the view model, so focus returns to the same
            // position after navigating away and back.
            currentPinCodeEntryView.FocusIndex(viewModel.CurrentPinCodeIndex);
        }
    }
}
