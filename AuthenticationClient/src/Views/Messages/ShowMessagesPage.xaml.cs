/*
 * Page that takes its view model through the constructor, binds to it, and asks it to set up a
 * menu service each time the page appears.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Messages;

public partial class ShowMessagesPage : ContentPage
{
	public ShowMessagesPage(ShowMessagesViewModel showMessagesViewModel)
	{
		InitializeComponent();
		BindingContext = showMessagesViewModel;
	}

    public const string ActiveTokenInfoParameter = "activeTokenInfo";
    public const string UserMessagesParameter = "userMessages";

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Passes the page itself so the view model's menu setup can act on this page.
        await ((ShowMessagesViewModel)BindingContext)?.InitializeMenuServiceAsync(this);
    }
}
