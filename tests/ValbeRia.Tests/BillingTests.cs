/*
 * Tests BillingService against a per-test JSON state file and a fixed clock, building a fresh
 * service for each simulated launch so that only what was persisted carries over. Cases cover the
 * seven-day trial, the entitlement gate over hand-written state, and a licence key that the
 * stubbed server refuses.
 */
using System.Net;
using ValbeRia.Services;

namespace ValbeRia.Tests;

public class BillingTests : IDisposable
{
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The path is unique per test class instance, so tests never share state; Dispose deletes the
    /// file and clears the API key variable.
    /// </summary>
    private readonly string _statePath = Path.Combine(Path.GetTempPath(), $"billing-{Guid.NewGuid():N}.json");

    public void Dispose()
    {
        File.Delete(_statePath);
        Environment.SetEnvironmentVariable("VELNERO_LEMON_API_KEY", null);
    }

    private BillingService Billing(DateTimeOffset now, HttpMessageHandler? handler = null) =>
        new(_statePath, () => now, new HttpClient(handler ?? new HttpClientHandler()));

    [Fact]
    public void TrialStartSurvivesTheNextLaunch()
    {
        Billing(Start);

        // Day six still sees Start plus seven days, so the first launch must have saved the trial
        // start.
        Assert.Equal(Start.AddDays(7), Billing(Start.AddDays(6)).CurrentState.TrialExpirationDateUtc);
    }

    [Theory]
    [InlineData(false, false, 8, false)]
    [InlineData(false, false, 6, true)]
    [InlineData(true, false, 30, true)]
    [InlineData(false, true, 30, true)]
    public void GateOpensForLifetimeSubscriptionOrRunningTrial(bool lifetime, bool subscription, int daysAfterStart, bool entitled)
    {
        // The trial starts at Start, so day 6 falls inside the seven days and day 8 falls past
        // them; either paid flag opens the gate at day 30.
        File.WriteAllText(_statePath, $$"""{"TrialStartedUtc":"{{Start:O}}","HasLifetimeLicense":{{(lifetime ? "true" : "false")}},"HasActiveSubscription":{{(subscription ? "true" : "false")}}}""");

        Assert.Equal(entitled, App.IsEntitled(Billing(Start.AddDays(daysAfterStart)).CurrentState));
    }

    [Fact]
    public async Task KeyTheLicenceServerRefusesLeavesTheStateUnpaid()
    {
        Environment.SetEnvironmentVariable("VELNERO_LEMON_API_KEY", "test-api-key");
        var refusing = new AnsweringHandler("""{"valid":false,"error":"license_key not found"}""");
        Billing(Start);
        var billing = Billing(Start.AddDays(8), refusing);

        var result = await billing.ActivateLicenseKeyAsync("KEY-UNKNOWN");

        Assert.True(refusing.Called);
        Assert.Equal(BillingPurchaseResult.Failed, result);
        Assert.False(billing.CurrentState.HasLifetimeLicense);
        Assert.False(billing.CurrentState.HasActiveSubscription);
        Assert.True(billing.CurrentState.IsTrialExpired);
    }

    /// <summary>
    /// Answers every request with 200 and the given JSON, and records that it was asked.
    /// </summary>
    private sealed class AnsweringHandler(string json) : HttpMessageHandler
    {
        public bool Called { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Called = true;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
        }
    }
}
