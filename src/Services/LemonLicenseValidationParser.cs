/*
 * Turns the JSON answer from a licence check into one of three outcomes: Unavailable when the text
 * is empty or cannot be parsed, Invalid when the key is not valid or a subscription has been
 * cancelled or has ended, and Valid otherwise. Parse reads the whole document once. It then makes
 * its decisions through small helpers that all share one lookup, which searches the entire JSON
 * tree for a property name and ignores case. A key counts as a subscription if it has a renewal
 * date or a "SUB-" prefix, and the cancellation checks run only for subscriptions.
 */
using System;
using System.Text.Json;

namespace ValbeRia.Services;

internal static class LemonLicenseValidationParser
{
    /// <summary>
    /// The steps run in a fixed order: first validity, then the renewal date, then whether the key
    /// is a subscription, and last the cancellation checks. The renewal date is returned only on a
    /// Valid result.
    /// </summary>
    public static ParseResult Parse(ParseRequest request)
    {
        // Null, empty or whitespace JSON gives Unavailable and is never treated as Invalid.
        if (string.IsNullOrWhiteSpace(request.Json))
        {
            return ParseResult.Unavailable;
        }

        // Any exception inside this block gives Unavailable instead of Invalid, and malformed JSON
        // is the usual case.
        try
        {
            using var document = JsonDocument.Parse(request.Json);
            var root = document.RootElement;

            if (!IsLicenseValid(root))
            {
                return ParseResult.Invalid;
            }

            var renewsAt = GetSubscriptionRenewalDate(root);
            var isSubscription = IsSubscriptionLicense(new SubscriptionLicenseRequest(request.LicenseKey, renewsAt));
            // UtcNow comes from the caller, so the ended check can be tested with a fixed time.
            if (HasCancelledOrEndedSubscription(new SubscriptionCancellationCheckRequest(root, isSubscription, request.UtcNow)))
            {
                return ParseResult.Invalid;
            }

            return ParseResult.Valid(isSubscription, renewsAt);
        }
        catch
        {
            return ParseResult.Unavailable;
        }
    }

    private static bool IsLicenseValid(JsonElement root)
    {
        // An explicit "valid" boolean wins even when it is false. Only when it is missing or not a
        // boolean is "status" compared with "active". If both are missing the key is invalid, so
        // {"status":"active"} gives true and {"valid":false,"status":"active"} gives false.
        return TryGetBool(new JsonPropertyLookupRequest(root, "valid")) ?? IsStatusActive(root) == true;
    }

    private static DateTimeOffset? GetSubscriptionRenewalDate(JsonElement root)
    {
        // The first of these names that holds a parseable date string is used, so "renews_at"
        // takes precedence over "expires_at".
        return TryGetDateTimeOffset(new JsonPropertyLookupRequest(root, "renews_at"))
               ?? TryGetDateTimeOffset(new JsonPropertyLookupRequest(root, "expires_at"))
               ?? TryGetDateTimeOffset(new JsonPropertyLookupRequest(root, "subscription_renews_at"));
    }

    private static bool IsSubscriptionLicense(SubscriptionLicenseRequest request)
    {
        // Either signal is enough, so a "SUB-" key with no dates still counts as a subscription.
        return request.RenewsAt.HasValue
               || request.LicenseKey.StartsWith("SUB-", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasCancelledOrEndedSubscription(SubscriptionCancellationCheckRequest request)
    {
        if (!request.IsSubscription)
        {
            return false;
        }

        // Any one of these four signals makes the subscription invalid.
        return IsCancelledStatus(TryGetString(new JsonPropertyLookupRequest(request.Root, "status")))
               || HasCancellationFlag(request.Root)
               || HasCancellationTimestamp(request.Root)
               || HasEndedTimestampPassed(new SubscriptionEndCheckRequest(request.Root, request.UtcNow));
    }

    private static bool? IsStatusActive(JsonElement root)
    {
        var status = TryGetString(new JsonPropertyLookupRequest(root, "status"));
        return string.IsNullOrWhiteSpace(status)
            ? null
            : string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasCancellationFlag(JsonElement root)
    {
        return TryGetBool(new JsonPropertyLookupRequest(root, "cancelled"))
               ?? TryGetBool(new JsonPropertyLookupRequest(root, "canceled"))
               ?? TryGetBool(new JsonPropertyLookupRequest(root, "is_cancelled"))
               ?? false;
    }

    private static bool HasCancellationTimestamp(JsonElement root)
    {
        // Only the presence of a parseable timestamp matters, so a cancellation date set in the
        // future also counts.
        return (TryGetDateTimeOffset(new JsonPropertyLookupRequest(root, "cancelled_at"))
               ?? TryGetDateTimeOffset(new JsonPropertyLookupRequest(root, "canceled_at"))) is not null;
    }

    private static bool HasEndedTimestampPassed(SubscriptionEndCheckRequest request)
    {
        var endsAt = TryGetDateTimeOffset(new JsonPropertyLookupRequest(request.Root, "ends_at"))
                     ?? TryGetDateTimeOffset(new JsonPropertyLookupRequest(request.Root, "subscription_ends_at"));
        // An end time exactly equal to UtcNow already counts as ended.
        return endsAt.HasValue && endsAt.Value <= request.UtcNow;
    }

    private static bool IsCancelledStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return false;
        }

        // The status "inactive" makes a subscription invalid here but does not alone fail
        // IsLicenseValid when "valid" is true.
        return status.Equals("cancelled", StringComparison.OrdinalIgnoreCase)
               || status.Equals("canceled", StringComparison.OrdinalIgnoreCase)
               || status.Equals("expired", StringComparison.OrdinalIgnoreCase)
               || status.Equals("inactive", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only JSON true or false is accepted, so the string "true" or the number 1 gives null.
    /// </summary>
    private static bool? TryGetBool(JsonPropertyLookupRequest request)
    {
        return TryGetPropertyRecursive(new JsonRecursivePropertySearchRequest(request.Root, request.PropertyName), out var value)
               && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;
    }

    private static string? TryGetString(JsonPropertyLookupRequest request)
    {
        return TryGetPropertyRecursive(new JsonRecursivePropertySearchRequest(request.Root, request.PropertyName), out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static DateTimeOffset? TryGetDateTimeOffset(JsonPropertyLookupRequest request)
    {
        // A value that is not a string, or a string that cannot be parsed, gives null and never
        // throws.
        return TryGetPropertyRecursive(new JsonRecursivePropertySearchRequest(request.Root, request.PropertyName), out var value)
               && value.ValueKind == JsonValueKind.String
               && DateTimeOffset.TryParse(value.GetString(), out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Runs a depth-first search in document order and returns the first match at any depth. A
    /// nested "status" inside a sub-object can therefore answer a lookup when the root has none.
    /// </summary>
    private static bool TryGetPropertyRecursive(JsonRecursivePropertySearchRequest request, out JsonElement value)
    {
        return request.Element.ValueKind switch
        {
            JsonValueKind.Object => TryGetPropertyInObject(request, out value),
            JsonValueKind.Array => TryGetPropertyInArray(request, out value),
            _ => NotFound(out value)
        };
    }

    private static bool TryGetPropertyInObject(JsonRecursivePropertySearchRequest request, out JsonElement value)
    {
        foreach (var property in request.Element.EnumerateObject())
        {
            // The property's own name is checked before its value is searched, so an outer match
            // wins over an inner one.
            if (string.Equals(property.Name, request.PropertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }

            if (TryGetPropertyRecursive(new JsonRecursivePropertySearchRequest(property.Value, request.PropertyName), out value))
            {
                return true;
            }
        }

        return NotFound(out value);
    }

    private static bool TryGetPropertyInArray(JsonRecursivePropertySearchRequest request, out JsonElement value)
    {
        foreach (var item in request.Element.EnumerateArray())
        {
            if (TryGetPropertyRecursive(new JsonRecursivePropertySearchRequest(item, request.PropertyName), out value))
            {
                return true;
            }
        }

        return NotFound(out value);
    }

    private static bool NotFound(out JsonElement value)
    {
        // Callers must ignore value when the result is false.
        value = default;
        return false;
    }

    internal enum ValidationParseStatus
    {
        Unavailable,
        Invalid,
        Valid
    }

    internal sealed record ParseResult
    {
        public ValidationParseStatus Status { get; init; }
        public bool IsSubscription { get; init; }
        public DateTimeOffset? SubscriptionRenewsAtUtc { get; init; }

        /// <summary>
        /// A new instance is built on each access, and since records compare by value, instances
        /// with the same status are equal.
        /// </summary>
        public static ParseResult Unavailable => new() { Status = ValidationParseStatus.Unavailable };
        public static ParseResult Invalid => new() { Status = ValidationParseStatus.Invalid };

        public static ParseResult Valid(bool isSubscription, DateTimeOffset? renewsAt) =>
            new()
            {
                Status = ValidationParseStatus.Valid,
                IsSubscription = isSubscription,
                SubscriptionRenewsAtUtc = renewsAt
            };
    }

    /// <summary>
    /// LicenseKey must not be null, because StartsWith would throw. That exception would be caught
    /// and give Unavailable.
    /// </summary>
    internal sealed record ParseRequest(string Json, string LicenseKey, DateTimeOffset UtcNow);
    private sealed record SubscriptionLicenseRequest(string LicenseKey, DateTimeOffset? RenewsAt);
    private sealed record SubscriptionCancellationCheckRequest(JsonElement Root, bool IsSubscription, DateTimeOffset UtcNow);
    private sealed record SubscriptionEndCheckRequest(JsonElement Root, DateTimeOffset UtcNow);
    private sealed record JsonPropertyLookupRequest(JsonElement Root, string PropertyName);
    private sealed record JsonRecursivePropertySearchRequest(JsonElement Element, string PropertyName);
}
