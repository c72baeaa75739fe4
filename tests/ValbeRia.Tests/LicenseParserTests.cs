using ValbeRia.Services;
using static ValbeRia.Services.LemonLicenseValidationParser;

namespace ValbeRia.Tests;

public class LicenseParserTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

    private static ParseResult Parse(string json, string key = "KEY-1") => LemonLicenseValidationParser.Parse(new ParseRequest(json, key, Now));

    [Fact]
    public void ValidKeyWithoutRenewalIsALifetimeLicence()
    {
        var result = Parse("""{"valid":true,"license_key":{"status":"active"}}""");

        Assert.Equal(ValidationParseStatus.Valid, result.Status);
        Assert.False(result.IsSubscription);
        Assert.Null(result.SubscriptionRenewsAtUtc);
    }

    [Fact]
    public void ActiveSubscriptionCarriesItsRenewalDate()
    {
        var result = Parse("""{"valid":true,"meta":{"renews_at":"2027-01-01T00:00:00Z"}}""");

        Assert.Equal(ValidationParseStatus.Valid, result.Status);
        Assert.True(result.IsSubscription);
        Assert.Equal(new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero), result.SubscriptionRenewsAtUtc);
    }

    [Fact]
    public void CancelledOrEndedSubscriptionsAreInvalid()
    {
        Assert.Equal(ValidationParseStatus.Invalid, Parse("""{"valid":true,"status":"cancelled"}""", "SUB-1").Status);
        Assert.Equal(ValidationParseStatus.Invalid, Parse("""{"valid":true,"renews_at":"2027-01-01T00:00:00Z","ends_at":"2026-11-30T00:00:00Z"}""").Status);
        Assert.Equal(ValidationParseStatus.Invalid, Parse("""{"valid":false,"status":"active"}""").Status);
    }

    [Fact]
    public void MalformedOrEmptyBodyIsUnavailable()
    {
        Assert.Equal(ValidationParseStatus.Unavailable, Parse("{not json").Status);
        Assert.Equal(ValidationParseStatus.Unavailable, Parse("  ").Status);
    }
}
