/*
 * Immutable record bundling integer and string tunnel parameters, plus an optional string
 * defaulting to null.
 */
namespace Ralvobex.Windows.Core;

public sealed record AmneziaWG2Parameters(
    int Jc,
    int Jmin,
    int Jmax,
    int S1,
    int S2,
    int S3,
    int S4,
    string H1,
    string H2,
    string H3,
    string H4,
    string I1,
    string I2,
    string I3,
    string I4,
    string I5,
    string? HeaderProtectionKey = null
);
