/*
 * Declares the billing contract and the three outcomes of a purchase attempt. It exposes the
 * current state and pricing as synchronous properties, async refreshes that return new values, and
 * checkout or license-key activation that report Succeeded, Cancelled or Failed.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace ValbeRia.Services;

public enum BillingPurchaseResult
{
    Succeeded,
    Cancelled,
    Failed
}

public interface IBillingService
{
    BillingState CurrentState { get; }
    BillingPricingState CurrentPricing { get; }
    Task<BillingState> RefreshAsync();
    Task<BillingPricingState> RefreshPricingAsync();
    Task<BillingPurchaseResult> StartSubscriptionCheckoutAsync();
    Task<BillingPurchaseResult> StartLifetimeCheckoutAsync();
    Task<BillingPurchaseResult> ActivateLicenseKeyAsync(string licenseKey);
}
