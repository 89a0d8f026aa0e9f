/*
 * Shows a card-registration processing page bound to the given view model, and asks that view
 * model to start its menu service with this page whenever the page appears.
 */
using AuthenticationClient.ViewModels;
using System.Diagnostics.CodeAnalysis;

namespace AuthenticationClient.Views.RegisterCard;

public partial class RegisterCardProcessingPage : ContentPage
{
    public RegisterCardProcessingPage([NotNull] RegisterCardViewModel registerCardViewModel)
    {
        InitializeComponent();
        // Bindings in the page's markup resolve against this view model.
        BindingContext = registerCardViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await ((RegisterCardViewModel?)BindingContext)?.InitializeMenuServiceAsync(this);
    }
}
