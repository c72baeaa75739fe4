/*
 * Holds licence state as an immutable record of trial, subscription and lifetime flags with their
 * UTC dates.
 */
using System;

namespace ValbeRia.Services;

/// <summary>
/// Represents the user's current licensing state.
/// </summary>
public sealed record BillingState
{
    /// <summary>
    /// Each read builds a new trial state that expires seven days after that read, so two reads can
    /// hold different expiry times.
    /// </summary>
    public static BillingState Default => new()
    {
        IsTrial = true,
        IsTrialExpired = false,
        HasActiveSubscription = false,
        HasLifetimeLicense = false,
        TrialExpirationDateUtc = DateTimeOffset.UtcNow.AddDays(7),
        SubscriptionRenewsAtUtc = null
    };

    public bool IsTrial { get; init; }
    public bool IsTrialExpired { get; init; }
    public bool HasActiveSubscription { get; init; }
    public bool HasLifetimeLicense { get; init; }
    public DateTimeOffset? TrialExpirationDateUtc { get; init; }
    public DateTimeOffset? SubscriptionRenewsAtUtc { get; init; }
}
