using System;

namespace JalviFen.Core.Models;

/// <summary>A user's subscription as reported by the backend.
/// `active`, `trialing` and `past_due` keep VPN access.</summary>
public sealed record Subscription(
    string PlanId,
    SubscriptionStatus Status,
    DateTimeOffset? CurrentPeriodEnd,
    bool CancelAtPeriodEnd = false)
{
    /// <summary>Whether this subscription state grants VPN access.</summary>
    public bool GrantsVpnAccess =>
        Status is SubscriptionStatus.Active or SubscriptionStatus.Trialing or SubscriptionStatus.PastDue;
}
