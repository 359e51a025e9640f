/*
 * Tests SubscriptionSummary.Describe against a fixed clock for each subscription status, the
 * snake_case JSON form that SubscriptionStatus takes under the default serializer options, and
 * which statuses grant VPN access. The Describe tests check only the start of each line, so the
 * wording after the opening parenthesis can change without breaking them.
 */
using System;
using System.Text.Json;
using JalviFen.Core.Models;
using Xunit;

namespace JalviFen.Core.Tests;

public sealed class SubscriptionTests
{
    /// <summary>
    /// A fixed instant at UTC offset zero keeps the day counts in the expected lines the same on
    /// every run and in every time zone.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(SubscriptionStatus.None)]
    [InlineData(SubscriptionStatus.Canceled)]
    public void Describe_NoOrCanceledSubscription_ShowsNothing(SubscriptionStatus status)
    {
        // A missing subscription is checked in each theory row. It must give the same empty
        // summary as None or Canceled.
        Assert.Equal(new SubscriptionSummary(null, null), SubscriptionSummary.Describe(null, Now));
        // The end date three days out shows that these two statuses stay silent even when a date
        // is present.
        Assert.Equal(new SubscriptionSummary(null, null),
            SubscriptionSummary.Describe(new Subscription("monthly", status, Now.AddDays(3)), Now));
    }

    [Fact]
    public void Describe_PastDue_WarnsEvenWithoutAnEndDate()
    {
        // A null end date is passed to prove that the past-due warning does not depend on having a
        // date to show.
        var summary = SubscriptionSummary.Describe(new Subscription("monthly", SubscriptionStatus.PastDue, null), Now);

        Assert.Equal("Payment failed", summary.Line);
        Assert.NotNull(summary.Notice);
    }

    [Fact]
    public void Describe_RenewingPlan_HasRenewalLineAndNoNotice()
    {
        var summary = SubscriptionSummary.Describe(
            new Subscription("monthly", SubscriptionStatus.Active, Now.AddDays(2)), Now);

        // An Active plan two days from renewal gives "Renews in 2 days (" and no notice, because a
        // plan that renews needs no warning.
        Assert.StartsWith("Renews in 2 days (", summary.Line);
        Assert.Null(summary.Notice);
    }

    [Theory]
    [InlineData(7, true)]
    [InlineData(8, false)]
    public void Describe_Trial_NoticeOnlyWithinSevenDays(int days, bool notice)
    {
        // The two rows pin the boundary: 7 days out gives a notice and 8 days out gives none, so
        // the seven-day limit is inclusive.
        var summary = SubscriptionSummary.Describe(
            new Subscription("monthly", SubscriptionStatus.Trialing, Now.AddDays(days)), Now);

        Assert.StartsWith($"Free trial ends in {days} days (", summary.Line);
        Assert.Equal(notice, summary.Notice is not null);
    }

    [Fact]
    public void Describe_CancelAtPeriodEnd_EndsInsteadOfRenewing()
    {
        // The end is only 20 hours away and still reads "1 day", so Describe does not truncate a
        // part day to 0.
        var summary = SubscriptionSummary.Describe(
            new Subscription("monthly", SubscriptionStatus.Active, Now.AddHours(20), CancelAtPeriodEnd: true), Now);

        Assert.StartsWith("Ends in 1 day (", summary.Line);
        Assert.Equal("Your subscription ends in 1 day. Subscribe to keep your VPN.", summary.Notice);
    }

    [Fact]
    public void StatusConverter_MapsSnakeCaseBothWaysAndRefusesUnknownTokens()
    {
        Assert.Equal(SubscriptionStatus.PastDue, JsonSerializer.Deserialize<SubscriptionStatus>("\"past_due\""));
        Assert.Equal("\"trialing\"", JsonSerializer.Serialize(SubscriptionStatus.Trialing));
        // "Active" with a capital letter must throw rather than fall back to the enum member's
        // name, so only the exact snake_case tokens are accepted.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<SubscriptionStatus>("\"Active\""));
    }

    [Theory]
    [InlineData(SubscriptionStatus.Active, true)]
    [InlineData(SubscriptionStatus.Trialing, true)]
    [InlineData(SubscriptionStatus.PastDue, true)]
    [InlineData(SubscriptionStatus.None, false)]
    [InlineData(SubscriptionStatus.Canceled, false)]
    public void GrantsVpnAccess_OnlyForPayingStates(SubscriptionStatus status, bool grants)
    {
        // PastDue still grants access. The null end date shows the answer depends on the status
        // alone.
        Assert.Equal(grants, new Subscription("monthly", status, null).GrantsVpnAccess);
    }
}
