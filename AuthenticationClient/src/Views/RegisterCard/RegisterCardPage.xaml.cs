/*
 * A card-registration page bound to its view model, which starts the menu service setup in the
 * background when built and awaits it again each time the page appears.
 */
namespace AuthenticationClient.Views.RegisterCard;

public partial class RegisterCardPage : ContentPage
{
	public const string ActiveTokenInfoParameter = "activeTokenInfo";
	public const string UnregisteredCertificatesParameter = "unregCert";

	public RegisterCardPage(ViewModels.RegisterCardViewModel registerCardViewModel)
	{
		InitializeComponent();

		BindingContext = registerCardViewModel;

		_ = Task.Run(async () => await registerCardViewModel.InitializeMenuServiceAsync(this));
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();

		if (BindingContext is ViewModels.RegisterCardViewModel vm)
		{
			await vm.InitializeMenuServiceAsync(this);
		}

		// Focus is set only after the awaited menu setup finishes.
		pinCodeEntryView.SetFocus();
	}
}
