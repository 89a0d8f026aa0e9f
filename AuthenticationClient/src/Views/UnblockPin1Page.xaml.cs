/*
 * Page whose view model arrives through the constructor; each time the page appears it focuses the
 * PUK entry and has the view model initialize its menu service for this page.
 */
using AuthenticationClient.Helpers.Controls;
using AuthenticationClient.ViewModels;
using Microsoft.Maui.Layouts;

namespace AuthenticationClient.Views;

public partial class UnblockPin1Page : ContentPage
{
    public const string ActiveTokenInfoParameter = "activeTokenInfo";

    public UnblockPin1Page(UnblockPin1ViewModel unblockPin1ViewModel)
    {
        InitializeComponent();
        BindingContext = unblockPin1ViewModel;
    }

    protected override async void OnAppearing()
    {
        // Focus is set before the await, so it does not wait on menu initialization.
        pukCodeEntryView.SetFocus();

        await ((UnblockPin1ViewModel)BindingContext)?.InitializeMenuServiceAsync(this)!;
    }
}
