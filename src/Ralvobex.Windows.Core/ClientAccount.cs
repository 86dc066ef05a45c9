/*
 * Immutable record of a client account's plan, access window, status and admin flag.
 */
namespace Ralvobex.Windows.Core;

public sealed record ClientAccount(
    string Username,
    string Plan,
    DateTimeOffset AccessStartsAt,
    DateTimeOffset? AccessEndsAt,
    bool Unlimited,
    string Status,
    bool IsAdmin,
    DateTimeOffset CreatedAt);
