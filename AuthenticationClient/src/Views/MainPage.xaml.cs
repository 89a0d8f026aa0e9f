using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views;

public partial class MainPage : ContentPage
{
    private readonly MainViewModel mainViewModel;

    /// <summary>
    /// Set after the first appearance, so returning to this page does not restart the startup chain.
    /// </summary>
    private bool hasAppeared;

    public MainPage(MainViewModel mainViewModel)
    {
        InitializeComponent();
        this.mainViewModel = mainViewModel;
        BindingContext = mainViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await mainViewModel.InitializeMenuServiceAsync(this);

        // Only the first appearance starts the startup chain; later runs come from reloads, card
        // events and app links.
        if (hasAppeared) return;
        hasAppeared = true;

        await mainViewModel.PerformFocusedTasksAsync(CancellationToken.None);
    }
}
