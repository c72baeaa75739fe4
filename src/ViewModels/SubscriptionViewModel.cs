/*
 * Drives the licensing panel by asking the billing service for entitlement and pricing state,
 * copying it into bindable properties, and deriving button texts and enabled flags from them.
 * Every public action (initialize, either checkout, licence activation) ends in RefreshStateAsync,
 * which is the only place the entitlement flags are written. IsBusy stays raised for the length of
 * each service call so the three action buttons disable themselves. Setters re-announce the
 * computed properties that read them, since those have no backing field of their own. All changes
 * pass through SetProperty, which fires PropertyChanged only when a value really changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ValbeRia.Services;

namespace ValbeRia.ViewModels;

public sealed class SubscriptionViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Supplies every entitlement, pricing, checkout and activation call; it is set once by the
    /// constructor and never replaced.
    /// </summary>
    private readonly IBillingService _billingService;

    private bool _isTrial;
    private bool _isTrialExpired;
    private bool _isSubscribed;
    private bool _hasFullAppLicense;
    private bool _isBusy;
    /// <summary>
    /// Placeholder texts show until the first refresh completes; SubscribeButtonText compares
    /// against the literal "Unavailable", so the price placeholder and that check must stay in
    /// step.
    /// </summary>
    private string _statusMessage = "Checking subscription state...";
    private string _trialEndsOn = "Unknown";
    private string _trialTimeRemaining = "Unknown";
    private string _monthlySubscriptionPrice = "Unavailable";
    private string _fullAppPrice = "Unavailable";
    private string _licenseKey = string.Empty;

    public SubscriptionViewModel(IBillingService billingService)
    {
        _billingService = billingService;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsTrial
    {
        get => _isTrial;
        private set => SetProperty(ref _isTrial, value);
    }

    public bool IsTrialExpired
    {
        get => _isTrialExpired;
        private set => SetProperty(ref _isTrialExpired, value);
    }

    public bool IsSubscribed
    {
        get => _isSubscribed;
        private set
        {
            // IsActivateLicenseEnabled reads this flag, so it is re-announced only when the stored
            // value actually changed.
            if (SetProperty(ref _isSubscribed, value))
            {
                OnPropertyChanged(nameof(IsActivateLicenseEnabled));
            }
        }
    }

    public bool HasFullAppLicense
    {
        get => _hasFullAppLicense;
        private set
        {
            // Four computed properties depend on the lifetime licence: owning it disables both
            // checkout buttons and activation.
            if (SetProperty(ref _hasFullAppLicense, value))
            {
                OnPropertyChanged(nameof(BuyAppButtonText));
                OnPropertyChanged(nameof(IsSubscribeEnabled));
                OnPropertyChanged(nameof(IsBuyAppEnabled));
                OnPropertyChanged(nameof(IsActivateLicenseEnabled));
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Toggling busy re-evaluates all three action buttons, disabling them while a billing
            // call is in flight.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsSubscribeEnabled));
                OnPropertyChanged(nameof(IsBuyAppEnabled));
                OnPropertyChanged(nameof(IsActivateLicenseEnabled));
            }
        }
    }

    public string LicenseKey
    {
        get => _licenseKey;
        // Public setter because the key is typed into the view; each edit can switch activation on
        // or off.
        set
        {
            if (SetProperty(ref _licenseKey, value))
            {
                OnPropertyChanged(nameof(IsActivateLicenseEnabled));
            }
        }
    }

    public string TrialEndsOn
    {
        get => _trialEndsOn;
        private set => SetProperty(ref _trialEndsOn, value);
    }

    public string TrialTimeRemaining
    {
        get => _trialTimeRemaining;
        private set => SetProperty(ref _trialTimeRemaining, value);
    }

    public string MonthlySubscriptionPrice
    {
        get => _monthlySubscriptionPrice;
        private set
        {
            if (SetProperty(ref _monthlySubscriptionPrice, value))
            {
                OnPropertyChanged(nameof(SubscribeButtonText));
            }
        }
    }

    public string FullAppPrice
    {
        get => _fullAppPrice;
        private set
        {
            if (SetProperty(ref _fullAppPrice, value))
            {
                OnPropertyChanged(nameof(BuyAppButtonText));
            }
        }
    }

    /// <summary>
    /// Falls back to a plain label while pricing holds the placeholder; a price text of "4.99"
    /// gives "Subscribe for 4.99/month".
    /// </summary>
    public string SubscribeButtonText => MonthlySubscriptionPrice == "Unavailable"
        ? "Subscribe"
        : $"Subscribe for {MonthlySubscriptionPrice}/month";

    // Buy button text should reflect full app access for the current user.
    public string BuyAppButtonText => HasFullAppLicense ? "App already purchased" : "Buy Lifetime License (£50)";

    public bool IsSubscribeEnabled => !IsBusy && !HasFullAppLicense;

    public bool IsBuyAppEnabled => !IsBusy && !HasFullAppLicense;

    /// <summary>
    /// Activation needs an idle view, no paid entitlement yet and a non-blank key;
    /// ActivateLicenseAsync repeats these checks because it can be called without going through the
    /// button.
    /// </summary>
    public bool IsActivateLicenseEnabled => !IsBusy && !HasFullAppLicense && !IsSubscribed && !string.IsNullOrWhiteSpace(LicenseKey);

    /// <summary>
    /// Must be awaited once after construction; until then every property holds its placeholder.
    /// </summary>
    public async Task InitializeAsync()
    {
        await RefreshStateAsync();
    }

    public async Task PurchaseSubscriptionAsync()
    {
        await PurchaseAsync(PurchaseType.Subscription);
    }

    public async Task PurchaseFullAppAsync()
    {
        await PurchaseAsync(PurchaseType.FullApp);
    }

    public async Task ActivateLicenseAsync()
    {
        // Trims surrounding spaces so a pasted key with padding is sent clean; the null fallback
        // covers a binding that writes null into LicenseKey.
        var licenseKey = LicenseKey?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            StatusMessage = "Enter your license key to activate access.";
            return;
        }

        // Refuses to stack a key on top of an existing subscription or lifetime licence.
        if (HasFullAppLicense || IsSubscribed)
        {
            StatusMessage = "A paid entitlement is already active.";
            return;
        }

        try
        {
            IsBusy = true;
            StatusMessage = "Activating license key...";

            var result = await _billingService.ActivateLicenseKeyAsync(licenseKey);
            // On success the key box is cleared and a refresh pulls the new entitlement, which
            // also sets the status text; on failure the flags are left untouched.
            if (result == BillingPurchaseResult.Succeeded)
            {
                LicenseKey = string.Empty;
                await RefreshStateAsync();
            }
            else
            {
                StatusMessage = "License activation failed. Check your key and try again.";
            }
        }
        catch (Exception ex)
        {
            // Service exceptions become a status message instead of reaching the caller.
            StatusMessage = $"License activation failed: {ex.Message}";
        }
        finally
        {
            // Runs after the nested refresh, which already cleared busy itself; this keeps busy
            // false when activation throws before reaching it.
            IsBusy = false;
        }
    }

    private async Task PurchaseAsync(PurchaseType purchaseType)
    {
        var request = CreatePurchaseFlowRequest(purchaseType);
        await ExecutePurchaseFlowAsync(request);
    }

    /// <summary>
    /// Bundles the texts and the service method for one checkout kind so ExecutePurchaseFlowAsync
    /// runs either path the same way; the method groups are only bound here and invoked later.
    /// </summary>
    private PurchaseFlowRequest CreatePurchaseFlowRequest(PurchaseType purchaseType) => purchaseType switch
    {
        PurchaseType.Subscription => new PurchaseFlowRequest
        {
            OpeningStatusMessage = "Opening website subscription checkout...",
            ErrorStatusPrefix = "Unable to complete purchase",
            ItemName = "Subscription",
            PurchaseOperation = _billingService.StartSubscriptionCheckoutAsync,
        },
        PurchaseType.FullApp => new PurchaseFlowRequest
        {
            OpeningStatusMessage = "Opening website lifetime purchase checkout...",
            ErrorStatusPrefix = "Unable to complete app purchase",
            ItemName = "App",
            PurchaseOperation = _billingService.StartLifetimeCheckoutAsync,
        },
        _ => throw new ArgumentOutOfRangeException(nameof(purchaseType), purchaseType, "Unsupported purchase type"),
    };

    private async Task ExecutePurchaseFlowAsync(PurchaseFlowRequest request)
    {
        // A lifetime licence makes both checkouts pointless, so neither one opens.
        if (HasFullAppLicense)
        {
            StatusMessage = "App already purchased.";
            return;
        }

        try
        {
            IsBusy = true;
            StatusMessage = request.OpeningStatusMessage;

            // Succeeded only means the website checkout opened; entitlement shows up after the
            // user completes payment and activates the key.
            var purchaseStatus = await request.PurchaseOperation();
            StatusMessage = GetPurchaseStatusMessage(purchaseStatus, request.ItemName);
        }
        catch (Exception ex)
        {
            StatusMessage = $"{request.ErrorStatusPrefix}: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }

        // Runs outside the try so even a failed checkout re-reads state; it rewrites StatusMessage
        // from the fresh billing state.
        await RefreshStateAsync();
    }

    private static string GetPurchaseStatusMessage(BillingPurchaseResult purchaseStatus, string itemName)
    {
        // Unrecognised results fall to a generic text instead of throwing.
        return purchaseStatus switch
        {
            BillingPurchaseResult.Succeeded => $"{itemName} checkout opened. Complete payment on the website, then activate your license key.",
            BillingPurchaseResult.Cancelled => "Checkout cancelled.",
            BillingPurchaseResult.Failed => "Unable to open checkout. Please try again.",
            _ => "Purchase finished with an unknown status.",
        };
    }

    private async Task RefreshStateAsync()
    {
        try
        {
            IsBusy = true;

            // Both requests start before either is awaited so they run concurrently; WhenAll
            // rethrows if either faults, and the later awaits only read results of tasks already
            // complete.
            var billingTask = _billingService.RefreshAsync();
            var pricingTask = _billingService.RefreshPricingAsync();

            await Task.WhenAll(billingTask, pricingTask);

            var billingState = await billingTask;
            var pricingState = await pricingTask;

            // Values are applied one at a time, so bindings can briefly see a mix of old and new
            // state; each setter fires only on a real change.
            IsTrial = billingState.IsTrial;
            IsTrialExpired = billingState.IsTrialExpired;
            IsSubscribed = billingState.HasActiveSubscription;
            HasFullAppLicense = billingState.HasLifetimeLicense;
            TrialEndsOn = BuildTrialEndsOnText(billingState);
            TrialTimeRemaining = BuildTrialRemainingText(billingState);
            MonthlySubscriptionPrice = pricingState.MonthlySubscriptionPrice;
            FullAppPrice = pricingState.FullAppPrice;
            StatusMessage = BuildStatusMessage(billingState);
        }
        catch (Exception ex)
        {
            // On failure the previous flags and prices remain; only the message changes.
            StatusMessage = $"Unable to refresh status: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string BuildStatusMessage(BillingState billingState)
    {
        // Checks run in priority order: lifetime licence, subscription, running trial, expired
        // trial, so a subscriber whose trial has expired still sees the subscription message.
        if (billingState.HasLifetimeLicense)
        {
            return "Full app purchase is active.";
        }

        if (billingState.HasActiveSubscription)
        {
            return "Subscription is active. Status synced with Lemon on refresh.";
        }

        if (billingState.IsTrial && !billingState.IsTrialExpired)
        {
            return "Trial is active.";
        }

        if (billingState.IsTrialExpired)
        {
            return "Trial has expired. Subscribe or buy the app on the website to continue using premium capabilities.";
        }

        return "No active trial or subscription found.";
    }

    private static string BuildTrialEndsOnText(BillingState billingState)
    {
        if (!billingState.TrialExpirationDateUtc.HasValue)
        {
            return "Unknown";
        }

        // Shown in the machine's local zone using the current culture's general short date and
        // time pattern.
        var localDate = billingState.TrialExpirationDateUtc.Value.ToLocalTime();
        return localDate.ToString("g");
    }

    private static string BuildTrialRemainingText(BillingState billingState)
    {
        if (!billingState.IsTrial)
        {
            return "Not in trial";
        }

        if (billingState.IsTrialExpired)
        {
            return "Expired";
        }

        if (!billingState.TrialExpirationDateUtc.HasValue)
        {
            return "Unknown";
        }

        // Measured against the UTC clock at refresh time; the text does not count down until the
        // next refresh.
        var remaining = billingState.TrialExpirationDateUtc.Value.UtcDateTime - DateTime.UtcNow;

        if (remaining <= TimeSpan.Zero)
        {
            return "Expired";
        }

        // Each unit is rounded up: 1.2 days shows "2 day(s) remaining", 5.5 hours shows "6 hour(s)
        // remaining", and 90 seconds shows "2 minute(s) remaining".
        if (remaining.TotalDays >= 1.0)
        {
            return $"{Math.Ceiling(remaining.TotalDays)} day(s) remaining";
        }

        if (remaining.TotalHours >= 1.0)
        {
            return $"{Math.Ceiling(remaining.TotalHours)} hour(s) remaining";
        }

        return $"{Math.Ceiling(remaining.TotalMinutes)} minute(s) remaining";
    }

    /// <summary>
    /// Uses object.Equals, so strings compare by value, and CallerMemberName supplies the calling
    /// property's name; the return value lets setters announce dependent properties only on a real
    /// change.
    /// </summary>
    private bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(storage, value))
        {
            return false;
        }

        storage = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>
    /// Used for computed properties, whose names cannot come from CallerMemberName.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private enum PurchaseType
    {
        Subscription,
        FullApp,
    }

    private sealed class PurchaseFlowRequest
    {
        /// <summary>
        /// Required members force every request to carry all three texts and an operation when it
        /// is built.
        /// </summary>
        public required string OpeningStatusMessage { get; init; }
        public required string ErrorStatusPrefix { get; init; }
        public required string ItemName { get; init; }
        public required Func<Task<BillingPurchaseResult>> PurchaseOperation { get; init; }
    }
}
