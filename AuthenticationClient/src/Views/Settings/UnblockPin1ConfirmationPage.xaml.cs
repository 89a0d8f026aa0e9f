/*
 * Binds the view model, then has it set up its menu service with this page, first in the
 * background at construction and again on every appearance.
 */
namespace AuthenticationClient.Views.Settings;

public partial class UnblockPin1ConfirmationPage : ContentPage
{
	public UnblockPin1ConfirmationPage(ViewModels.UnblockPin1ViewModel unblockPin1ViewModel)
	{
		InitializeComponent();
		BindingContext = unblockPin1ViewModel;
		// Not awaited, so the constructor returns before this setup finishes.
		Task.Run(async () =>
		{
			await unblockPin1ViewModel.InitializeMenuServiceAsync(this);
		});
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		await ((ViewModels.UnblockPin1ViewModel)BindingContext)?.InitializeMenuServiceAsync(this);
	}
}
