/*
 * Immutable records for an account profile: editable fields with defaults, a saved copy stamped
 * with a revision and update time, and an update request.
 */
using System;

namespace MelnoDor.Contracts.Accounts;

public sealed record AccountProfileDraft(
    string DisplayName,
    string ContactEmail = "",
    string Location = "",
    string TimeZone = "UTC");

public sealed record SavedAccountProfile(
    AccountProfileDraft Profile,
    long Revision,
    DateTimeOffset UpdatedUtc);

public sealed record UpdateAccountProfile(
    AccountProfileDraft Profile,
    long? ExpectedRevision);

/// <summary>
/// Pairs the sign-in name and email with the saved profile settings.
/// </summary>
public sealed record HubAccountProfile(
    string SignInDisplayName,
    string SignInEmail,
    SavedAccountProfile Settings);
