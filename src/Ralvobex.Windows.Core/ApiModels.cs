/*
 * Immutable records that carry login and registration data, session tokens with their expiry
 * times, account details and a per-profile public key with its protocol.
 */
namespace Ralvobex.Windows.Core;

public sealed record LoginRequest(string Username, string Password);

public sealed record LoginResponse(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    ClientAccount User);

public sealed record RegistrationRequest(
    string Username,
    string Password,
    string InviteCode);

public sealed record RegistrationResponse(
    string Username,
    string Plan,
    DateTimeOffset AccessStartsAt,
    DateTimeOffset? AccessEndsAt,
    bool Unlimited,
    string Message);

public sealed record CurrentAccountResponse(ClientAccount User);

/// <summary>
/// Holds the same token and expiry pair that LoginResponse returns, but without the account.
/// </summary>
public sealed record SessionCredential(string AccessToken, DateTimeOffset ExpiresAt);

public sealed record DeviceTransportPublicKey(string ProfileId, string Protocol, string PublicKey);
