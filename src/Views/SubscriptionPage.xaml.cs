/*
 * Code-behind that takes its view model from the app's service container, makes it the binding
 * context and passes the three button clicks on to it. Each click handler returns at once while
 * the view model reports busy.
 */
using ValbeRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ValbeRia.Views;

public sealed partial class SubscriptionPage : Page
{
    public SubscriptionViewModel ViewModel { get; }

    public SubscriptionPage()
    {
        this.InitializeComponent();
        var app = (App)Application.Current;
        // GetRequiredService throws if SubscriptionViewModel is not registered, so the page cannot
        // be built without it.
        ViewModel = app.Services.GetRequiredService<SubscriptionViewModel>();
        this.DataContext = ViewModel;

        this.Loaded += SubscriptionPage_LoadedAsync;
    }

    private async void SubscriptionPage_LoadedAsync(object sender, RoutedEventArgs e)
    {
        await ViewModel.InitializeAsync();
    }

    private async void SubscribeButton_ClickAsync(object sender, RoutedEventArgs e)
    {
        // While a purchase or activation is running, a further click does nothing, so two store
        // calls never overlap.
        if (ViewModel.IsBusy)
        {
            return;
        }

        await ViewModel.PurchaseSubscriptionAsync();
    }

    private async void BuyAppButton_ClickAsync(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsBusy)
        {
            return;
        }

        await ViewModel.PurchaseFullAppAsync();
    }

    private async void ActivateLicenseButton_ClickAsync(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsBusy)
        {
            return;
        }

        await ViewModel.ActivateLicenseAsync();
    }
}
