/*
 * Tracks whether the app runs on a trial, a subscription or a lifetime license, keeping that
 * record as indented JSON in a local state file and exposing a derived BillingState. The
 * constructor loads the file or starts a new trial. RefreshAsync revalidates an active
 * subscription's key against a remote HTTP endpoint and expires the subscription once its renewal
 * time passes. ActivateLicenseKeyAsync validates a new key and records the outcome. Each change
 * replaces the immutable _persistedState record with a `with` copy and writes it through
 * SaveStateAsync, and CurrentState is rebuilt from it afterwards; the checkout methods only
 * resolve a URL from environment variables and open it through the shell.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ValbeRia.Services;

public sealed class BillingService : IBillingService
{
    /// <summary>
    /// Added to TrialStartedUtc in BuildBillingState. Because the check there uses &gt;=, a trial
    /// started at T counts as expired from exactly T plus seven days onward.
    /// </summary>
    private static readonly TimeSpan TrialDuration = TimeSpan.FromDays(7);
    /// <summary>
    /// Shared by SaveStateAsync and LoadState. WriteIndented only affects writing, so files written
    /// with or without indentation both load.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    /// <summary>
    /// Passed to both Protect and Unprotect. Changing it makes previously stored keys fail to
    /// unprotect, so GetActivatedLicenseKey returns null and subscription revalidation is skipped.
    /// </summary>
    private static readonly byte[] LicenseKeyProtectionEntropy = Encoding.UTF8.GetBytes("velnero.billing.license.v1");

    private const string LemonApiKeyEnvironmentVariable = "VELNERO_LEMON_API_KEY";
    private const string LemonValidateUrlEnvironmentVariable = "VELNERO_LEMON_VALIDATE_URL";
    private const string DefaultLemonValidateUrl = "https://api.lemonsqueezy.com/v1/licenses/validate";
    private const string BillingStatePathEnvironmentVariable = "VELNERO_BILLING_STATE_PATH";
    private const string SubscriptionCheckoutUrlEnvironmentVariable = "VELNERO_LEMON_SUBSCRIPTION_CHECKOUT_URL";
    private const string LifetimeCheckoutUrlEnvironmentVariable = "VELNERO_LEMON_LIFETIME_CHECKOUT_URL";
    private const string CheckoutUrlEnvironmentVariable = "VELNERO_LEMON_CHECKOUT_URL";
    private const string ForceSubscribedModeEnvironmentVariable = "VELNERO_FORCE_SUBSCRIBED_MODE";
    /// <summary>
    /// Last-resort checkout URLs that ResolveCheckoutUrl returns when neither the type-specific nor
    /// the shared environment variable is set.
    /// </summary>
    private const string SubscriptionCheckoutUrl = "";
    private const string LifetimeCheckoutUrl = "";
    private readonly HttpClient _httpClient;
    private readonly string _stateFilePath;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// The only mutable billing record. It is never edited in place, only replaced with a `with`
    /// copy, and every replacement is followed by SaveStateAsync.
    /// </summary>
    private PersistedBillingState _persistedState;

    /// <summary>
    /// A snapshot computed by BuildBillingState. Trial expiry and the force-subscribed variable are
    /// evaluated only when it is rebuilt, so it can go stale between refreshes.
    /// </summary>
    public BillingState CurrentState { get; private set; }
    public BillingPricingState CurrentPricing { get; private set; } = BillingPricingState.Default;

    public BillingService()
        : this(
            stateFilePath: ResolveStateFilePath(),
            utcNow: () => DateTimeOffset.UtcNow,
            httpClient: new HttpClient())
    {
    }

    /// <summary>
    /// Reads the state file synchronously. A missing, unreadable or unparsable file all give null,
    /// which starts a fresh trial at utcNow() and overwrites the file on save.
    /// </summary>
    public BillingService(string stateFilePath, Func<DateTimeOffset> utcNow, HttpClient httpClient)
    {
        _httpClient = httpClient;
        _stateFilePath = stateFilePath;
        _utcNow = utcNow;
        var loadedState = LoadState(new LoadStateRequest(stateFilePath));
        // A file holding the JSON literal null also deserializes to null and lands here as a new
        // trial.
        _persistedState = loadedState ?? new PersistedBillingState { TrialStartedUtc = utcNow() };
        if (loadedState is null)
        {
            // The first run saves the trial start, so the trial runs from it on every later launch.
            Task.Run(SaveStateAsync).GetAwaiter().GetResult();
        }

        CurrentState = BuildBillingState(_persistedState);
    }

    /// <summary>
    /// Revalidates remotely before the local date check, so a later renewal date from the server
    /// can keep a subscription alive. If the server cannot be reached, the stored date alone
    /// decides: a renewsAt in the past ends the subscription.
    /// </summary>
    public async Task<BillingState> RefreshAsync()
    {
        await RefreshSubscriptionStateFromLemonAsync();

        // Equality counts as expired: a renewsAt equal to now turns the subscription off.
        if (_persistedState.SubscriptionRenewsAtUtc is { } renewsAt && renewsAt <= _utcNow())
        {
            _persistedState = _persistedState with
            {
                HasActiveSubscription = false,
                SubscriptionRenewsAtUtc = null
            };
            await SaveStateAsync();
        }

        CurrentState = BuildBillingState(_persistedState);
        return CurrentState;
    }

    /// <summary>
    /// Sets fixed display text without any network call, and returns it as an already completed
    /// task.
    /// </summary>
    public Task<BillingPricingState> RefreshPricingAsync()
    {
        CurrentPricing = new BillingPricingState("See website", "See website");
        return Task.FromResult(CurrentPricing);
    }

    /// <summary>
    /// Succeeded only means the shell launch did not throw. Purchase completion is recorded later,
    /// when the user activates a license key.
    /// </summary>
    public Task<BillingPurchaseResult> StartSubscriptionCheckoutAsync()
    {
        var checkoutRequest = new CheckoutUrlRequest(SubscriptionCheckoutUrlEnvironmentVariable, SubscriptionCheckoutUrl);
        var checkoutUrl = ResolveCheckoutUrl(checkoutRequest);
        LogCheckoutConfiguration(new CheckoutConfigurationLogRequest(checkoutRequest, checkoutUrl));
        return Task.FromResult(OpenUrl(new OpenUrlRequest(checkoutUrl)) ? BillingPurchaseResult.Succeeded : BillingPurchaseResult.Failed);
    }

    public Task<BillingPurchaseResult> StartLifetimeCheckoutAsync()
    {
        var checkoutRequest = new CheckoutUrlRequest(LifetimeCheckoutUrlEnvironmentVariable, LifetimeCheckoutUrl);
        var checkoutUrl = ResolveCheckoutUrl(checkoutRequest);
        LogCheckoutConfiguration(new CheckoutConfigurationLogRequest(checkoutRequest, checkoutUrl));
        return Task.FromResult(OpenUrl(new OpenUrlRequest(checkoutUrl)) ? BillingPurchaseResult.Succeeded : BillingPurchaseResult.Failed);
    }

    /// <summary>
    /// Whitespace-only or null keys fail without a network call. Both Invalid and Unavailable
    /// results have IsValid false, so an unreachable server also reports Failed here and leaves
    /// state untouched.
    /// </summary>
    public async Task<BillingPurchaseResult> ActivateLicenseKeyAsync(string? licenseKey)
    {
        var trimmedLicenseKey = licenseKey?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmedLicenseKey))
        {
            return BillingPurchaseResult.Failed;
        }

        var result = await ValidateLicenseKeyWithLemonAsync(new LemonLicenseValidationRequest(trimmedLicenseKey));
        if (!result.IsValid)
        {
            return BillingPurchaseResult.Failed;
        }

        // If protection throws, this is null; the state is still saved as licensed but holds no
        // key, so later refreshes find nothing to revalidate.
        var protectedLicenseKey = ProtectLicenseKey(new ProtectLicenseKeyRequest(trimmedLicenseKey));
        // Lifetime and subscription flags are set as opposites, and the plaintext field is cleared
        // so only the protected form is kept on disk.
        _persistedState = _persistedState with
        {
            HasLifetimeLicense = !result.IsSubscription,
            HasActiveSubscription = result.IsSubscription,
            SubscriptionRenewsAtUtc = result.SubscriptionRenewsAtUtc,
            LastActivatedLicenseKey = null,
            LastActivatedLicenseKeyProtected = protectedLicenseKey
        };
        await SaveStateAsync();

        CurrentState = BuildBillingState(_persistedState);
        return BillingPurchaseResult.Succeeded;
    }

    /// <summary>
    /// Returns Unavailable, meaning non-authoritative, when the API key variable is blank, the
    /// response status is not successful, or anything throws. Only results from the parser are
    /// authoritative.
    /// </summary>
    private async Task<LemonLicenseValidationResult> ValidateLicenseKeyWithLemonAsync(LemonLicenseValidationRequest request)
    {
        var apiKey = Environment.GetEnvironmentVariable(LemonApiKeyEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return LemonLicenseValidationResult.Unavailable;
        }

        var endpoint = Environment.GetEnvironmentVariable(LemonValidateUrlEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            endpoint = DefaultLemonValidateUrl;
        }

        // Logs whether an API key is present and the endpoint's host, never the key value.
        LogValidationConfiguration(new ValidationConfigurationLogRequest(apiKey, endpoint));

        try
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
            httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The JSON body is built by hand, so the key passes through EscapeJson first; for
            // example the key a"b is sent as "a\"b".
            httpRequest.Content = new StringContent(
                $"{{\"license_key\":\"{EscapeJson(new EscapeJsonRequest(request.LicenseKey))}\"}}",
                Encoding.UTF8,
                "application/json");

            using var response = await _httpClient.SendAsync(httpRequest);
            if (!response.IsSuccessStatusCode)
            {
                return LemonLicenseValidationResult.Unavailable;
            }

            return ParseValidationResponse(new ParseValidationResponseRequest(await response.Content.ReadAsStringAsync(), request.LicenseKey));
        }
        catch (Exception ex)
        {
            CrashLogger.Write("BillingService.ValidateLicenseKeyWithLemonAsync", ex);
            return LemonLicenseValidationResult.Unavailable;
        }
    }

    /// <summary>
    /// Static, so the parser receives DateTimeOffset.UtcNow rather than the injected clock. Any
    /// parse status other than Valid or Invalid maps to Unavailable.
    /// </summary>
    private static LemonLicenseValidationResult ParseValidationResponse(ParseValidationResponseRequest request)
    {
        var parsed = LemonLicenseValidationParser.Parse(
            new LemonLicenseValidationParser.ParseRequest(request.Json, request.LicenseKey, DateTimeOffset.UtcNow));

        return parsed.Status switch
        {
            LemonLicenseValidationParser.ValidationParseStatus.Valid => LemonLicenseValidationResult.Valid(
                new ValidationResultRequest(parsed.IsSubscription, parsed.SubscriptionRenewsAtUtc)),
            LemonLicenseValidationParser.ValidationParseStatus.Invalid => LemonLicenseValidationResult.Invalid,
            _ => LemonLicenseValidationResult.Unavailable
        };
    }

    /// <summary>
    /// Only subscriptions are rechecked; lifetime licenses and trials return immediately. The saved
    /// state changes only when the server gives an authoritative answer.
    /// </summary>
    private async Task RefreshSubscriptionStateFromLemonAsync()
    {
        if (!_persistedState.HasActiveSubscription)
        {
            return;
        }

        var activatedLicenseKey = GetActivatedLicenseKey(_persistedState);
        if (string.IsNullOrWhiteSpace(activatedLicenseKey))
        {
            return;
        }

        // Runs before validation so that a plaintext key from an older state file is stored in
        // protected form even if the network call then fails.
        await MigrateLegacyLicenseKeyIfNeededAsync(new ActivatedLicenseKeyRequest(activatedLicenseKey));

        var result = await ValidateLicenseKeyWithLemonAsync(new LemonLicenseValidationRequest(activatedLicenseKey));
        // An unreachable or misconfigured server leaves the stored subscription as it is until its
        // local renewal date passes in RefreshAsync.
        if (!result.IsAuthoritative)
        {
            return;
        }

        var updatedState = _persistedState;
        if (!result.IsValid)
        {
            updatedState = updatedState with
            {
                HasActiveSubscription = false,
                SubscriptionRenewsAtUtc = null
            };
        }
        else
        {
            // A valid result may turn a subscription into a lifetime license. A null renewal date
            // from the server keeps the previously stored date rather than clearing it.
            updatedState = updatedState with
            {
                HasActiveSubscription = result.IsSubscription,
                HasLifetimeLicense = !result.IsSubscription,
                SubscriptionRenewsAtUtc = result.SubscriptionRenewsAtUtc ?? updatedState.SubscriptionRenewsAtUtc
            };
        }

        // Record value equality skips the file write when the server confirmed exactly what was
        // already stored.
        if (updatedState != _persistedState)
        {
            _persistedState = updatedState;
            await SaveStateAsync();
        }
    }

    /// <summary>
    /// Acts only when a plaintext key exists and no protected one does. If protection fails, both
    /// fields end up null and later refreshes find no key.
    /// </summary>
    private async Task MigrateLegacyLicenseKeyIfNeededAsync(ActivatedLicenseKeyRequest request)
    {
        if (string.IsNullOrWhiteSpace(_persistedState.LastActivatedLicenseKey) ||
            !string.IsNullOrWhiteSpace(_persistedState.LastActivatedLicenseKeyProtected))
        {
            return;
        }

        _persistedState = _persistedState with
        {
            LastActivatedLicenseKey = null,
            LastActivatedLicenseKeyProtected = ProtectLicenseKey(new ProtectLicenseKeyRequest(request.Value))
        };
        await SaveStateAsync();
    }

    /// <summary>
    /// The protected field takes precedence. If it exists but cannot be unprotected, the result is
    /// null with no fallback to the plaintext field.
    /// </summary>
    private static string? GetActivatedLicenseKey(PersistedBillingState state)
    {
        if (!string.IsNullOrWhiteSpace(state.LastActivatedLicenseKeyProtected))
        {
            return UnprotectLicenseKey(new UnprotectLicenseKeyRequest(state.LastActivatedLicenseKeyProtected));
        }

        return state.LastActivatedLicenseKey;
    }

    /// <summary>
    /// Uses CurrentUser scope, so the stored value can only be unprotected under the same Windows
    /// user account. It is Base64 encoded so it fits in a JSON string.
    /// </summary>
    private static string? ProtectLicenseKey(ProtectLicenseKeyRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.LicenseKey))
        {
            return null;
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(request.LicenseKey);
            var protectedBytes = ProtectedData.Protect(
                bytes,
                LicenseKeyProtectionEntropy,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("BillingService.ProtectLicenseKey", ex);
            return null;
        }
    }

    private static string? UnprotectLicenseKey(UnprotectLicenseKeyRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ProtectedLicenseKey))
        {
            return null;
        }

        try
        {
            var protectedBytes = Convert.FromBase64String(request.ProtectedLicenseKey);
            var bytes = ProtectedData.Unprotect(
                protectedBytes,
                LicenseKeyProtectionEntropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("BillingService.UnprotectLicenseKey", ex);
            return null;
        }
    }

    /// <summary>
    /// Backslashes are doubled first so that the backslashes added before quotes are not doubled
    /// again; a\"b becomes a\\\"b. Other characters that JSON requires escaped pass through
    /// unchanged.
    /// </summary>
    private static string EscapeJson(EscapeJsonRequest request)
    {
        return request.Value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// When force mode is on, the stored trial and license flags are ignored and only the renewal
    /// date is carried over. Otherwise the expiry date is reported even for licensed users, while
    /// IsTrialExpired can be true only when there is no license or subscription.
    /// </summary>
    private BillingState BuildBillingState(PersistedBillingState persistedState)
    {
        if (IsForceSubscribedModeEnabled())
        {
            return new BillingState
            {
                IsTrial = false,
                IsTrialExpired = false,
                HasActiveSubscription = true,
                HasLifetimeLicense = false,
                TrialExpirationDateUtc = null,
                SubscriptionRenewsAtUtc = persistedState.SubscriptionRenewsAtUtc
            };
        }

        var trialExpirationDateUtc = persistedState.TrialStartedUtc.Add(TrialDuration);
        var isTrial = !persistedState.HasLifetimeLicense && !persistedState.HasActiveSubscription;
        var now = _utcNow();
        var isTrialExpired = isTrial && now >= trialExpirationDateUtc;

        return new BillingState
        {
            IsTrial = isTrial,
            IsTrialExpired = isTrialExpired,
            HasActiveSubscription = persistedState.HasActiveSubscription,
            HasLifetimeLicense = persistedState.HasLifetimeLicense,
            TrialExpirationDateUtc = trialExpirationDateUtc,
            SubscriptionRenewsAtUtc = persistedState.SubscriptionRenewsAtUtc
        };
    }

    /// <summary>
    /// Matches "true" case-insensitively after trimming; unset or any other value leaves the mode
    /// off.
    /// </summary>
    private static bool IsForceSubscribedModeEnabled()
    {
        return Environment.GetEnvironmentVariable(ForceSubscribedModeEnvironmentVariable)?.Trim()
            .Equals("true", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// A non-blank override variable wins and is trimmed; otherwise the file goes in a velnero
    /// folder under the user's local application data.
    /// </summary>
    private static string ResolveStateFilePath()
    {
        var overridePath = Environment.GetEnvironmentVariable(BillingStatePathEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath.Trim();
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "velnero",
            "billing-state.json");
    }

    /// <summary>
    /// Creates the parent directory on demand. Failures are logged and swallowed, so the in-memory
    /// state can run ahead of the file until a later save succeeds.
    /// </summary>
    private async Task SaveStateAsync()
    {
        try
        {
            var directoryPath = Path.GetDirectoryName(_stateFilePath);
            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            var json = JsonSerializer.Serialize(_persistedState, SerializerOptions);
            await File.WriteAllTextAsync(_stateFilePath, json);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("BillingService.SaveStateAsync", ex);
        }
    }

    /// <summary>
    /// Synchronous because it runs from the constructor. Every failure is logged and turned into
    /// null, which callers treat the same as a missing file.
    /// </summary>
    private static PersistedBillingState? LoadState(LoadStateRequest request)
    {
        try
        {
            if (!File.Exists(request.StateFilePath))
            {
                return null;
            }

            var json = File.ReadAllText(request.StateFilePath);
            return JsonSerializer.Deserialize<PersistedBillingState>(json, SerializerOptions);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("BillingService.LoadState", ex);
            return null;
        }
    }

    /// <summary>
    /// Order of precedence: the type-specific variable, then the shared variable, then the built-in
    /// fallback. ResolveCheckoutUrlSource repeats this order to label the source in logs, so both
    /// must change together.
    /// </summary>
    private static string ResolveCheckoutUrl(CheckoutUrlRequest request)
    {
        var checkoutType = Environment.GetEnvironmentVariable(request.EnvironmentVariableName);
        if (!string.IsNullOrWhiteSpace(checkoutType))
        {
            return checkoutType.Trim();
        }

        var sharedCheckout = Environment.GetEnvironmentVariable(CheckoutUrlEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(sharedCheckout))
        {
            return sharedCheckout.Trim();
        }

        return request.FallbackUrl;
    }

    private static void LogCheckoutConfiguration(CheckoutConfigurationLogRequest request)
    {
        var source = ResolveCheckoutUrlSource(request.CheckoutRequest);
        var host = TryGetUriHost(new UriHostLookupRequest(request.CheckoutUrl));
        var likelyTest = IsLikelyTestModeUrl(new TestModeUrlCheckRequest(request.CheckoutUrl));
        CrashLogger.Write(
            "BillingService.CheckoutConfiguration",
            $"type={request.CheckoutRequest.EnvironmentVariableName}; source={source}; host={host}; likelyTestMode={likelyTest}");
    }

    private static void LogValidationConfiguration(ValidationConfigurationLogRequest request)
    {
        var endpointSource = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(LemonValidateUrlEnvironmentVariable))
            ? "default"
            : "env";
        var host = TryGetUriHost(new UriHostLookupRequest(request.Endpoint));
        var likelyTest = IsLikelyTestModeUrl(new TestModeUrlCheckRequest(request.Endpoint));
        CrashLogger.Write(
            "BillingService.ValidationConfiguration",
            $"apiKeyPresent={!string.IsNullOrWhiteSpace(request.ApiKey)}; endpointSource={endpointSource}; host={host}; likelyTestMode={likelyTest}");
    }

    private static string ResolveCheckoutUrlSource(CheckoutUrlRequest request)
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(request.EnvironmentVariableName)))
        {
            return request.EnvironmentVariableName;
        }

        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(CheckoutUrlEnvironmentVariable)))
        {
            return CheckoutUrlEnvironmentVariable;
        }

        return "fallback";
    }

    private static string TryGetUriHost(UriHostLookupRequest request)
    {
        if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri))
        {
            return "invalid-url";
        }

        return uri.Host;
    }

    /// <summary>
    /// A substring match over the whole URI, including host, path and query. It only feeds the log
    /// line and changes no behaviour.
    /// </summary>
    private static bool IsLikelyTestModeUrl(TestModeUrlCheckRequest request)
    {
        if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var text = uri.ToString();
        return text.Contains("test", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("sandbox", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A URL that is not absolute returns false without starting a process; otherwise the shell
    /// opens it with the default handler.
    /// </summary>
    private static bool OpenUrl(OpenUrlRequest request)
    {
        if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.ToString(),
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.Write("BillingService.OpenUrl", ex);
            return false;
        }
    }

    /// <summary>
    /// Separates a definite answer from the server, which is authoritative, from a failure to ask,
    /// which is not. RefreshSubscriptionStateFromLemonAsync relies on this to keep state when the
    /// server is unreachable. Invalid and Unavailable build a new instance on each access.
    /// </summary>
    private sealed record LemonLicenseValidationResult
    {
        public bool IsValid { get; init; }
        public bool IsSubscription { get; init; }
        public DateTimeOffset? SubscriptionRenewsAtUtc { get; init; }
        public bool IsAuthoritative { get; init; }

        public static LemonLicenseValidationResult Invalid => new()
        {
            IsValid = false,
            IsSubscription = false,
            SubscriptionRenewsAtUtc = null,
            IsAuthoritative = true
        };

        public static LemonLicenseValidationResult Unavailable => new()
        {
            IsValid = false,
            IsSubscription = false,
            SubscriptionRenewsAtUtc = null,
            IsAuthoritative = false
        };

        public static LemonLicenseValidationResult Valid(ValidationResultRequest request)
        {
            return new LemonLicenseValidationResult
            {
                IsValid = true,
                IsSubscription = request.IsSubscription,
                SubscriptionRenewsAtUtc = request.RenewsAt,
                IsAuthoritative = true
            };
        }
    }

    /// <summary>
    /// Its property names form the state file's JSON shape. LastActivatedLicenseKey is read only to
    /// migrate older files and is cleared whenever a key is stored.
    /// </summary>
    private sealed record PersistedBillingState
    {
        public DateTimeOffset TrialStartedUtc { get; init; }
        public bool HasActiveSubscription { get; init; }
        public bool HasLifetimeLicense { get; init; }
        public DateTimeOffset? SubscriptionRenewsAtUtc { get; init; }
        public string? LastActivatedLicenseKey { get; init; }
        public string? LastActivatedLicenseKeyProtected { get; init; }
    }

    /// <summary>
    /// Parameter records used to pass arguments into the helper methods; each holds only the values
    /// its method reads.
    /// </summary>
    private sealed record CheckoutUrlRequest(string EnvironmentVariableName, string FallbackUrl);

    private sealed record OpenUrlRequest(string Url);

    private sealed record ActivatedLicenseKeyRequest(string Value);

    private sealed record ProtectLicenseKeyRequest(string LicenseKey);

    private sealed record UnprotectLicenseKeyRequest(string ProtectedLicenseKey);

    private sealed record ValidationResultRequest(bool IsSubscription, DateTimeOffset? RenewsAt);

    private sealed record CheckoutConfigurationLogRequest(CheckoutUrlRequest CheckoutRequest, string CheckoutUrl);

    private sealed record ValidationConfigurationLogRequest(string ApiKey, string Endpoint);

    private sealed record UriHostLookupRequest(string Url);

    private sealed record TestModeUrlCheckRequest(string Url);

    private sealed record LemonLicenseValidationRequest(string LicenseKey);

    private sealed record ParseValidationResponseRequest(string Json, string LicenseKey);

    private sealed record EscapeJsonRequest(string Value);

    private sealed record LoadStateRequest(string StateFilePath);
}
