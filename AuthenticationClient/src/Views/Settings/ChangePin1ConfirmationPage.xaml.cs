/*
 * Shows a PIN-change confirmation screen bound to an injected view model, and each time it
 * appears, passes itself to that view model to set up its menu service.
 */
using CommunityToolkit.Mvvm.DependencyInjection;

using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Settings;

public partial class ChangePin1ConfirmationPage : ContentPage
{
    public ChangePin1ConfirmationPage( ChangePin1ViewModel changePin1ViewModel )
    {
        InitializeComponent( );

        BindingContext = changePin1ViewModel;
    }

    protected override async void OnAppearing( )
    {
        base.OnAppearing( );

        // Runs on every appearance of the page, not only after construction, so the menu service
        // is set up again whenever the page returns to view.
        await ( (ChangePin1ViewModel)BindingContext )?.InitializeMenuServiceAsync( this );
    }
}
