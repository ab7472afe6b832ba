using System.Security.Cryptography;

namespace Signage.Player;

/// <summary>
/// Hashed-PIN record: the hashing algorithm, its iteration count,
/// and the base64-encoded salt and hash.
/// </summary>
public sealed record PinHashRecord(
    string Algorithm,
    int Iterations,
    string SaltBase64,
    string HashBase64);
