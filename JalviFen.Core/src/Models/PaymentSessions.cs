using System;

namespace JalviFen.Core.Models;

/// <summary>A Stripe Checkout session URL.</summary>
public sealed record CheckoutSession(Uri CheckoutUrl);

/// <summary>A Stripe customer-portal session URL (manage plan / payment method).</summary>
public sealed record PortalSession(Uri PortalUrl);
