/*
 * Converts SubscriptionStatus to and from JSON strings through two matching switch tables, one in
 * Read and one in Write. A new enum member must be added to both tables, or reading or writing it
 * throws JsonException.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalviFen.Core.Models;

/// <summary>
/// Maps the API's snake_case subscription status tokens
/// ("trialing", "past_due") to and from <see cref="SubscriptionStatus"/>.
/// </summary>
public sealed class SubscriptionStatusJsonConverter : JsonConverter<SubscriptionStatus>
{
    public override SubscriptionStatus Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // GetString returns null for a JSON null. That null matches no case and reaches the
        // throwing arm.
        var value = reader.GetString();

        // Matching is exact and case-sensitive, so "past_due" maps to PastDue, but "Past_Due" or
        // "pastdue" throws.
        return value switch
        {
            "none" => SubscriptionStatus.None,
            "trialing" => SubscriptionStatus.Trialing,
            "active" => SubscriptionStatus.Active,
            "past_due" => SubscriptionStatus.PastDue,
            "canceled" => SubscriptionStatus.Canceled,
            _ => throw new JsonException($"Unknown subscription status '{value}'.")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        SubscriptionStatus value,
        JsonSerializerOptions options)
    {
        // An integer cast to the enum that is outside its five named members, such as
        // (SubscriptionStatus)9, reaches the discard arm and throws.
        var token = value switch
        {
            SubscriptionStatus.None => "none",
            SubscriptionStatus.Trialing => "trialing",
            SubscriptionStatus.Active => "active",
            SubscriptionStatus.PastDue => "past_due",
            SubscriptionStatus.Canceled => "canceled",
            _ => throw new JsonException($"Unknown subscription status '{value}'.")
        };

        // Writes the same string form that Read accepts, so writing a value and then reading it
        // back returns the original value.
        writer.WriteStringValue(token);
    }
}
