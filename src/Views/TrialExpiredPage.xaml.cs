/*
 * Code-behind for the post-trial screen. It resolves the subscription view model from the app's
 * service container and binds to it. Each button click goes to the matching view model operation,
 * and clicks are ignored while the view model is busy.
 */
using ValbeRia.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ValbeRia.Views;

public sealed partial class TrialExpiredPage : Page
{
    public SubscriptionViewModel ViewModel { get; }

    public TrialExpiredPage()
    {
        InitializeComponent();

        var app = (App)Application.Current;
        // GetRequiredService throws if SubscriptionViewModel isn't registered, so the page can't
        // be built without it.
        ViewModel = app.Services.GetRequiredService<SubscriptionViewModel>();
        DataContext = ViewModel;

        Loaded += TrialExpiredPage_LoadedAsync;
    }

    private async void TrialExpiredPage_LoadedAsync(object sender, RoutedEventArgs e)
    {
        // Runs on every Loaded event: fills the view model, then passes the onboarding coordinator
        // whatever window the resolver returns.
        await ViewModel.InitializeAsync();
        await Services.OnboardingCoordinator.TryShowForNewUserAsync(WindowResolver.TryGet());
    }

    private async void SubscribeButton_ClickAsync(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsBusy) return;
        await ViewModel.PurchaseSubscriptionAsync();
    }

    private async void BuyAppButton_ClickAsync(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsBusy) return;
        await ViewModel.PurchaseFullAppAsync();
    }

    private async void ActivateLicenseButton_ClickAsync(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsBusy) return;
        await ViewModel.ActivateLicenseAsync();

        // If activation succeeded, check if we can now show the main page
        if (ViewModel.IsSubscribed || ViewModel.HasFullAppLicense)
        {
            var app = (App)Application.Current;
            await app.TryShowMainPageIfEntitledAsync();
        }
    }
}
