/*
 * Turns a subscription and the current time into an Account-screen renewal line and an optional
 * notice. Describe checks cases in order: absent, None or Canceled subscriptions show nothing,
 * PastDue gets a fixed payment-failed pair, and a missing period end shows nothing. Otherwise days
 * left are rounded up, and trials or cancel-at-period-end subscriptions get an ending line, while
 * the rest get a renewal line.
 */
using System;

namespace JalviFen.Core.Models;

/// <summary>Display notices derived from a <see cref="Subscription"/>.</summary>
public sealed record SubscriptionSummary(string? Line, string? Notice)
{
    /// <summary>Ends-soon notice window.</summary>
    public const int NoticeDays = 7;

    /// <summary>Derive the Account screen's renewal line and ends-soon notice:
    /// `ends X` / `renews X` line, ends-soon notice within <see cref="NoticeDays"/>, payment-failed
    /// notice when past_due; nothing shown when there is no subscription.</summary>
    public static SubscriptionSummary Describe(Subscription? subscription, DateTimeOffset now)
    {
        if (subscription is null ||
            subscription.Status is SubscriptionStatus.None or SubscriptionStatus.Canceled)
        {
            return new SubscriptionSummary(null, null);
        }

        if (subscription.Status == SubscriptionStatus.PastDue)
        {
            return new SubscriptionSummary(
                "Payment failed",
                "Your last payment failed. Update your payment method to keep your VPN.");
        }

        if (subscription.CurrentPeriodEnd is not { } end)
        {
            return new SubscriptionSummary(null, null);
        }

        // Rounds up, so 1.2 days left gives 2 and any remainder under a day gives 1; an end
        // already past gives 0 or less, shown as "today".
        var daysLeft = (int)Math.Ceiling((end - now).TotalDays);
        var relative = daysLeft <= 0 ? "today" : daysLeft == 1 ? "in 1 day" : $"in {daysLeft} days";
        // Invariant culture keeps English month abbreviations, as in "5 Mar 2025", whatever the
        // user's locale.
        var absolute = end.ToLocalTime().ToString("d MMM yyyy",
            System.Globalization.CultureInfo.InvariantCulture);

        var ends = subscription.Status == SubscriptionStatus.Trialing ||
                     subscription.CancelAtPeriodEnd;
        if (!ends)
        {
            return new SubscriptionSummary($"Renews {relative} ({absolute})", null);
        }

        var line = subscription.Status == SubscriptionStatus.Trialing
            ? $"Free trial ends {relative} ({absolute})"
            : $"Ends {relative} ({absolute})";
        // A trial ending in 5 days gets a notice, while one ending in 8 days gets none.
        var notice = daysLeft <= NoticeDays
            ? $"{(subscription.Status == SubscriptionStatus.Trialing ? "Your free trial ends " : "Your subscription ends ")}{relative}. Subscribe to keep your VPN."
            : null;
        return new SubscriptionSummary(line, notice);
    }
}
