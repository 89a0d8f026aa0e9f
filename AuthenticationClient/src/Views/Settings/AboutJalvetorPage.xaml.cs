/*
 * Page that takes its view model from the constructor, binds to it, and has it initialize the menu
 * service with this page whenever the page appears.
 */
namespace AuthenticationClient.Views.Settings;

public partial class AboutJalvetorPage : ContentPage
{
    public AboutJalvetorPage(ViewModels.AboutJalvetorViewModel aboutJalvetorViewModel)
    {
        InitializeComponent();
		BindingContext = aboutJalvetorViewModel;
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		// Runs on every appearance, not only the first, because OnAppearing fires each time the
		// page is shown.
		await ((ViewModels.AboutJalvetorViewModel)BindingContext)?.InitializeMenuServiceAsync(this);
	}
}
