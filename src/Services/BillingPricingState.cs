/*
 * Holds prices as display text; by default both fields hold the word "Website".
 */
namespace ValbeRia.Services;

/// <summary>
/// Represents pricing metadata.
/// </summary>
public sealed record BillingPricingState(
    string MonthlySubscriptionPrice,
    string FullAppPrice)
{
    public static BillingPricingState Default => new(
        MonthlySubscriptionPrice: "Website",
        FullAppPrice: "Website");
}
