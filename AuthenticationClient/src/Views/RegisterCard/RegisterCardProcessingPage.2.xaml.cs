/*
 * Takes a RegisterCardViewModel and, each time the page appears, resets its display state and runs
 * the certificate registration command.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.RegisterCard
{
	public partial class RegisterCardProcessingPage : ContentPage
	{
		public RegisterCardProcessingPage(RegisterCardViewModel registerCardViewModel)
        {
			InitializeComponent();
			BindingContext = registerCardViewModel;
		}

        protected override void OnAppearing()
        {
			base.OnAppearing();
			RegisterCardViewModel viewModel = (RegisterCardViewModel)BindingContext;
			// Resetting before Execute gives the command a hidden PIN, a cleared busy flag and an
			// empty status.
			viewModel.ShowPinCode = false;
			viewModel.IsBusy = false;
			viewModel.StatusText = "";
			viewModel.RegisterCertificateCommand.Execute(null);
		}
    }
}
