/*
 * Immutable records for an account's premium flag, optional expiry and check time, and a response
 * wrapping one.
 */
namespace Index.Windows.Core;

public sealed record AccountAccess(bool IsPremium, DateTimeOffset? ExpiresAt, DateTimeOffset CheckedAt);

public sealed record AccountAccessResponse(AccountAccess Access);
