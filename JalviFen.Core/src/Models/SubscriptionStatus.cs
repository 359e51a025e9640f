/*
 * Enumerates subscription states, serialized via SubscriptionStatusJsonConverter instead of
 * default numbers.
 */
using System.Text.Json.Serialization;

namespace JalviFen.Core.Models;

[JsonConverter(typeof(SubscriptionStatusJsonConverter))]
public enum SubscriptionStatus
{
    None = 0,
    Trialing = 1,
    Active = 2,
    PastDue = 3,
    Canceled = 4,
}
