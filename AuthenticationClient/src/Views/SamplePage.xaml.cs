/*
 * Shows the sample page, whose bindings read from the injected SampleViewModel.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views;

public partial class SamplePage : ContentPage
{
    public SamplePage(SampleViewModel sampleViewModel)
    {
        InitializeComponent();
        BindingContext = sampleViewModel;
    }
}
