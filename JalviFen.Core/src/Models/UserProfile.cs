namespace JalviFen.Core.Models;

/// <summary>The signed-in user and their subscription state, as returned by `GET /me`.</summary>
public sealed record UserProfile(
    string UserId,
    string Email,
    bool EmailVerified,
    Subscription Subscription,
    string? PreferredLanguage = null);
