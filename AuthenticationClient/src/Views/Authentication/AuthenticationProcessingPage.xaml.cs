using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Authentication;

/// <summary>
/// Processing response page that is shown after the user has entered their PIN code.
/// </summary>
public partial class AuthenticationProcessingPage : ContentPage
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticationProcessingPage"/> class.
    /// </summary>
    /// <param name="authenticationViewModel">AuthenticationViewModel.</param>
    public AuthenticationProcessingPage(AuthenticationViewModel authenticationViewModel)
    {
        InitializeComponent();
        // The XAML bindings all assume this view model type.
        BindingContext = authenticationViewModel;
    }

    /// <inheritdoc/>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Runs on every appearance; if the binding context is not an AuthenticationViewModel, the
        // null-conditional yields a null task, and awaiting it throws.
        await (BindingContext as AuthenticationViewModel)?.InitializeMenuServiceAsync(this);
    }
}
